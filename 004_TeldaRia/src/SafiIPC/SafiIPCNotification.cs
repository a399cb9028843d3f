/*
 * Background listener that turns SafiIPC server notifications into the static
 * MonitorStateChangeEvent. Start opens its own PipeClient and launches a thread that repeatedly
 * sends a NOTIFICATION_REQUEST packet and reads the reply. A MONITOR reply raises the event with
 * ON or OFF; any other outcome counts as a failure, and the loop sleeps three seconds before
 * asking again. The loop ends once _client is null, which happens after Disconnect or when
 * SendPacket cannot reconnect. ServiceCallback.OnAgentStateChange calls Start when the agent
 * starts and Stop when it stops or crashes.
 */
using System;
using System.Threading;
using SafiIPCLib;
using SafiIPCLib.Client;

namespace TeldaRia.SafiIPC
{
    

    class SafiIPCNotification
    {
        /// <summary>
        /// Same identifier as SafiIPCClient, but this class keeps a separate PipeClient, so
        /// notification requests do not go through the client that Send uses.
        /// </summary>
        const string GuidSafiIPC = "{E22F9FB1-5076-46CF-8BCF-7996598AD55D}";
        static PipeClient _client;

        public static event EventHandler<MonitorStateChangeArgs> MonitorStateChangeEvent;

        /// <summary>
        /// Connect's result is not checked here; the loop runs only while _client is non-null, and
        /// SendPacket reconnects whenever the client is not connected.
        /// </summary>
        public static void Start()
        {
            Connect();

            LoopThread = new Thread(NotificationLoop);
            LoopThread.Start();
        }

        private static void NotificationLoop()
        {
            // A failed round trip does not end the loop; only a null client does.
            while (_client != null)
            {
                if (!WaitAndDispatch())
                {
                    Logger.Info("Error in getting notification from Agent. Sleep and retry.", "NotificationLoop");
                    Thread.Sleep(3000);
                }
            }

            Logger.Info("NotificationLoop ended.", "NotificationLoop");
        }

        public static void Stop()
        {
            if (LoopThread != null)
            {
                // The loop thread is aborted before the client is stopped and cleared.
                LoopThread.Abort();
            }
            Disconnect();

        }

        /// <summary>
        /// Connect to the SafiIPC server
        /// </summary>
        public static bool Connect()
        {
            Logger.Info("SafiIPCNotification - Connect()+++", "Connect");
            try
            {
                _client = new PipeClient(GuidSafiIPC);
                _client.Start(1000);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Disconnect
        /// </summary>
        public static void Disconnect()
        {
            if (_client != null)
            {
                _client.Stop();

                _client = null;
            }
        }

        /// <summary>
        /// Send packet to SafiIPC server
        /// </summary>
        /// <param name="pkt">Packet to send</param>
        public static bool SendPacket(SafiIPCPacket pkt)
        {
            Logger.Info("SafiIPCNotification - SendPacket+++", "SendPacket");
            // Same lazy reconnect as SafiIPCClient.SendPacket; a failed reconnect nulls _client,
            // which also ends NotificationLoop.
            if (null == _client || !_client.IsConnected)
            {
                if (!Connect())
                {
                    Logger.Error("Named-pipe can't be connected.", "SendPacket");

                    _client = null;
                    return false;
                }
            }

            try
            {
                _client.SendMessage(pkt.ToString());
            }
            catch (Exception ex)
            {
                Logger.Error("SendMessage() - Exception = " + ex.Message, "SendPacket");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Receive packet from SafiIPC server
        /// </summary>
        /// <param name="pkt">The packet received</param>
        public static void ReceivePacket(SafiIPCPacket pkt)
        {
            // Unlike SafiIPCClient.ReceivePacket, a null client is logged rather than used, and
            // pkt is left as constructed.
            if (null != _client)
            {
                string packetString = pkt.ToString();

                try
                {
                    packetString = _client.ReceiveMessage();

                    pkt.Parse(packetString);
                }
                catch (Exception ex)
                {
                    Logger.Error("ReceiveMessage() - Exception = " + ex.Message, "ReceivePacket");
                }

            }
            else
            {
                Logger.Error("Error: PipeStream is not ready.", "ReceivePacket");
            }
        }

        public static bool WaitAndDispatch()
        {
            Logger.Info("SafiIPCNotification - WaitAndDispatch+++", "WaitAndDispatch");

            // The request carries only the command; SubCommand and Parameters keep the packet's
            // defaults.
            SafiIPCPacket packetToSend = new SafiIPCPacket();
            packetToSend.Command = (int)SAFI_EVENT_COMMAND.NOTIFICATION_REQUEST;

            bool retValue = SendPacket(packetToSend);

            if (retValue)
            {
                SafiIPCPacket packetReceived = new SafiIPCPacket();
                // Each loop iteration sends one request and handles the single reply read here.
                ReceivePacket(packetReceived);

                Logger.Info("packetReceived:" + packetReceived, "WaitAndDispatch");

                // Only MONITOR is dispatched; any other command makes this round return false, so
                // NotificationLoop sleeps before the next request.
                switch ((SAFI_EVENT_COMMAND)packetReceived.Command)
                {
                    case SAFI_EVENT_COMMAND.MONITOR:
                        HandleMonitorStateChangeEvent(packetReceived);
                        break;
                    default:
                        Logger.Error("Error: Unknown command. Cmd=" + packetReceived.Command, "WaitAndDispatch");
                        retValue = false;
                        break;
                }
            }
            return retValue;
        }

        public static void HandleMonitorStateChangeEvent(SafiIPCPacket packetReceived)
        {
            // Defaults to OFF, so a subcommand other than MONITOR_ON or MONITOR_OFF is reported as
            // OFF; for example, subcommand 1 gives ON (1) and subcommand 2 gives OFF (0).
            int state = (int)MONITOR_STATE.OFF;

            if (packetReceived.SubCommand == (int)SAFI_EVENT_SUB_COMMAND_MONITOR.MONITOR_ON)
            {
                state = (int)MONITOR_STATE.ON;
            }
            if (packetReceived.SubCommand == (int)SAFI_EVENT_SUB_COMMAND_MONITOR.MONITOR_OFF)
            {
                state = (int)MONITOR_STATE.OFF;
            }

            Logger.Info("SafiIPCNotification-IsMonitorOn="+state, "HandleMonitorStateChangeEvent");
            // When reached from NotificationLoop, the handlers run on that background thread and
            // receive a null sender.
            if (MonitorStateChangeEvent != null)
            {
                MonitorStateChangeEvent(null, new MonitorStateChangeArgs()
                {
                    State = state
                });
            }
         
        }

        // Member var
        private static Thread LoopThread = null;
    }

    public class MonitorStateChangeArgs : EventArgs
    {
        /// <summary>
        /// Holds a MONITOR_STATE value cast to int: OFF is 0 and ON is 1.
        /// </summary>
        public int State { get; set; }
    }


}
