/*
 * Windows service class that creates the firmware object and a ServiceCallback, registers the
 * callback with that object, and forwards every lifecycle, power, session and device notification
 * to the callback. Each power and device override returns true, and custom commands are ignored.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ServiceProcess;
using QuavilorFirmware;
using System.Security;
using TeldaRia.SafiIPC;
using TeldaRia.Helper;
using System.Management;
using System.Reflection;
using SafiIPCLib.Client;

namespace TeldaRia
{
    public partial class Service1 : QuavilorFirmware.ServiceBase
    {
        private CQuavilorFirmware m_quavilorFirmware;
        private ServiceCallback m_ServiceCallback;

        /// <summary>
        /// The callback is registered with the firmware object, and each service event below is
        /// forwarded to it.
        /// </summary>
        public Service1()
        {
            InitializeComponent();
            m_quavilorFirmware = new CQuavilorFirmware();
            m_ServiceCallback = new ServiceCallback();
            m_quavilorFirmware.RegisterServiceCallback(m_ServiceCallback);

            // The executing assembly's version is logged at construction, before any OnStart.
            string version = "Version: " + Assembly.GetExecutingAssembly().GetName().Version;
            Logger.Info("================= "+ version + " =============== ", "Service1");
        }

        protected override void OnStart(string[] args)
        {
            m_ServiceCallback.OnStart();
        }

        protected override void OnStop()
        {
            m_ServiceCallback.OnStop();
        }

        protected override void OnShutdown()
        {
            m_ServiceCallback.OnShutdown();
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            // Only EventType is filled in from the PowerBroadcastStatus; the callback's EventType
            // switch then handles Suspend.
            m_ServiceCallback.OnPowerEvent(
                    new PowerEventData
                    {
                        EventType = (ushort)powerStatus
                    });

            return true;
        }


        /// <summary>
        /// The event data is passed through to the callback unchanged.
        /// </summary>
        protected override bool OnPowerEvent(PowerEventData eventData)
        {
            m_ServiceCallback.OnPowerEvent(eventData);
            return true;
        }

        protected override void OnSessionChange(SessionChangeDescription sessionEvent)
        {
            // The reason is cast directly, so SessionChangeEvent must use the same numeric values
            // as the service session change reasons.
            m_ServiceCallback.OnSessionChange((SessionChangeEvent)sessionEvent.Reason);
        }

        /// <summary>
        /// Custom commands are accepted and ignored.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
        }

        protected override bool OnDeviceEvent(DeviceChangeEventData eventData)
        {
            m_ServiceCallback.OnDeviceEvent(eventData);
            return true;
        }


    }
}
