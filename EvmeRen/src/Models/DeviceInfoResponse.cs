namespace EvmeRen.Models
{
    using System.Runtime.Serialization;
    /// <summary>
    /// Maps the JSON of the device's /api/info and of its search reply; absent keys leave the
    /// properties null.
    /// </summary>
    [DataContract]
    internal class DeviceInfoResponse
    {
        [DataMember(Name = "serial")]
        public string Serial { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "ip_address")]
        public string IpAddress { get; set; }
    }
}
