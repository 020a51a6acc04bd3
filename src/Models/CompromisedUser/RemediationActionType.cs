/*
 * Remediation choices; their numeric values are set explicitly and differ from declaration order,
 * so NotifyOnly is 2.
 */
namespace InstallerCustomActions.Models.CompromisedUser
{
    public enum RemediationActionType
    {
        ForcePasswordChangeOnLogin = 0,
        ForcePasswordChangeOnLoginDelayed = 4,
        DisableAccount = 1,
        DisableAccountDelayed = 3,
        NotifyOnly = 2
    }
}
