/*
 * Reports whether the local computer is joined to a domain by reading PartOfDomain from WMI's
 * Win32_ComputerSystem in the local cimv2 namespace.
 */
using System.Management;

namespace InstallerCustomActions.CustomActionRunners.Prerequisites
{
    public static class DomainCheckRunner
    {
        public static bool IsDomainJoined()
        {
            var isDomainJoined = false;
            var scope = new ManagementScope(@"\\.\root\cimv2");
            scope.Connect();
            ObjectQuery selectQuery = new ObjectQuery("SELECT PartOfDomain FROM Win32_ComputerSystem");
            using (var searcher = new ManagementObjectSearcher(scope, selectQuery))
            using (var results = searcher.Get())
            {
                // Only the first returned instance is read; with no results the method returns
                // false.
                foreach (var computerSystem in results)
                {
                    using (computerSystem)
                    {
                        isDomainJoined = (bool)computerSystem["PartOfDomain"];
                    }
                    break;
                }
            }

            return isDomainJoined;
        }
    }
}
