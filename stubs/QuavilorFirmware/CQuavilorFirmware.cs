// Stand-in for the firmware/device library (QuavilorFirmware.CQuavilorFirmware). The device is a
// folder named by QUAVILOR_FIRMWARE_DIR (default: QuavilorFirmware in the temp folder): trace.log
// takes the trace lines, ChargerType holds the charger type's name, ShutdownLED records the LED.
using System;
using System.IO;

namespace QuavilorFirmware
{
    public class CQuavilorFirmware
    {
        private const int E_FAIL = unchecked((int)0x80004005);
        private static readonly object traceLock = new object();
        private IServiceCallback serviceCallback;

        private static string DeviceFile(string name)
        {
            string folder = Environment.GetEnvironmentVariable("QUAVILOR_FIRMWARE_DIR");
            if (string.IsNullOrEmpty(folder))
                folder = Path.Combine(Path.GetTempPath(), "QuavilorFirmware");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }

        public void WPPTrace(int level, string message)
        {
            lock (traceLock)
                File.AppendAllText(DeviceFile("trace.log"), DateTime.Now.ToString("o") + " " + level + " " + message + Environment.NewLine);
        }

        /// <summary>The service's handler for the events that its ServiceBase forwards.</summary>
        public void RegisterServiceCallback(IServiceCallback callback)
        {
            serviceCallback = callback;
        }

        public static void TurnOnShutdownLED()
        {
            File.WriteAllText(DeviceFile("ShutdownLED"), "On");
        }

        /// <summary>Returns 0 (S_OK) with the charger type, or E_FAIL when the device reports none.</summary>
        public static int GetChargerType(ref ChargerType chargerType)
        {
            string file = DeviceFile("ChargerType");
            ChargerType reported;
            if (!File.Exists(file) || !Enum.TryParse(File.ReadAllText(file).Trim(), out reported))
                return E_FAIL;
            chargerType = reported;
            return 0;
        }
    }
}
