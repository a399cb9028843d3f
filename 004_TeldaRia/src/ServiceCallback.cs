/*
 * Central handler for service events. Service1 forwards start, stop, shutdown, power, session and
 * device notifications here, and this class updates shared state and re-raises them as its own
 * events for the monitors. OnStart marks a first login, builds and starts the monitors from
 * FeatureManager, and then tries to start the AgentManager; OnStop and OnShutdown stop the
 * monitors and the AgentManager. Session logon and console connect retry the agent start, and the
 * first logon after OnStart also raises FirstLoginOccurred. Agent start and stop notifications
 * connect or disconnect both SafiIPC clients, and the static IsMonitorOn flag set from power
 * events is read by TemperatureMonitor.
 */
using QuavilorFirmware;
using SafiIPCLib.Client;
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

namespace TeldaRia
{
    class ServiceCallback : IServiceCallback
    {
        public event EventHandler<SafiDeviceChangeArgs> SafiDeviceChangeOccurred;
        public event EventHandler<byte> ChargingStateChangeOccurred;
        public event EventHandler<byte> FirstLoginOccurred;
        public event EventHandler<SessionChangeEvent> SessionChangeOccurred;

        #region Monitor
        private Timer powerTimer = null;
        private object syncLockObj = null;

        /// <summary>
        /// Static, so TemperatureMonitor reads it through the class; it starts false, and within
        /// this class it changes only in OnPowerEvent.
        /// </summary>
        public static bool IsMonitorOn { get; set; }
       
        public AgentManager agentManager = null;
        #endregion

        #region Agent
        public ServiceCallback()
        {
            agentManager = new AgentManager();
            // Subscribes to the static AgentChangeOccurred event, so agent start, stop and crash
            // notifications reach OnAgentStateChange.
            AgentManager.AgentChangeOccurred += OnAgentStateChange;
        }

        ~ServiceCallback()
        {
            AgentManager.AgentChangeOccurred -= OnAgentStateChange;
        }

        #endregion
        /// <summary>
        /// Set by OnStart and cleared on the next session logon before FirstLoginOccurred is
        /// raised, so that event fires at most once per OnStart call.
        /// </summary>
        private static bool m_IsFirstLogin = false;

        public void OnStart()
        {
            Logger.Info(this, "================= OnStart =============== ", "OnStart");
            MarkFirstLogin();
            DoStart();

            // The agent is started only when GetUserName returns a non-empty name; otherwise
            // nothing starts here, and a later SessionLogon or ConsoleConnect tries again.
            TryStartAgentManager("OnStart");
        }
        public void OnStop()
        {
            Logger.Info(this, "+++", "OnStop");
            DoStop();

            StopAgentManager();

            Logger.Info(this, "================= OnStop =============== ", "OnStop");
        }

        public void OnShutdown()
        {
            // Mirrors OnStop but first calls TurnOnShutdownLED, the same call that is made on a
            // Suspend power event.
            CQuavilorFirmware.TurnOnShutdownLED();

            Logger.Info(this, "+++", "OnShutdown");
            DoStop();

            StopAgentManager();
        }

        public void OnPowerEvent(PowerEventData eventData)
        {
            // Monitor
            if (eventData.PowerSetting == new Guid("{6fe69556-704a-47a0-8f24-c28d936fda47}"))
            {
                Logger.Info(this, "MonitorState=" + eventData.Data, "OnPowerEvent");
                if (eventData.Data == 1)
                    IsMonitorOn = true;
                else
                    IsMonitorOn = false;
            }

            if (eventData.PowerSetting == new Guid("{5D3E9A59-E9D5-4B00-A6BD-FF34FF516548}"))
            {
                Logger.Info(this, "ChargerState=" + eventData.Data, "OnPowerEvent");

                if (this.ChargingStateChangeOccurred != null)
                {
                    ChargingStateChangeOccurred(this, eventData.Data);
                }
            }

            Logger.Info(this, "EventType=" + eventData.EventType, "OnPowerEvent");
            // Only Suspend takes an action, turning on the shutdown LED; ResumeSuspend and
            // PowerStatusChange are matched but do nothing.
            switch (eventData.EventType)
            {
                case (ushort)PowerBroadcastStatus.Suspend:
                    CQuavilorFirmware.TurnOnShutdownLED();
                    break;
                case (ushort)PowerBroadcastStatus.ResumeSuspend:
                    break;
                case (ushort)PowerBroadcastStatus.PowerStatusChange:
                    break;
            }
        }

