/*
 * Separates password from credential compromises when matching alert items to records.
 */
namespace InstallerCustomActions.Models.CompromisedUser
{
    public enum CompromiseAlertType
    {
        Password,
        Credential
    }
}
