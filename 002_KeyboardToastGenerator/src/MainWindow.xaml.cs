/*
 * Shows one Windows toast notification, chosen by command-line words, by sending toast XML to an
 * app service in the package whose family name is in mGalaxySetting, then ends the application.
 * The constructor runs CheckCmdArg, which sets the static mToastType and mPhoneNumber and returns
 * an id. It then queues ToastStart on the dispatcher, so that state is in place before any toast
 * is built. ToastStart checks that the package is present and tries to register a staged copy. It
 * prepares the data folder, copies the embedded icons there when needed, then calls
 * UseAppserviceForFirmware or UseAppservice once a second until one reports success. Firmware
 * texts come from a resource file in a driver-store folder, while all other texts come from this
 * assembly's embedded resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.Data.Json;
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;
using Windows.Networking.Connectivity;
using Windows.UI.Notifications;
using Microsoft.Win32;
using Windows.Management.Deployment;

namespace KeyboardToastGenerator
{ 
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Id returned by CheckCmdArg. Null means no toast is sent. Otherwise it serves as the
        /// resource key prefix, or as the Owner sent with a clear request.
        /// </summary>
        private string mCmdArg;
        /// <summary>
        /// Selects which builder ToastStart calls and which texts, icon and actions go into the
        /// XML. CheckCmdArg maps DFUFAIL, INSTALL and FWFAIL to members with Enum.Parse by name, so
        /// those member names must stay spelled as the command words.
        /// </summary>
        private enum ToastTypes
        {
            NONE = 0,
            NORMAL = 2,
            START,          //3
            COMPLETE,       //4
            DISCONNECT,     //5
            NETWORK,        //6
            BATTERY,        //7
            CLEAR,          //8
            ACTIVATED,      //9
            WIFI,           //10
            DFUFAIL,        //11
            INSTALL,        //12
            FWFAIL          //13        
        };
        /// <summary>
        /// Base folder for the copied icons and the ToastLogs folder. File names are appended to it
        /// directly in FlushIcons and UseAppservice, so the trailing slash is needed. It also makes
        /// Path.GetDirectoryName in IsIconFlushed return this folder itself rather than its parent.
        /// </summary>
        private static string mKeyboardToastGeneratorPath = "C:/ProgramData/KeyboardToastGenerator/";
        /// <summary>
        /// Icon file names, each embedded under the relative "Icons/" resource path and copied
        /// under the same name into mKeyboardToastGeneratorPath. IsIconFlushed requires all of them
        /// to exist.
        /// </summary>
        private static string[] gIconList = new string[]
        {
            "ACTIVATED.png",  "ACTIVATING.png", "NOSIM.png", "NONVZWSIM.png"
        };
        /// <summary>
        /// Set only by the nine-entry ACTIVATED case in CheckCmdArg, from args[2] and args[3]
        /// joined by one space. UseAppservice reads it.
        /// </summary>
        private static string mPhoneNumber = null;
        /// <summary>
        /// Written by CheckCmdArg and read by both toast builders. It stays NONE when no branch
        /// matches.
        /// </summary>
        private static ToastTypes mToastType = ToastTypes.NONE;
        /// <summary>
        /// Package family name with three uses: the tail of the Staged registry path, the name
        /// compared against the user's installed packages, and the PackageFamilyName of the app
        /// service connection.
        /// </summary>
        private static string mGalaxySetting = "QUAVILORELECTRONICSCoLtd.GalaxyBook_wyx1vj98g3asy";

        

        /// <summary>
        /// Looks up ID + "_OWNER" in the embedded resource set. For example, ID "WIFI" reads key
        /// "WIFI_OWNER". ResourceManager.GetString returns null for an absent key, and the result
        /// becomes the Owner entry of the message.
        /// </summary>
        private string QueryResourceString_Owner(string ID)
        {
            System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("KeyboardToastGenerator.Properties.Resources", typeof(MainWindow).Assembly);
            string ownerID = ID + "_OWNER";
            string resultString = resourceManager.GetString(ownerID);
            return resultString;
        }

        /// <summary>
        /// Same lookup with the "_TITLE" suffix. A null result leaves the title text out of the
        /// toast.
        /// </summary>
        private string QueryResourceString_Title(string ID)
        {
            System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("KeyboardToastGenerator.Properties.Resources", typeof(MainWindow).Assembly);
            string titleID = ID + "_TITLE";
            string resultString = resourceManager.GetString(titleID);

            return resultString;
        }

        /// <summary>
        /// Same lookup with the "_DESC" suffix. UseAppservice also calls it with "ACTIVATED_1",
        /// which reads "ACTIVATED_1_DESC".
        /// </summary>
        private string QueryResourceString_Desc(string ID)
        {
            System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("KeyboardToastGenerator.Properties.Resources", typeof(MainWindow).Assembly);
            string descID = ID + "_DESC";
            string resultString = resourceManager.GetString(descID);

            return resultString;
        }

        /// <summary>
        /// Same lookup with the "_ICON" suffix. The value is used as the image src, with the base
        /// folder prefixed for every type except NETWORK.
        /// </summary>
        private string QueryResourceString_Icon(string ID)
        {
            System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("KeyboardToastGenerator.Properties.Resources", typeof(MainWindow).Assembly);
            string iconID = ID + "_ICON";
            string resultString = resourceManager.GetString(iconID);

            return resultString;
        }

        /// <summary>
        /// Reads a firmware string from Resources files under ToastLanguageResources in the
        /// driver-store folder matching the pattern. When several folders match, it uses the one
        /// with the latest creation time. If nothing matches, FolderEntries[0] throws
        /// IndexOutOfRangeException. UseAppserviceForFirmware catches that and returns true, so no
        /// toast is sent and no retry follows.
        /// </summary>
        private string QueryResource_FW_String(string ID)
        {
            string[] FolderEntries = Directory.GetDirectories(@"C:\Windows\System32\DriverStore\FileRepository", "keyboardfwupdateservice.inf_arm64_*");
            int iCount = FolderEntries.Length;
            string recentFolder = FolderEntries[0];
            System.DateTime recentTime = Directory.GetCreationTime(FolderEntries[0]);

            LogMessageToFile("Folder " + FolderEntries[0]);
            for (int i = 1; i < iCount; i++)
            {
                LogMessageToFile("\n Folder: " + FolderEntries[i]);
                System.DateTime filetime = Directory.GetCreationTime(FolderEntries[i]);
                // Compare returns a negative value when recentTime is earlier than filetime, so a
                // later folder replaces the candidate. On equal times, the folder listed first is
                // kept.
                int value = DateTime.Compare(recentTime, filetime);
                if (value < 0)
                {
                    recentFolder = FolderEntries[i];
                    recentTime = filetime;                    
                }
            }

            LogMessageToFile("\n Last Folder: " + recentFolder);
            string baseName = "Resources";
            string root = recentFolder + "\\ToastLanguageResources";
            // A file-based manager looks in root for Resources.resources and culture-named
            // variants. GetString(ID) without a culture resolves against the current UI culture,
            // with fallback to the neutral file.
            System.Resources.ResourceManager resourceManager = System.Resources.ResourceManager.CreateFileBasedResourceManager(baseName, root, null);
            string resultString = resourceManager.GetString(ID);

            return resultString;
        }

        /// <summary>
        /// Returns true only when the current user's subkey named by key already holds an
        /// IconFlashed value. Otherwise it creates the key if needed, writes IconFlashed = 1 and
        /// returns false. So the first call for a user returns false and later calls return true.
        /// On an exception, the value returned is whatever retValue held at that point.
        /// </summary>
        private bool IsIconFlashRegistry()
        {
            bool retValue = true;

            try
            {
                Microsoft.Win32.RegistryKey hkcu = null;
                Microsoft.Win32.RegistryKey quavilorKey = null;

                string key = "Quavilor";

                // Opens the current-user hive, so the marker is per user.
                hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                // Opened writable so SetValue can add the marker to an existing key without
                // reopening it.
                quavilorKey = hkcu.OpenSubKey(key, true);

                if (quavilorKey != null)
                {
                    int val = (int)quavilorKey.GetValue("IconFlashed", -1);
                    if (val == -1)
                    {
                        retValue = false;
                    }
                }
                else
                {
                    // CreateSubKey returns a writable key, which the SetValue below relies on when
                    // the key did not exist.
                    quavilorKey = hkcu.CreateSubKey(key);
                    retValue = false;
                }

                // The marker is written here, before any icon is copied. ToastStart calls
                // FlushIcons right after a false return, in the same run.
                if (!retValue)
                {
                    quavilorKey.SetValue("IconFlashed", 1);
                    LogMessageToFile("ToastIcon Registry Flushed");
                }

                if (hkcu != null)
                {
                    hkcu.Close();
                    hkcu.Dispose(); // even if you close it, lets get rid of it in case the close method doesn't actually get rid of it
                }

                if (quavilorKey != null)
                {
                    quavilorKey.Close();
                    quavilorKey.Dispose(); // even if you close it, lets get rid of it in case the close method doesn't actually get rid of it
                }
            }
            catch (Exception ex)
            {
                LogMessageToFile("ex = " + ex.Message);
            }

            return retValue;
        }

        /// <summary>
        /// Returns true only if every name in gIconList exists as a file in the base folder. It
        /// stops at the first missing one. For example, if only the first three icons exist, the
        /// fourth check fails and the result is false.
        /// </summary>
        private bool IsIconFlushed()
        {
            bool bRet = true;
            int iCount = gIconList.GetLength(0);
            string dir = Path.GetDirectoryName(mKeyboardToastGeneratorPath);

            for (int i = 0; i < iCount; i++)
            {
                string iconName = Path.Combine(dir, gIconList[i]);

                if (!File.Exists(iconName))
                {
                    bRet = false;
                    break;
                }
            }

            return bRet;
        }

        /// <summary>
        /// Copies each embedded Icons/&lt;name&gt; resource into the base folder, overwriting any
        /// file of the same name. Exceptions are logged and end the loop, so icons after a failing
        /// one are not written in that call. A later run copies them again when IsIconFlushed sees
        /// one missing.
        /// </summary>
        private void FlushIcons()
        {
            try
            {
                int iCount = gIconList.GetLength(0);

                for (int i = 0; i < iCount; i++)
                {
                    // GetResourceStream resolves the relative URI against the application's
                    // resources. The returned object's Stream is read whole into buf below.
                    System.IO.Stream stream = System.Windows.Application.GetResourceStream(new Uri("Icons/" + gIconList[i], UriKind.Relative)).Stream;

                    if (stream != null)
                    {
                        byte[] buf = new byte[stream.Length];

                        stream.Read(buf, 0, buf.Length);

                        // FileMode.Create truncates an existing file, so a stale icon is replaced
                        // rather than appended to.
                        using (var fs = new FileStream(mKeyboardToastGeneratorPath + gIconList[i], System.IO.FileMode.Create))
                        {
                            var bw = new BinaryWriter(fs);
                            bw.Write(buf);
                            bw.Close();
                            fs.Close();
                        }

                        stream.Close();
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogMessageToFile("ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Maps command-line words to a toast type and returns the id to use.
        /// Environment.GetCommandLineArgs puts the program path in args[0], so argCount 2 means one
        /// user word. An eight-entry line with "CLEAR" in args[2] returns args[1], and a nine-entry
        /// line always returns args[1] as ACTIVATED. Any other count, or eight entries without
        /// CLEAR, returns null, and then the constructor starts nothing.
        /// </summary>
        public string CheckCmdArg()
        {
            string[] args = Environment.GetCommandLineArgs();
            LogMessageToFile("Toast Cmd Args count is " + args.Count<string>());

            int argCount = args.Count<string>();

            if (argCount == 1)
            {
                if (args[0] == "START")
                {
                    mToastType = ToastTypes.START;
                    LogMessageToFile("Toast Type is START");
                    return args[0];
                }
                else if (args[0] == "COMPLETE")
                {
                    mToastType = ToastTypes.COMPLETE;
                    LogMessageToFile("Toast Type is COMPLETE");
                    return args[0];
                }
                else if (args[0] == "DISCONNECT")
                {
                    mToastType = ToastTypes.DISCONNECT;
                    LogMessageToFile("Toast Type is DISCONNECT");
                    return args[0];
                }
                else if (args[0] == "NETWORK")
                {
                    mToastType = ToastTypes.NETWORK;
                    LogMessageToFile("Toast Type is NETWORK");
                    return args[0];
                }
                else if (args[0] == "BATTERY")
                {
                    mToastType = ToastTypes.BATTERY;
                    LogMessageToFile("Toast Type is NETWORK");
                    return args[0];
                }
                else if (args[0] == "DFUFAIL")
                {
                    mToastType = ToastTypes.DFUFAIL;
                    LogMessageToFile("Toast Type is DFUFAIL");
                    return args[0];
                }
                else if (args[0] == "INSTALL")
                {
                    mToastType = ToastTypes.INSTALL;
                    LogMessageToFile("Toast Type is INSTALL");
                    return args[0];
                }
                else if (args[0] == "FWFAIL")
                {
                    mToastType = ToastTypes.FWFAIL;
                    LogMessageToFile("Toast Type is FWFAIL");
                    return args[0];
                }
            }

            // With one user argument, the eight firmware words are matched first. Only a word that
            // none of them match falls through to the next block.
            if (argCount == 2)
            {
                int idx = 1;

                if (args[idx] == "START")
                {
                    mToastType = ToastTypes.START;
                    LogMessageToFile("Toast Type is START");
                    return args[idx];
                }
                else if (args[idx] == "COMPLETE")
                {
                    mToastType = ToastTypes.COMPLETE;
                    LogMessageToFile("Toast Type is COMPLETE");
                    return args[idx];
                }
                else if (args[idx] == "DISCONNECT")
                {
                    mToastType = ToastTypes.DISCONNECT;
                    LogMessageToFile("Toast Type is DISCONNECT");
                    return args[idx];
                }
                else if (args[idx] == "NETWORK")
                {
                    mToastType = ToastTypes.NETWORK;
                    LogMessageToFile("Toast Type is NETWORK");
                    return args[idx];
                }
                else if (args[idx] == "BATTERY")
                {
                    mToastType = ToastTypes.BATTERY;
                    LogMessageToFile("Toast Type is NETWORK");
                    return args[idx];
                }
                else if (args[idx] == "DFUFAIL" || args[idx] == "INSTALL" || args[idx] == "FWFAIL")
                {
                    // The three words equal member names, so Enum.Parse turns "INSTALL" into
                    // ToastTypes.INSTALL.
                    mToastType = (ToastTypes)Enum.Parse(typeof(ToastTypes), args[idx]);
                    LogMessageToFile("Toast Type is " + args[idx]);
                    return args[idx];
                }
            }

            // Reached only by words that none of the branches above matched. Every such single
            // word returns itself, so the constructor's "CPCrash" check and the resource lookups
            // see the raw word.
            if (argCount == 2)
            {
                if (args[1] == "NETWORKSETTING")
                {
                    // NETWORKSETTING shares NETWORK's type but returns its own id. ToastStart uses
                    // that id to send it through UseAppservice with the "NETWORKSETTING_*"
                    // resources.
                    mToastType = ToastTypes.NETWORK;
                    LogMessageToFile("Toast Type is NETWORK");

                    return args[1];
                }
                else if (args[1] == "WIFI")
                {
                    mToastType = ToastTypes.WIFI;
                    LogMessageToFile("Toast Type is WIFI");

                    return args[1];
                }
                else
                {
                    // Any other word, such as "CPCrash", becomes NORMAL and is returned unchanged
                    // as the resource key prefix.
                    mToastType = ToastTypes.NORMAL;
                    LogMessageToFile("Toast Type is NORMAL");

                    return args[1];
                }
            }
            else if (argCount == 8)
            {
                if (args[2] == "CLEAR")
                {
                    mToastType = ToastTypes.CLEAR;
                    LogMessageToFile("Toast Type is CLEAR");

                    // args[1] becomes the id, which UseAppservice or UseAppserviceForFirmware
                    // sends as the Owner whose notifications are to be cleared.
                    return args[1];
                }
            }
            else if (argCount == 9)
            {
                // The nine-entry form is accepted without inspecting its words. For example,
                // args[2] "555" and args[3] "0100" give mPhoneNumber "555 0100".
                mToastType = ToastTypes.ACTIVATED;
                mPhoneNumber = args[2] + " " + args[3];
                LogMessageToFile("Toast Type is ACTIVATED. Phone Number is " + mPhoneNumber);

                return args[1];
            }

            return null;
        }

        /// <summary>
        /// Attempts to register the staged package. It reads the first subkey under the HKLM Staged
        /// key for mGalaxySetting, takes its Path value and passes it to
        /// PackageManager.RegisterPackageAsync when that file exists. All failures are logged and
        /// swallowed, so ToastStart continues either way.
        /// </summary>
        async private Task EnsureAppserviceInstall()
        {
            try
            {
                RegistryKey hklm = null;
                RegistryKey software = null;
                RegistryKey appx = null;

                string pathName = "C:\\Program Files\\WindowsApps";
                string key = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Appx\\AppxAllUserStore\\Staged\\" + mGalaxySetting;
                // The 64-bit view is forced so the lookup reaches the same Appx store regardless
                // of the process bitness.
                hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                software = hklm.OpenSubKey(key);

                if (software != null)
                {
                    LogMessageToFile("Galaxy Settings found in Staged Registry - Try Install");

                    string[] KeyNames = software.GetSubKeyNames();

                    if (KeyNames.Length > 0)
                    {
                        // Only the first subkey name is used. If the Path value is absent,
                        // pathName becomes null, and File.Exists(null) returns false, so the
                        // not-found branch is logged.
                        appx = software.OpenSubKey(KeyNames[0]);
                        pathName = (string)appx.GetValue("Path");

                        if (File.Exists(pathName))
                        {                          
                            var man = new PackageManager();
                            LogMessageToFile("Try RegisterPackageAsync");
                            // The absolute file path becomes a file URI. DeploymentOptions.None
                            // registers without extra deployment flags.
                            await man.RegisterPackageAsync(new Uri(pathName), null, DeploymentOptions.None);
                            LogMessageToFile("Try RegisterPackageAsync - done");
                        }
                        else
                        {
                            LogMessageToFile("Galaxy Settings NOT found in Program Files\\WindowsApps");
                        }
                    }
                }
                else
                {
                    LogMessageToFile("Galaxy Settings NOT found in Staged Registry");
                }

                if (hklm != null)
                {
                    hklm.Close();
                    hklm.Dispose(); // even if you close it, lets get rid of it in case the close method doesn't actually get rid of it
                }

                if (software != null)
                {
                    software.Close();
                    software.Dispose(); // even if you close it, lets get rid of it in case the close method doesn't actually get rid of it
                }

                if (appx != null)
                {
                    appx.Close();
                    appx.Dispose(); // even if you close it, lets get rid of it in case the close method doesn't actually get rid of it
                }

                hklm = null;
                software = null;
                appx = null;
            }
            catch (Exception ex)
            {
                LogMessageToFile("ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true if the package is present either way: staged for all users (HKLM Staged key
        /// exists), or installed for the current user's SID with a family name equal ignoring case.
        /// It has no try block, so an exception from the package query or registry escapes to
        /// ToastStart.
        /// </summary>
        private bool CheckGalaxySettingInstalled()
        {
            var pkgMgr = new Windows.Management.Deployment.PackageManager();
            IEnumerable<Package> itemsInstalled = pkgMgr.FindPackagesForUser(WindowsIdentity.GetCurrent().User.Value);
            bool bRet = false;

            RegistryKey hklm = null;
            RegistryKey software = null;
            string key = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Appx\\AppxAllUserStore\\Staged\\" + mGalaxySetting;  // Staged Registry
            hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            software = hklm.OpenSubKey(key);

            if (software != null)
            {
                bRet = true;
                LogMessageToFile("CheckGalaxySettingInstalled - Galaxy Settings Found in Registry ");
            }

            foreach (var it in itemsInstalled)
            {
                // ToLower on both sides makes the match case-insensitive. For example, "abc_XYZ"
                // matches "ABC_xyz".
                if (it.Id.FamilyName.ToLower() == mGalaxySetting.ToLower())
                {
                    bRet = true;
                    LogMessageToFile("CheckGalaxySettingInstalled - Galaxy Settings Found in install packages");
                    break;
                }
            }

            if (!bRet)
            {
               LogMessageToFile("CheckGalaxySettingInstalled - Galaxy Settings NOT Found");
            }

            if (hklm != null)
            {
                hklm.Close();
                hklm.Dispose(); // even if you close it, lets get rid of it in case the close method doesn't actually get rid of it
            }

            if (software != null)
            {
                software.Close();
                software.Dispose(); // even if you close it, lets get rid of it in case the close method doesn't actually get rid of it
            }

            return bRet;
        }

        /// <summary>
        /// Sends one firmware-related toast, or a clear request, to the app service and reports
        /// whether it was accepted. It returns false, meaning retry, when the connection fails to
        /// open, when the response status is not Success, when Status is neither OK nor Fail, or
        /// when Fail carries "Can not make Notification". Any exception is logged and returns true,
        /// which stops ToastStart's retry loop.
        /// </summary>
        async private Task<bool> UseAppserviceForFirmware(string ID)
        {
            bool isSendSuccess = true;
            try
            {
                LogMessageToFile("UseAppservice In");

                using AppServiceConnection _conn = new AppServiceConnection();
                _conn.AppServiceName = "com.galaxysetting.service";
                _conn.PackageFamilyName = mGalaxySetting;

                var status = await _conn.OpenAsync();
                if (status != AppServiceConnectionStatus.Success)
                {
                    LogMessageToFile("AppServiceConnectionStatus was failed");
                    return false;
                }

                ValueSet valueSet = new ValueSet();
                var keyStr = @"<APP_SERVICE_KEY>";

                // A clear request carries the caller's id as Owner and the literal "clear" in
                // place of toast XML.
                if (mToastType == ToastTypes.CLEAR)
                {
                    valueSet.Add("Key", keyStr);
                    valueSet.Add("Owner", ID);
                    valueSet.Add("XmlInfo", "clear");
                }
                else
                {
                    
                    var toastXml = "";
                    toastXml = "<toast";
                    toastXml += ">";
                    toastXml += "<visual> <binding template = \"ToastGeneric\" >";
                    LogMessageToFile("toastXml : " + mToastType);                    

                    string txt1;
                    string[] txtArray;

                    switch(mToastType)
                    {
                        case ToastTypes.START:
                            txt1 = QueryResource_FW_String("FW_update_start");
                            // The separator is the four characters backslash, n, backslash, n, as
                            // stored in the resource text, not newline characters. For example, a
                            // resource value of A\n\nB yields "A" and "B" as two text lines. With
                            // no separator, txtArray has one element and txtArray[1] throws,
                            // ending in the catch.
                            txtArray = txt1.Split(new[] { "\\n\\n" }, StringSplitOptions.None);
                            toastXml += string.Concat("<text>", txtArray[0], "</text>");
                            toastXml += string.Concat("<text>", txtArray[1], "</text>");
                            break;
                        case ToastTypes.COMPLETE:
                            txt1 = QueryResource_FW_String("FW_update_complete");
                            toastXml += string.Concat("<text>", txt1, "</text>");
                            break;
                        case ToastTypes.DISCONNECT:
                            txt1 = QueryResource_FW_String("FW_error_disconnect");
                            txtArray = txt1.Split(new[] { "\\n\\n" }, StringSplitOptions.None);
                            toastXml += string.Concat("<text>", txtArray[0], "</text>");
                            toastXml += string.Concat("<text>", txtArray[1], "</text>");
                            break;
                        case ToastTypes.NETWORK:
                            txt1 = QueryResource_FW_String("FW_error_network");
                            txtArray = txt1.Split(new[] { "\\n\\n" }, StringSplitOptions.None);
                            toastXml += string.Concat("<text>", txtArray[0], "</text>");
                            toastXml += string.Concat("<text>", txtArray[1], "</text>");
                            break;
                        case ToastTypes.BATTERY:
                            txt1 = QueryResource_FW_String("FW_error_battery");
                            txtArray = txt1.Split(new[] { "\\n\\n" }, StringSplitOptions.None);
                            toastXml += string.Concat("<text>", txtArray[0], "</text>");
                            toastXml += string.Concat("<text>", txtArray[1], "</text>");
                            break;
                        case ToastTypes.DFUFAIL:
                            // DFUFAIL, INSTALL and FWFAIL use fixed English text instead of a
                            // resource lookup, so QueryResource_FW_String is not called for them.
                            toastXml += "<text>Enter DFU fail.</text>";
                            break;
                        case ToastTypes.INSTALL:
                            toastXml += "<text>Please install WinUsb driver.</text>";
                            break;
                        case ToastTypes.FWFAIL:
                            toastXml += "<text>Update FW fail.</text>";
                            toastXml += "<text>Check the keyboard's connection and restart service.</text>";
                            break;
                    }

                    toastXml += "</binding ></visual >";
                    toastXml += "</toast >";

                    valueSet.Add("Key", keyStr);
                    // Firmware toasts always send this fixed owner string, unlike UseAppservice,
                    // which reads the owner from resources.
                    valueSet.Add("Owner", "Quavilor");
                    valueSet.Add("XmlInfo", toastXml);

                    LogMessageToFile("toastXml : " + toastXml);
                }

                LogMessageToFile("SendMessageAsync In");
                AppServiceResponse response = await _conn.SendMessageAsync(valueSet);
                string result = "";
                LogMessageToFile("SendMessageAsync out");

                if (response.Status == AppServiceResponseStatus.Success)
                {
                    // Only the response's own Status entry decides the outcome. Result is read for
                    // logging, and for the Fail case to choose between retry and give-up.
                    if (response.Message["Status"] as string == "OK")
                    {
                        result = response.Message["Result"] as string;

                        LogMessageToFile("AppServiceResponseStatus is " + result);
                        isSendSuccess = true;
                    }
                    else if (response.Message["Status"] as string == "Fail")
                    {
                        result = response.Message["Result"] as string;
                        if (result == "Can not make Notification")
                        {
                            LogMessageToFile("Retry - SendMessageAsync Failure is " + response.Message["Result"]);
                            isSendSuccess = false;
                        }
                        else
                        {
                            LogMessageToFile("Not Retry - SendMessageAsync Failure is " + response.Message["Result"]);
                            // Any other failure text is treated as final, so the caller stops
                            // retrying even though nothing was shown.
                            isSendSuccess = true;
                        }
                    }
                    else
                    {
                        LogMessageToFile("Retry - SendMessageAsync Failure");
                        isSendSuccess = false;
                    }
                }
                else
                {

                    LogMessageToFile("Retry - SendMessageAsync Failure");
                    isSendSuccess = false;
                }
            }
            catch (Exception ex)
            {
                LogMessageToFile("ex = " + ex.Message);
            }
            return isSendSuccess;
        }

        /// <summary>
        /// Same protocol as UseAppserviceForFirmware, but the toast text, owner and icon come from
        /// the embedded resources keyed by ID.
        /// </summary>
        async private Task<bool> UseAppservice(string ID)
        {
            // Starts as true, so an exception caught below ends the caller's retry loop instead of
            // repeating it.
            bool isSendSuccess = true;
            try
            {
                LogMessageToFile("UseAppservice In");

                using AppServiceConnection _conn = new AppServiceConnection();
                _conn.AppServiceName = "com.galaxysetting.service";                
                _conn.PackageFamilyName = mGalaxySetting;

                var status = await _conn.OpenAsync();
                if (status != AppServiceConnectionStatus.Success)
                {
                    LogMessageToFile("AppServiceConnectionStatus was failed");
                    return false;
                }

                ValueSet valueSet = new ValueSet();
                var keyStr = @"<APP_SERVICE_KEY>";

                if (mToastType == ToastTypes.CLEAR)
                {
                    valueSet.Add("Key", keyStr);
                    valueSet.Add("Owner", ID);
                    valueSet.Add("XmlInfo", "clear");
                }
                else
                {
                    // Each lookup may return null, and a null title, description or icon is simply
                    // left out of the XML. The owner is sent as returned.
                    var owner_str = QueryResourceString_Owner(ID);
                    var title_string = QueryResourceString_Title(ID);
                    var desc_string = QueryResourceString_Desc(ID);
                    var img_src = QueryResourceString_Icon(ID);

                    var toastXml = "";
                    toastXml = "<toast";
                    toastXml += ">";
                    toastXml += "<visual> <binding template = \"ToastGeneric\" >";

                    if (img_src != null)
                    {
                        // A NETWORK icon value is used as the full src. For other types, the value
                        // is a file name under the base folder. For example, "a.png" becomes
                        // "C:/ProgramData/KeyboardToastGenerator/a.png", one of the files
                        // FlushIcons writes.
                        if (mToastType == ToastTypes.NETWORK)
                        {
                            toastXml += "<image placement = \"appLogoOverride\" src = \"" + img_src + "\" />";
                        }
                        else
                        {
                            toastXml += "<image placement = \"appLogoOverride\" src = \"" + mKeyboardToastGeneratorPath + img_src + "\" />";
                        }
                    }

                    if (title_string != null)
                    {
                        toastXml += "<text>" + title_string + "</text>";
                    }

                    if (desc_string != null)
                    {
                        // ACTIVATED appends the phone number and the ACTIVATED_1 description. For
                        // example, description "D", number "555 0100" and suffix "S" give "D 555
                        // 0100S". A missing suffix concatenates as empty.
                        if (mToastType == ToastTypes.ACTIVATED && mPhoneNumber != null)
                        {
                            string desc_num = "ACTIVATED_1";
                            toastXml += "<text>" + desc_string + " " + mPhoneNumber + QueryResourceString_Desc(desc_num) + "</text>";
                        }
                        else
                        {
                            toastXml += "<text>" + desc_string + "</text>";
                        }
                    }
                    toastXml += "</binding ></visual >";

                    // WIFI toasts get a single button, labelled by its content attribute, whose
                    // system activation dismisses the toast.
                    if (mToastType == ToastTypes.WIFI)
                    {
                        toastXml += "<actions><action activationType=\"system\" arguments=\"dismiss\" content=\"ok\"/></actions>";
                    }

                    toastXml += "</toast >";

                    valueSet.Add("Key", keyStr);
                    valueSet.Add("Owner", owner_str);
                    valueSet.Add("XmlInfo", toastXml);

                    LogMessageToFile("toastXml : " + toastXml);
                }

                LogMessageToFile("SendMessageAsync In");
                AppServiceResponse response = await _conn.SendMessageAsync(valueSet);
                string result = "";                
                LogMessageToFile("SendMessageAsync out");

                if (response.Status == AppServiceResponseStatus.Success)
                {
                    if (response.Message["Status"] as string == "OK")
                    {
                        // Same outcome rules as in UseAppserviceForFirmware: OK succeeds, Fail
                        // retries only on "Can not make Notification", and any other status
                        // retries.
                        result = response.Message["Result"] as string;

                        LogMessageToFile("AppServiceResponseStatus is " + result);
                        isSendSuccess = true;
                    }
                    else if (response.Message["Status"] as string == "Fail")
                    {
                        result = response.Message["Result"] as string;
                        if (result == "Can not make Notification")                        
                        {
                            LogMessageToFile("Retry - SendMessageAsync Failure is " + response.Message["Result"]);
                            isSendSuccess = false;
                        }
                        else
                        {
                            LogMessageToFile("Not Retry - SendMessageAsync Failure is " + response.Message["Result"]);
                            isSendSuccess = true;
                        }
                    }
                    else
                    {
                        LogMessageToFile("Retry - SendMessageAsync Failure");
                        isSendSuccess = false;
                    }
                }
                else
                {

                    LogMessageToFile("Retry - SendMessageAsync Failure");
                    isSendSuccess = false;
                }
            }
            catch (Exception ex)
            {
                LogMessageToFile("ex = " + ex.Message);
            }
            return isSendSuccess;
        }
        


        /// <summary>
        /// Runs the whole toast sequence on the dispatcher thread, then ends the application. It
        /// stops early and shuts down when CheckGalaxySettingInstalled finds no package. The order
        /// matters: the folder must exist before FlushIcons writes into it, and the icons before a
        /// toast references them. Because it is async void, exceptions escaping it are not observed
        /// by the constructor.
        /// </summary>
        public async void ToastStart()
        {
            LogMessageToFile("ToastStart");
            if(CheckGalaxySettingInstalled() == false)
            {
                LogMessageToFile("GalaxySetting Not Installed");
                System.Windows.Application.Current.Shutdown();
                return;
            }

            await EnsureAppserviceInstall();

            if (!Directory.Exists(mKeyboardToastGeneratorPath))
            {
                // CreateDirectory also creates any missing parent folders, so both calls work on a
                // clean machine.
                Directory.CreateDirectory(mKeyboardToastGeneratorPath);
            }

            if (!Directory.Exists(mKeyboardToastGeneratorPath + "/ToastLogs"))
            {
                Directory.CreateDirectory(mKeyboardToastGeneratorPath + "/ToastLogs");
            }

            // UseAppservice's image src points into the folder that FlushIcons fills.
            if (!IsIconFlashRegistry() || !IsIconFlushed())
            {
                FlushIcons();
            }

            if (mCmdArg != null)
            {
                LogMessageToFile("Toast ID is " + this.mCmdArg);
                // The firmware words take UseAppserviceForFirmware's texts. Every other id takes
                // UseAppservice's resource strings, NETWORKSETTING too, though it shares NETWORK's
                // type.
                bool isFirmware = Array.IndexOf(new[] { ToastTypes.START, ToastTypes.COMPLETE, ToastTypes.DISCONNECT, ToastTypes.BATTERY, ToastTypes.DFUFAIL, ToastTypes.INSTALL, ToastTypes.FWFAIL }, mToastType) >= 0 || (mToastType == ToastTypes.NETWORK && this.mCmdArg == "NETWORK");
                // The same builder is used for every retry, because isFirmware is fixed here from
                // the type and id.
                bool isSendSuccess = isFirmware ? await UseAppserviceForFirmware(this.mCmdArg) : await UseAppservice(this.mCmdArg);

                // No retry limit exists, so the loop ends only when a send reports success or an
                // exception makes the builder return true.
                while (!isSendSuccess)
                {
                    // The wait is awaited, so the dispatcher thread keeps processing messages.
                    await Task.Delay(1000);
                    isSendSuccess = isFirmware ? await UseAppserviceForFirmware(this.mCmdArg) : await UseAppservice(this.mCmdArg);
                }
            }

            // Reached after success, or directly when mCmdArg is null, so the process never stays
            // open after a send.
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Parses the arguments before anything else, because ToastStart and the builders read the
        /// static state set by CheckCmdArg. ToastStart is queued through Dispatcher.Invoke from a
        /// pool task, so it runs on the UI thread after the constructor has returned. For a
        /// "CPCrash" or null id, nothing is sent and the window stays until closed.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            this.mCmdArg = CheckCmdArg();
            if ((mCmdArg != "CPCrash") && (mCmdArg != null))
            {
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        ToastStart();
                    });
                });
            }
        }

        /// <summary>
        /// Closing the window ends the whole application, including any pending retries in
        /// ToastStart.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            System.Windows.Application.Current.Shutdown();
        }

        public void LogMessageToFile(string msg)
        {
        }
    }
}
