using System.Management;

namespace InstallerCustomActions.CustomActionRunners.Prerequisites
{
    public static class DomainCheckRunner
    {
        /// <summary>
        /// Returns false if the query yields no rows; the cast throws if PartOfDomain is not a
        /// boolean.
        /// </summary>
        public static bool IsDomainJoined()
        {
            var isDomainJoined = false;
            var scope = new ManagementScope(@"\\.\root\cimv2");
            scope.Connect();
            ObjectQuery selectQuery = new ObjectQuery("SELECT PartOfDomain FROM Win32_ComputerSystem");
            var searcher = new ManagementObjectSearcher(scope, selectQuery);
            foreach (var o in searcher.Get())
            {
                var manu = (ManagementObject)o;
                isDomainJoined = (bool)manu["PartOfDomain"];
                break;
            }

            return isDomainJoined;
        }
    }
}