        public void OnSessionChange(SessionChangeEvent reason)
        {
            Logger.Info(this, "Reason = " + reason, "OnSessionChange");
            switch (reason)
            {
                // A logon retries the agent start, then raises FirstLoginOccurred only for the
                // first logon since OnStart, clearing the flag before raising it.
                case SessionChangeEvent.SESSION_LOGON:
                    Logger.Info(this, "----- SessionLogon -----", "OnSessionChange");
                    TryStartAgentManager("SessionLogon");
                    if (IsFirstLogin())
                    {
                        UnmarkFirstLogin();
                        OnFirstLogin();
                    }
                    if (SessionChangeOccurred != null)
                    {
                        SessionChangeOccurred(this, SessionChangeEvent.SESSION_LOGON);
                    }

                    break;
                case SessionChangeEvent.SESSION_LOGOFF:
                    Logger.Info(this, "----- SessionLogoff -----", "OnSessionChange");
                    
                    if ( SessionChangeOccurred != null)
                    {
                        SessionChangeOccurred(this, SessionChangeEvent.SESSION_LOGOFF);
                    }

                    break;
                case SessionChangeEvent.CONSOLE_CONNECT:
                    Logger.Info(this, "----- ConsoleConnect -----", "OnSessionChange");
                    TryStartAgentManager("ConsoleConnect");

                    if (SessionChangeOccurred != null)
                    {
                        SessionChangeOccurred(this, SessionChangeEvent.CONSOLE_CONNECT);
                    }
                    break;
                // Console disconnect stops the agent, while console connect and session logon try
                // to start it again.
                case SessionChangeEvent.CONSOLE_DISCONNECT:
                    Logger.Info(this, "----- ConsoleDisconnect -----", "OnSessionChange");
                    StopAgentManager();

                    if (SessionChangeOccurred != null)
                    {
                        SessionChangeOccurred(this, SessionChangeEvent.CONSOLE_DISCONNECT);
                    }
                    break;
                case SessionChangeEvent.SESSION_LOCK:
                    Logger.Info(this, "----- SessionLock -----", "OnSessionChange");

                    if (SessionChangeOccurred != null)
                    {
                        SessionChangeOccurred(this, SessionChangeEvent.SESSION_LOCK);
                    }
                    break;
                case SessionChangeEvent.SESSION_UNLOCK:
                    Logger.Info(this, "----- SessionUnlock -----", "OnSessionChange");
                    if (SessionChangeOccurred != null)
                    {
                        SessionChangeOccurred(this, SessionChangeEvent.SESSION_UNLOCK);
                    }
                    break;
                // Other reasons are only logged and are not re-raised.
                default:
                    Logger.Info(this, "----- OnSessionChange - " + reason, "OnSessionChange");
                    break;
            }
        }

        public void OnDeviceEvent(DeviceChangeEventData eventData)
        {
            Logger.Info(this, "+++", "OnDeviceEvent");

            // Device events are re-raised only when dbcc_classguid equals this GUID: arrival maps
            // to LOADED, remove-complete to UNLOADED, and other event types fall out of the
            // switch.
            Guid safidevice = new Guid("{fd9ff848-46d1-4ce7-8940-6df2f1e6eff6}");

            switch (eventData.EventType)
            {
                case (int)SafiDeviceChange.DBT_DEVICEREMOVECOMPLETE:
                    Logger.Info(this, "DBT_DEVICEREMOVECOMPLETE", "OnDeviceEvent");
                    Logger.Info(this, "dbcc_classguid=" + eventData.dbcc_classguid, "OnDeviceEvent");
                    if (eventData.dbcc_classguid == safidevice)
                    {
                        if (SafiDeviceChangeOccurred != null)
                        {
                            SafiDeviceChangeOccurred(this, new SafiDeviceChangeArgs
                            {
                                changeState = SafiDeviceChangeState.UNLOADED
                            });
                        }
                    }
                    break;
                case (int)SafiDeviceChange.DBT_DEVICEARRIVAL:
                    Logger.Info(this, "DBT_DEVICEARRIVAL", "OnDeviceEvent");
                    Logger.Info(this, "dbcc_classguid=" + eventData.dbcc_classguid, "OnDeviceEvent");
                    if (eventData.dbcc_classguid == safidevice)
                    {
                        if (SafiDeviceChangeOccurred != null)
                        {
                            SafiDeviceChangeOccurred(this, new SafiDeviceChangeArgs
                            {
                                changeState = SafiDeviceChangeState.LOADED
                            });
                        }
                    }
                    break;
            }
        }

