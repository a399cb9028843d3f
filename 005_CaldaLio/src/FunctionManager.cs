/*
 * Decides which device features the application turns on, based on the machine's product name. A
 * singleton created on first use reads the BIOS SystemProductName from the registry, lets the WMI
 * Win32_ComputerSystem model override it, and then sets the Need and Is flags by matching that
 * name. Other code reads the public flags. RegistryHelper reads IsARM to choose its registry view,
 * so its first call also builds this object. Failures in either lookup are only logged, which
 * leaves the name empty or at the registry value.
 */
using LogManagerNameSpace;
using Microsoft.Win32;
using System;
using System.Windows;

namespace CaldaLio
{
    class FunctionManager
    {
        private static FunctionManager _instance = null;
        /// <summary>
        /// The object is created on first access, and its constructor runs both lookups and sets
        /// every flag, so flags read through Instance are already final.
        /// </summary>
        public static FunctionManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new FunctionManager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// All flags start false. SetFuntionList only ever sets them to true, apart from
        /// NeedSystemManager, which it derives from others.
        /// </summary>
        public bool NeedDisplayManager = false;
        public bool NeedScreenSaverManager = false;
        public bool NeedTemperatureMonitor = false;
        public bool NeedGalaxySettingMonitor = false;
        public bool NeedNFCMonitor = false;
        public bool NeedSellOutManager = false;
        public bool NeedSystemManager = false;
        public bool NeedTaskbarTransparency = false;
        public bool NeedIGfxDLL = false;
        public bool NeedQuavilorPicksReg = false;
        public bool IsLTE = false;
        public bool IsARM = false;

        /// <summary>
        /// Stays empty when both lookups fail, which sends SetFuntionList to its final else branch.
        /// </summary>
        public string productName = "";

