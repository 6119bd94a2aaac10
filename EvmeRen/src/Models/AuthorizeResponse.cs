/*
 * Data contract for an authorization reply that carries the access and refresh tokens read from
 * snake_case JSON keys.
 */
namespace EvmeRen.Models
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;
    [DataContract]
    internal class AuthorizeResponse
    {
        [DataMember(Name = "access_token")]
        public string AccessToken { get; set; }

        [DataMember(Name = "refresh_token")]
        public string RefreshToken { get; set; }
    }
}
