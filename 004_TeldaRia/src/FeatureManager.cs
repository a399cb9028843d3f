/*
 * Builds the list of monitor objects to run, based on the machine's product data. The constructor
 * first reads the product name and SKU from the BIOS registry key, then lets the WMI Model value
 * override the product name. After that, SetFeatureList creates every type in FeaturesForAll with
 * the shared service callback. It adds FeaturesForDalradex only when the SKU ends in "AHD".
 * GetMonitors hands out the list and PrintFeatureList logs each type name.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Management;

namespace TeldaRia
{
    class FeatureManager
    {

        /// <summary>
        /// Each type listed must have a public constructor that takes one ServiceCallback, because
        /// CreateMonitorClassInstance passes exactly that argument.
        /// </summary>
        private List<Type> FeaturesForAll = new List<Type>
        {
            typeof(TemperatureMonitor),
            typeof(ChargingMonitor),
        };

        /// <summary>
        /// This list is empty, so a matching SKU currently adds no monitors.
        /// </summary>
        private List<Type> FeaturesForDalradex = new List<Type>
        {
        };

        private ServiceCallback _serviceCallback;

        /// <summary>
        /// Defaults to empty so the logs and the SKU test have a value if the registry read fails.
        /// The "as string" cast yields null when the stored value is not a string.
        /// </summary>
        private string productName = "";
        private string SystemSKU = "";
        private List<MonitorInterface> Monitors;

        private void LoadProductInformation()
        {
            // Get registry
            try
            {
                // Picks the 64-bit registry view on a 64-bit OS, even when the process itself is
                // 32-bit.
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                RegistryKey subkey = rk.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\BIOS", false);
                if (subkey != null)
                {
                    productName = subkey.GetValue("SystemProductName", "") as string;
                    SystemSKU = subkey.GetValue("SystemSKU", "") as string;
                    subkey.Close();
                    Logger.Info(this, "registry - productName = " + productName, "LoadProductInformation");
                    Logger.Info(this, "registry - SystemSKU = " + SystemSKU, "LoadProductInformation");
                }
                else
                    Logger.Info(this, "registry - productName - Can't find", "LoadProductInformation");
                rk.Close();
            }
            catch (Exception exception)
            {
                Logger.Error(this, "registry - ex = " + exception.Message, "LoadProductInformation");
            }

            // Get WMI
            try
            {
                using ManagementObjectSearcher finder = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystem");
                using ManagementObjectCollection found = finder.Get();
                foreach (ManagementObject env in found)
                {
                    // Overwrites the registry product name. With several rows the last Model wins,
                    // and with no rows the registry value stays.
                    productName = (string)env["Model"];
                }
                if(string.IsNullOrEmpty(productName))
                    Logger.Error(this, "WMI - productName - Can't find", "LoadProductInformation");
                else
                    Logger.Info(this, "WMI - productName = " + productName, "LoadProductInformation");

            }
            catch (Exception exception)
            {
                Logger.Error(this, "WMI - ex = " + exception.Message, "LoadProductInformation");
            }
        }

        public FeatureManager(ServiceCallback callback)
        {
            _serviceCallback = callback;
            // Must run before SetFeatureList, whose SKU test reads SystemSKU.
            LoadProductInformation();
            SetFeatureList();
        }

        private void SetFeatureList()
        {
            Monitors = new List<MonitorInterface>();

            foreach (Type type in FeaturesForAll)
            {
                Monitors.Add(CreateMonitorClassInstance(type));
            }

            // Example: the SKU "XYZ-AHD" has length 7, and Substring(4,3) gives "AHD", a match. A
            // two-character SKU fails the length guard before Substring could throw. The
            // comparison is case-sensitive.
            if (SystemSKU != null && SystemSKU.Length >= 3
                && SystemSKU.Substring(SystemSKU.Length - 3, 3) == "AHD") //If SKU == "AHD", feature is applied
            {
                Logger.Info("Features for Dalradex SKU are added.", "SetFeatureList");
                foreach (Type type in FeaturesForDalradex)
                {
                    Monitors.Add(CreateMonitorClassInstance(type));
                }
            }
        }

        public void PrintFeatureList(List<MonitorInterface> monitors)
        {
            foreach (MonitorInterface monitor in monitors)
            {
                Logger.Info(this, String.Format("Feature {0} is enabled.", monitor.GetType().Name), "PrintFeatureList");
            }
        }

        /// <summary>
        /// Returns the internal list itself, so changes by a caller affect this manager's list.
        /// </summary>
        public List<MonitorInterface> GetMonitors()
        {
            return this.Monitors;
        }

        public MonitorInterface CreateMonitorClassInstance(Type type)
        {
            // Activator throws MissingMethodException if no matching constructor exists. The cast
            // throws InvalidCastException if the type does not implement MonitorInterface.
            return (MonitorInterface)Activator.CreateInstance(type, _serviceCallback);
        }
    }
}
