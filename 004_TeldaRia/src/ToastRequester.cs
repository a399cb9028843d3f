using System.Text;
using TeldaRia.SafiIPC;

namespace TeldaRia
{
    /// <summary>
    /// Sends toast requests over SafiIPC as comma-joined UTF-8 text. The number passed to Send
    /// picks the operation: 1 show, 3 group, 4 clear, 5 image, 6 progress.
    /// </summary>
    class ToastRequester
    {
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
            // Fields are joined without escaping, so ids must not contain commas or the later
            // fields shift.
            string preJson = titleId + "," + messageId;
            byte[] buffer = Encoding.UTF8.GetBytes(preJson);

            bool success = SafiIPCClient.Send(SafiIPCClient.IPC_COMD_ID.SAFI_IPC_CLASS_TOAST, 1, buffer);
            // A failed send is only logged; it is never retried.
            if (!success)
                Logger.Error(this, "Sending SafiIPCClient failed.", "Show");
        }

        public void ShowInGroup(string titleId, string messageId, string groupName)
        {                        
			string preJson = titleId + "," + messageId + "," + groupName;
            byte[] buffer = Encoding.UTF8.GetBytes(preJson);

            bool success = SafiIPCClient.Send(SafiIPCClient.IPC_COMD_ID.SAFI_IPC_CLASS_TOAST, 3, buffer);
            if (!success)
                Logger.Error(this, "Sending SafiIPCClient failed.", "ShowInGroup");
        }

        public void ShowInGroupWithImage(string titleId, string messageId, string groupName, string imagePath)
        {
            string preJson = titleId + "," + messageId + "," + groupName + "," + imagePath;

            byte[] buffer = Encoding.UTF8.GetBytes(preJson);

            bool success = SafiIPCClient.Send(SafiIPCClient.IPC_COMD_ID.SAFI_IPC_CLASS_TOAST, 5, buffer);
            if (!success)
                Logger.Error(this, "Sending SafiIPCClient failed.", "ShowInGroupWithImage");
        }

        public void ShowInGroupWithProgressBar(string titleId, string messageId, string groupName, int progress)
        {
            // progress is sent as decimal text. For example, ("T","M","G",42) is sent as
            // "T,M,G,42".
            string preJson = titleId + "," + messageId + "," + groupName + "," + progress;
            byte[] buffer = Encoding.UTF8.GetBytes(preJson);

            bool success = SafiIPCClient.Send(SafiIPCClient.IPC_COMD_ID.SAFI_IPC_CLASS_TOAST, 6, buffer);
            if (!success)
                Logger.Error(this, "Sending SafiIPCClient failed.", "ShowInGroupWithProgressBar");
        }

        public void ClearGroup(string groupName)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(groupName);

            bool success = SafiIPCClient.Send(SafiIPCClient.IPC_COMD_ID.SAFI_IPC_CLASS_TOAST, 4, buffer);
            if (!success)
                Logger.Error(this, "Sending SafiIPCClient failed.", "ClearGroup");
        }
    }
}
