/*
 * Periodic battery temperature check that shows warning toasts and calls Utility.EnterSleep at a
 * high reading. A repeating 60-second timer, Start, and each charging-state change raised by
 * ServiceCallback all call CheckTemperature, which does nothing while IsMonitorOn is false.
 * CheckTemperature reads the current temperature and, on AC power, the block thresholds through
 * EmuEC's InvokeSABICommand, then picks a warning band by comparing the reading against them.
 * Whatever the power source, a reading of 3281 or more requests sleep, and a -9999 reading stops
 * the timer.
 */
using System;
using System.Threading;
using TeldaRia.Helper;
using System.Runtime.InteropServices;
using QuavilorFirmware;
using System.Timers;

namespace TeldaRia
{
    class TemperatureMonitor : MonitorBase, MonitorInterface
    {
        private EmuEC m_EmuEC;

        #region EnumValues
        private enum AcDcPowerSource : byte
        {
            PoAc = 0x0,
            PoDc = 0x1,
            PoHot = 0x2
        }
        /// <summary>
        /// Values of the line-status byte filled in by GetSystemPowerStatus; only Online is tested.
        /// </summary>
        public enum ACLineStatus : byte
        {
            Offline = 0,
            Online = 1,
            Unknown = 255
        }

        /// <summary>
        /// Bit flags; CheckTemperature tests the charging byte from GetBlockTemperature against
        /// Charging (8).
        /// </summary>
        public enum BatteryFlag : byte
        {
            High = 1,
            Low = 2,
            Critical = 4,
            Charging = 8,
            NoSystemBattery = 128,
            Unknown = 255
        }

        public enum TemperatureLevel : int
        {
            Low,
            Middle,
            High
        }
        #endregion
        #region IMPORT DLL
        [DllImport("kernel32.dll", EntryPoint = "GetSystemPowerStatus")]
        private static extern bool GetSystemPowerStatus(SystemPowerStatus sps);

        /// <summary>
        /// Fields are laid out in order for the native call: four single-byte fields followed by
        /// two 32-bit ints.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SystemPowerStatus
        {
            public ACLineStatus _ACLineStatus;
            public BatteryFlag _BatteryFlag;
            public byte _BatteryLifePercent;
            public byte _Reserved1;
            public int _BatteryLifeTime;
            public int _BatteryFullLifeTime;
        }
        #endregion

        System.Timers.Timer timer = null;

        public TemperatureMonitor(ServiceCallback serviceCallback) : base(serviceCallback)
        {
            Logger.Info(this, "+++", ".ctor");
            m_EmuEC = new EmuEC();

            // The timer interval is 60 seconds, and the timer starts in the constructor rather
            // than in Start, so periodic checks begin as soon as the monitor is created.
            timer = new System.Timers.Timer(60 * 1000);
            timer.AutoReset = true;
            timer.Elapsed += Timer_Elapsed;
            timer.Start();

            // ServiceCallback raises this event from a power setting notification, passing the new
            // state byte.
            serviceCallback.ChargingStateChangeOccurred += OnChargingStateChange;
        }


        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CheckTemperature();
        }


        public void Start()
        {
            Logger.Info(this, "+++", "Start");
            // Start performs one immediate check only, because the timer is already running.
            CheckTemperature();
        }

        public void Stop()
        {
            Logger.Info(this, "+++", "Stop");
            if (timer != null)
            {
                // Stop halts the timer but keeps the charging subscription, so a later charging
                // change still checks the temperature and restarts the timer.
                if (timer.Enabled)
                    timer.Stop();
            }
        }

        public void OnChargingStateChange(object sender, byte state)
        {
            Logger.Verbose(this, "ChargingState=" + state, "OnChargingStateChange");
            // Waits five seconds on the thread that raised the event, checks, then restarts the
            // timer so the next periodic check comes a full 60 seconds later.
            Thread.Sleep(5000);
            CheckTemperature();

            timer.Stop();
            timer.Start();
        }

