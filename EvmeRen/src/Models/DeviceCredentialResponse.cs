namespace EvmeRen.Models
{
    using System.Runtime.Serialization;
    /// <summary>
    /// Maps the cloud's device credential, which the device takes as HTTP Basic auth.
    /// </summary>
    [DataContract]
    internal class DeviceCredentialResponse
    {
        [DataMember(Name = "user")]
        public string User { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }
    }
}
