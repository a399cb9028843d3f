/*
 * Static helpers that write, read and probe registry values, by default under
 * Quavilor\\QuavilorSettings in the hive the caller passes. Each one opens the base key in the
 * 64-bit view when the OS is 64-bit or FunctionManager reports ARM, and in the 32-bit view
 * otherwise, then disposes both keys on return. Errors are logged and turned into a fallback value
 * specific to each method instead of being thrown.
 */
using LogManagerNameSpace;
using Microsoft.Win32;
using System;

namespace CaldaLio
{
    /// <summary>
    /// Registry helper for reading/setting.
    /// </summary>
    public class RegistryHelper
    {
        private const string RP_Base = "Quavilor\\QuavilorSettings";

        /// <summary>
        /// RegistryHelper constructor
        /// </summary>
        public RegistryHelper()
        {
        }

        /// <summary>
        /// RegistryHelper destructor
        /// </summary>
        ~RegistryHelper()
        {
        }

        /// <summary>
        /// Opens the path writable, creating it when absent, then writes and flushes the value.
        /// Returns true on success and false after logging any exception.
        /// </summary>
        public static bool SetValue(RegistryHive regKey, string regName, object regValue, RegistryValueKind regValueKind, string regPath = RP_Base)
        {
            bool result = false;
            try
            {
                using RegistryKey regHKLM = RegistryKey.OpenBaseKey(regKey, Environment.Is64BitOperatingSystem || FunctionManager.Instance.IsARM ? RegistryView.Registry64 : RegistryView.Registry32);
                using RegistryKey regKey_Setting = regHKLM.OpenSubKey(regPath, true) ?? regHKLM.CreateSubKey(regPath);

                regKey_Setting.SetValue(regName, regValue, regValueKind);
                regKey_Setting.Flush();
                return true;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("RegistryHelper SetValue - " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Returns -1 both for a missing value and after an error, so callers cannot tell the two
        /// apart. A missing key is created even though only a read is made.
        /// </summary>
        public static object GetValue(RegistryHive regKey, string regName, string regPath = RP_Base)
        {
            try
            {
                using RegistryKey regHKLM = RegistryKey.OpenBaseKey(regKey, Environment.Is64BitOperatingSystem || FunctionManager.Instance.IsARM ? RegistryView.Registry64 : RegistryView.Registry32);
                using RegistryKey regKey_Setting = regHKLM.OpenSubKey(regPath, false) ?? regHKLM.CreateSubKey(regPath);
                var result = regKey_Setting.GetValue(regName, -1);
                return result;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("RegistryHelper GetValue - " + ex.Message);
            }
            return -1; // failed
        }

        /// <summary>
        /// Returns "" when the value is missing and null after any error, including a value that is
        /// not a string and fails the cast.
        /// </summary>
        public static string GetStringValue(RegistryHive regKey, string regName, string regPath = RP_Base)
        {
            try
            {
                using RegistryKey regHKLM = RegistryKey.OpenBaseKey(regKey, Environment.Is64BitOperatingSystem || FunctionManager.Instance.IsARM ? RegistryView.Registry64 : RegistryView.Registry32);
                using RegistryKey regKey_Setting = regHKLM.OpenSubKey(regPath, false) ?? regHKLM.CreateSubKey(regPath);
                string result = (string)regKey_Setting.GetValue(regName, "");
                return result;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("RegistryHelper GetValue - " + ex.Message);
            }
            return null; // failed
        }

        /// <summary>
        /// Opens without creating, so it only tests for existence: true when the key opens, false
        /// when it is absent or opening throws.
        /// </summary>
        public static bool CheckRegKey(RegistryHive regHive, string regPath)
        {
            try
            {
                using RegistryKey regHKLM = RegistryKey.OpenBaseKey(regHive, Environment.Is64BitOperatingSystem || FunctionManager.Instance.IsARM ? RegistryView.Registry64 : RegistryView.Registry32);
                using RegistryKey regKey = regHKLM.OpenSubKey(regPath, false);
                return regKey != null;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("RegistryHelper CheckRegKey - " + ex.Message);
            }
            return false;
        }
    }
}
