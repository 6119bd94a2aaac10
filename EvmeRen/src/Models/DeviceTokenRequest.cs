namespace EvmeRen.Models
{
    using System.Runtime.Serialization;
    /// <summary>
    /// The body of the device's /api/token.
    /// </summary>
    [DataContract]
    internal class DeviceTokenRequest
    {
        [DataMember(Name = "token")]
        public string Token { get; set; }
    }
}
