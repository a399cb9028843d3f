/*
 * Watches charging-state and session-logon events from the service callback and asks for a
 * slow-charger toast when the firmware reports charger type B. It clears that toast when type A or
 * C is reported. The constructor attaches the charging-state and first-login handlers for the
 * object's whole life, while Start and Stop add and remove only the session handler. A plug event
 * starts a background task that polls the charger type up to ten times. The shared
 * lastChargerDetection stamp lets a newer task, a logon or a switch to DC make older tasks quit.
 */
using System;
using System.Threading.Tasks;
using System.Threading;

namespace TeldaRia
{
   class ChargingMonitor : MonitorBase, MonitorInterface
    {

        /// <summary>
        /// Holds the stamp of the newest polling task. Each CheckSlowCharger keeps its own copy and
        /// quits once this differs, and resetting it to MinValue cancels every running poll.
        /// </summary>
        private System.DateTime lastChargerDetection;
        /// <summary>
        /// Set after the slow-charger toast is requested, so a later fast-charger result sends a
        /// group clear only when something was shown.
        /// </summary>
        private bool m_fToastUIPoppedUp = false;

        public ChargingMonitor(ServiceCallback serviceCallback):base(serviceCallback)
        {
            serviceCallback.ChargingStateChangeOccurred += OnChargingStateChange;
            serviceCallback.FirstLoginOccurred += OnFirstLogin;
        }

        public void Start()
        {
            Logger.Info(this, "++", "Start");
            GetServiceCallback().SessionChangeOccurred += OnSessionChange;
        }

        public void Stop()
        {
            Logger.Info(this, "++", "Stop");
            GetServiceCallback().SessionChangeOccurred -= OnSessionChange;
        }

        public void OnSessionChange(object sender, QuavilorFirmware.SessionChangeEvent args)
        {
            Logger.Info(this, "+++", "OnSessionChange");
            if (args == QuavilorFirmware.SessionChangeEvent.SESSION_LOGON)
            {
				Logger.Info(this, "SessionLogon", "OnSessionChange");
                // Resetting the stamp makes any polling task still running see a changed value on
                // its next tick and return.
                lastChargerDetection = DateTime.MinValue;
                // Blocks the thread raising the event for three seconds, then makes one
                // synchronous check with no retry on this path.
                Thread.Sleep(3000); // Giving the system some time to stabilize itself
                CheckIfSlowCharger();            
            }			
        }

        public void OnFirstLogin(object sender, Byte param)
        {
            Logger.Info(this, "+++", "OnFirstLogin");
        }
        

        public void OnChargingStateChange(object sender, Byte state)
        {
            Logger.Verbose(this, "ChargingState=" + state, "OnChargingStateChange");
            // Any state other than PoDc, including PoHot (2), takes the polling path.
            if (state != (Byte)AcDcPowerSource.PoDc) // PoAc
            {
                // This check must be done into a Task because
                // it seems there is a slight delay between the AC adapter plug/unplug detection
                // and the converter charger type detection.
                var checkSlowerTask = new Task(CheckSlowCharger);
                checkSlowerTask.Start();
            }
            else // PoDc
            {
                // in that case, since we are not plugged to the AC adapter, we have nothing to do
                lastChargerDetection = DateTime.MinValue;
            }
        }

        public void CheckSlowCharger()
        {
            // Example: task A stamps T1, and a second plug event starts task B, which stamps T2.
            // On A's next tick the field holds T2, which differs from T1, so A returns and B is
            // the only poller left.
            DateTime myLastChargerDetection = DateTime.Now;
            lastChargerDetection = myLastChargerDetection;
            // Makes at most ten checks about one second apart and stops early once the type is
            // known (A, B or C). If the type stays unknown, it gives up without logging.
            for (int retry = 0; retry < 10; retry++)
            {
                Thread.Sleep(1000);
                if (lastChargerDetection != myLastChargerDetection)
                {
                    Logger.Verbose(this,
                        "This task is now obsolete.", "CheckSlowCharger");
                    return;
                }
                if (CheckIfSlowCharger())
                    break;
            }
        }
        

        public bool CheckIfSlowCharger()
        {
            QuavilorFirmware.ChargerType chargerType = QuavilorFirmware.ChargerType.CTNone;
            // A failing HRESULT is treated as no charger, so the check returns false and polling
            // goes on.
            HRESULT ret = (HRESULT)QuavilorFirmware.CQuavilorFirmware.GetChargerType(ref chargerType);
            if (ret != HRESULT.S_OK)
                chargerType = QuavilorFirmware.ChargerType.CTNone;
            Logger.Verbose(this,
                "GetChargerType=" + chargerType, "CheckIfSlowCharger");

            if (chargerType == QuavilorFirmware.ChargerType.CTTypeB)
            {
                Logger.Verbose(this,
                    "Slow charger is detected.", "CheckIfSlowCharger");
                // The group name "SlowCharger" must match the one passed to ClearGroup below.
                ToastRequester.Instance.ShowInGroup(
                    "W10_SETTINGS_SLOW_CHARGER_TITLE",
                    "W10_SETTINGS_SLOW_CHARGER",
                    "SlowCharger"
                );
                m_fToastUIPoppedUp = true;
                return true;
            }

            else if (chargerType == QuavilorFirmware.ChargerType.CTTypeC || chargerType == QuavilorFirmware.ChargerType.CTTypeA)
            {
                Logger.Verbose(this,
                      "Fast charger is detected.", "CheckIfSlowCharger");
                if (m_fToastUIPoppedUp)
                {
                    ToastRequester.Instance.ClearGroup(
                        "SlowCharger"
                    );
                    m_fToastUIPoppedUp = false;
                }
                return true;
            }
            // CTNone or any other type means undecided, and the caller may retry.
            return false;
        }

        /// <summary>
        /// These byte values are compared against the state argument of OnChargingStateChange.
        /// </summary>
        private enum AcDcPowerSource : byte
        {
            PoAc = 0,
            PoDc = 1,
            PoHot = 2
        }
    }
}
