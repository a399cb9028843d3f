/*
 * Shows one notification by sending toast XML to an app service in another package, with the kind
 * of toast picked from the command line. The constructor calls CheckCmdArg, which sets the static
 * toast type (and, for one form, the phone number) and returns an id. The constructor then queues
 * ToastStart on the dispatcher. ToastStart checks that the package named by mGalaxySetting is
 * present, tries to register it from its staged path, and writes the icon files. It then calls one
 * of two senders and repeats the call every second until the sender reports that retrying should
 * stop, then shuts the application down. Both senders read mToastType, so CheckCmdArg must run
 * before either of them.
 */
using System;
using System.IO;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Linq;
using System.Security.Principal;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Windows.Management.Deployment;
using System.IO.Pipes;
using Microsoft.Win32;


namespace KeyboardToastGenerator
{

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Folder for the icon files, ending in a slash so that plain concatenation such as path +
        /// "NOSIM.png" makes a valid file path; the icon src values in UseAppservice are built the
        /// same way.
        /// </summary>
        static string mKeyboardToastGeneratorPath = "C:/ProgramData/KeyboardToastGenerator/";
        /// <summary>
        /// Set only by the nine-argument form in CheckCmdArg; UseAppservice appends it to the
        /// ACTIVATED description when it is not null.
        /// </summary>
        static string mPhoneNumber = null;
        /// <summary>
        /// Written by CheckCmdArg and read by ToastStart and both senders; it stays NONE when no
        /// argument form matches.
        /// </summary>
        static ToastTypes mToastType = ToastTypes.NONE;
        /// <summary>
        /// Id returned by CheckCmdArg. It is the key prefix for the resource lookups, or the Owner
        /// of a clear request, and null means no toast is sent.
        /// </summary>
        string mCmdArg;
        /// <summary>
        /// Package family name used in three places: as the suffix of the staged Appx registry
        /// path, as the family compared against installed packages, and as the PackageFamilyName of
        /// the app service connection.
        /// </summary>
        static string mGalaxySetting = "QUAVILORELECTRONICSCoLtd.GalaxyBook_wyx1vj98g3asy";
        /// <summary>
        /// Looks up ID + "_OWNER" in the embedded resources, e.g. "WIFI" reads "WIFI_OWNER".
        /// ResourceManager.GetString returns null for a missing name, and UseAppservice sends that
        /// null as Owner. The three helpers below do the same with their own suffixes.
        /// </summary>
        private string QueryResourceString_Owner(string ID)
        {
            var localizedString = new System.Resources.ResourceManager("KeyboardToastGenerator.Properties.Resources", Assembly.GetExecutingAssembly()).GetString(ID + "_OWNER");
            return localizedString;
        }
        private string QueryResourceString_Title(string ID)
        {
            var localizedString = new System.Resources.ResourceManager("KeyboardToastGenerator.Properties.Resources", Assembly.GetExecutingAssembly()).GetString(ID + "_TITLE");
            return localizedString;
        }
        private string QueryResourceString_Desc(string ID)
        {
            var localizedString = new System.Resources.ResourceManager("KeyboardToastGenerator.Properties.Resources", Assembly.GetExecutingAssembly()).GetString(ID + "_DESC");
            return localizedString;
        }
        private string QueryResourceString_Icon(string ID)
        {
            var localizedString = new System.Resources.ResourceManager("KeyboardToastGenerator.Properties.Resources", Assembly.GetExecutingAssembly()).GetString(ID + "_ICON");
            return localizedString;
        }

        /// <summary>
        /// Each name serves both as the embedded resource under "Icons/" and as the file name
        /// written into mKeyboardToastGeneratorPath.
        /// </summary>
        static string[] gIconList = new string[] { "ACTIVATED.png", "ACTIVATING.png", "NOSIM.png", "NONVZWSIM.png" };

