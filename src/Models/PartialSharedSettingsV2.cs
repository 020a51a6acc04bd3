/*
 * Settings shape for schema 2, where the delegate id sits under passwordMonitoring as
 * primeServerMachineId. Only that path is mapped, and other JSON members are ignored during
 * deserialization.
 */
using System.Runtime.Serialization;

namespace InstallerCustomActions.Models
{
    [DataContract]
    public class PartialSharedSettingsV2
    {
        [DataMember(Name = "passwordMonitoring")]
        public PasswordMonitoringControl PasswordMonitoring { get; set; }

        public PartialSharedSettingsV2()
        {
            PasswordMonitoring = new PasswordMonitoringControl();
        }

        /// <summary>
        /// Nested holder for the id. The constructors set non-null defaults for directly created
        /// instances, while GetDelegateIdFromJson still null-checks each level.
        /// </summary>
        [DataContract]
        public class PasswordMonitoringControl
        {
            [DataMember(Name = "primeServerMachineId")]
            public string PrimeServerMachineId { get; set; }

            public PasswordMonitoringControl()
            {
                PrimeServerMachineId = string.Empty;
            }
        }
    }
}
