/*
 * Settings shape for schema 3, where the id moves to passwordMonitoring.delegateServerMachineId.
 * Only that path is mapped, and other JSON members are ignored during deserialization.
 */
using System.Runtime.Serialization;

namespace InstallerCustomActions.Models
{
    [DataContract]
    public class PartialSharedSettingsV3
    {
        [DataMember(Name = "passwordMonitoring")]
        public PasswordMonitoringControl PasswordMonitoring { get; set; }

        public PartialSharedSettingsV3()
        {
            PasswordMonitoring = new PasswordMonitoringControl();
        }

        /// <summary>
        /// Holds the renamed delegateServerMachineId. GetDelegateIdFromJson null-checks this level,
        /// since the constructor default applies only to instances created directly.
        /// </summary>
        [DataContract]
        public class PasswordMonitoringControl
        {
            [DataMember(Name = "delegateServerMachineId")]
            public string DelegateServerMachineId { get; set; }

            public PasswordMonitoringControl()
            {
                DelegateServerMachineId = string.Empty;
            }
        }
    }
}
