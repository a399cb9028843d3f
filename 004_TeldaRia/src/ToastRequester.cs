/*
 * Singleton that turns toast requests into SafiIPC messages. Each method joins its string fields
 * with commas, encodes the result as UTF-8 and sends it under the toast class with its own
 * sub-command. A failed send is only logged: the methods do not retry, throw or return a status.
 */
using System.Text;
using TeldaRia.SafiIPC;

namespace TeldaRia
{
    /// <summary>
    /// Sends toast requests over SafiIPC as comma-joined UTF-8 text. The sub-command passed to Send,
    /// a SAFI_EVENT_SUB_COMMAND_TOAST value, picks the operation.
    /// </summary>
    class ToastRequester
    {
        /// <summary>
        /// Created on the first Instance access and reused afterwards.
        /// </summary>
        private static ToastRequester _instance = null;


        public static ToastRequester Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new ToastRequester();
                return _instance;
            }
        }

        public void Show(string titleId, string messageId)
        {
            // Example: titleId "T" and messageId "M" give the payload "T,M".
            string payload = titleId + "," + messageId;
            byte[] buffer = Encoding.UTF8.GetBytes(payload);

            bool success = SafiIPCClient.Send(SafiIPCClient.IPC_COMD_ID.SAFI_IPC_CLASS_TOAST, (byte)SAFI_EVENT_SUB_COMMAND_TOAST.SHOW, buffer);
            if (!success)
                Logger.Error(this, "Sending SafiIPCClient failed.", "Show");
        }

        public void ShowInGroup(string titleId, string messageId, string groupName)
        {                        
			// Example: the slow-charger request from ChargingMonitor becomes
			// "W10_SETTINGS_SLOW_CHARGER_TITLE,W10_SETTINGS_SLOW_CHARGER,SlowCharger".
			string payload = titleId + "," + messageId + "," + groupName;
            byte[] buffer = Encoding.UTF8.GetBytes(payload);

            bool success = SafiIPCClient.Send(SafiIPCClient.IPC_COMD_ID.SAFI_IPC_CLASS_TOAST, (byte)SAFI_EVENT_SUB_COMMAND_TOAST.SHOW_IN_GROUP, buffer);
            if (!success)
                Logger.Error(this, "Sending SafiIPCClient failed.", "ShowInGroup");
        }

        public void ShowInGroupWithImage(string titleId, string messageId, string groupName, string imagePath)
        {
            string payload = titleId + "," + messageId + "," + groupName + "," + imagePath;

            byte[] buffer = Encoding.UTF8.GetBytes(payload);

            bool success = SafiIPCClient.Send(SafiIPCClient.IPC_COMD_ID.SAFI_IPC_CLASS_TOAST, (byte)SAFI_EVENT_SUB_COMMAND_TOAST.SHOW_IN_GROUP_WITH_IMAGE, buffer);
            if (!success)
                Logger.Error(this, "Sending SafiIPCClient failed.", "ShowInGroupWithImage");
        }

        public void ShowInGroupWithProgressBar(string titleId, string messageId, string groupName, int progress)
        {
            // The integer is appended with its default ToString, so a progress of 45 ends the
            // payload with ",45".
            string payload = titleId + "," + messageId + "," + groupName + "," + progress;
            byte[] buffer = Encoding.UTF8.GetBytes(payload);

            bool success = SafiIPCClient.Send(SafiIPCClient.IPC_COMD_ID.SAFI_IPC_CLASS_TOAST, (byte)SAFI_EVENT_SUB_COMMAND_TOAST.SHOW_IN_GROUP_WITH_PROGRESS_BAR, buffer);
            if (!success)
                Logger.Error(this, "Sending SafiIPCClient failed.", "ShowInGroupWithProgressBar");
        }

        public void ClearGroup(string groupName)
        {
            // The payload is the bare group name, which should be the same string earlier passed
            // to a group show call, as ChargingMonitor does with "SlowCharger".
            byte[] buffer = Encoding.UTF8.GetBytes(groupName);

            bool success = SafiIPCClient.Send(SafiIPCClient.IPC_COMD_ID.SAFI_IPC_CLASS_TOAST, (byte)SAFI_EVENT_SUB_COMMAND_TOAST.CLEAR_GROUP, buffer);
            if (!success)
                Logger.Error(this, "Sending SafiIPCClient failed.", "ClearGroup");
        }
    }
}
