// Stand-in for the service-event types of the firmware/device library.
using System;

namespace QuavilorFirmware
{
    public enum ChargerType
    {
        CTNone,
        CTTypeA,
        CTTypeB,
        CTTypeC
    }

    /// <summary>The values of System.ServiceProcess.SessionChangeReason.</summary>
    public enum SessionChangeEvent
    {
        CONSOLE_CONNECT = 1,
        CONSOLE_DISCONNECT = 2,
        SESSION_LOGON = 5,
        SESSION_LOGOFF = 6,
        SESSION_LOCK = 7,
        SESSION_UNLOCK = 8
    }

    public struct PowerEventData
    {
        public ushort EventType;
        public Guid PowerSetting;
        public byte Data;
    }

    public struct DeviceChangeEventData
    {
        public int EventType;
        public Guid dbcc_classguid;
    }

    public interface IServiceCallback
    {
        void OnStart();
        void OnStop();
        void OnShutdown();
        void OnPowerEvent(PowerEventData eventData);
        void OnSessionChange(SessionChangeEvent reason);
        void OnDeviceEvent(DeviceChangeEventData eventData);
    }

    /// <summary>
    /// A service base with the power-setting and device-interface hooks. The stand-in has no OS
    /// source for them, so they are raised only by whoever calls them.
    /// </summary>
    public class ServiceBase : System.ServiceProcess.ServiceBase
    {
        protected virtual bool OnPowerEvent(PowerEventData eventData)
        {
            return true;
        }

        protected virtual bool OnDeviceEvent(DeviceChangeEventData eventData)
        {
            return true;
        }
    }
}
