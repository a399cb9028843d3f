/*
 * Request and reply client for the SafiIPC pipe server, shared process-wide through one static
 * PipeClient. Send builds a packet, and SendPacket writes it, connecting on demand when there is
 * no client or it is disconnected. ReceivePacket then reads the reply into a fresh packet, and
 * Send returns true only when that reply is ACK with subcommand SUCCESS. Connect creates a new
 * client, and Disconnect stops and clears it so that the next SendPacket reconnects.
 * ServiceCallback calls Connect and Disconnect as the agent starts and stops.
 */
using System;
using SafiIPCLib.Client;
using SafiIPCLib;

namespace TeldaRia.SafiIPC
{
    static class SafiIPCClient
    {
        /// <summary>
        /// SafiIPCNotification uses the same pipe identifier but keeps its own PipeClient, so its
        /// traffic goes through a different client object than Send's.
        /// </summary>
        const string GuidSafiIPC = "{E22F9FB1-5076-46CF-8BCF-7996598AD55D}";

        /// <summary>
        /// Reset to null by Disconnect and by a failed reconnect in SendPacket, which makes the
        /// next SendPacket call Connect again.
        /// </summary>
        static PipeClient _client;

        /// <summary>
        /// Command ids as Send takes them.
        /// </summary>
        public static class IPC_COMD_ID
        {
            /// <summary>
            /// Lets callers pass the TOAST command to Send as a byte constant.
            /// </summary>
            public const byte SAFI_IPC_CLASS_TOAST = (byte)SAFI_EVENT_COMMAND.TOAST;
        }


        /// <summary>
        /// Connect to the SafiIPC server
        /// </summary>
        public static bool Connect()
        {
            Logger.Info("SafiIPCClient - Connect()+++", "Connect");
            try
            {
                // Any exception from constructing or starting the client is swallowed and reported
                // only as a false result.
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
            Logger.Verbose("SafiIPCClient - SendPacket+++", "SendPacket");
            // The reconnect is lazy, so callers need not call Connect first; if it fails, the
            // client is dropped so that the next call tries again.
            if (_client == null || !_client.IsConnected)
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
                // A send exception is logged and false is returned, so Send waits for no reply.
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
            Logger.Verbose("SafiIPCClient - ReceivePacket+++", "ReceivePacket");
            // This initial value is overwritten by ReceiveMessage; if ReceiveMessage or Parse
            // throws, the error is only logged and the caller is not told, so Send judges the
            // reply purely by pkt's fields.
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


        #region Send

        /// <summary>
        /// The bytes of param are copied into the packet's Parameters array starting at index 0, so
        /// param must fit in that array; Utility.EnterSleep passes an empty array.
        /// </summary>
        public static bool Send(byte cmd, byte subcmd, byte[] param)
        {
            Logger.Info("SafiIPCClient - Send+++", "Send");

            SafiIPCPacket packetToSend = new SafiIPCPacket();
            packetToSend.Command = cmd;
            packetToSend.SubCommand = subcmd;
            param.CopyTo(packetToSend.Parameters, 0);

            // If the send fails, no reply is read and Send returns false.
            bool retValue = SendPacket(packetToSend);

            if (retValue)
            {
                SafiIPCPacket packetReceived = new SafiIPCPacket();
                ReceivePacket(packetReceived);

                Logger.Verbose("packetReceived:" + packetReceived, "Send");

                // Only an ACK reply whose subcommand is SUCCESS (1) counts as success; ACK with
                // FAIL (0), or any other command, gives false.
                if (packetReceived.Command == (int)SAFI_EVENT_COMMAND.ACK)
                {
                    if (packetReceived.SubCommand == (int)SAFI_EVENT_SUB_COMMAND_ACK.SUCCESS)
                    {
                        Logger.Info("ACK was sucessfull.", "Send");
                        return true;
                    }
                    else
                    {
                        Logger.Error("ACK was failed.", "Send");
                        return false;
                    }
                }
                else
                {
                    Logger.Error("Command was failed.", "Send");
                    return false;
                }
            }

            return retValue;
        }
        #endregion
    }
}
