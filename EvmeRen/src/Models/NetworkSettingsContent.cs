/*
 * Wire shape of the network settings. When reading, any ip_config other than "static" counts as
 * DHCP. When sending, blank address strings go out as they are, and IpConfig holds "static" or
 * "dhcp".
 */
namespace EvmeRen.Models
{
    using System.Runtime.Serialization;
    /// <summary>
    /// The device's /api/network body, read by GET and sent by PUT.
    /// </summary>
    [DataContract]
    internal class NetworkSettingsContent
    {
        [DataMember(Name = "ip_config")]
        public string IpConfig { get; set; }

        [DataMember(Name = "ip_address")]
        public string IpAddress { get; set; }

        [DataMember(Name = "subnet_mask")]
        public string SubnetMask { get; set; }

        [DataMember(Name = "default_router")]
        public string DefaultRouter { get; set; }

        [DataMember(Name = "primary_dns")]
        public string PrimaryDns { get; set; }

        [DataMember(Name = "secondary_dns")]
        public string SecondaryDns { get; set; }
    }
}
