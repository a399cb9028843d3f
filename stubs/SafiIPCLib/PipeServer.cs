// Stand-in for SafiIPCLib.Server.PipeServer of the SafiIPC pipe library: serves any number of
// clients on one pipe name, each on its own thread; one message is one line.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using SafiIPCLib.Interfaces;

namespace SafiIPCLib.Server
{
    public class PipeServer
    {
        private readonly string _name;
        private readonly List<NamedPipeServerStream> _clients = new List<NamedPipeServerStream>();
        private volatile bool _running;
        private int _nextClientId;

        public event EventHandler<ClientConnectedEventArgs> ClientConnectedEvent;
        public event EventHandler<MessageReceivedEventArgs> MessageReceivedEvent;

        public PipeServer(string name)
        {
            _name = name;
        }

        public void Start()
        {
            _running = true;
            new Thread(AcceptClients) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _running = false;
            // Wakes the accepting thread, which sees the stop and quits.
            using (var wake = new NamedPipeClientStream(".", _name, PipeDirection.InOut))
            {
                try { wake.Connect(1000); } catch (Exception) { }
            }
            lock (_clients)
            {
                foreach (var client in _clients)
                    client.Dispose();
                _clients.Clear();
            }
        }

        public void SendMessage(object pipeStream, string message)
        {
            var stream = (Stream)pipeStream;
            byte[] line = Encoding.UTF8.GetBytes(message + "\n");
            lock (stream)
            {
                stream.Write(line, 0, line.Length);
                stream.Flush();
            }
        }

        private void AcceptClients()
        {
            while (_running)
            {
                var stream = new NamedPipeServerStream(_name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                stream.WaitForConnection();
                if (!_running)
                {
                    stream.Dispose();
                    break;
                }
                lock (_clients)
                    _clients.Add(stream);
                string clientId = Interlocked.Increment(ref _nextClientId).ToString();
                ClientConnectedEvent?.Invoke(this, new ClientConnectedEventArgs { ClientId = clientId });
                new Thread(() => ServeClient(stream)) { IsBackground = true }.Start();
            }
        }

        private void ServeClient(NamedPipeServerStream stream)
        {
            try
            {
                var reader = new StreamReader(stream, new UTF8Encoding(false));
                string message;
                while ((message = reader.ReadLine()) != null)
                    MessageReceivedEvent?.Invoke(this, new MessageReceivedEventArgs { Message = message, Sender = stream });
            }
            catch (Exception)
            {
                // The client went away or the server stopped.
            }
            lock (_clients)
                _clients.Remove(stream);
            stream.Dispose();
        }
    }
}
