/*
 * Data contract for a compromise tracking record whose members are written even when they hold
 * defaults. The remediation action is mapped to and from its enum name, and the record can be
 * matched against an alert subject.
 */
using System;
using System.Runtime.Serialization;

namespace InstallerCustomActions.Models.CompromisedUser
{
    [DataContract]
    public class CompromiseTrackingItemModified
    {
        [DataMember(Name = "accountGuid")]
        public string AccountGuid { get; set; }

        [DataMember(Name = "accountName")]
        public string AccountName { get; set; }

        [DataMember(Name = "accountEmail")]
        public string AccountEmail { get; set; }

        [DataMember(Name = "effectivePolicyId")]
        public string EffectivePolicyId { get; set; }

        [DataMember(Name = "effectivePolicyName")]
        public string EffectivePolicyName { get; set; }

        [DataMember(Name = "compromiseType")]
        public CompromiseAlertType CompromiseType { get; set; }

        [DataMember(Name = "compromiseDetectedAt")]
        public string CompromiseDetectedAt { get; set; }

        [DataMember(Name = "remediated")]
        public bool Remediated { get; set; }

        [DataMember(Name = "actionTaken")]
        public string ActionTakenEnumName
        {
            get
            {
                // Enum.GetName returns null for a value that no enum member defines.
                return Enum.GetName(typeof(RemediationActionType), ActionTaken);
            }
            set
            {
                RemediationActionType remActionType;
                // A failed parse, including a null or unknown name, still assigns the out value,
                // which is the enum's default, so a bad name resets ActionTaken.
                Enum.TryParse(value, true, out remActionType);
                ActionTaken = remActionType;
            }
        }

        public RemediationActionType ActionTaken { get; set; }

        [DataMember(Name = "delayHours")]
        public int DelayHours { get; set; }

        [DataMember(Name = "notifyAffectedUser")]
        public bool NotifyAffectedUser { get; set; }

        /// <summary>
        /// True when the compromise type is equal and the policy id, account name and email all
        /// match the item case-insensitively. A null item makes each string compare against null,
        /// so it matches only a record whose three strings are all null.
        /// </summary>
        public bool IsMatch(AlertSubjectUserInfoModified item, CompromiseAlertType compromiseType)
        {
            return CompromiseType.Equals(compromiseType)
                && string.Equals(EffectivePolicyId, item?.EffectivePolicyId, StringComparison.InvariantCultureIgnoreCase)
                && string.Equals(AccountName, item?.Username, StringComparison.InvariantCultureIgnoreCase)
                && string.Equals(AccountEmail, item?.UserEmail, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
