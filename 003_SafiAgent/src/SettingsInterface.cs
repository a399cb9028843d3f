/*
 * Sends toast notifications and group clears to a packaged app service over an
 * AppServiceConnection. Each public method turns resource IDs into localized title and message
 * text, builds an owner key of "SAFI" plus an optional group suffix, and composes toast XML for
 * its layout. It then hands the key, owner and XML to UseAppserviceUsingXML, which opens a fresh
 * connection for each request. EnsureAppserviceInstall can register the service package from its
 * staged location recorded in the registry.
 */
using System;
using System.IO;
using System.Text;
using Windows.ApplicationModel.AppService;
using Windows.ApplicationModel.Background;
using Windows.Foundation.Collections;
using System.Globalization;
using System.Resources;
using Microsoft.Win32;

using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace SafiAgent
{
    class SettingsInterface
    {
        /// <summary>
        /// Sent as the Key value of every request.
        /// </summary>
        private const string authenticationKey = "\"<AUTHENTICATION_KEY>\"";

        private static SettingsInterface _instance = null;
        public static SettingsInterface Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SettingsInterface();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Opens a new connection for each call and disposes of it when the method finishes.
        /// Returns false only when opening fails. Once the message is sent it returns true whatever
        /// the response status, and a non-OK reply is only logged with its Result text.
        /// </summary>
        private static async Task<bool> UseAppserviceUsingXML(string key, string owner, string template)
        {
            using var appServiceConnection = new AppServiceConnection { AppServiceName = "com.galaxysetting.service", PackageFamilyName = "RalviNex.GalaxyBook_wyx1vj98g3asy" };

            var status = await appServiceConnection.OpenAsync();
            if (status != AppServiceConnectionStatus.Success)
            {
                Logger.Error("Error in opening com.galaxysetting.service. status=" + status.ToString());
                return false;
            }

            var message = new ValueSet();
            message.Add("Key", key);
            message.Add("Owner", owner);
            message.Add("XmlInfo", template);

            var response = await appServiceConnection.SendMessageAsync(message);
            string strResult = "";
            if (response.Status == AppServiceResponseStatus.Success)
            {
                if (response.Message["Status"] as string == "OK")
                {
                    strResult = response.Message["Result"] as string;
                }
                else
                {
                    strResult = response.Message["Result"] as string;
                    Logger.Error("Error in GalaxySettings response. " + strResult);
                }
            }
            return true;
        }

        private string ComposeToastXML(string szTitle, string szMessage)
        {
            string logoImage = "ms-appx:///setting_logo.png";
            // A null title or message becomes empty text here, because string concatenation treats
            // null as empty.
            string template = "<toast activationType=\"Protocol\" launch=\"ms-\"><visual><binding template = \"ToastGeneric\" ><image placement=\"appLogoOverride\" src=\"" + logoImage + "\" /><text>" + szTitle + "</text><text>" + szMessage + "</text></binding></visual></toast>";
            return template;
        }

        private string ComposeToastXMLWithImage(string szTitle, string szMessage, string imagePath)
        {
            // Unlike ComposeToastXML, the image element has no placement attribute, and imagePath
            // is used exactly as given.
            string template = "<toast activationType=\"Protocol\" launch=\"ms-\"><visual><binding template = \"ToastGeneric\" ><image src=\"" + imagePath + "\" /><text>" + szTitle + "</text><text>" + szMessage + "</text></binding></visual></toast>";
            return template;
        }

        private string ComposeToastXMLWithProgressBar(string szTitle, string szMessage, Int32 progress)
        {
            string logoImage = "ms-appx:///setting_logo.png";
            // Turns a percentage into the fraction the progress element takes, so 45 becomes 0.45.
            // InvariantCulture keeps a period as the decimal point, so a comma locale still yields
            // "0.45" and not "0,45".
            float valueF = (float)progress / 100;
            Logger.Info("value=" + valueF.ToString());
            string template = "<toast activationType=\"Protocol\" launch=\"ms-\"><visual><binding template = \"ToastGeneric\" ><image placement=\"appLogoOverride\" src=\"" + logoImage + "\" /><text>" + szTitle + "</text><text>" + szMessage + "</text><progress title = \"Progress\" value = \"" + valueF.ToString(CultureInfo.InvariantCulture) + "\" valueStringOverride = \"\" status = \"\" /></binding></visual></toast>";
            return template;
        }


        private Task EnsureAppserviceInstall()
        {
            return DoEnsureAppserviceInstall();

            // Wrapped in a local async function so the outer method returns the task directly.
            // Reads the staged package key, takes its first subkey's Path value and registers that
            // package file. Any exception, including one from a missing key, is swallowed.
            async Task DoEnsureAppserviceInstall()
            {
                try
                {
                    string uri = @"C:\Program Files\WindowsApps";
                    string regKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore\Staged\RalviNex.GalaxySetting_wyx1vj98g3asy";
                    using RegistryKey localMachineX64View = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

                    using RegistryKey settingKey = localMachineX64View.OpenSubKey(regKey);
                    if (settingKey != null)
                    {
                        string[] familyList = settingKey.GetSubKeyNames();
                        if (familyList.Length > 0)
                        {
                            using RegistryKey familyKey = settingKey.OpenSubKey(familyList[0]);
                            // A missing Path value casts to null, and File.Exists(null) returns
                            // false, so nothing is registered.
                            uri = (string)familyKey.GetValue("Path");

                            if (System.IO.File.Exists(uri))
                            {
                                Windows.Management.Deployment.PackageManager packageManager = new Windows.Management.Deployment.PackageManager();
                                await packageManager.RegisterPackageAsync(new Uri(uri), null, Windows.Management.Deployment.DeploymentOptions.None);
                            }

                        }
                    }
                }
                catch (Exception e)
                {

                }
            }
        }

        public void ShowToast(string titleId, string messageId, string groupName = "")
        {
            string szTitle = MultiLangResource.GetString(titleId);
            string szMessage = MultiLangResource.GetString(messageId);

            // Owner key example: groupName "battery" gives "SAFI_battery", while the default empty
            // group leaves "SAFI".
            string key = "SAFI";

            Logger.Verbose(messageId);
            Logger.Verbose(szMessage);

            // Missing strings are logged, but the toast is still sent.
            if (szTitle == null)
            {
                Logger.Error("Can't find string resource for title with " + titleId + ".");
            }
            if (szMessage == null)
            {
                Logger.Error("Can't find string resource for message with " + messageId + ".");
            }

            if (groupName != "")
            {
                key += "_" + groupName;
            }

            Logger.Verbose(key);

            // The returned task is not awaited, so ShowToast returns before the connection opens.
            // The outcome shows only in the log messages that UseAppserviceUsingXML writes.
            UseAppserviceUsingXML(SettingsInterface.authenticationKey, key, ComposeToastXML(szTitle, szMessage));
        }

        public void ShowToastWithInlineImage(string titleId, string messageId, string groupName, string imagePath)
        {
            string szTitle = MultiLangResource.GetString(titleId);
            string szMessage = MultiLangResource.GetString(messageId);

            string key = "SAFI";
            // BaseDirectory normally ends with a separator, so imagePath is expected to be
            // relative: "img\x.png" gives "<base>\img\x.png".
            string imageurl = AppDomain.CurrentDomain.BaseDirectory + imagePath;

            Logger.Verbose(messageId);
            Logger.Verbose(imageurl);

            if (szTitle == null)
            {
                Logger.Error("Can't find string resource for title with " + titleId + ".");
            }
            if (szMessage == null)
            {
                Logger.Error("Can't find string resource for message with " + messageId + ".");
            }

            if (groupName != "")
            {
                key += "_" + groupName;
            }

            Logger.Verbose(key);
            UseAppserviceUsingXML(SettingsInterface.authenticationKey, key, ComposeToastXMLWithImage(szTitle, szMessage, imageurl));
        }

        public void ShowToastWithProgressBar(string titleId, string messageId, string groupName, Int32 progress)
        {
            string szTitle = MultiLangResource.GetString(titleId);
            string szMessage = MultiLangResource.GetString(messageId);

            string key = "SAFI";

            Logger.Verbose(messageId);

            if (szTitle == null)
            {
                Logger.Error("Can't find string resource for title with " + titleId + ".");
            }
            if (szMessage == null)
            {
                Logger.Error("Can't find string resource for message with " + messageId + ".");
            }

            if (groupName != "")
            {
                key += "_" + groupName;
            }

            Logger.Verbose(key);
            // progress is a percentage; ComposeToastXMLWithProgressBar converts it to a fraction.
            UseAppserviceUsingXML(SettingsInterface.authenticationKey, key, ComposeToastXMLWithProgressBar(szTitle, szMessage, progress));
        }

        public void ClearGroup(string groupName)
        {
            string key = "SAFI";

            if (groupName != "")
            {
                key += "_" + groupName;
            }

            Logger.Verbose(key);

            // Sends the literal "clear" in place of toast XML, addressed by the same owner key the
            // Show methods build.
            UseAppserviceUsingXML(SettingsInterface.authenticationKey, key, "clear");
        }
    }
}
