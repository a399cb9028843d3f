// Stand-in for the sell-out server that CaldaLio reports its device to, which cannot be had here.
// An HttpListener on the address it is given: a POSTed DeviceVO (JSON) with a deviceModelName is
// registered and answered 200 with a deviceHeartbeatConfVO XML and an access_token header (a new
// token for a new device); anything else gets an error status and an ErrorVO JSON with a retryPeriod.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace SellOutServer
{
    [DataContract]
    public class DeviceVO
    {
        [DataMember] public string deviceModelName { get; set; }
        [DataMember] public string deviceID { get; set; }
        [DataMember] public string serialNumber { get; set; }
        [DataMember] public string fwVersion { get; set; }
        [DataMember] public string clientVersion { get; set; }
    }

    [DataContract]
    public class ErrorVO
    {
        [DataMember] public string code { get; set; }
        [DataMember] public string message { get; set; }
        [DataMember] public string retryPeriod { get; set; }
    }

    public class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> tokenByDevice = new Dictionary<string, string>();
        private int requests;

        /// <summary>Registered devices by the token issued to them.</summary>
        public Dictionary<string, DeviceVO> Devices { get; } = new Dictionary<string, DeviceVO>();
        /// <summary>Seconds a refused client is told to wait before trying again.</summary>
        public int RetryPeriod { get; set; } = 3600;
        /// <summary>Heartbeat cycle (minutes) and daily window handed to registered devices.</summary>
        public string Cycle { get; set; } = "1440";
        public string TimeRangeFrom { get; set; } = "00:00";
        public string TimeRangeTo { get; set; } = "23:59";
        public int Requests { get { return requests; } }

        public Server(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try { Handle(listener.GetContext()); }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            Interlocked.Increment(ref requests);
            HttpListenerRequest request = context.Request;
            string token = request.Headers["access_token"];
            DeviceVO device = null;
            try
            {
                device = (DeviceVO)new DataContractJsonSerializer(typeof(DeviceVO)).ReadObject(request.InputStream);
            }
            catch (Exception) { }

            lock (Devices)
            {
                if (request.HttpMethod != "POST")
                    Reply(context.Response, 405, Error("METHOD_NOT_ALLOWED", "Only POST is served"));
                else if (token != null && !Devices.ContainsKey(token))
                    Reply(context.Response, 401, Error("INVALID_TOKEN", "Unknown access_token"));
                else if (device == null || string.IsNullOrEmpty(device.deviceModelName))
                    Reply(context.Response, 400, Error("INVALID_DEVICE", "A DeviceVO with deviceModelName is required"));
                else
                {
                    string key = device.deviceModelName + "|" + device.deviceID + "|" + device.serialNumber;
                    if (!tokenByDevice.TryGetValue(key, out token))
                    {
                        token = Guid.NewGuid().ToString("N");
                        tokenByDevice[key] = token;
                    }
                    Devices[token] = device;
                    context.Response.AddHeader("access_token", token);
                    XElement conf = new XElement("deviceHeartbeatConfVO",
                        new XElement("cycle", Cycle),
                        new XElement("timeRangeFrom", TimeRangeFrom),
                        new XElement("timeRangeTo", TimeRangeTo),
                        new XElement("serviceURL", new Uri(request.Url, "heartbeat").ToString()));
                    Reply(context.Response, 200, Encoding.UTF8.GetBytes(conf.ToString()), "application/xml");
                }
            }
        }

        private byte[] Error(string code, string message)
        {
            MemoryStream json = new MemoryStream();
            new DataContractJsonSerializer(typeof(ErrorVO)).WriteObject(json, new ErrorVO { code = code, message = message, retryPeriod = RetryPeriod.ToString() });
            return json.ToArray();
        }

        private static void Reply(HttpListenerResponse response, int status, byte[] body, string contentType = "application/json")
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        /// <summary>Usage: SellOutServer.exe [prefix], for example http://127.0.0.1:8080/</summary>
        public static void Main(string[] args)
        {
            using (Server server = new Server(args.Length > 0 ? args[0] : "http://127.0.0.1:8080/"))
            {
                server.Start();
                Console.WriteLine("Sell-out server stand-in listening; press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