        /// <summary>
        /// Numeric values skip 1; the member names must match the command-line words exactly,
        /// because CheckCmdArg passes some of those words straight to Enum.Parse.
        /// </summary>
        private enum ToastTypes
        {
            NONE = 0,
            NORMAL = 2,
            START = 3,
            COMPLETE = 4,
            DISCONNECT = 5,
            NETWORK = 6,
            BATTERY = 7,
            CLEAR = 8,
            ACTIVATED = 9,
            WIFI = 10,
            DFUFAIL = 11,
            INSTALL = 12,
            FWFAIL = 13
        }

        /// <summary>
        /// Returns true only when the per-user key already exists and holds an IconFlashed value.
        /// Otherwise it creates what is missing, writes IconFlashed = 1 and returns false, so only
        /// the first run in a profile reports false. ToastStart uses a false result to rewrite the
        /// icons.
        /// </summary>
        private bool IsIconFlashRegistry()
        {
            // Starts true, so an exception thrown before either assignment below (for example a
            // non-int IconFlashed that fails the cast) makes the method report the icons as
            // already written.
            bool isFlashed = true;

            try
            {
                RegistryKey rootKey = null;
                RegistryKey subKey = null;
                string keyPath = "Quavilor";

                // Uses the 64-bit view on a 64-bit OS so that the key is read from the same place
                // whatever the bitness of the process.
                rootKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                subKey = rootKey.OpenSubKey(keyPath, true); //true옵션=쓰기권한

                if (subKey != null)
                {
                    // The default of -1 stands for "value absent"; any stored integer other than
                    // -1 counts as already flashed.
                    if ((int)subKey.GetValue("IconFlashed", -1) == -1)
                    {
                        isFlashed = false;
                    }
                }
                else
                {
                    //Quavilor 키가없다면 생성
                    subKey = rootKey.CreateSubKey(keyPath);
                    // A key created just now cannot hold the marker yet, so the marker is written
                    // below through the returned subkey.
                    isFlashed = false;
                }

                //레지스트리 쓰기
                if (!isFlashed)
                {
                    // Writing here needs the write access requested by OpenSubKey or given by
                    // CreateSubKey.
                    subKey.SetValue("IconFlashed", 1);
                    LogMessageToFile("ToastIcon Registry Flushed");
                }

                // Runs only when no exception occurred; the catch below logs the message and
                // leaves isFlashed as it was.
                if (rootKey != null)
                {
                    rootKey.Close();
                    rootKey.Dispose();
                }
                if (subKey != null)
                {
                    subKey.Close();
                    subKey.Dispose();
                }
            }
            catch (Exception ex)
            {
                LogMessageToFile("ex = " + ex.Message);
            }
            return isFlashed;
        }
        /// <summary>
        /// Returns false as soon as any name in gIconList has no file in the folder.
        /// GetDirectoryName on the path with its trailing slash yields the folder itself, e.g.
        /// "C:\ProgramData\KeyboardToastGenerator".
        /// </summary>
        private bool IsIconFlushed()
        {
            bool isFlush = true;

            for (int i = 0, max = gIconList.GetLength(0); i < max; i++)
            {
                if (!File.Exists(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(mKeyboardToastGeneratorPath), gIconList[i])))
                {
                    isFlush = false;
                    break;
                }
            }
            return isFlush;
        }
        /// <summary>
        /// Copies each embedded icon to disk. FileMode.Create overwrites existing files. A single
        /// try wraps the loop, so an exception on one icon skips every icon after it.
        /// </summary>
        private void FlushIcons()
        {
            try
            {
                for (int i = 0, max = gIconList.GetLength(0); i < max; i++)
                {
                    // Relative pack URI into this assembly's resources, e.g. "Icons/NOSIM.png".
                    Stream sourceStream = Application.GetResourceStream(new Uri("Icons/" + gIconList[i], UriKind.Relative)).Stream;
                    if (sourceStream != null)
                    {
                        byte[] bytes = new byte[sourceStream.Length];
                        sourceStream.Read(bytes, 0, bytes.Length);

                        // Files go directly under mKeyboardToastGeneratorPath, which ToastStart
                        // creates before calling this method.
                        using (FileStream fs = new FileStream(mKeyboardToastGeneratorPath + gIconList[i], FileMode.Create))
                        {
                            BinaryWriter bw = new BinaryWriter(fs);
                            bw.Write(bytes);

                            bw.Close();
                            fs.Close();
                        }
                        sourceStream.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessageToFile("ex = " + ex.Message);
            }
        }
        /// <summary>
        /// Maps the argument count and words to a ToastTypes value stored in mToastType, and
        /// returns the id that ToastStart sends. Accepted counts are 1, 2, 8 and 9; any other
        /// count, or an 8-argument line without CLEAR, returns null and leaves the type unchanged.
        /// </summary>
        public string CheckCmdArg()
        {
            // GetCommandLineArgs puts the program's own name in args[0], so user arguments start
            // at index 1.
            var args = Environment.GetCommandLineArgs();
            LogMessageToFile("Toast Cmd Args count is " + args.Count<string>());
            // This branch compares args[0], the first element of the array, with the same words
            // used for the two-argument form.
            if (args.Count<string>() == 1)
            {
                if (args[0] == "START")
                {
                    mToastType = MainWindow.ToastTypes.START;
                    LogMessageToFile("Toast Type is START");
                    return args[0];
                }
                else if (args[0] == "COMPLETE")
                {
                    mToastType = MainWindow.ToastTypes.COMPLETE;
                    LogMessageToFile("Toast Type is COMPLETE");
                    return args[0];
                }
                else if (args[0] == "DISCONNECT")
                {
                    mToastType = MainWindow.ToastTypes.DISCONNECT;
                    LogMessageToFile("Toast Type is DISCONNECT");
                    return args[0];
                }
                else if (args[0] == "NETWORK")
                {
                    mToastType = MainWindow.ToastTypes.NETWORK;
                    LogMessageToFile("Toast Type is NETWORK");
                    return args[0];
                }
                else if (args[0] == "BATTERY")
                {
                    mToastType = MainWindow.ToastTypes.BATTERY;
                    LogMessageToFile("Toast Type is NETWORK");
                    return args[0];
                }
                else if (args[0] == "DFUFAIL")
                {
                    mToastType = MainWindow.ToastTypes.DFUFAIL;
                    LogMessageToFile("Toast Type is DFUFAIL");
                    return args[0];
                }
                else if (args[0] == "INSTALL")
                {
                    mToastType = MainWindow.ToastTypes.INSTALL;
                    LogMessageToFile("Toast Type is INSTALL");
                    return args[0];
                }
                else if (args[0] == "FWFAIL")
                {
                    mToastType = MainWindow.ToastTypes.FWFAIL;
                    LogMessageToFile("Toast Type is FWFAIL");
                    return args[0];
                }
            }
            else if (args.Count<string>() == 2)
            {
                // With two elements the single user argument sits at index 1.
                var arg_index = 1;
                if (args[arg_index] == "START")
                {
                    mToastType = MainWindow.ToastTypes.START;
                    LogMessageToFile("Toast Type is START");
                    return args[arg_index];
                }
                else if (args[arg_index] == "COMPLETE")
                {
                    mToastType = MainWindow.ToastTypes.COMPLETE;
                    LogMessageToFile("Toast Type is COMPLETE");
                    return args[arg_index];
                }
                else if (args[arg_index] == "DISCONNECT")
                {
                    mToastType = MainWindow.ToastTypes.DISCONNECT;
                    LogMessageToFile("Toast Type is DISCONNECT");
                    return args[arg_index];
                }
                else if (args[arg_index] == "NETWORK")
                {
                    mToastType = MainWindow.ToastTypes.NETWORK;
                    LogMessageToFile("Toast Type is NETWORK");
                    return args[arg_index];
                }
                else if (args[arg_index] == "BATTERY")
                {
                    mToastType = MainWindow.ToastTypes.BATTERY;
                    LogMessageToFile("Toast Type is NETWORK");
                    return args[arg_index];
                }
                else if (args[arg_index] == "DFUFAIL" || args[arg_index] == "INSTALL" || args[arg_index] == "FWFAIL")
                {
                    // The three words are exact enum member names, so Enum.Parse maps them
                    // directly, e.g. "FWFAIL" becomes ToastTypes.FWFAIL.
                    mToastType = (MainWindow.ToastTypes)Enum.Parse(typeof(MainWindow.ToastTypes), args[arg_index]);
                    LogMessageToFile("Toast Type is " + args[arg_index]);
                    return args[arg_index];
                }
            }

            // This block must stay after the one above. For two arguments the block above claims
            // the eight firmware words first, and the else here turns every other single argument
            // into NORMAL. That includes "CPCrash", which the constructor then ignores.
            if (args.Count<string>() == 2)
            {
                // "NETWORKSETTING" shares the NETWORK type, but ToastStart keeps it on the
                // resource-string path because it looks at mCmdArg as well as the type.
                if (args[1] == "NETWORKSETTING")
                {
                    mToastType = MainWindow.ToastTypes.NETWORK;
                    LogMessageToFile("Toast Type is NETWORK");
                    return args[1];
                }
                else if (args[1] == "WIFI")
                {
                    mToastType = MainWindow.ToastTypes.WIFI;
                    LogMessageToFile("Toast Type is WIFI");
                    return args[1];
                }
                else
                {
                    mToastType = MainWindow.ToastTypes.NORMAL;
                    LogMessageToFile("Toast Type is NORMAL");
                    return args[1];
                }

            }
            else if (args.Count<string>() == 8)
            {
                // CLEAR is detected from args[2], while args[1] is returned and later sent as the
                // Owner of the clear request. An 8-argument line without CLEAR falls through to
                // return null.
                if (args[2] == "CLEAR")
                {
                    mToastType = MainWindow.ToastTypes.CLEAR;
                    LogMessageToFile("Toast Type is CLEAR");
                    return args[1];
                }
            }
            else if (args.Count<string>() == 9)
            {
                // Every 9-argument line counts as ACTIVATED, whatever its words. For example,
                // args[2] "010" and args[3] "1234" give the phone number "010 1234", and args[1]
                // is the id.
                mToastType = MainWindow.ToastTypes.ACTIVATED;
                mPhoneNumber = args[2] + " " + args[3];
                LogMessageToFile("Toast Type is ACTIVATED. Phone Number is " + mPhoneNumber);
                return args[1];
            }
            // A null id makes the constructor skip ToastStart, so the window stays open with no
            // toast work until it is closed.
            return null;
        }
        /// <summary>
        /// Registers the staged package for the current user when the staged registry entry and its
        /// file exist. Any exception is logged and swallowed, so ToastStart always carries on to
        /// the send step.
        /// </summary>
        private async Task EnsureAppserviceInstall()
        {
            try
            {
                RegistryKey rootKey = null;
                RegistryKey subKey = null;
                RegistryKey packageKey = null;

                string galaxyPath = @"C:\Program Files\WindowsApps";
                // Staged Appx entries for all users live under HKLM in the 64-bit view, keyed by
                // package family name.
                string stagedKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore\Staged\" + mGalaxySetting;
                rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                subKey = rootKey.OpenSubKey(stagedKey);
                if (subKey != null)
                {
                    LogMessageToFile("Galaxy Settings found in Staged Registry - Try Install");
                    // Each subkey is one staged package full name; only the first one returned is
                    // used.
                    string[] names = subKey.GetSubKeyNames();
                    if (names.Length > 0)
                    {
                        // The Path value of the staged entry replaces the default folder and is
                        // expected to be a file, since File.Exists is checked next.
                        packageKey = subKey.OpenSubKey(names[0]);
                        galaxyPath = (string)packageKey.GetValue("Path");
                        if (File.Exists(galaxyPath))
                        {
                            PackageManager pm = new PackageManager();
                            System.Uri url = new Uri(galaxyPath);
                            LogMessageToFile("Try RegisterPackageAsync");
                            // RegisterPackageAsync with this URI registers the package for the
                            // current user; DeploymentOptions.None requests no special handling.
                            await pm.RegisterPackageAsync(url, null, DeploymentOptions.None);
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

                if (rootKey != null)
                {
                    rootKey.Close();
                    rootKey.Dispose();
                }
                if (subKey != null)
                {
                    subKey.Close();
                    subKey.Dispose();
                }
                if (packageKey != null)
                {
                    packageKey.Close();
                    packageKey.Dispose();
                }
                rootKey = null;
                subKey = null;
                packageKey = null;
            }
            catch (Exception ex)
            {
                LogMessageToFile("ex = " + ex.Message);
            }
        }
        /// <summary>
        /// Returns true if either the staged HKLM entry exists or a package with the same family
        /// name (compared in lower case) is installed for the current user. One source is enough,
        /// because either source can lack the package on some machines.
        /// </summary>
        bool CheckGalaxySettingInstalled()
        {
            // Querying by the current user's SID string lists only packages installed for that
            // user.
            var packages = new PackageManager().FindPackagesForUser(WindowsIdentity.GetCurrent().User.Value);

            // some machines don't show Galaxy Settings App key from registry. But we can check it from installed packages

            bool isExisted = false;

            RegistryKey rootKey = null;
            RegistryKey subKey = null;
            string keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore\Staged\" + mGalaxySetting;
            rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            subKey = rootKey.OpenSubKey(keyPath);
            if (subKey != null)
            {
                isExisted = true;
                LogMessageToFile("CheckGalaxySettingInstalled - Galaxy Settings Found in Registry ");
            }

            // The comparison is done in lower case, so family names that differ only in case still
            // match.
            foreach (var p in packages)
            {
                if (p.Id.FamilyName.ToLower() == mGalaxySetting.ToLower())
                {
                    isExisted = true;
                    LogMessageToFile("CheckGalaxySettingInstalled - Galaxy Settings Found in install packages");
                    break;
                }
            }
            if (!isExisted)
            {
                LogMessageToFile("CheckGalaxySettingInstalled - Galaxy Settings NOT Found");
            }

            if (rootKey != null)
            {
                rootKey.Close();
                rootKey.Dispose();
            }
            if (subKey != null)
            {
                subKey.Close();
                subKey.Dispose();
            }

            // The keys are closed above before returning; unlike the other registry methods, this
            // one has no try, so exceptions reach ToastStart.
            return isExisted;
        }

        /// <summary>
        /// Sends one toast, or a clear request, through the app service and returns whether
        /// ToastStart should stop retrying. True means an OK reply, or a Fail reply other than "Can
        /// not make Notification". False means the connection failed to open, the send failed, the
        /// reply was the retryable failure, or the Status was neither OK nor Fail.
        /// </summary>
        private async Task<bool> UseAppservice(string ID)
        {
            bool isSuccess = false;

            LogMessageToFile("UseAppservice In");

            // The connection is disposed at the end of each attempt, so every retry from
            // ToastStart opens a fresh one.
            using (AppServiceConnection connection = new AppServiceConnection())
            {
                connection.AppServiceName = "com.galaxysetting.service";
                connection.PackageFamilyName = mGalaxySetting;

                // A failed open returns false, which makes ToastStart wait one second and try
                // again.
                if (await connection.OpenAsync() != AppServiceConnectionStatus.Success)
                {
                    LogMessageToFile("AppServiceConnectionStatus was failed");
                    return isSuccess;
                }

                ValueSet message = new ValueSet();

                string key = "APP_SERVICE_KEY_PLACEHOLDER";

                // A clear request sends the id as Owner and the literal "clear" in place of toast
                // XML, with no resource lookup.
                if (mToastType == MainWindow.ToastTypes.CLEAR)
                {
                    message.Add("Key", key);
                    message.Add("Owner", ID);
                    message.Add("XmlInfo", "clear");
                }
                else
                {
                    // All four strings come from resources keyed by the id, e.g. "WIFI_TITLE";
                    // each one that is missing is left out of the XML below.
                    string ownerName = QueryResourceString_Owner(ID);
                    string titleToast = QueryResourceString_Title(ID);
                    string descToast = QueryResourceString_Desc(ID);
                    string iconToast = QueryResourceString_Icon(ID);

                    string toastXml = "";
                    toastXml = "<toast";
                    toastXml += ">";
                    toastXml += "<visual> <binding template = \"ToastGeneric\" >";

                    // For NETWORK the resource value is used as the whole src; for every other
                    // type it is a file name joined to the folder that FlushIcons fills, e.g.
                    // "NOSIM.png" becomes "C:/ProgramData/KeyboardToastGenerator/NOSIM.png".
                    if (iconToast != null)
                    {
                        if (mToastType == MainWindow.ToastTypes.NETWORK)
                        {
                            toastXml += @"<image placement = ""appLogoOverride"" src = """ + iconToast + @""" />";
                        }
                        else
                        {
                            toastXml += @"<image placement = ""appLogoOverride"" src = """ + mKeyboardToastGeneratorPath + iconToast + @""" />";
                        }
                    }

                    if (titleToast != null)
                    {
                        toastXml += @"<text>" + titleToast + @"</text>";
                    }
                    if (descToast != null)
                    {
                        // The ACTIVATED text is built as description, a space, the phone number,
                        // then the ACTIVATED_1 description with no separator, so that resource
                        // string supplies its own leading spacing.
                        if ((mToastType == MainWindow.ToastTypes.ACTIVATED) && (mPhoneNumber != null))
                        {
                            string ID_1 = "ACTIVATED_1";
                            toastXml += @"<text>" + descToast + " " + mPhoneNumber + QueryResourceString_Desc(ID_1) + @"</text>";
                        }
                        else
                        {
                            toastXml += @"<text>" + descToast + @"</text>";
                        }
                    }
                    toastXml += "</binding ></visual >";

                    // Only WIFI toasts get a system dismiss button.
                    if (mToastType == MainWindow.ToastTypes.WIFI)
                    {
                        toastXml += @"<actions><action activationType=""system"" arguments=""dismiss"" content=""ok""/></actions>";
                    }
                    toastXml += "</toast >";

                    message.Add("Key", key);
                    message.Add("Owner", ownerName);
                    message.Add("XmlInfo", toastXml);
                    LogMessageToFile("toastXml : " + toastXml);
                }

                LogMessageToFile("SendMessageAsync In");
                AppServiceResponse response = await connection.SendMessageAsync(message);
                string result = "";
                LogMessageToFile("SendMessageAsync out");
                // The reply must carry Status; Result is read only to log it and to pick the
                // retryable failure.
                if (response.Status == AppServiceResponseStatus.Success)
                {
                    if(response.Message["Status"] as string == "OK")
                    {
                        result = response.Message["Result"] as string;
                        LogMessageToFile("AppServiceResponseStatus is " + result);
                        isSuccess = true;
                    } else if(response.Message["Status"] as string == "Fail")
                    {
                        result = response.Message["Result"] as string;
                        // Only this exact Result text is treated as worth retrying; any other Fail
                        // result ends the loop in ToastStart.
                        if(result == "Can not make Notification")
                        {
                            LogMessageToFile("Retry - SendMessageAsync Failure is " + response.Message["Result"]);
                            isSuccess = false;
                        } else
                        {
                            LogMessageToFile("Not Retry - SendMessageAsync Failure is " + response.Message["Result"]);
                            isSuccess = true;
                        }
                        
                    }
                }
                else
                {
                    LogMessageToFile("Retry - SendMessageAsync Failure");
                }
            }

            return isSuccess;
        }
        /// <summary>
        /// Same connection, message and retry protocol as UseAppservice, but the text is fixed
        /// English per firmware type instead of resource strings, and no icon is added. For a clear
        /// request the id is sent as Owner.
        /// </summary>
        private async Task<bool> UseAppserviceForFirmware(string ID)
        {
            bool isSuccess = false;

            LogMessageToFile("UseAppservice In");

            using (AppServiceConnection connection = new AppServiceConnection())
            {
                connection.AppServiceName = "com.galaxysetting.service";
                connection.PackageFamilyName = mGalaxySetting;

                if (await connection.OpenAsync() != AppServiceConnectionStatus.Success)
                {
                    LogMessageToFile("AppServiceConnectionStatus was failed");
                    return isSuccess;
                }

                ValueSet message = new ValueSet();

                string key = "APP_SERVICE_KEY_PLACEHOLDER";
                if (mToastType == MainWindow.ToastTypes.CLEAR)
                {
                    message.Add("Key", key);
                    message.Add("Owner", ID);
                    message.Add("XmlInfo", "clear");
                }
                else
                {
                    string toastXml = "";
                    toastXml = "<toast";
                    toastXml += ">";
                    toastXml += "<visual> <binding template = \"ToastGeneric\" >";
                    LogMessageToFile("toastXml : " + mToastType);

                    // ToastStart sends only the firmware words here; every other id goes to UseAppservice.
                    switch (mToastType)
                    {
                        case MainWindow.ToastTypes.START:
                            toastXml += @"<text>Firmware update start.</text>";
                            toastXml += @"<text>While updating, you can't use the touchpad and do not contact the touchpad.</text>";
                            break;
                        case MainWindow.ToastTypes.COMPLETE:
                            toastXml += @"<text>Firmware update complete.</text>";
                            toastXml += @"<text>Touchpad firmware is the latest.</text>";
                            break;
                        case MainWindow.ToastTypes.DISCONNECT:
                            toastXml += @"<text>Couldn't complete firmware update.</text>";
                            toastXml += @"<text>Make sure the keyboard is connected to your tablet</text>";
                            break;
                        case MainWindow.ToastTypes.NETWORK:
                            toastXml += @"<text>Couldn't complete firmware update.</text>";
                            toastXml += @"<text>Check your network connection.</text>";
                            break;
                        case MainWindow.ToastTypes.BATTERY:
                            toastXml += @"<text>Couldn't complete firmware update.</text>";
                            toastXml += @"<text>The battery is too low. The update can be completed at the battery level of at least 30%.</text>";
                            break;
                        case MainWindow.ToastTypes.DFUFAIL:
                            toastXml += @"<text>Enter DFU fail.</text>";
                            break;
                        case MainWindow.ToastTypes.INSTALL:
                            toastXml += @"<text>Please install WinUsb driver.</text>";
                            break;
                        case MainWindow.ToastTypes.FWFAIL:
                            toastXml += @"<text>Update FW fail.</text>";
                            toastXml += @"<text>restart the device.</text>";
                            break;
                        // A type without a case here still sends a toast with a binding but no
                        // text.
                        default:
                            break;
                    }
                    toastXml += "</binding ></visual >";
                    toastXml += "</toast >";

                    message.Add("Key", key);
                    // The Owner is a fixed string here, not the id, so every firmware toast goes
                    // out under the same owner.
                    message.Add("Owner", "Quavilor");
                    message.Add("XmlInfo", toastXml);
                    LogMessageToFile("toastXml : " + toastXml);
                }

                LogMessageToFile("SendMessageAsync In");
                AppServiceResponse response = await connection.SendMessageAsync(message);
                string result = "";
                LogMessageToFile("SendMessageAsync out");
                // Same reading of Status and Result as UseAppservice: the return value tells
                // ToastStart whether to stop retrying.
                if (response.Status == AppServiceResponseStatus.Success)
                {
                    if (response.Message["Status"] as string == "OK")
                    {
                        result = response.Message["Result"] as string;
                        LogMessageToFile("AppServiceResponseStatus is " + result);
                        isSuccess = true;
                    }
                    else if (response.Message["Status"] as string == "Fail")
                    {
                        result = response.Message["Result"] as string;
                        if (result == "Can not make Notification")
                        {
                            LogMessageToFile("Retry - SendMessageAsync Failure is " + response.Message["Result"]);
                            isSuccess = false;
                        }
                        else
                        {
                            LogMessageToFile("Not Retry - SendMessageAsync Failure is " + response.Message["Result"]);
                            isSuccess = true;
                        }

                    }
                }
                else
                {
                    LogMessageToFile("Retry - SendMessageAsync Failure");
                }
            }

            return isSuccess;
        }
        /// <summary>
        /// Steps run in this order: package check, registration, folders, icons, send with retries,
        /// shutdown. The icon files must exist before UseAppservice sends XML that points at them.
        /// </summary>
        public async void ToastStart()
        {
            LogMessageToFile("ToastStart");
            // Without the package nothing can receive the toast, so the process ends at once.
            if (!CheckGalaxySettingInstalled())
            {
                LogMessageToFile("GalaxySetting Not Installed");
                Application.Current.Shutdown();
                return;
            }
            // Called after the check above, since it only re-registers a package that is already
            // staged.
            await EnsureAppserviceInstall();

            // Folders are created before FlushIcons writes into them.
            if (!Directory.Exists(mKeyboardToastGeneratorPath))
            {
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
                LogMessageToFile("Toast ID is " + mCmdArg);
                // The firmware words take UseAppserviceForFirmware's fixed texts. Every other id
                // takes UseAppservice's resource strings, NETWORKSETTING too, though it shares
                // NETWORK's type.
                bool isFirmware = Array.IndexOf(new[] { MainWindow.ToastTypes.START, MainWindow.ToastTypes.COMPLETE, MainWindow.ToastTypes.DISCONNECT, MainWindow.ToastTypes.BATTERY, MainWindow.ToastTypes.DFUFAIL, MainWindow.ToastTypes.INSTALL, MainWindow.ToastTypes.FWFAIL }, mToastType) >= 0 || (mToastType == MainWindow.ToastTypes.NETWORK && mCmdArg == "NETWORK");

                bool isSendSuccess = isFirmware ? await UseAppserviceForFirmware(mCmdArg) : await UseAppservice(mCmdArg);
                // Each retry waits one second with no cap on attempts. The wait is awaited, so the
                // dispatcher thread that invoked ToastStart keeps processing messages between
                // attempts. The process stays alive until the service accepts or the window is
                // closed.
                while (!isSendSuccess)
                {
                    await Task.Delay(1000);
                    isSendSuccess = isFirmware ? await UseAppserviceForFirmware(mCmdArg) : await UseAppservice(mCmdArg);
                }
            }
            Application.Current.Shutdown();
        }
        /// <summary>
        /// The toast work is queued rather than run in the constructor, so ToastStart runs on the
        /// UI thread after construction returns. The window and Application.Current are then in
        /// place for the Shutdown calls.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Must run before ToastStart, which with both senders depends on the mToastType it
            // sets.
            mCmdArg = CheckCmdArg();
            // "CPCrash" is classified as NORMAL by CheckCmdArg but is filtered out here, so no
            // toast is started for it.
            if (mCmdArg != "CPCrash")
            {
                if (mCmdArg != null)
                {
                    // The thread-pool task only hops back onto the window's dispatcher with
                    // Invoke, so ToastStart and its awaits stay on the UI thread.
                    Task.Factory.StartNew(() =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            ToastStart();
                        });
                    });
                }
            }
        }
        /// <summary>
        /// Closing the window ends the process, which also stops an unfinished retry loop in
        /// ToastStart.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            Application.Current.Shutdown();
        }
        public void LogMessageToFile(string msg)
        {
        }
    }
}
