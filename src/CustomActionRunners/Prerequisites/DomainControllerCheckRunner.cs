/*
 * Decides whether this machine is a read-only domain controller: the OS product type must be 2,
 * the computer domain role must be 4 and the RODC helper must confirm, with each value logged to
 * both sinks.
 */
using System;

namespace InstallerCustomActions.CustomActionRunners.Prerequisites
{
    public static class DomainControllerCheckRunner
    {
        public static bool IsReadOnlyDomainController(Action<string> sessionLog, Action<string> writeToErrorLog)
        {
            // Sends every message to both the session log and the error log.
            void log(string s)
            {
                sessionLog(s);
                writeToErrorLog(s);
            }

            int operatingSystemProductType = CustomActionRunnerUtils.GetOsProductType(); //  OS_PRODUCT_TYPE.VER_NT_DOMAIN_CONTROLLER; = 2
            log($"OS Product Type: {operatingSystemProductType}");
            int computerDomainRole = CustomActionRunnerUtils.GetComputerDomainRole();

            log($"Computer domain role: {computerDomainRole}");
            if (operatingSystemProductType == 2 && computerDomainRole == 4 && CustomActionRunnerUtils.IsLocalhostAReadOnlyDomainController(log)) 
            {
                // Reasonably sure we are looking at an RODC at this point
                log($"Machine IS an RODC");
                return true;
            }

            log($"Machine is NOT an RODC.");
            return false;
        }
    }
}
