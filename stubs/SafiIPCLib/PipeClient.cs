// Stand-in for SafiIPCLib.Client.PipeClient of the SafiIPC pipe library: one connection to a
// PipeServer; one message is one line.
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace SafiIPCLib.Client
{
    public class PipeClient
    {
        private readonly NamedPipeClientStream _stream;
        private StreamReader _reader;

        public PipeClient(string name)
        {
            _stream = new NamedPipeClientStream(".", name, PipeDirection.InOut);
        }

        public bool IsConnected => _stream.IsConnected;

        /// <summary>Throws TimeoutException when no server answers in time.</summary>
        public void Start(int timeoutMs)
        {
            _stream.Connect(timeoutMs);
            _reader = new StreamReader(_stream, new UTF8Encoding(false));
        }

        public void Stop()
        {
            _stream.Dispose();
        }

        public void SendMessage(string message)
        {
            byte[] line = Encoding.UTF8.GetBytes(message + "\n");
            _stream.Write(line, 0, line.Length);
            _stream.Flush();
        }

        /// <summary>Blocks until one message arrives; throws when the server has closed the pipe.</summary>
        public string ReceiveMessage()
        {
            string message = _reader.ReadLine();
            if (message == null)
                throw new IOException("The pipe was closed.");
            return message;
        }
    }
}
