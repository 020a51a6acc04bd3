/*
 * Maps the two fields of a server record's JSON that the delegate check uses: the product version
 * string and the server name.
 */
using System.Runtime.Serialization;

namespace InstallerCustomActions.Models
{
    [DataContract]
    public class PartialGarsaviaAdServer
    {
        [DataMember(Name = "garsaviaForAdVersion")]
        public string GarsaviaForAdVersion { get; set; }

        [DataMember(Name = "serverName")]
        public string ServerName { get; set; }
    }
}
