/*
 * Listens for console display state changes and forwards them to the IPC server. Start creates a
 * hidden window, hooks its message procedure and registers it for power-setting notifications.
 * WndProc unpacks each notification and passes its data to the server under a lock. SetIPCServer
 * must run before Start, and Stop unregisters the notification.
 */
using Microsoft.Win32;
using Quavilor.Firmware;
using System;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace SafiAgent
{
    internal class NotificationManager
    {

        private static NotificationManager _instance = null;
        public static NotificationManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new NotificationManager();
                }
                return _instance;
            }
        }

        public void Start()
        {
            syncLockObj = new object();

            GC.KeepAlive(syncLockObj);

            // A hidden window receives the display state changes and hands them to the IPC server.
            _hwndSource = new HwndSource(new HwndSourceParameters("SafiAgentNotification") { WindowStyle = 0 });
            _hwndSource.AddHook(WndProc);
            Guid displayState = GUID_CONSOLE_DISPLAY_STATE;
            // The returned handle is kept so Stop can unregister it. IntPtr.Zero means
            // registration failed, and Stop then does nothing.
            _powerNotify = RegisterPowerSettingNotification(_hwndSource.Handle, ref displayState, DEVICE_NOTIFY_WINDOW_HANDLE);
        }

        public void Stop()
        {
            if (_powerNotify != IntPtr.Zero)
            {
                UnregisterPowerSettingNotification(_powerNotify);
                // Reset so that a second Stop call does nothing.
                _powerNotify = IntPtr.Zero;
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_POWERBROADCAST && wParam.ToInt32() == PBT_POWERSETTINGCHANGE)
            {
                // Sequential layout puts Data at byte offset 20, after the 16-byte GUID and the
                // 4-byte length, so only the first four bytes of the setting's payload are read.
                var setting = (POWERBROADCAST_SETTING)Marshal.PtrToStructure(lParam, typeof(POWERBROADCAST_SETTING));
                lock (syncLockObj)
                {
                    _IPCServer.HandleMonitorStateChange(setting.Data);
                }
            }
            // handled is left false, so the message continues on to default processing.
            return IntPtr.Zero;
        }

        private const int WM_POWERBROADCAST = 0x0218;
        private const int PBT_POWERSETTINGCHANGE = 0x8013;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        private static readonly Guid GUID_CONSOLE_DISPLAY_STATE = new Guid("6fe69556-704a-47a0-8f24-c28d936fda47");

        [StructLayout(LayoutKind.Sequential)]
        private struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public int DataLength;
            public int Data;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, int Flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterPowerSettingNotification(IntPtr handle);

        private HwndSource _hwndSource = null;
        private IntPtr _powerNotify = IntPtr.Zero;

        public void SetIPCServer(SafiAgent.SafiIPC.SafiIPCServer server)
        {
            _IPCServer = server;
        }

        private SafiAgent.SafiIPC.SafiIPCServer _IPCServer = null;
        private object syncLockObj = null;


    }
}