        private FunctionManager()
        {
            try
            {
                // On a 64-bit OS the 64-bit registry view is opened explicitly, whatever the
                // bitness of the process.
                RegistryKey regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                RegistryKey reg = regKey.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\BIOS", false);
                if (reg != null)
                {
                    // A missing value yields the default "" rather than null.
                    productName = (string)reg.GetValue("SystemProductName", "");
                    reg.Close();
                    LogManager.Instance.Log("FunctionManager - registry - productName = " + productName);
                }
                else {
                    LogManager.Instance.Log("FunctionManager - registry - productName - Can't find");
                }
                regKey.Close();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("FunctionManager - registry - ex = " + ex.Message);
            }

            try
            {
                // When the query succeeds, the WMI model replaces the registry value. If there are
                // several rows, the last one wins; a row without a model keeps the name read before.
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_ComputerSystem"))
                using (System.Management.ManagementObjectCollection collection = searcher.Get())
                    foreach (System.Management.ManagementObject obj in collection)
                    {
                        productName = (string)obj["Model"] ?? productName;
                    }
                // Covers both an empty registry value that WMI did not replace and a model that
                // was itself empty.
                if (string.IsNullOrEmpty(productName))
                {
                    LogManager.Instance.Log("FunctionManager - WMI - productName - Can't find");
                }
                else
                {
                    LogManager.Instance.Log("FunctionManager - WMI - productName = " + productName);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("FunctionManager - WMI - ex = " + ex.Message);
            }

            // Runs after both lookups, so the flags reflect the WMI name whenever that query
            // succeeded.
            SetFuntionList();
        }

        /// <summary>
        /// Picks one branch by substring match in a fixed order, so the first matching name wins.
        /// For example, "Galaxy Book 10.6 LTE" takes the third branch, the LTE check then sets
        /// IsLTE, and NeedSystemManager comes out true through the screen saver and temperature
        /// flags.
        /// </summary>
        private void SetFuntionList()
        {
            if (productName.Contains("Galaxy TabPro S"))
            {
                NeedDisplayManager = true;
                NeedScreenSaverManager = true;
                NeedTemperatureMonitor = true;
                NeedGalaxySettingMonitor = true;
                NeedNFCMonitor = true;
                NeedSellOutManager = true;
                NeedTaskbarTransparency = true;
                NeedIGfxDLL = true;
            }
            else if (productName.Contains("Galaxy Book 12"))
            {
                // "Galaxy Book 12" contains a space, so it does not match the later "Galaxy Book2"
                // test, and the reverse holds too.
                NeedScreenSaverManager = true;
                NeedTemperatureMonitor = true;
                NeedSellOutManager = true;
                NeedTaskbarTransparency = true;
                NeedQuavilorPicksReg = true;
            }
            else if (productName.Contains("Galaxy Book 10.6"))
            {
                NeedScreenSaverManager = true;
                NeedTemperatureMonitor = true;
                NeedSellOutManager = true;
                NeedQuavilorPicksReg = true;
            }
            else if (productName.Contains("Galaxy Book2"))
            {
                NeedSellOutManager = true;
                NeedTaskbarTransparency = true;
                NeedQuavilorPicksReg = true;
                IsLTE = true;
                IsARM = true;
            }
            else if (productName.Contains("Galaxy Book S"))
            {
                NeedSellOutManager = true;
                NeedTaskbarTransparency = true;
                NeedQuavilorPicksReg = true;
                IsLTE = true;
                IsARM = true;
            }
            else
            {
                // A name that matched none of the tests, including an empty one, gets the same
                // flags as the two branches above.
                NeedSellOutManager = true;
                NeedTaskbarTransparency = true;
                NeedQuavilorPicksReg = true;
                IsLTE = true;
                IsARM = true;
            }

            // Checked after the branch, so it can only add IsLTE, for example to a Galaxy Book 12
            // name that contains "LTE".
            if (productName.Contains("LTE"))
            {
                IsLTE = true;
            }

            // True when at least one of these five flags is set. In the last three branches all
            // five stay false, so it is false there.
            NeedSystemManager = NeedDisplayManager || NeedScreenSaverManager || NeedTemperatureMonitor || NeedGalaxySettingMonitor || NeedNFCMonitor;

            LogManager.Instance.Log("FunctionManager - SetFuntionList - NeedDisplayManager = " + NeedDisplayManager);
            LogManager.Instance.Log("FunctionManager - SetFuntionList - NeedScreenSaverManager = " + NeedScreenSaverManager);
            LogManager.Instance.Log("FunctionManager - SetFuntionList - NeedTemperatureMonitor = " + NeedTemperatureMonitor);
            LogManager.Instance.Log("FunctionManager - SetFuntionList - NeedGalaxySettingMonitor = " + NeedGalaxySettingMonitor);
            LogManager.Instance.Log("FunctionManager - SetFuntionList - NeedNFCMonitor = " + NeedNFCMonitor);
            LogManager.Instance.Log("FunctionManager - SetFuntionList - NeedSystemManager = " + NeedSystemManager);
            LogManager.Instance.Log("FunctionManager - SetFuntionList - NeedSellOutManager = " + NeedSellOutManager);
            LogManager.Instance.Log("FunctionManager - SetFuntionList - NeedTaskbarTransparency = " + NeedTaskbarTransparency);
            LogManager.Instance.Log("FunctionManager - SetFuntionList - NeedIGfxDLL = " + NeedIGfxDLL);
            LogManager.Instance.Log("FunctionManager - SetFuntionList - NeedQuavilorPicksReg = " + NeedQuavilorPicksReg);
            LogManager.Instance.Log("FunctionManager - SetFuntionList - IsLTE = " + IsLTE);
            LogManager.Instance.Log("FunctionManager - SetFuntionList - IsARM = " + IsARM);
        }

        /// <summary>
        /// Returns true only when the MdmLdrSvc service key opens under HKLM. CheckRegKey already
        /// returns false on its own errors, so this catch handles anything else thrown.
        /// </summary>
        public bool IsLTEModemExist()
        {
            try
            {
                string key = "SYSTEM\\CurrentControlSet\\Services\\MdmLdrSvc";
                return RegistryHelper.CheckRegKey(RegistryHive.LocalMachine, key);
            }
            catch (Exception ex)
            {
                ETWLogger.Instance.WriteException(ex, "IsLTEModemExist");
                return false;
            }
        }
    }
}
