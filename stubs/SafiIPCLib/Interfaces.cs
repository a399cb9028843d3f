// Stand-in for the event arguments of the SafiIPC pipe library's server.
using System;

namespace SafiIPCLib.Interfaces
{
    public class ClientConnectedEventArgs : EventArgs
    {
        public string ClientId { get; set; }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        public string Message { get; set; }

        /// <summary>The client's pipe, to answer on with PipeServer.SendMessage.</summary>
        public object Sender { get; set; }
    }
}
