/*
 * Provides a static logging facade that sends leveled messages, each prefixed with "SafiAgent:",
 * to one tracing object under a single lock. Open also prepares a per-user, append-mode log file
 * under the user's local application data folder, and Close releases both.
 */
using Microsoft.Win32;
using Quavilor.Firmware;
using System;
using System.IO;

namespace SafiAgent
{
    /// <summary>
    /// All trace output goes through WPPTrace. Calls made before Open or after Close are dropped
    /// silently.
    /// </summary>
    static class Logger
    {

        private static QuavilorFirmware.CQuavilorFirmware WPPLogger = null;
        private static System.Object logLock = new System.Object();
        private static StreamWriter sw = null;

        public static void Open()
        {
            try
            {
                // Created first, so tracing does not depend on the log file below.
                WPPLogger = new QuavilorFirmware.CQuavilorFirmware();
                String appdatalocal = string.Empty;
                RegistryKey rk = Registry.CurrentUser;
                String subKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders";
                RegistryKey subKey = rk.OpenSubKey(subKeyPath);
                // If the Shell Folders key or its Local AppData value is missing, appdatalocal
                // stays empty and Name becomes "\SafiAgent".
                if (subKey != null)
                {
                    object ret = subKey.GetValue("Local AppData");

                    if (ret != null)
                    {
                        appdatalocal = ret as String;
                    }
                }

                string Name = appdatalocal + "\\SafiAgent";

                // The folder is created only for paths that contain "AppData". For the fallback
                // path no folder is made, and the catch below swallows any failure to open the
                // writer.
                if (Name.Contains("AppData") &&
                    !Directory.Exists(Name))
                {
                    Directory.CreateDirectory(Name);
                }

                // Calling Open again closes the earlier writer first. The file is opened for
                // append, so for user name U it keeps growing as SafiAgentLog_U.txt inside the
                // SafiAgent folder.
                sw?.Close();
                sw = new StreamWriter(Name + "\\SafiAgentLog_" + Environment.UserName + ".txt", true);
            }
            catch (Exception e)
            {

            }

        }

        public static void Close()
        {
            sw?.Close();
            sw = null;
            WPPLogger = null;
        }

        public static void Log(TRACE_LEVEL level, string log)
        {
            // Exceptions from the tracer are swallowed, so a logging call never fails its caller.
            lock (logLock)
            {
                try
                {
                    if (WPPLogger != null)
                    {
                        WPPLogger.WPPTrace((int)level, "SafiAgent:" + log);
                    }
                }
                catch (Exception e)
                {

                }
            }
        }

        public static void Error(string log)
        {
            Log(TRACE_LEVEL.ERROR, log);
        }

        public static void Warning(string log)
        {
            Log(TRACE_LEVEL.WARNING, log);
        }

        public static void Verbose(string log)
        {
            Log(TRACE_LEVEL.VERBOSE, log);
        }

        public static void Info(string log)
        {
            Log(TRACE_LEVEL.INFORMATION, log);
        }
    }
}
