/*
 * Runs a named pipe server, parses each incoming message into a SafiIPCPacket and dispatches on
 * its command. Toast requests are passed on through a static event and answered with an ACK
 * packet. Notification and sleep requests store the sender's pipe, so a later call to
 * HandleMonitorStateChange can report the monitor state once to that client. Start must run before
 * any handler sends, since it creates _server.
 */
using System;

using SafiIPCLib;
using SafiIPCLib.Server;
using SafiIPCLib.Interfaces;
using SafiAgent.Helper;

namespace SafiAgent.SafiIPC
{
    public class GeneralRequestArgs : EventArgs
    {
        public int SubCommand { get; set; }
        public Byte[] Params { get; set; }
    }

    class SafiIPCServer
    {
        /// <summary>
        /// This event is static, so monitors subscribe without a server instance.
        /// HandleToastRequest sends SUCCESS whenever at least one handler is attached.
        /// </summary>
        public static event EventHandler<GeneralRequestArgs> ToastRequestOccurred;

        private const string GuidSafiIPC = "{E22F9FB1-5076-46CF-8BCF-7996598AD55D}";
        private PipeServer _server;
        /// <summary>
        /// Holds one client pipe for a pending monitor notification. It is static, so all instances
        /// share it, and a newer request replaces an older one.
        /// </summary>
        private static object _NotificationRequestor = null;

        public void Start()
        {
            Logger.Info("SafiIPCServer - Start ++");

            _server = new PipeServer(GuidSafiIPC);
            _server.ClientConnectedEvent += (object sender, ClientConnectedEventArgs args) =>
            {
                Logger.Info("New client connected. ClientId=" + args.ClientId);
            };
            _server.MessageReceivedEvent += OnMessageReceived;

            _server.Start();

            Logger.Info("SafiIPCServer - Start --");
        }

        public void Stop()
        {
            Logger.Info("SafiIPCServer - Stop ++");

            if (_server != null)
            {
                _server.Stop();
                _server = null;
            }
        }

        public void OnMessageReceived(object sender, MessageReceivedEventArgs args)
        {
            string receivedMessage = null;

            receivedMessage = args.Message;
            Logger.Verbose("OnMessageReceived : " + receivedMessage);

            SafiIPCPacket packetReceived = new SafiIPCPacket();
            // Parse fills Command, SubCommand and Parameters, which the code below reads.
            packetReceived.Parse(receivedMessage);

            Logger.Verbose("Command = " + packetReceived.Command.ToString());
            Logger.Verbose("SubCommand = " + packetReceived.SubCommand.ToString());

            // Commands outside these three cases are only logged, and the client gets no reply.
            switch ((SAFI_EVENT_COMMAND)packetReceived.Command)
            {
                case SAFI_EVENT_COMMAND.TOAST:
                    HandleToastRequest(args.Sender, packetReceived);
                    break;
                case SAFI_EVENT_COMMAND.NOTIFICATION_REQUEST:
                    HandleNotificationRequest(args.Sender, packetReceived);

                    break;
                case SAFI_EVENT_COMMAND.ENTER_SLEEP:
                    HandleEnterSleep(args.Sender, packetReceived);

                    break;
                default:
                    Logger.Error("Error: Unknown SAFI_EVENT_COMMAND.");
                    break;

            }


        }

        public void HandleToastRequest(object pipeStream, SafiIPCPacket packetReceived)
        {
            SafiIPCPacket packetSend = new SafiIPCPacket();

            GeneralRequestArgs e = new GeneralRequestArgs();
            e.SubCommand = packetReceived.SubCommand;
            e.Params = packetReceived.Parameters;

            if (ToastRequestOccurred != null)
            {
                // Handlers run synchronously before the ACK is sent. SUCCESS means only that a
                // handler was attached, not that it managed to show a toast.
                ToastRequestOccurred(this, e);

                packetSend.Command = (int)SAFI_EVENT_COMMAND.ACK;
                packetSend.SubCommand = (int)SAFI_EVENT_SUB_COMMAND_ACK.SUCCESS;
                _server.SendMessage(pipeStream, packetSend.ToString());
            }
            else
            {
                packetSend.Command = (int)SAFI_EVENT_COMMAND.ACK;
                packetSend.SubCommand = (int)SAFI_EVENT_SUB_COMMAND_ACK.FAIL;
                Logger.Error("Error : Toast request handler is not ready.");
                _server.SendMessage(pipeStream, packetSend.ToString());
            }
        }

        public void HandleNotificationRequest(object pipeStream, SafiIPCPacket packetReceived)
        {
            _NotificationRequestor = pipeStream;
        }

        public void HandleEnterSleep(object pipeStream, SafiIPCPacket packetReceived)
        {
            // The requestor is stored before the display is turned off, so the monitor change that
            // follows can be reported back to this client.
            _NotificationRequestor = pipeStream;
            Utility.EnterSleep();
        }

        /// <summary>
        /// Sends one MONITOR packet to the stored requestor. A state of 1 maps to MONITOR_ON, and
        /// any other value, such as 0 or 2, maps to MONITOR_OFF.
        /// </summary>
        public void HandleMonitorStateChange(int state)
        {
            if (_NotificationRequestor != null)
            {
                SafiIPCPacket packetSend = new SafiIPCPacket();
                packetSend.Command = (int)SAFI_EVENT_COMMAND.MONITOR;
                if (state == 1)
                    packetSend.SubCommand = (int)SAFI_EVENT_SUB_COMMAND_MONITOR.MONITOR_ON;
                else
                    packetSend.SubCommand = (int)SAFI_EVENT_SUB_COMMAND_MONITOR.MONITOR_OFF;

                _server.SendMessage(_NotificationRequestor, packetSend.ToString());
                // Clearing the requestor means each request gets at most one notification.
                _NotificationRequestor = null;
            }
            else
            {
                Logger.Warning("Warning: There's no NotificationRequestor!");
            }
        }
    }
}
