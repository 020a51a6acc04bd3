/*
 * Alert categories used as keys in the queue file. Order matters: the runner treats the contiguous
 * run CredentialMonitoring through CredentialMonitoringAlertResolvedConfigChanged as credential
 * alerts, so members inserted inside or before it change that mapping.
 */
namespace InstallerCustomActions.Models.CompromisedUser
{
    public enum AlertType
    {
        PasswordMonitoring,
        PasswordMonitoringDelayedActionTaken,
        PasswordMonitoringAlertResolved,
        PasswordMonitoringAlertResolvedUserDeleted,
        PasswordMonitoringAlertResolvedConfigChanged,
        CredentialMonitoring,
        CredentialMonitoringDelayedActionTaken,
        CredentialMonitoringAlertResolved,
        CredentialMonitoringAlertResolvedUserDeleted,
        CredentialMonitoringAlertResolvedConfigChanged,
        CriticalError,
        PeriodicSummary,
        CriticalErrorResolved
    }
}
