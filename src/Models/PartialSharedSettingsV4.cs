/*
 * Settings shape for schema 4, with the delegate id at the same
 * passwordMonitoring.delegateServerMachineId path as schema 3. It is kept as a separate type for
 * its own switch case.
 */
using System.Runtime.Serialization;

namespace InstallerCustomActions.Models
{
    [DataContract]
    public class PartialSharedSettingsV4
    {
        [DataMember(Name = "passwordMonitoring")]
        public PasswordMonitoringControl PasswordMonitoring { get; set; }

        public PartialSharedSettingsV4()
        {
            PasswordMonitoring = new PasswordMonitoringControl();
        }

        /// <summary>
        /// Holds delegateServerMachineId. GetDelegateIdFromJson null-checks this level, since the
        /// constructor default applies only to instances created directly.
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