        public bool IsACPowerPluggedIn()
        {
            SystemPowerStatus powerStatus = new SystemPowerStatus();

            // Reports plugged in only when the line-status byte is Online (1); Offline, Unknown
            // and any other value give false.
            GetSystemPowerStatus(powerStatus);

            if (powerStatus._ACLineStatus == ACLineStatus.Online)
                return true;
            else
                return false;
        }

        public bool IsMonitorOn()
        {
            return ServiceCallback.IsMonitorOn;
        }

        public void CheckTemperature()
        {
            Logger.Verbose(this, "+++", "CheckTemperature");

            try
            {
                // While the monitor is off, the whole check is skipped, including the sleep
                // threshold.
                if (!IsMonitorOn())
                {
                    Logger.Info(this, "Monitor is NOT on.", "CheckTemperature");
                    return;
                }

                int currentTemperature = GetCurrentTemperature();
                // Stopping the timer here ends the periodic checks, though OnChargingStateChange
                // restarts it after its own check.
                if (currentTemperature == -9999)
                {
                    if (timer.Enabled)
                        timer.Stop();

                    Logger.Error(this, "SABI is not supported.", "CheckTemperature");
                    return;
                }

                Logger.Info("current temperature = " + currentTemperature, "CheckTemperature");

                if (IsACPowerPluggedIn() == true)
                {
                    Logger.Info(this, "AC is ON.", "CheckTemperature");

                    // Thresholds are read fresh on every AC check; if GetBlockTemperature fails,
                    // all five entries are 0, so the charging test fails and only "Not Charging
                    // Block State" is logged.
                    int[] blockT = GetBlockTemperature();

                    //0 -High Block
                    //1 -High recover Block
                    //2 -Low Block
                    //3 -Low recover Block
                    //4 -Charging State

                    if (currentTemperature == 0)
                    {
                        // GetCurrentTemperature also returns 0 on an exception, and that value
                        // lands here as no battery.
                        Logger.Info(this, "No Battery", "CheckTemperature");
                    }
                    else if ((blockT[4] & (byte)BatteryFlag.Charging) != (byte)BatteryFlag.Charging)
                    {
                        // Bands are evaluated only when the Charging bit (8) is set in blockT[4];
                        // for example, 0x09 passes and 0x01 stops here.
                        Logger.Info(this, "Not Charging Block State", "CheckTemperature");
                    }
                    else if (currentTemperature > blockT[0])
                    {
                        // Bands are tested in order with strict comparisons. With blockT of 3100,
                        // 3050, 2800 and 2850, a reading of 3120 is High Block, 3070 is High
                        // recover, 2790 is Low Block, 2820 is Low recover and 2900 is Middle,
                        // while a reading equal to a threshold, such as 3100, ends up in Others.
                        // Both high bands show the same high-temperature toast, and both low bands
                        // show the same low-temperature toast.
                        Logger.Info(this, "High Block", "CheckTemperature");

                        ToastRequester.Instance.Show("W10_SYSTEM_AGENT_AMOLED_MSG_TITLE_UK", "W10_SETTINGS_WARN_BATTERY_TEMP");
                    }
                    else if (currentTemperature < blockT[0] && currentTemperature > blockT[1])
                    {
                        Logger.Info(this, "High recover Block", "CheckTemperature");

                        ToastRequester.Instance.Show("W10_SYSTEM_AGENT_AMOLED_MSG_TITLE_UK", "W10_SETTINGS_WARN_BATTERY_TEMP");
                    }
                    else if (currentTemperature < blockT[2])
                    {
                        Logger.Info(this, "Low Block", "CheckTemperature");

                        ToastRequester.Instance.Show("W10_SYSTEM_AGENT_AMOLED_MSG_TITLE_UK", "W10_SETTINGS_WARN_BATTERY_TEMP_LOW");
                    }
                    else if (currentTemperature > blockT[2] && currentTemperature < blockT[3])
                    {
                        Logger.Info(this, "Low recover Block", "CheckTemperature");

                        ToastRequester.Instance.Show("W10_SYSTEM_AGENT_AMOLED_MSG_TITLE_UK", "W10_SETTINGS_WARN_BATTERY_TEMP_LOW");
                    }
                    else if (currentTemperature < blockT[1] && currentTemperature > blockT[3])
                    {
                        Logger.Info(this, "Middle", "CheckTemperature");
                    }
                    else
                    {
                        Logger.Info(this, "Others", "CheckTemperature");
                    }
                }

                // This test runs after the AC branch and regardless of power source, so on battery
                // it is the only action taken.
                if (currentTemperature >= 3281)
                {
                    Logger.Info(this, "sleep initiate", "CheckTemperature");
                    Utility.EnterSleep();
                }
            }

            catch (Exception ex)
            {
                // An exception from any step is logged and ends this check, while the timer keeps
                // running.
                Logger.Error(this, "Exception = " + ex.Message, "CheckTemperature");
            }
        }

