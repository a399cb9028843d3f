/*
 * Logs startup with the executable's file version, then calls
 * SellOutManager.Instance.TryAddDevice(false) before normal WPF startup continues; exit is logged
 * the same way.
 */
using LogManagerNameSpace;
using CaldaLio.SellOut;
using System.Diagnostics;
using System.Windows;

namespace CaldaLio
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            LogManager.Instance.Log("========== CaldaLio - OnStartup ========== " + Process.GetCurrentProcess().MainModule.FileVersionInfo.FileVersion);
            // Runs before base.OnStartup, so the device call finishes before the rest of startup
            // proceeds.
            SellOutManager.Instance.TryAddDevice(false);
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            LogManager.Instance.Log("============ CaldaLio - OnExit =============");
            base.OnExit(e);
        }
    }
}
