/*
 * Exercises CaldaLio's sell-out reporting, its HTTP helper, its model-driven feature flags and its
 * registry helper against the in-process SellOutServer on a free loopback port. The constructor
 * runs before each test. It writes the BIOS product name, deletes the SellOutDeviceAdded value and
 * clears the shared access token, so each test starts unregistered. Tests point SellOutServerURL
 * at their own prefix, run the code, then check the server's request count and device table and
 * the stored added mark.
 */
using CaldaLio;
using CaldaLio.SellOut;
using Microsoft.Win32;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    // One class, so these run one after another: they share FunctionManager's single instance and
    // the device-added record in the (emulated) registry.
    public class CaldaLioTests
    {
        private const string Model = "Galaxy Book 12 LTE";

        public CaldaLioTests()
        {
            // Set before FunctionManager.Instance is first read, as the BIOS reports the model.
            using (RegistryKey bios = Registry.LocalMachine.CreateSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                bios.SetValue("SystemProductName", Model);
            using (RegistryKey settings = Registry.LocalMachine.CreateSubKey(@"Quavilor\QuavilorSettings"))
                settings.DeleteValue("SellOutDeviceAdded", false);
            SellOutManager.Instance.Access_Token = null;
        }

        private static string FreePrefix()
        {
            // Binding port 0 makes the OS pick an unused loopback port; the probe is stopped so
            // the server can bind that port next.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        private static void PointAt(string url)
        {
            RegistryHelper.SetValue(RegistryHive.LocalMachine, "SellOutServerURL", url, RegistryValueKind.String);
        }

        /// <summary>
        /// The tests compare this with 1 after a registration and with -1 when the value is absent.
        /// </summary>
        private static object Added()
        {
            return RegistryHelper.GetValue(RegistryHive.LocalMachine, "SellOutDeviceAdded");
        }

        [Fact]
        public async Task TryAddDevice_RegistersOnceKeepsTokenAndRecordsDevice()
        {
            string prefix = FreePrefix();
            using (SellOutServer.Server server = new SellOutServer.Server(prefix))
            {
                server.Start();
                PointAt(prefix);

                // No mark exists yet, so this call POSTs once and the server issues a token for
                // the new device; the assertions expect Access_Token to hold that token.
                await SellOutManager.Instance.TryAddDevice(false);

                string token = SellOutManager.Instance.Access_Token;
                Assert.NotNull(token);
                Assert.Equal(Model, server.Devices[token].deviceModelName);
                Assert.Equal(1, Added());

                // The stored mark makes this call return before any request, so the server's count
                // stays at 1.
                await SellOutManager.Instance.TryAddDevice(false);
                Assert.Equal(1, server.Requests);
            }
        }

        [Fact]
        public async Task TryAddDevice_RefusedReportRecordsNothingAndRetriesOnceAfterRetryPeriod()
        {
            string prefix = FreePrefix();
            using (SellOutServer.Server server = new SellOutServer.Server(prefix) { RetryPeriod = 1 })
            {
                server.Start();
                PointAt(prefix);
                // A token the server never issued draws 401 with retryPeriod 1. TryAddDevice waits
                // one second, POSTs again and gets 401 again, then stops. The result is two
                // requests, no device and no mark.
                SellOutManager.Instance.Access_Token = "not-issued-by-the-server";

                await SellOutManager.Instance.TryAddDevice(false);

                Assert.Equal(2, server.Requests);
                Assert.Empty(server.Devices);
                Assert.Equal(-1, Added());
            }
        }

        [Fact]
        public async Task TryAddDevice_NoServerAnsweringRecordsNothing()
        {
            // Nothing listens on the free port, so the report fails either as an error result or
            // as an exception. Either way the added mark stays absent.
            PointAt(FreePrefix());

            await SellOutManager.Instance.TryAddDevice(false);

            Assert.Equal(-1, Added());
        }

        [Fact]
        public async Task HttpPostAsync_ASuccessfulReplyReleasesItsConnection()
        {
            string prefix = FreePrefix();
            using (SellOutServer.Server server = new SellOutServer.Server(prefix))
            {
                server.Start();
                // With one connection to the server, the second report waits for the first one's.
                ServicePointManager.FindServicePoint(new System.Uri(prefix)).ConnectionLimit = 1;
                byte[] body = Encoding.UTF8.GetBytes("{\"deviceModelName\":\"" + Model + "\"}");
                for (int report = 0; report < 2; report++)
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(prefix);
                    request.Method = "POST";
                    // If the first reply kept the only connection, the second request would time
                    // out after 3 seconds and the test would fail.
                    request.Timeout = 3000;
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(body, 0, body.Length);

                    Assert.False((await AsyncHelper.Instance.HttpPostAsync(request, "")).IsError);
                }
            }
        }

        [Fact]
        public void FunctionManager_ModelFromBiosGivesItsFlagsAndLteFromName()
        {
            // FunctionManager.Instance is built once per process from the product name the
            // constructor writes, and each asserted flag is what this model is expected to give.
            FunctionManager fm = FunctionManager.Instance;

            Assert.Equal(Model, fm.productName);
            Assert.True(fm.NeedScreenSaverManager && fm.NeedTemperatureMonitor && fm.NeedSellOutManager && fm.NeedTaskbarTransparency && fm.NeedQuavilorPicksReg);
            Assert.False(fm.NeedDisplayManager || fm.NeedGalaxySettingMonitor || fm.NeedNFCMonitor || fm.NeedIGfxDLL || fm.IsARM);
            Assert.True(fm.NeedSystemManager);
            Assert.True(fm.IsLTE);
        }

        [Fact]
        public void RegistryHelper_SetGetRoundTripAndMinusOneForMissing()
        {
            // A DWord written as 7 reads back as the int 7, and a value never written reads back
            // as -1 rather than null.
            Assert.True(RegistryHelper.SetValue(RegistryHive.LocalMachine, "CaldaLioTestValue", 7, RegistryValueKind.DWord));

            Assert.Equal(7, RegistryHelper.GetValue(RegistryHive.LocalMachine, "CaldaLioTestValue"));
            Assert.Equal(-1, RegistryHelper.GetValue(RegistryHive.LocalMachine, "CaldaLioMissingValue"));
        }
    }
}