        /// <summary>
        /// Little-endian signed 16-bit result, for example bytes 0x10, 0x0C give 16 + 12 * 256 =
        /// 3088, and 0xF1, 0xD8 give the -9999 that marks an unsupported command. Returns 0 on
        /// exception.
        /// </summary>
        public int GetCurrentTemperature()
        {
            // CheckTemperature treats the 0 left here by an exception as no battery.
            int res = 0;

            try
            {
                byte[] pSendBuffer = new byte[16];
                byte[] pRecvBuffer = new byte[16];

                pSendBuffer[0] = 0x08;

                // The boolean result is not checked; the reply bytes are decoded whatever it
                // returns.
                bool ret = m_EmuEC.InvokeSABICommand(0x4f, pSendBuffer, pRecvBuffer);

                res = (short)(pRecvBuffer[0] + (pRecvBuffer[1] * 256));

                Logger.Info(this, "GetCurrentTemperature - res = " + res, "GetCurrentTemperature");
            }
            catch (Exception ex)
            {
                Logger.Error(this, "Exception = " + ex.Message, "GetCurrentTemperature");
            }

            return res;
        }

        public int[] GetBlockTemperature()
        {
            Logger.Info(this, "+++", "GetBlockTemperature");

            // All five entries start at 0 and are returned as zeros when the first reply does not
            // match or a call throws.
            int[] blockT = new int[5];
            //0 -High Block
            //1 -High recover Block
            //2 -Low Block
            //3 -Low recover Block
            //4 -Charging State

            try
            {
                byte[] pSendBuffer = new byte[16];
                byte[] pRecvBuffer = new byte[16];

                pSendBuffer[0] = 0xbb;
                pSendBuffer[1] = 0xaa;
                m_EmuEC.InvokeSABICommand(0x7a, pSendBuffer, pRecvBuffer);


                // Two-step exchange: the reply to the first command must begin with 0xdd, 0xcc
                // before the second command is sent with cleared buffers.
                if (pRecvBuffer[0] == 0xdd && pRecvBuffer[1] == 0xcc)
                {
                    Array.Clear(pSendBuffer, 0, 16);
                    Array.Clear(pRecvBuffer, 0, 16);

                    pSendBuffer[0] = 0x82;
                    pSendBuffer[1] = 0xd4;
                    m_EmuEC.InvokeSABICommand(0x7a, pSendBuffer, pRecvBuffer);

                    // Thresholds are unsigned little-endian 16-bit pairs starting at reply byte 2,
                    // so bytes 0x1C, 0x0C give 28 + 12 * 256 = 3100; byte 10 is the charging-state
                    // byte that CheckTemperature tests.
                    blockT[0] = pRecvBuffer[2] + (pRecvBuffer[3] * 256);
                    blockT[1] = pRecvBuffer[4] + (pRecvBuffer[5] * 256);
                    blockT[2] = pRecvBuffer[6] + (pRecvBuffer[7] * 256);
                    blockT[3] = pRecvBuffer[8] + (pRecvBuffer[9] * 256);
                    blockT[4] = pRecvBuffer[10];
                }
                else
                {
                    Logger.Error(this, "SABI Init Failed", "GetBlockTemperature");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(this, "Exception = " + ex.Message, "GetBlockTemperature");
            }

            return blockT;
        }
    }
}
