/*
 * Declares the string-only data shapes for SellOut requests and replies: a general Response, a
 * DeviceVO describing a device and its network, the heartbeat configuration that HttpPostAsync
 * looks for, and an ErrorVO. Response, DeviceVO and ErrorVO map their members through DataContract
 * names, which equal the property names, while the heartbeat type maps through XmlSerializer
 * attributes. Every value, including periods and cycles, is held as text, and any parsing is left
 * to the code that reads it.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace CaldaLio.SellOut
{
    /// <summary>
    /// Holds a resultCode and resultMessage pair next to code, message and retryPeriod, which match
    /// ErrorVO's members, plus an access_token.
    /// </summary>
    [DataContract]
    public class Response
    {
        [DataMember]
        public string type { get; set; }
        [DataMember]
        public string resultCode { get; set; }
        [DataMember]
        public string resultMessage { get; set; }
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public string code { get; set; }
        [DataMember]
        public string message { get; set; }
        [DataMember]
        public string retryPeriod { get; set; }
        [DataMember]
        public string access_token { get; set; }
    }

    /// <summary>
    /// mcc is kept from three sources (network, SIM and device), while mnc is kept only from
    /// network and SIM. Each value has its own member.
    /// </summary>
    [DataContract]
    public class DeviceVO
    {
        [DataMember]
        public string deviceModelName { get; set; }
        [DataMember]
        public string deviceID { get; set; }
        [DataMember]
        public string secondDeviceID { get; set; }
        [DataMember]
        public string uniqueNumber { get; set; }
        [DataMember]
        public string serialNumber { get; set; }
        [DataMember]
        public string customerCode { get; set; }
        [DataMember]
        public string mccByNetwork { get; set; }
        [DataMember]
        public string mncByNetwork { get; set; }
        [DataMember]
        public string mccBySIM { get; set; }
        [DataMember]
        public string mncBySIM { get; set; }
        [DataMember]
        public string mccByDevice { get; set; }
        [DataMember]
        public string deviceNetworkType { get; set; }
        [DataMember]
        public string deviceNetworkCellInfo { get; set; }
        [DataMember]
        public string deviceNetworkLocationAreaInfo { get; set; }
        [DataMember]
        public string fingerPrint { get; set; }
        [DataMember]
        public string fwVersion { get; set; }
        [DataMember]
        public string clientVersion { get; set; }
        [DataMember]
        public string eulaVersion { get; set; }
        [DataMember]
        public string networkBearer { get; set; }
        [DataMember]
        public string rooting { get; set; }
        [DataMember]
        public string omcCode { get; set; }
        [DataMember]
        public string omcVersion { get; set; }
    }

    /// <summary>
    /// The heartbeat reply is detected by the element name deviceHeartbeatConfVO, which XmlRoot
    /// gives XmlSerializer in place of this type's name.
    /// </summary>
    [DataContract]
    [XmlRoot("deviceHeartbeatConfVO")]
    public class DeviceHeartbeatConfVO
    {
        [XmlAttribute]
        public string xmlns
        {
            get; set;
        }

        /// <summary>
        /// Each XmlElement property maps a child element of the same name. cycle and the time range
        /// stay as text, and no format is checked here.
        /// </summary>
        [XmlElement]
        public string cycle
        {
            get; set;
        }
        [XmlElement]
        public string timeRangeFrom
        {
            get; set;
        }
        [XmlElement]
        public string timeRangeTo
        {
            get; set;
        }
        [XmlElement]
        public string serviceURL
        {
            get; set;
        }
    }

    /// <summary>
    /// Its three members have the same names as the code, message and retryPeriod members of
    /// Response.
    /// </summary>
    [DataContract]
    public class ErrorVO
    {
        [DataMember]
        public string code
        {
            get; set;
        }
        [DataMember]
        public string message
        {
            get; set;
        }
        [DataMember]
        public string retryPeriod
        {
            get; set;
        }
    }
}
