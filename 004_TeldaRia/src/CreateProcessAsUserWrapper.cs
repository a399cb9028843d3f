/*
 * Finds an active Terminal Services session through the WTS API and either returns that session's
 * user token or starts a process under it with CreateProcessAsUser. Both public methods enumerate
 * the sessions, walk the returned array of WTS_SESSION_INFO records and pick the first Active
 * session whose token can be queried. Both free the array with WTSFreeMemory before returning.
 * LaunchChildProcess closes every handle it opens, while OpenCurrentUserToken hands its token to
 * the caller.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace TeldaRia
{
    class CreateProcessAsUserWrapper
    {
        private const Int32 WTS_CURRENT_SERVER_HANDLE = 0x00000000;

        /// <summary>
        /// Members rely on their declared order for the values 0 through 9, which must match the
        /// native state values read from each session record.
        /// </summary>
        private enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        /// <summary>
        /// Field order and types follow the native startup structure, and cb must hold its
        /// marshaled size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct STARTUPINFO
        {
            public int cb;
            public String lpReserved;
            public String lpDesktop;
            public String lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// STARTF_USESHOWWINDOW makes the child honor wShowWindow, which LaunchChildProcess sets to
        /// SW_HIDE when cmdShow is false.
        /// </summary>
        static int STARTF_USESHOWWINDOW = 0x00000001;
        static int SW_HIDE = 0;
        static int SW_SHOW = 5;


        /// <summary>
        /// Marshaled from each entry of the enumeration buffer. With sequential layout it is 24
        /// bytes in a 64-bit process: a 4-byte ID, 4 bytes of padding, an 8-byte string pointer, a
        /// 4-byte state and 4 bytes of padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct WTS_SESSION_INFO
        {
            public UInt32 SessionID;

            [MarshalAs(UnmanagedType.LPTStr)]
            public String pWinStationName;

            public WTS_CONNECTSTATE_CLASS State;
        }


        [DllImport("WTSAPI32.DLL", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool WTSEnumerateSessions(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.U4)] UInt32 Reserved,
            [MarshalAs(UnmanagedType.U4)] UInt32 Version,
            ref IntPtr ppSessionInfo,
            [MarshalAs(UnmanagedType.U4)] ref UInt32 pSessionInfoCount);

        [DllImport("WTSAPI32.DLL", SetLastError = true, CharSet = CharSet.Auto)]
        static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("WTSAPI32.DLL", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool WTSQueryUserToken(UInt32 sessionId, out IntPtr Token);


        [DllImport("ADVAPI32.DLL", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool CreateProcessAsUser(
            IntPtr hToken,
            String lpApplicationName,
            String lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            UInt32 dwCreationFlags,
            String lpEnvironment,
            String lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("ADVAPI32.DLL", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool ImpersonateLoggedOnUser(IntPtr hToken);

        [DllImport("ADVAPI32.DLL", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool RevertToSelf();

        [DllImport("KERNEL32.DLL", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr hHandle);



        /// <summary>
        /// Returns the token of the first active session for which WTSQueryUserToken succeeds. It
        /// returns IntPtr.Zero when enumeration fails or no session is Active. The token is not
        /// closed here, so the caller must release it with CloseHandle.
        /// </summary>
        public static IntPtr OpenCurrentUserToken()
        {
            IntPtr pSessionInfo = IntPtr.Zero;
            UInt32 dwSessionCount = 0;
            UInt32 sessionID = 0;

            IntPtr hUserToken = IntPtr.Zero;

            // Reserved must be 0 and Version must be 1. On success pSessionInfo points to
            // dwSessionCount consecutive records that must be freed with WTSFreeMemory.
            if (WTSEnumerateSessions(
                    (IntPtr)WTS_CURRENT_SERVER_HANDLE,
                    0,
                    1,
                    ref pSessionInfo,
                    ref dwSessionCount)
                )
            {
                for (var i = 0; i < (int)dwSessionCount; i++)
                {
                    // Entry i sits at i times the record size from the start of the buffer, so
                    // entry 2 is at byte 48 with the 24-byte record of a 64-bit process.
                    WTS_SESSION_INFO session_info = (WTS_SESSION_INFO)Marshal.PtrToStructure(pSessionInfo + i * Marshal.SizeOf(typeof(WTS_SESSION_INFO)), typeof(WTS_SESSION_INFO));
                    if (session_info.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                    {
                        if (WTSQueryUserToken(session_info.SessionID, out hUserToken))
                        {
                            sessionID = session_info.SessionID;
                            // The buffer is freed before this early return, because each exit path
                            // must release it exactly once.
                            WTSFreeMemory(pSessionInfo);
                            return hUserToken;
                        }
                        else
                        {
                            Logger.Error("OpenCurrentUserToken - WTSQueryUserToken failed!");
                        }
                    }
                }

                WTSFreeMemory(pSessionInfo);

                if (sessionID == 0)
                {
                    Logger.Verbose("OpenCurrentUserToken - No Active Session");
                }

                return hUserToken;
            }
            else
            {
                Logger.Error("OpenCurrentUserToken - TSEnumerateSessions failed!");
            }

            return hUserToken;
        }

        /// <summary>
        /// Starts ChildProcName with arg in the first active session whose token can be queried and
        /// returns the new process ID. It returns 0 when enumeration fails, no session qualifies or
        /// process creation fails. Only that first session is tried: the loop breaks after it
        /// whether or not the process started.
        /// </summary>
        public static UInt32 LaunchChildProcess(string ChildProcName, string arg, bool cmdShow = true)
        {
            IntPtr pSessionInfo = IntPtr.Zero;
            UInt32 dwSessionCount = 0;
            UInt32 sessionID = 0;
            UInt32 pid = 0;

            if (WTSEnumerateSessions(
                    (IntPtr)WTS_CURRENT_SERVER_HANDLE,
                    0,
                    1,
                    ref pSessionInfo,
                    ref dwSessionCount)
                )
            {
                for (var i = 0; i < (int)dwSessionCount; i++)
                {
                    WTS_SESSION_INFO session_info = (WTS_SESSION_INFO)Marshal.PtrToStructure(pSessionInfo + i * Marshal.SizeOf(typeof(WTS_SESSION_INFO)), typeof(WTS_SESSION_INFO));
                    if (session_info.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                    {
                        IntPtr hUserToken = IntPtr.Zero;
                        if (WTSQueryUserToken(session_info.SessionID, out hUserToken))
                        {
                            PROCESS_INFORMATION procInfo;
                            STARTUPINFO startInfo = new STARTUPINFO();

                            startInfo.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                            // With cmdShow true, the zeroed defaults leave the window state up to
                            // the child.
                            if (!cmdShow)
                            {
                                startInfo.dwFlags = STARTF_USESHOWWINDOW;
                                startInfo.wShowWindow = (short)SW_HIDE;
                            }
                            // lpApplicationName is null, so the program comes from the first token
                            // of the command line: ChildProcName "a.exe" and arg "-x" give "a.exe
                            // -x". A path containing spaces therefore needs quotes from the
                            // caller. No environment block is passed, and the creation flags are
                            // 0.
                            if (CreateProcessAsUser(hUserToken,
                                null, ChildProcName + " " + arg,
                                IntPtr.Zero, IntPtr.Zero,
                                false, 0,
                                null, null, ref startInfo, out procInfo))
                            {
                                Logger.Info("LaunchChildProcess - CreateProcessAsUser successful! - arg = " + arg + " | pid = " + procInfo.dwProcessId);

                                // The thread and process handles are not needed once the ID is
                                // read, so both are closed at once. The token is closed right
                                // after, whether creation succeeded or failed.
                                CloseHandle(procInfo.hThread);
                                CloseHandle(procInfo.hProcess);

                                pid = (UInt32)procInfo.dwProcessId;
                            }
                            else
                            {
                                Logger.Error("LaunchChildProcess - CreateProcessAsUser failed! error = " + Marshal.GetLastWin32Error());
                            }

                            CloseHandle(hUserToken);

                            break;
                        }
                        else
                        {
                            Logger.Error("LaunchChildProcess - WTSQueryUserToken failed!");
                        }
                    }
                }

                WTSFreeMemory(pSessionInfo);

                // pid stays 0 both when no token was obtained and when creation failed, so this
                // message appears in both cases.
                if (pid == 0)
                {
                    Logger.Info("LaunchChildProcess - No Active Session");
                }

                return pid;
            }
            else
            {
                Logger.Error("LaunchChildProcess - TSEnumerateSessions failed!");
            }

            return 0;
        }
    }
}
