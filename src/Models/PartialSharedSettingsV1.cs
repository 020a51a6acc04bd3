/*
 * Settings shape for schemas 0 and 1, read only for the delegate id stored as the top-level
 * primeServerMachineId.
 */
using System.Runtime.Serialization;

namespace InstallerCustomActions.Models
{
    [DataContract]
    public class PartialSharedSettingsV1
    {
        [DataMember(Name = "primeServerMachineId")]
        public string primeServerMachineId { get; set; }

        public PartialSharedSettingsV1()
        {
            primeServerMachineId = string.Empty;
        }
    }
}
