/*
 * Shared definitions for the service. Monitors implement a Start and Stop contract that
 * ServiceCallback.DoStart and DoStop drive, and derive from a base class that holds the
 * ServiceCallback whose events they subscribe to. The file also defines device-change event
 * arguments and small enums for monitor state, device events, result codes and trace levels.
 */
using System;

namespace TeldaRia
{
    public enum MONITOR_STATE
    {
        OFF,
        ON,
        UNKNOWN,
    }

    interface MonitorInterface
    {
        void Start();
        void Stop();
    }

    /// <summary>
    /// Holds the ServiceCallback whose events a monitor subscribes to.
    /// </summary>
    class MonitorBase
    {
        private ServiceCallback m_ServiceCallback;

        public MonitorBase(ServiceCallback serviceCallback)
        {
            m_ServiceCallback = serviceCallback;
        }

        public ServiceCallback GetServiceCallback()
        {
            return m_ServiceCallback;
        }
    }

    public enum SafiDeviceChangeState
    {
        UNLOADED,
        LOADED,
    }

    public class SafiDeviceChangeArgs : EventArgs
    {
        /// <summary>
        /// ServiceCallback sets this to LOADED when its matched device class arrives and to
        /// UNLOADED when it is removed.
        /// </summary>
        public SafiDeviceChangeState changeState;
    }

    /// <summary>
    /// Device event types, as DeviceManagement.NativeMethods names them.
    /// </summary>
    enum SafiDeviceChange
    {
        /// <summary>
        /// ServiceCallback.OnDeviceEvent compares the event type against these two values and
        /// ignores every other device event type.
        /// </summary>
        DBT_DEVICEARRIVAL = 0x8000,
        DBT_DEVICEREMOVECOMPLETE = 0x8004,
    }

    enum HRESULT
    {
        S_OK = 0x00000000,
        S_FALSE = 0x00000001,
    }

    enum TRACE_LEVEL
    {
        NONE = 0,
        /// <summary>
        /// CRITICAL is an alias of FATAL, so both have the value 1.
        /// </summary>
        CRITICAL = TRACE_LEVEL.FATAL,
        FATAL = 1,
        ERROR = 2,
        WARNING = 3,
        INFORMATION = 4,
        VERBOSE = 5
    }
}
