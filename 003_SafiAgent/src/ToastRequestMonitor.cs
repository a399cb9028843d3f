/*
 * Subscribes to the static toast event of SafiIPCServer and turns each request's UTF-8 parameter
 * bytes into toast calls on SettingsInterface.Instance. Parameters are split on commas and NUL
 * characters. Each sub-command needs a minimum number of tokens, and when too few arrive it logs
 * an error and returns. Stop must be called to unsubscribe, because the static event otherwise
 * keeps this object referenced.
 */
using System;
using System.Text;

using SafiAgent.SafiIPC;

namespace SafiAgent
{
    class ToastRequestMonitor : MonitorBase
    {
        public void Start()
        {
            Logger.Info("ToastRequestMonitor - Start++");

            // Calling Start twice attaches the handler twice, so every request would then be
            // handled twice.
            SafiIPCServer.ToastRequestOccurred += OnToastRequest;
        }

        public void Stop()
        {
            Logger.Info("ToastRequestMonitor - Stop--");

            SafiIPCServer.ToastRequestOccurred -= OnToastRequest;
        }

        /// <summary>
        /// The sub-command is tested by separate ifs, and at most one of them matches. HIDE and
        /// unknown values show nothing.
        /// </summary>
        public void OnToastRequest(object sender, GeneralRequestArgs e)
        {
            Logger.Info("OnToastRequest++");

            if (e.SubCommand == (int)SAFI_EVENT_SUB_COMMAND_TOAST.SHOW)
            {
                string stringParams = Encoding.UTF8.GetString(e.Params);
                // Splitting on NUL as well means a trailing terminator yields an extra empty
                // token. For example, "Title,Body\0" gives three tokens, and the last one is
                // empty.
                char[] separator = { ',', '\0' };
                string[] stringTokens = stringParams.Split(separator);

                // Tokens beyond the needed count are ignored. "Title\0" still passes this check,
                // giving an empty second token.
                if (stringTokens.Length < 2)
                {
                    Logger.Error("SHOW has too few parameters.");
                    return;
                }

                SettingsInterface.Instance.ShowToast(stringTokens[0], stringTokens[1], "");
            }

            if (e.SubCommand == (int)SAFI_EVENT_SUB_COMMAND_TOAST.HIDE)
            {
                Logger.Error("HIDE is not implemented.");
            }

            if (e.SubCommand == (int)SAFI_EVENT_SUB_COMMAND_TOAST.SHOW_IN_GROUP)
            {
                string stringParams = Encoding.UTF8.GetString(e.Params);
                char[] separator = { ',', '\0' };
                string[] stringTokens = stringParams.Split(separator);

                if (stringTokens.Length < 3)
                {
                    Logger.Error("SHOW_IN_GROUP has too few parameters.");
                    return;
                }

                SettingsInterface.Instance.ShowToast(stringTokens[0], stringTokens[1], stringTokens[2]);
            }

            if (e.SubCommand == (int)SAFI_EVENT_SUB_COMMAND_TOAST.CLEAR_GROUP)
            {
                // The whole payload is used as the group name without splitting, so a trailing NUL
                // stays part of the name.
                string group = Encoding.UTF8.GetString(e.Params);
                SettingsInterface.Instance.ClearGroup(group);
            }

            if (e.SubCommand == (int)SAFI_EVENT_SUB_COMMAND_TOAST.SHOW_IN_GROUP_WITH_IMAGE)
            {
                string stringParams = Encoding.UTF8.GetString(e.Params);
                char[] separator = { ',', '\0' };
                string[] stringTokens = stringParams.Split(separator);

                if (stringTokens.Length < 4)
                {
                    Logger.Error("SHOW_IN_GROUP_WITH_IMAGE has too few parameters.");
                    return;
                }

                SettingsInterface.Instance.ShowToastWithInlineImage(stringTokens[0], stringTokens[1], stringTokens[2], stringTokens[3]);
            }

            if (e.SubCommand == (int)SAFI_EVENT_SUB_COMMAND_TOAST.SHOW_IN_GROUP_WITH_PROGRESS_BAR)
            {
                string stringParams = Encoding.UTF8.GetString(e.Params);
                char[] separator = { ',', '\0' };
                string[] stringTokens = stringParams.Split(separator);

                int progress;
                // The fourth token must parse as an integer. For example, "T,B,G,50\0" splits into
                // T, B, G, 50 and an empty token, which gives a progress of 50.
                if (stringTokens.Length < 4 || !int.TryParse(stringTokens[3], out progress))
                {
                    Logger.Error("SHOW_IN_GROUP_WITH_PROGRESS_BAR has invalid parameters.");
                    return;
                }

                SettingsInterface.Instance.ShowToastWithProgressBar(stringTokens[0], stringTokens[1], stringTokens[2], progress);
            }
        }
    }
}
