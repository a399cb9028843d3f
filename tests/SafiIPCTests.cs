/*
 * Tests the IPC between SafiAgent's server and TeldaRia's client, with toast requests, sends and
 * monitor-state notifications, and the charging monitor's toasts. One AgentServer fixture starts
 * the server once for the whole class, and every test shares it. Toast requests are captured by
 * subscribing OnToast to the static ToastRequestOccurred event only while a send runs. The test
 * for an agent that has exited stops the server and must restart it afterwards so that later tests
 * still find it running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SafiAgent.SafiIPC;
using TeldaRia;
using Xunit;
using Client = TeldaRia.SafiIPC.SafiIPCClient;
using Notification = TeldaRia.SafiIPC.SafiIPCNotification;

namespace Tests
{
    /// <summary>
    /// SafiAgent's pipe server, as the agent starts it, for TeldaRia's client code.
    /// </summary>
    public class AgentServer : IDisposable
    {
        internal readonly SafiIPCServer Server = new SafiIPCServer();

        public AgentServer()
        {
            Server.Start();
        }

        public void Dispose()
        {
            // The client is used only through static members, so its connection is closed before
            // the server it talks to stops.
            Client.Disconnect();
            Server.Stop();
        }
    }

    public class SafiIPCTests : IClassFixture<AgentServer>
    {
        readonly SafiIPCServer server;
        readonly List<string> toasts = new List<string>();

        public SafiIPCTests(AgentServer agent)
        {
            server = agent.Server;
            // Reading FirmwareDevice.Folder sets the firmware folder's environment variable before
            // any firmware code runs.
            Directory.CreateDirectory(FirmwareDevice.Folder);
        }

        void OnToast(object sender, GeneralRequestArgs e)
        {
            // The lock is there because the event may be raised off the test thread. Each entry is
            // the subcommand, a colon, then the UTF-8 parameters, for example "1:T,M".
            lock (toasts)
                toasts.Add(e.SubCommand + ":" + Encoding.UTF8.GetString(e.Params));
        }

        /// <summary>
        /// Returns the toasts list itself, not a copy. Because the event is static, the handler is
        /// removed in finally so it cannot catch requests sent by later tests.
        /// </summary>
        List<string> WithToastHandler(Action send)
        {
            SafiIPCServer.ToastRequestOccurred += OnToast;
            try
            {
                send();
            }
            finally
            {
                SafiIPCServer.ToastRequestOccurred -= OnToast;
            }
            return toasts;
        }

        [Fact]
        public void ToastRequestsReachTheAgentWithSubCommandAndFields()
        {
            var received = WithToastHandler(() =>
            {
                ToastRequester.Instance.Show("T", "M");
                ToastRequester.Instance.ShowInGroup("T", "M", "G");
                ToastRequester.Instance.ClearGroup("G");
                ToastRequester.Instance.ShowInGroupWithProgressBar("T", "M", "G", 42);
            });

            // Show, ShowInGroup, ClearGroup and the progress variant map to subcommands 1, 3, 4
            // and 6, with their fields joined by commas.
            Assert.Equal(new[] { "1:T,M", "3:T,M,G", "4:G", "6:T,M,G,42" }, received);
        }

        [Fact]
        public void SendIsTrueOnAckAndFalseWhenTheAgentHasNoToastHandler()
        {
            bool acknowledged = false;
            // With a handler subscribed the agent acknowledges, so Send returns true. The same
            // Send after unsubscribing must return false.
            WithToastHandler(() => acknowledged = Client.Send(Client.IPC_COMD_ID.SAFI_IPC_CLASS_TOAST, 1, Encoding.UTF8.GetBytes("T,M")));

            Assert.True(acknowledged);
            Assert.False(Client.Send(Client.IPC_COMD_ID.SAFI_IPC_CLASS_TOAST, 1, Encoding.UTF8.GetBytes("T,M")));
        }

        [Fact]
        public async Task NotificationRequestIsAnsweredWithTheNextDisplayChange()
        {
            var states = new List<int>();
            EventHandler<TeldaRia.SafiIPC.MonitorStateChangeArgs> handler = (s, e) => states.Add(e.State);
            Notification.MonitorStateChangeEvent += handler;
            try
            {
                foreach (int displayState in new[] { 1, 0 })
                {
                    // WaitAndDispatch blocks until the agent answers, so it runs on a pool thread.
                    // The loop re-reports the change every 50 ms until that call finishes.
                    Task<bool> waiting = Task.Run(() => Notification.WaitAndDispatch());
                    // The display change is reported once the agent holds the request.
                    do
                        server.HandleMonitorStateChange(displayState);
                    while (await Task.WhenAny(waiting, Task.Delay(50)) != waiting);
                    Assert.True(await waiting);
                }
            }
            finally
            {
                Notification.MonitorStateChangeEvent -= handler;
                // Closes the notification connection so later tests do not start with a request
                // still open.
                Notification.Disconnect();
            }

            Assert.Equal(new[] { (int)MONITOR_STATE.ON, (int)MONITOR_STATE.OFF }, states);
        }

        [Fact]
        public void NotificationRequestToAnAgentThatHasExitedFailsWithoutThrowing()
        {
            // Connects while the server runs, then stops it, so WaitAndDispatch must return false
            // rather than throw.
            Assert.True(Notification.Connect());
            server.Stop();
            try
            {
                Assert.False(Notification.WaitAndDispatch());
            }
            finally
            {
                Notification.Disconnect();
                Client.Disconnect();
                // Restarts the shared fixture server for the tests that follow.
                server.Start();
            }
        }

        [Fact]
        public void ChargingMonitorShowsTheSlowChargerToastAndClearsItOnAFastCharger()
        {
            // The monitor is never called directly here. The test drives it only through
            // callback's power events.
            var callback = new ServiceCallback();
            var monitor = new ChargingMonitor(callback);

            var received = WithToastHandler(() =>
            {
                foreach (string chargerType in new[] { "CTTypeB", "CTTypeC" })
                {
                    // CTTypeB should raise the slow-charger toast in group SlowCharger, and
                    // CTTypeC should clear that group.
                    FirmwareDevice.SetChargerType(chargerType);
                    int before = toasts.Count;
                    // An AC/DC power setting change on AC starts the charger check.
                    callback.OnPowerEvent(new QuavilorFirmware.PowerEventData { PowerSetting = new Guid("5D3E9A59-E9D5-4B00-A6BD-FF34FF516548"), Data = 0 });
                    // The check runs asynchronously, so this waits up to 10 s for a new toast. If
                    // it times out, the assertion below fails.
                    SpinWait.SpinUntil(() => toasts.Count > before, 10000);
                }
                // The agent sees the toast before it answers: the monitor's task reads that ACK
                // now, so that the next test's Send does not read it.
                Thread.Sleep(500);
            });

            Assert.Equal(new[] { "3:W10_SETTINGS_SLOW_CHARGER_TITLE,W10_SETTINGS_SLOW_CHARGER,SlowCharger", "4:SlowCharger" }, received);
        }

        [Fact]
        public void WithoutAChargerTypeTheCheckFailsAndSendsNothing()
        {
            // Passing null deletes the ChargerType file, so the check has no charger type to read.
            FirmwareDevice.SetChargerType(null);
            var monitor = new ChargingMonitor(new ServiceCallback());

            bool detected = true;
            var received = WithToastHandler(() => detected = monitor.CheckIfSlowCharger());

            Assert.False(detected);
            Assert.Empty(received);
        }
    }
}
