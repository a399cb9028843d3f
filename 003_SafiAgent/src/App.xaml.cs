/*
 * Runs a single-instance background agent. A named mutex lets only the first process start
 * logging, the IPC server, the display-state listener and the toast monitor, and any later
 * instance shuts down at once. Startup hands the IPC server to NotificationManager before starting
 * it, and OnExit stops these pieces again.
 */
using Microsoft.Win32;
using Quavilor.Firmware;
using System.Collections.Generic;
using System.Threading;
using System.Windows;


namespace SafiAgent
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Held in a static field for the life of the process, so the mutex created with initial
        /// ownership stays owned and keeps blocking later instances.
        /// </summary>
        private static Mutex _mutex = null;
        private static List<MonitorBase> Monitors = null;

        private SafiAgent.SafiIPC.SafiIPCServer IpcChannel = null;

        protected override void OnStartup(StartupEventArgs e)
        {

            bool createdNew = true;

            _mutex = new Mutex(true, "SafiAgent.exe", out createdNew);
            if (createdNew)
            {
                Logger.Open();
                
                IpcChannel = new SafiAgent.SafiIPC.SafiIPCServer();
                IpcChannel.Start();

                // Must come before Start, because the window hook started there forwards display
                // changes to this server.
                NotificationManager.Instance.SetIPCServer(IpcChannel);

                NotificationManager.Instance.Start();

                SystemEvents.SessionEnding += new SessionEndingEventHandler(SystemEvents_SessionEnding);

                Monitors = new List<MonitorBase>();

                // ToastRequestMonitor is the only monitor registered. Entries start in list order
                // and OnExit stops them in the same order.
                Monitors.Add(new ToastRequestMonitor());

                foreach (var monitor in Monitors)
                {
                    monitor.Start();
                }
            }
            else
            {
                // Shuts down right away, but base.OnStartup below still runs for this instance.
                Current.Shutdown();
            }

            base.OnStartup(e);
        }

        private void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            Logger.Info("SystemEvents_SessionEnding");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Monitors stop before the IPC channel, and the logger closes last so that these stops
            // can still log. A second instance that shut down at once started neither.
            if (Monitors != null)
            {
                foreach (var monitor in Monitors)
                {
                    monitor.Stop();
                }
            }

            NotificationManager.Instance.Stop();

            IpcChannel?.Stop();

            Logger.Close();

            base.OnExit(e);
        }
    }
}
