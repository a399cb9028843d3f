/*
 * Builds a process-wide singleton on first access. It reads the machine's product name, first from
 * the BIOS registry description and then from WMI, and then sets two feature flags. Both lookups
 * only log what they find, and the flags are set to false whatever product name was found.
 */
using Microsoft.Win32;
using System;
using System.Management;
using System.Runtime.CompilerServices;
using System.Windows;

namespace SafiAgent
{
    internal class FeatureManager
    {

        private static FeatureManager _instance;
        public static FeatureManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new FeatureManager();
                }
                return _instance;
            }
        }

        public bool NeedTemperatureRegMonitor;
        public bool NeedUSBSwitchMonitor;

        private string productName = "";

        private void LoadDeviceInformation()
        {
            try
            {
                // Picks the view that matches the OS bitness, so a 32-bit process still reads the
                // native 64-bit hive on a 64-bit system.
                RegistryKey localMachineX64View = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                RegistryKey subKey = localMachineX64View.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\BIOS");
                if (subKey != null)
                {
                    productName = (string)subKey.GetValue("SystemProductName", "");
                    subKey.Close();
                    Logger.Info("FeatureManager - registry - productName = " + productName);
                }
                else
                {
                    Logger.Error("FeatureManager - registry - productName - Can't find");
                }
                localMachineX64View.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("FeatureManager - registry - ex = " + ex.Message);
            }

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", @"SELECT * FROM Win32_ComputerSystem");
                // This runs in its own try, so a registry failure does not skip WMI. Every
                // returned row overwrites productName, so the last row wins and a successful query
                // replaces the registry value. With zero rows the registry value stays, and the
                // success message below logs it.
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // A null Model casts to null, and the IsNullOrEmpty check below catches it.
                    productName = (string)queryObj["Model"];
                }
                if (string.IsNullOrEmpty(productName))
                {
                    Logger.Error("FeatureManager - WMI - productName - Can't find");
                }
                else
                {
                    Logger.Info("FeatureManager - WMI - productName = " + productName);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("FeatureManager - WMI - ex = " + ex.Message);
            }
        }

        private FeatureManager()
        {
            LoadDeviceInformation();
            SetFuntionList();
        }

        private void SetFuntionList()
        {
            NeedTemperatureRegMonitor = false;
            NeedUSBSwitchMonitor = false;

            Logger.Info("FeatureManager - NeedTemperatureRegMonitor = " + NeedTemperatureRegMonitor.ToString());
            Logger.Info("FeatureManager - NeedUsbSwitchMonitor = " + NeedUSBSwitchMonitor.ToString());
        }

    }
}