        // Service application monitors agent warm boot. If it happens, service application should reconnect to the system agent.
        public void OnAgentStateChange(object sender, AgentStateChangeArgs args)
        {
            Logger.Info(this, "+++" + args.State, "OnAgentStateChange");
            // STARTED connects SafiIPCClient and then starts the notification loop; STOPPED or
            // CRASHED undoes this in reverse order, stopping the loop before disconnecting the
            // client.
            if (args.State == (int)AGENT_STATE_CHANGE.STARTED)
            {
                TeldaRia.SafiIPC.SafiIPCClient.Connect();
                TeldaRia.SafiIPC.SafiIPCNotification.Start();
            }

            if (args.State == (int)AGENT_STATE_CHANGE.STOPPED || args.State == (int)AGENT_STATE_CHANGE.CRASHED)
            {
                TeldaRia.SafiIPC.SafiIPCNotification.Stop();
                TeldaRia.SafiIPC.SafiIPCClient.Disconnect();
            }
        }

        #region Agent
        private void TryStartAgentManager(string reason)
        {
            try
            {
                // Any exception from GetUserName or Start is logged and swallowed, so the calling
                // start or session handler continues.
                string strUserName = agentManager.GetUserName();
                if (string.IsNullOrEmpty(strUserName))
                {
                    Logger.Info(reason + " - UserName is null", "TryStartAgentManager");
                }
                else
                {
                    Logger.Info(reason + " - UserName = " + strUserName, "TryStartAgentManager");
                    agentManager.Start(reason);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(this, "SessionLogon - Exception = " + ex.Message, "TryStartAgentManager");
            }

        }

        private void StopAgentManager()
        {
            agentManager.Stop();
        }
        #endregion
        #region FirstLogin
        private void OnFirstLogin()
        {
            Logger.Info(this, "+++", "OnFirstLogin");

            if (FirstLoginOccurred != null)
            {
                FirstLoginOccurred(this, 1);
            }
        }

        private void MarkFirstLogin()
        {
            Logger.Verbose(this, "+++", "MarkFirstLogin");
            m_IsFirstLogin = true;
        }

        private void UnmarkFirstLogin()
        {
            Logger.Verbose(this, "+++", "UnmarkFirstLogin");
            m_IsFirstLogin = false;
        }

        private bool IsFirstLogin()
        {
            Logger.Verbose(this, "+++", "IsFirstLogin");
            if (m_IsFirstLogin)
                return true;
            else
                return false;
        }
        #endregion

        // Sub-processes
        #region Monitors
        public void DoStart()
        {
            // FeatureManager receives this callback, so monitors can subscribe to its events in
            // their constructors, as TemperatureMonitor does with ChargingStateChangeOccurred.
            FeatureManager featureMan = new FeatureManager(this);
            Monitors = featureMan.GetMonitors();
            featureMan.PrintFeatureList(Monitors);

            foreach (var monitor in Monitors)
            {
                monitor.Start();
            }
        }

        public void DoStop()
        {
            // DoStop relies on DoStart having already assigned Monitors.
            foreach (var monitor in Monitors)
            {
                monitor.Stop();
            }
        }


        /// <summary>
        /// Static list that each DoStart replaces; DoStop stops whichever list was created last.
        /// </summary>
        private static List<MonitorInterface> Monitors;
        #endregion
    }
}
