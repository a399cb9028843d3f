// Stand-in for SafiIPCLib.SafiIPCPacket of the SafiIPC pipe library: one packet, written as one
// line of wire text "Command,SubCommand,HEX" where HEX carries Parameters up to its last non-zero
// byte.
using System;
using System.Text;

namespace SafiIPCLib
{
    public class SafiIPCPacket
    {
        public const int ParametersSize = 1024;

        public int Command { get; set; }
        public int SubCommand { get; set; }
        public byte[] Parameters { get; set; } = new byte[ParametersSize];

        public override string ToString()
        {
            int length = Parameters.Length;
            while (length > 0 && Parameters[length - 1] == 0)
                length--;

            StringBuilder text = new StringBuilder(Command + "," + SubCommand + ",");
            for (int i = 0; i < length; i++)
                text.Append(Parameters[i].ToString("X2"));
            return text.ToString();
        }

        public void Parse(string text)
        {
            string[] fields = text.Split(',');
            if (fields.Length != 3 || fields[2].Length % 2 != 0)
                throw new FormatException("Not a SafiIPC packet: " + text);

            Command = int.Parse(fields[0]);
            SubCommand = int.Parse(fields[1]);
            Parameters = new byte[fields[2].Length / 2];
            for (int i = 0; i < Parameters.Length; i++)
                Parameters[i] = Convert.ToByte(fields[2].Substring(i * 2, 2), 16);
        }
    }
}
