using System;
using System.Threading.Tasks;
using System.Threading;

using QuavilorFirmware;

namespace TeldaRia
{
    /// <summary>
    /// Runs a background thread that waits for one firmware notification type and starts the
    /// callback for each match.
    /// </summary>
    public class FirmwareEvent
    {
        // Thread to monitor Firmware Events
        private Thread _hEventThread = null;

        // Data member to store EventType
        private Action EventHandler;
        private byte EventType;
        private IntPtr hNotification;

        public FirmwareEvent(byte evntRequest, Action callback)
        {
            EventType = evntRequest;
            EventHandler = callback;

            hNotification = CQuavilorFirmware.OpenNotificationHandle();
            // A negative handle means the open failed. Then no thread starts and the callback
            // never runs.
            if ((int)hNotification < 0)
            {
                Logger.Error(this, "Can't open notification handle.");
            }
            else
            {
                _hEventThread = new Thread(NotificationThread);
                _hEventThread.IsBackground = true;
                _hEventThread.Start();
            }
        }

        public void Close()
        {
            _hEventThread?.Abort();
            CQuavilorFirmware.CloseNotificationHandle(hNotification);
        }

        // Firmware Notification Thread
        public void NotificationThread()
        {
            byte notificationType = 0;

            if ((int)hNotification < 0)
            {
                Logger.Error(this, "hNotification is not open.");
                return;
            }

            while (true)
            {
                HRESULT res = (HRESULT)CQuavilorFirmware.GetFirmwareNotification(hNotification, EventType, ref notificationType);
                if (res == HRESULT.S_OK && (notificationType == EventType))
                {
                    if (EventHandler != null)
                    {
                        // The callback runs on the thread pool, so a slow handler does not hold up
                        // the next wait. Callbacks for notifications that arrive close together
                        // can overlap.
                        Task t = Task.Run(() => { EventHandler(); });
                    }
                }
                else
                {
                    // After an error or a different type, the loop waits again at once, with no
                    // delay.
                    Logger.Error("Error in GetFirmwareNotification() for " + EventType + ".");
                }
            }
        }
    }
}
