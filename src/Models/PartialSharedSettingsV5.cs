/*
 * Settings shape for schema 5, where the delegate id moves under general as
 * delegateServerMachineId. Only that path is mapped, and other JSON members are ignored.
 */
using System.Runtime.Serialization;

namespace InstallerCustomActions.Models
{
    [DataContract]
    public class PartialSharedSettingsV5
    {
        [DataMember(Name = "general")]
        public GeneralSettings General { get; set; }

        public PartialSharedSettingsV5()
        {
            General = new GeneralSettings();
        }

        /// <summary>
        /// Holds the delegate id under general. GetDelegateIdFromJson null-checks this level, since
        /// the constructor default applies only to instances created directly.
        /// </summary>
        [DataContract]
        public class GeneralSettings
        {
            [DataMember(Name = "delegateServerMachineId")]
            public string DelegateServerMachineId { get; set; }

            public GeneralSettings()
            {
                DelegateServerMachineId = string.Empty;
            }
        }
    }
}
