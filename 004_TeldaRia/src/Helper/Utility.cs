/*
 * Sends the ENTER_SLEEP command with subcommand zero and no parameter bytes through
 * SafiIPCClient.Send, and logs an error when Send reports failure.
 */
using System.Management;
using TeldaRia.SafiIPC;
using System.Text;

namespace TeldaRia.Helper
{
     class Utility
    {
        public static void EnterSleep()
        {
            bool res = SafiIPCClient.Send((byte)SAFI_EVENT_COMMAND.ENTER_SLEEP, 0x00, Encoding.UTF8.GetBytes(""));


            if (res != true)
            {
                Logger.Error("Sending SafiIPCClient failed.", "EnterSleep");
            }
        }
    }
}
