using System;

using System.Runtime.InteropServices;

namespace SafiAgent.Helper
{
    class Utility
    {
        const int WM_SYSCOMMAND = 0x0112;
        const int SC_MONITORPOWER = 0xF170;
        const int MonitorShutoff = 2;
        const int HWND_BROADCAST = 0xffff;

        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        private static extern bool PostMessage(IntPtr hWnd, Int32 Msg, IntPtr wParam, IntPtr lParam);

        public static void EnterSleep()
        {
            // Broadcasting WM_SYSCOMMAND with SC_MONITORPOWER and lParam 2 asks Windows to turn
            // the display off. PostMessage returns at once, so a window that is not responding
            // cannot hold up the caller.
            PostMessage((IntPtr)HWND_BROADCAST, WM_SYSCOMMAND, (IntPtr)SC_MONITORPOWER, (IntPtr)MonitorShutoff);
        }
    }
}
