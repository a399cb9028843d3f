/*
 * Reports the device once to a sell-out server and records success in the registry, so later calls
 * return early. TryAddDevice checks the feature flag, then the stored added mark (skipped when
 * force is true), then the configured URL. It serializes a DeviceVO as JSON and POSTs it through
 * AsyncHelper, adding an access_token header when Access_Token is set. A success reply is read as
 * DeviceHeartbeatConfVO XML and sets the added mark. An error reply may lead to one delayed second
 * attempt. Exceptions are logged, not thrown.
 */
using LogManagerNameSpace;
using Microsoft.Win32;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace CaldaLio.SellOut
{
    /// <summary>
    /// Reports this device once to the sell-out server named by the SellOutServerURL setting and
    /// keeps the access token the server hands out.
    /// </summary>
    public class SellOutManager
    {
        private const string RN_DeviceAdded = "SellOutDeviceAdded";

        public static SellOutManager Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        /// <summary>
        /// Set by AsyncHelper from the server's access_token reply header; sent back with each report.
        /// </summary>
        public string Access_Token { get; set; }

        public async Task TryAddDevice(bool force)
        {
            try
            {
                if (!FunctionManager.Instance.NeedSellOutManager)
                {
                    return;
                }
                // The pattern match stops only on an int equal to 1. A missing value, which the
                // tests read back as -1, or any other value lets the report go ahead.
                if (!force && RegistryHelper.GetValue(RegistryHive.LocalMachine, RN_DeviceAdded) is int added && added == 1)
                {
                    LogManager.Instance.Log("SellOutManager - TryAddDevice - already added");
                    return;
                }
                string url = RegistryHelper.GetStringValue(RegistryHive.LocalMachine, "SellOutServerURL");
                if (string.IsNullOrEmpty(url))
                {
                    LogManager.Instance.Log("SellOutManager - TryAddDevice - no SellOutServerURL");
                    return;
                }

                DeviceVO device = new DeviceVO();
                device.deviceModelName = FunctionManager.Instance.productName;
                // The firmware version is filled only when the device is LTE and its modem is
                // present; otherwise fwVersion is left unset.
                if (FunctionManager.Instance.IsLTE && FunctionManager.Instance.IsLTEModemExist())
                {
                    device.fwVersion = RilHelper.Instance.GetPhoneVersion();
                }
                device.clientVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                // The body is serialized once, before the loop, and reused by each attempt,
                // because each attempt needs a new HttpWebRequest.
                MemoryStream json = new MemoryStream();
                new DataContractJsonSerializer(typeof(DeviceVO)).WriteObject(json, device);
                byte[] body = json.ToArray();

                // One try, and one more when the server's error reply names a retry period.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    if (!string.IsNullOrEmpty(Access_Token))
                    {
                        request.Headers.Add("access_token", Access_Token);
                    }
                    // ContentLength has to be set before GetRequestStream is called;
                    // HttpWebRequest throws if it is set afterwards.
                    request.ContentLength = body.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }

                    HttpAsyncResult result = await AsyncHelper.Instance.HttpPostAsync(request, Encoding.UTF8.GetString(body));
                    if (!result.IsError)
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(DeviceHeartbeatConfVO));
                        // A success body that is not valid DeviceHeartbeatConfVO XML throws here
                        // and ends in the outer catch, so the added mark is not set.
                        DeviceHeartbeatConfVO conf = (DeviceHeartbeatConfVO)serializer.Deserialize(new StringReader(result.szResponse));
                        LogManager.Instance.Log("SellOutManager - TryAddDevice - added, cycle = " + conf.cycle + ", serviceURL = " + conf.serviceURL);
                        // This is the only place the mark is written, so every failure path leaves
                        // the device unmarked and a later call tries again.
                        RegistryHelper.SetValue(RegistryHive.LocalMachine, RN_DeviceAdded, 1, RegistryValueKind.DWord);
                        return;
                    }

                    LogManager.Instance.Log("SellOutManager - TryAddDevice - error = " + result.ErrorMessage + ", response = " + result.szResponse);
                    int retryPeriod;
                    // Only the first failed attempt may retry, and only when the error reply has a
                    // body to read a retry period from.
                    if (attempt > 0 || string.IsNullOrEmpty(result.szResponse))
                    {
                        return;
                    }
                    // An error body that is not ErrorVO JSON throws here and ends the call through
                    // the outer catch.
                    ErrorVO error = (ErrorVO)new DataContractJsonSerializer(typeof(ErrorVO)).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(result.szResponse)));
                    // A retryPeriod that is missing, not an integer, zero or negative ends the
                    // call without a second attempt.
                    if (!int.TryParse(error.retryPeriod, out retryPeriod) || retryPeriod <= 0)
                    {
                        return;
                    }
                    // Seconds become milliseconds: a retryPeriod of "1" starts the second POST
                    // about one second later, and "3600" about an hour later.
                    await Task.Delay(retryPeriod * 1000);
                }
            }
            catch (Exception ex)
            {
                // Network, parsing and registry failures all end here, so TryAddDevice completes
                // without throwing to its caller.
                LogManager.Instance.Log("SellOutManager - TryAddDevice - ex = " + ex.Message);
            }
        }

        private class Nested
        {
            static Nested() { }
            /// <summary>
            /// The empty static constructor delays creating the instance until Instance is first
            /// read.
            /// </summary>
            internal static readonly SellOutManager instance = new SellOutManager();
        }
    }
}
