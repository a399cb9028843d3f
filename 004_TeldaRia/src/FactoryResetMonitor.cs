/*
 * Checks the Windows recovery agent XML when the monitor starts and, if an OemTool entry under
 * WindowsRE has state 0, rewrites that state to 1 and saves the file. WOW64 file system
 * redirection is switched off around the access so that a 32-bit process reaches the real System32
 * folder. Stop only logs.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml;
using System.IO;

namespace TeldaRia
{
    class FactoryResetMonitor : MonitorBase, MonitorInterface
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);

        public FactoryResetMonitor(ServiceCallback serviceCallback) : base(serviceCallback)
        {
        }

        public void Start()
        {
            Logger.Info("FactoryResetMonitor - Start ++");

            VerifyFactoryResetItem();
        }

        public void Stop()
        {
            Logger.Info("FactoryResetMonitor - Stop");
        }

        public void VerifyFactoryResetItem()
        {

            IntPtr oldValue = IntPtr.Zero;

            // If redirection cannot be disabled, the file is not checked and nothing is logged.
            if (Wow64DisableWow64FsRedirection(ref oldValue))
            {

                var reagentPath = @"C:\windows\system32\recovery\reagent.xml";

                // There is no catch, so load or save errors reach Start's caller once the finally
                // block has run.
                try
                {
                    FileInfo fileInfo = new FileInfo(reagentPath);
                    if (fileInfo.Exists)
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(@"c:\Windows\System32\Recovery\ReAgent.xml");

                        // Selects the state attribute of the first OemTool whose state is exactly
                        // '0'. Any other value returns null and leaves the file untouched.
                        XmlNode node = doc.SelectSingleNode("/descendant::WindowsRE/OemTool [@state='0']/@state");

                        if (node != null)
                        {
                            node.InnerText = "1";
                            doc.Save(@"c:\Windows\System32\Recovery\ReAgent.xml");
                            Logger.Info("FactoryResetMonitor - OemTool state is forcefully set.");
                        }
                    }
                }
                finally
                {
                    // Restores redirection with the saved value, also when the file cannot be
                    // read or written. Reached only when the disable call succeeded.
                    Wow64RevertWow64FsRedirection(oldValue);
                }

            }

        }
    }
}
