/*
 * Data contract that reads the "scopes" string array from a user information reply.
 */
namespace EvmeRen.Models
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;
    [DataContract]
    internal class UserInformationResponse
    {
        [DataMember(Name = "scopes")]
        public string[] Scopes { get; set; }
    }
}
