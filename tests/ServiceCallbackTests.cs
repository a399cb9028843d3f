/*
 * Tests ServiceCallback's session, device and power handlers by calling them directly and checking
 * the events, static state and files they produce. FirmwareDevice creates a fresh temp folder on
 * first use and publishes it through QUAVILOR_FIRMWARE_DIR, which is where the charger type and
 * LED files live. Parallelization is turned off for the whole assembly, because the tests share
 * static events, static monitor state, that variable and the fixture server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QuavilorFirmware;
using TeldaRia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Points the firmware stand-in at a folder of the test run's own.
    /// </summary>
    static class FirmwareDevice
    {
        /// <summary>
        /// Initialized once per process, on first access. Both test constructors touch it, so the
        /// variable is set before any callback runs.
        /// </summary>
        public static readonly string Folder = Create();

        static string Create()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each run gets its own folder.
            string folder = Path.Combine(Path.GetTempPath(), "QuavilorFirmware-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("QUAVILOR_FIRMWARE_DIR", folder);
            return folder;
        }

        public static void SetChargerType(string name)
        {
            // Recreates the folder in case it was removed, so the write or delete below always has
            // a directory to work in.
            Directory.CreateDirectory(Folder);
            string file = Path.Combine(Folder, "ChargerType");
            if (name == null)
                File.Delete(file);
            else
                File.WriteAllText(file, name);
        }
    }

    public class ServiceCallbackTests
    {
        /// <summary>
        /// These are the PowerSetting and dbcc_classguid values the callback matches. AcDcSource is
        /// the same GUID the charging-monitor test sends.
        /// </summary>
        static readonly Guid DisplayState = new Guid("6fe69556-704a-47a0-8f24-c28d936fda47");
        static readonly Guid AcDcSource = new Guid("5D3E9A59-E9D5-4B00-A6BD-FF34FF516548");
        static readonly Guid SafiInterface = new Guid("fd9ff848-46d1-4ce7-8940-6df2f1e6eff6");

        /// <summary>
        /// xUnit builds a new instance for each test, so each test subscribes to a fresh callback
        /// and needs no cleanup.
        /// </summary>
        readonly ServiceCallback callback;

        public ServiceCallbackTests()
        {
            Directory.CreateDirectory(FirmwareDevice.Folder);
            callback = new ServiceCallback();
        }

        [Fact]
        public void LockAndUnlockReachSessionChangeSubscribers()
        {
            var seen = new List<SessionChangeEvent>();
            callback.SessionChangeOccurred += (s, e) => seen.Add(e);

            callback.OnSessionChange(SessionChangeEvent.SESSION_LOCK);
            callback.OnSessionChange(SessionChangeEvent.SESSION_UNLOCK);

            Assert.Equal(new List<SessionChangeEvent> { SessionChangeEvent.SESSION_LOCK, SessionChangeEvent.SESSION_UNLOCK }, seen);
        }

        [Fact]
        public void ConsoleDisconnectStopsTheAgent()
        {
            var states = new List<int>();
            EventHandler<AgentStateChangeArgs> handler = (s, e) => states.Add(e.State);
            // AgentChangeOccurred is static, unlike the callback's own events, so the handler is
            // removed in finally.
            AgentManager.AgentChangeOccurred += handler;
            try
            {
                callback.OnSessionChange(SessionChangeEvent.CONSOLE_DISCONNECT);
            }
            finally
            {
                AgentManager.AgentChangeOccurred -= handler;
            }

            // One console disconnect must produce exactly one STOPPED change.
            Assert.Equal(new[] { (int)AGENT_STATE_CHANGE.STOPPED }, states);
        }

        [Fact]
        public void OnlyTheSafiInterfaceClassRaisesDeviceChanges()
        {
            var states = new List<SafiDeviceChangeState>();
            callback.SafiDeviceChangeOccurred += (s, e) => states.Add(e.changeState);

            // 0x8000 with the Safi class should give LOADED and 0x8004 UNLOADED. The third call
            // uses a random class and must add nothing.
            callback.OnDeviceEvent(new DeviceChangeEventData { EventType = 0x8000, dbcc_classguid = SafiInterface });
            callback.OnDeviceEvent(new DeviceChangeEventData { EventType = 0x8004, dbcc_classguid = SafiInterface });
            callback.OnDeviceEvent(new DeviceChangeEventData { EventType = 0x8000, dbcc_classguid = Guid.NewGuid() });

            Assert.Equal(new List<SafiDeviceChangeState> { SafiDeviceChangeState.LOADED, SafiDeviceChangeState.UNLOADED }, states);
        }

        [Fact]
        public void PowerSettingsSetTheMonitorStateAndForwardTheChargingState()
        {
            var charging = new List<byte>();
            callback.ChargingStateChangeOccurred += (s, e) => charging.Add(e);

            // IsMonitorOn is static: Data 1 sets it and Data 0 clears it.
            callback.OnPowerEvent(new PowerEventData { PowerSetting = DisplayState, Data = 1 });
            Assert.True(ServiceCallback.IsMonitorOn);
            callback.OnPowerEvent(new PowerEventData { PowerSetting = DisplayState, Data = 0 });
            Assert.False(ServiceCallback.IsMonitorOn);

            // An AC/DC setting passes its Data straight through as the charging byte, here 1.
            callback.OnPowerEvent(new PowerEventData { PowerSetting = AcDcSource, Data = 1 });
            Assert.Equal(new byte[] { 1 }, charging);
        }

        [Fact]
        public void SuspendTurnsOnTheShutdownLed()
        {
            string led = Path.Combine(FirmwareDevice.Folder, "ShutdownLED");
            // Deleting the file first means the assertion can only pass if the Suspend event
            // created it.
            File.Delete(led);

            callback.OnPowerEvent(new PowerEventData { EventType = (ushort)System.ServiceProcess.PowerBroadcastStatus.Suspend });

            Assert.True(File.Exists(led));
        }
    }
}
