/*
 * Reads the modem's software version through the native RIL proxy library. GetPhoneVersion drives
 * the whole exchange. Initialize loads SecRilProxy.dll, binds three exports to delegates and
 * attaches with RIL_Initialize. A device-specific command is then sent, and its answer arrives
 * asynchronously in ResultCallback, which stores the version in a field. GetPhoneVersion polls
 * that field, after which DeInitialize detaches and frees the library. The singleton's fields hold
 * the handle, the callbacks and the results, so calls on the same instance share them.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace CaldaLio
{
    public class RilHelper
    {
        #region DLL_ENTRY

        /// <summary>
        /// These let the proxy DLL be loaded at run time and its exports looked up by name.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)] string lpLibFileName);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetProcAddress(IntPtr hModule, [MarshalAs(UnmanagedType.LPStr)] string lpProcName);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);
        #endregion

        #region DLL_DELEGATE
        /// <summary>
        /// Cdecl delegate types matching the exports; Marshal.GetDelegateForFunctionPointer turns
        /// each resolved address into one of these.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int RIL_Initialize(uint dwIndex, RILRESULTCALLBACK pfnResult, RILNOTIFYCALLBACK pfnNotify, out uint lpdwNotificationClasses, uint dwNotificationCount,
            IntPtr lpParam, string pwszClientName, out IntPtr lphRil);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int RIL_Deinitialize(IntPtr hRil);


        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int RIL_DevSpecific(IntPtr hRil, IntPtr lpContext, byte[] lpbParams, uint dwSize);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int RIL_GetDeviceInfo(IntPtr hRil, IntPtr lpContext, uint dwExecutor,  RILDEVICEINFORMATION dwId);
        #endregion

        #region DLL_IMPORT_DELEGATE
        private RIL_Initialize delegate_RIL_Initialize;
        private RIL_Deinitialize delegate_RIL_Deinitialize;
        private RIL_DevSpecific delegate_RIL_DevSpecific;
        #endregion

        #region Private
        // Call Back
        public delegate void RILRESULTCALLBACK(IntPtr hRil, uint dwCode, IntPtr usersContext, IntPtr lpData, uint cbData, IntPtr lpParam);
        public delegate void RILNOTIFYCALLBACK(IntPtr hRil, uint dwCode, IntPtr lpData, uint cbData, IntPtr lpParam);

        /// <summary>
        /// Kept in fields so the delegates handed to native code stay referenced while the RIL
        /// handle is open. A delegate collected while native code still holds its pointer would
        /// fail when called back.
        /// </summary>
        private RILRESULTCALLBACK _resultCallback;
        private RILNOTIFYCALLBACK _notifyCallback;
        #endregion

        #region Private
        IntPtr hModule = IntPtr.Zero;
        IntPtr pAddressRIL_Initialize = IntPtr.Zero;
        IntPtr pAddressRIL_Deinitialize = IntPtr.Zero;
        IntPtr pAddressRIL_GetDeviceInfo = IntPtr.Zero;
        IntPtr pAddressRIL_DevSpecific = IntPtr.Zero;

        /// <summary>
        /// Non-zero only between a successful RIL_Initialize and DeInitialize; Initialize attaches
        /// only while it is zero.
        /// </summary>
        public IntPtr _hRil = IntPtr.Zero;
        /// <summary>
        /// Holds the value RIL_DevSpecific returned. ResultCallback compares the first Int32 at its
        /// context pointer with it to recognise the answer.
        /// </summary>
        private int _hrGetDeviceInfo = -1;
        private int _hrDevSpecific = -1;

        private string strIMEISVN = "";

        /// <summary>
        /// Written by ResultCallback and polled by GetPhoneVersion. It is never reset, so it keeps
        /// the last version read.
        /// </summary>
        private string strPHONEVERSION = "";
            
        #endregion

        /// <summary>
        /// Returns the one object Nested creates on first access. The public constructor still lets
        /// other code make separate instances with their own state.
        /// </summary>
        public static RilHelper Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        #region CONSTRUCTOR
        public RilHelper()
        {
        }
        #endregion

        #region DESTRUCTOR
        ~RilHelper()
        {
        }
        #endregion

        /// <summary>
        /// When an export cannot be resolved, its address is zero and GetDelegateForFunctionPointer
        /// throws. The catch then leaves _hRil at zero, which GetPhoneVersion treats as failure.
        /// </summary>
        public void Initialize()
        {
            try
            {
                hModule = LoadLibrary("SecRilProxy.dll");
                if (hModule == IntPtr.Zero)
                    // An error occurred...
                    LogManagerNameSpace.LogManager.Instance.Log("RilHelper - Initialize - hModule == IntPtr.Zero");
                else
                    LogManagerNameSpace.LogManager.Instance.Log("RilHelper - Initialize - hModule = " +hModule.ToInt32());

                // Get the function delegates
                {
                    pAddressRIL_Initialize = GetProcAddress(hModule, "RIL_Initialize");
                    LogManagerNameSpace.LogManager.Instance.Log("RilHelper - Initialize - RIL_Initialize - ptr = " + pAddressRIL_Initialize.ToInt32());
                    delegate_RIL_Initialize = (RIL_Initialize)Marshal.GetDelegateForFunctionPointer(pAddressRIL_Initialize, typeof(RIL_Initialize));
                }
                {
                    pAddressRIL_Deinitialize = GetProcAddress(hModule, "RIL_Deinitialize");
                    LogManagerNameSpace.LogManager.Instance.Log("RilHelper - Initialize - RIL_Deinitialize - ptr = " + pAddressRIL_Deinitialize.ToInt32());
                    delegate_RIL_Deinitialize = (RIL_Deinitialize)Marshal.GetDelegateForFunctionPointer(pAddressRIL_Deinitialize, typeof(RIL_Deinitialize));
                }
                {
                    pAddressRIL_DevSpecific = GetProcAddress(hModule, "RIL_DevSpecific");
                    LogManagerNameSpace.LogManager.Instance.Log("RilHelper - Initialize - RIL_DevSpecific - ptr = " + pAddressRIL_DevSpecific.ToInt32());
                    delegate_RIL_DevSpecific = (RIL_DevSpecific)Marshal.GetDelegateForFunctionPointer(pAddressRIL_DevSpecific, typeof(RIL_DevSpecific));
                }
                // Function Calls
                if (_hRil == IntPtr.Zero)
                {
                    //In order for a client to attach itself to the RIL, 
                    //it calls RIL_Initialize with its callback specification
                    LogManagerNameSpace.LogManager.Instance.Log("RilHelper - Initialize - delegate_RIL_Initialize");
                    // This block runs only while no handle exists, so a repeated Initialize keeps
                    // the open connection instead of attaching again.
                    strIMEISVN = "";
                    uint dwNotificationClasses = uint.MaxValue;

                    // Both callbacks are bound to this instance, so results land in this object's
                    // fields.
                    _resultCallback = new RILRESULTCALLBACK(this.ResultCallback);
                    _notifyCallback = new RILNOTIFYCALLBACK(this.NotifyCallback);
                    GC.KeepAlive(_resultCallback);
                    GC.KeepAlive(_notifyCallback);
                    // Success is judged afterwards only by whether _hRil became non-zero; hr is
                    // just logged.
                    int hr = delegate_RIL_Initialize.Invoke(1, _resultCallback,
                                        _notifyCallback, out dwNotificationClasses,
                                        0, IntPtr.Zero, "RILTESTAPP", out _hRil);

                    LogManagerNameSpace.LogManager.Instance.Log("RilHelper - Initialize - delegate_RIL_Initialize - hr = " + hr + ", _hRil = " + _hRil.ToString());
                    
                }
            }
            catch (Exception ex)
            {
                LogManagerNameSpace.LogManager.Instance.Log("RilHelper - Initialize - ex = " + ex.Message);

            }
        }
        /// <summary>
        /// Does nothing unless a handle is open. Otherwise it detaches, clears the handle and
        /// callbacks, and unloads the library, so a later Initialize starts from a fresh load.
        /// </summary>
        public void DeInitialize()
        {
            try
            {
                if (_hRil != IntPtr.Zero)
                {
                    LogManagerNameSpace.LogManager.Instance.Log("RilHelper - DeInitialize");
                    _resultCallback = null;
                    _notifyCallback = null;
                    // Deinitialize the interface
                    // This function signifies that the client is terminating its connection with the RIL. The RIL will close the connection to the phone.
                    // The RIL performs the necessary resource deallocation work, such as memory deallocation and shutdown event deregistration, and the RIL exits.
                    delegate_RIL_Deinitialize.Invoke(_hRil);
                    _hRil = IntPtr.Zero;

                    FreeLibrary(hModule);
                    hModule = IntPtr.Zero;
                    GC.Collect();
                    LogManagerNameSpace.LogManager.Instance.Log("RilHelper - DeInitialize - Done");
                }
                
            }
            catch (Exception ex)
            {
                LogManagerNameSpace.LogManager.Instance.Log("RilHelper - DeInitialize - ex = " + ex.Message);

            }
        }
        /// <summary>
        /// Returns "N" when attaching fails or an exception occurs, and the trimmed version text
        /// when the answer arrives in time. Otherwise it returns whatever strPHONEVERSION held,
        /// which is "" on a first call.
        /// </summary>
        public string GetPhoneVersion()
        {
            string result = "N";
            try
            {
                LogManagerNameSpace.LogManager.Instance.Log("RilHelper - GetPhoneVersion");

                Initialize();

                if (_hRil == IntPtr.Zero)
                {
                    LogManagerNameSpace.LogManager.Instance.Log("RilHelper - GetPhoneVersion - Initialize Failed !!!");
                    return result;
                }
                else
                {
                    LogManagerNameSpace.LogManager.Instance.Log("RilHelper - GetPhoneVersion - Initialized");
                }
                // The same command ID is checked again in ResultCallback against the dwCmdID of
                // the returned structure.
                uint cmdId = 0x0000F580;
                SRILDEVSPECIFIC param = new SRILDEVSPECIFIC();

                // The struct holds two uints, so Marshal.SizeOf gives 8: cbSize is 8, and the
                // buffer carries dwCmdID in bytes 0 to 3 and cbSize in bytes 4 to 7.
                param.cbSize = (uint)Marshal.SizeOf(param);

                param.dwCmdID = cmdId;

                // The struct passes through unmanaged memory only to obtain its raw bytes, because
                // RIL_DevSpecific takes a byte array.
                IntPtr ptrParam = Marshal.AllocHGlobal(Marshal.SizeOf(param));

                Marshal.StructureToPtr(param, ptrParam, false);

                byte[] bytes = new byte[Marshal.SizeOf(param)];

                // Copies data from a managed object to an unmanaged memory pointer.
                Marshal.Copy(ptrParam, bytes, 0, Marshal.SizeOf(param));

                // The return value is stored for ResultCallback to match against; the version
                // itself is delivered later through the callback.
                _hrDevSpecific = delegate_RIL_DevSpecific.Invoke(_hRil, IntPtr.Zero, bytes, param.cbSize);

                LogManagerNameSpace.LogManager.Instance.Log(string.Format("RilHelper - GetPhoneVersion - _hrDevSpecific = 0x{0:x}", _hrDevSpecific));

                // Waits in 150 ms steps, with the check after each sleep, and gives up once retry
                // passes 4. That means at most six sleeps, 900 ms, before moving on. Because
                // strPHONEVERSION is never cleared, a later call exits after the first sleep.
                int retry = 0;
                while (true)
                {
                    System.Threading.Thread.Sleep(150);
                    if(strPHONEVERSION != "" || retry > 4)
                    {
                        break;
                    }
                    retry = retry + 1;
                    LogManagerNameSpace.LogManager.Instance.Log("RilHelper - GetPhoneVersion - Try Get PhoneVersion -  TRY COUNT : " + retry.ToString());

                }

                DeInitialize();

                Marshal.FreeHGlobal(ptrParam);

                result = strPHONEVERSION;
            }
            catch (Exception ex)
            {
                LogManagerNameSpace.LogManager.Instance.Log("RilHelper - GetPhoneVersion - ex = " + ex.Message);
                result = "N";
            }

            LogManagerNameSpace.LogManager.Instance.Log("RilHelper - GetPhoneVersion - result = " + result);

            return result;
        }

        #region Structure
        /// <summary>
        /// Sequential layout matches the native struct field by field; CharSet has no effect here
        /// because no field is a string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SRILDEVSPECIFIC
        {
            public uint dwCmdID;
            public uint cbSize;
        }

        /// <summary>
        /// With sequential layout, szSW starts at byte 8 and the 17-byte szModelId ends at 153.
        /// PRLNAMCount is then padded to 156, giving 284 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SRILMEVERSION
        {
            public uint dwCmdID;
            public uint cbSize;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] szSW;		// Max size is 32 byte including NULL

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] szHW;		// Max size is 32 byte including NULL
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] szCal;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] szProduct;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public byte[] szModelId;

            public uint PRLNAMCount;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
            public byte[] szPRLNAM;			// Max size is 60 byte including NULL
            public uint ERINAMCount;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
            public byte[] szERINAM;			// Max size is 60 byte including NULL
        }
        #endregion Structure

        // callback functions
        public void ResultCallback(IntPtr hRil, uint dwCode, IntPtr usersContext, IntPtr lpData, uint cbData, IntPtr lpParam)
        {
            // Everything is wrapped so that no exception escapes back into the native caller;
            // failures are only logged.
            try
            {
                // The first Int32 at usersContext is compared with the stored request results to
                // tell which call this answer belongs to.
                int hrCmdId = Marshal.ReadInt32(usersContext);

                LogManagerNameSpace.LogManager.Instance.Log("RilHelper - ResultCallback - dwCode = " + dwCode + ",  hrCmdId = "+ hrCmdId);
               
                // Results with any other code are logged and otherwise ignored, which leaves
                // strPHONEVERSION unchanged so the poll runs to its limit.
                if (dwCode == (uint)RILRESULTENUM.RIL_RESULT_OK)
                {
                    LogManagerNameSpace.LogManager.Instance.Log("RilHelper - ResultCallback - RIL_RESULT_OK");
                    if (hrCmdId == _hrDevSpecific)
                    {
                        LogManagerNameSpace.LogManager.Instance.Log("RilHelper - ResultCallback -_hrDevSpecific");
                        // Copies the answer out of native memory using the SRILMEVERSION layout;
                        // only szSW is used from it.
                        SRILMEVERSION data = (SRILMEVERSION)Marshal.PtrToStructure(lpData, typeof(SRILMEVERSION));
                        uint dwCmdId = 0x0000F580;
                        // An answer for a different command leaves the version untouched.
                        if (data.dwCmdID != dwCmdId)
                        {
                            LogManagerNameSpace.LogManager.Instance.Log("RilHelper - ResultCallback -_hrDevSpecific return");
                            return;
                        }
                        // Built in a local and stored once, so the polling loop never sees part of
                        // it. Each byte becomes the char with the same code, 0 to 255, so the 32
                        // bytes give a 32-char string before trimming.
                        string version = "";
                        foreach (var item in data.szSW)
                        {
                            version += Convert.ToChar(item).ToString();
                        }

                        // Removes NULs only at the ends: a 10-character version followed by 22 NUL
                        // bytes becomes 10 characters.
                        strPHONEVERSION = version.Trim(new char[] { '\0' });

                        LogManagerNameSpace.LogManager.Instance.Log("RilHelper - ResultCallback - strPHONEVERSION = " + strPHONEVERSION + ", length = "+strPHONEVERSION.Length);
                    }
                    else if (hrCmdId == _hrGetDeviceInfo)
                    {
                        // Read as a UTF-16 string up to the first NUL.
                        strIMEISVN = Marshal.PtrToStringUni(lpData);
                    }
                }
                
                LogManagerNameSpace.LogManager.Instance.Log("RilHelper - ResultCallback - End");
            }
            catch (Exception ex)
            {
                LogManagerNameSpace.LogManager.Instance.Log(ex.Message);
            }
        }

        //To get a notification from the RIL, the client passes a callback to the RIL in the RIL_Initialize call.
        public void NotifyCallback(IntPtr hRIL, uint dwCode, IntPtr lpData, uint cbData, IntPtr lpParam)
        {
        }

        /// <summary>
        /// The runtime runs the type initializer only once, so concurrent first reads of Instance
        /// get the same object.
        /// </summary>
        private class Nested
        {
            // Explicit static constructor to tell C# compiler
            // not to mark type as beforefieldinit
            static Nested(){}
            internal static readonly RilHelper instance = new RilHelper();
        }

    }
}
