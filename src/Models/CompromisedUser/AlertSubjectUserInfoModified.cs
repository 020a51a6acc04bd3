/*
 * Data contract for a user alert subject in which every member is optional and left out of output
 * while it holds its default. The action travels on the wire as its enum name and is kept in
 * memory as a nullable enum.
 */
using System;
using System.Runtime.Serialization;

namespace InstallerCustomActions.Models.CompromisedUser
{
    [DataContract]
    public class AlertSubjectUserInfoModified
    {
        [DataMember(Name = "effectivePolicyName", EmitDefaultValue = false)]
        public string EffectivePolicyName { get; set; }

        [DataMember(Name = "effectivePolicyId", EmitDefaultValue = false)]
        public string EffectivePolicyId { get; set; }

        [DataMember(Name = "username", EmitDefaultValue = false)]
        public string Username { get; set; }

        [DataMember(Name = "userEmail", EmitDefaultValue = false)]
        public string UserEmail { get; set; }

        [DataMember(Name = "detectionDate", EmitDefaultValue = false)]
        public string DetectionDate { get; set; }

        [DataMember(Name = "passwordChangeDate", EmitDefaultValue = false)]
        public string PasswordChangeDate { get; set; }

        [DataMember(Name = "accountDeletionDate", EmitDefaultValue = false)]
        public string AccountDeletionDate { get; set; }

        /// <summary>
        /// Serialized in place of ActionTaken: a null action gives a null name, which
        /// EmitDefaultValue leaves out.
        /// </summary>
        [DataMember(Name = "actionTaken", EmitDefaultValue = false)]
        public string ActionTakenEnumName
        {
            get
            {
                return ActionTaken.HasValue ? Enum.GetName(typeof(RemediationActionType), ActionTaken) : null;
            }
            set
            {
                RemediationActionType remActionType;
                // Parsing ignores case; an unknown or null name leaves ActionTaken unchanged
                // rather than clearing it.
                if (Enum.TryParse(value, true, out remActionType))
                {
                    ActionTaken = remActionType;
                }
            }
        }

        /// <summary>
        /// Not a data member, so it reaches the wire only through ActionTakenEnumName.
        /// </summary>
        public RemediationActionType? ActionTaken { get; set; }

        [DataMember(Name = "delayHours", EmitDefaultValue = false)]
        public int? DelayHours { get; set; }

        [DataMember(Name = "notifyAffectedUser", EmitDefaultValue = false)]
        public bool? NotifyAffectedUser { get; set; }
    }
}
