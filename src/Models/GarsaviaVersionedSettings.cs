/*
 * Maps only the version field of stored settings JSON, which selects the partial model used for
 * the second parse.
 */
using System.Runtime.Serialization;

namespace InstallerCustomActions.Models
{
    [DataContract]
    public class GarsaviaVersionedSettings
    {
        [DataMember(Name = "version")]
        public int Version { get; set; }
    }
}
