/*
 * Data contract for an agency information reply that maps the JSON keys "agency" and "users" to
 * these properties.
 */
namespace EvmeRen.Models
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;
    [DataContract]
    internal class AgencyInformationResponse
    {
        [DataMember(Name = "agency")]
        public string Agency { get; set; }

        /// <summary>
        /// Stays null when the reply has no "users" key.
        /// </summary>
        [DataMember(Name = "users")]
        public string[] Users { get; set; }
    }
}
