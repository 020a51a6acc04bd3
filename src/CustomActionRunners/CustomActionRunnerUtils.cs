/*
 * Shared helpers for the prerequisite runners: reading the domain's default naming context from
 * the directory root, deserializing JSON bytes into data-contract types, and asking WMI whether
 * the local machine is a domain controller. The naming-context lookup calls the domain-controller
 * check only when the directory read throws. That failure is therefore rethrown on a controller
 * and turned into an empty string anywhere else.
 */
using System;
using System.DirectoryServices;
using System.Management;
using System.Runtime.Serialization.Json;

namespace InstallerCustomActions.CustomActionRunners
{
    public static class CustomActionRunnerUtils
    {
        /// <summary>
        /// Returns an empty string when the read fails off a controller, so callers must treat a
        /// blank result as having no domain context.
        /// </summary>
        public static string GetNamingContext(Action<string> writeToErrorLog)
        {
            writeToErrorLog("Enter GetNamingContext");
            string namingContext = string.Empty;
            try
            {
                writeToErrorLog("Get default naming context");
                using (DirectoryEntry root = new DirectoryEntry("LDAP://rootDSE"))
                {
                    namingContext = root.Properties[Constants.AdAttribNames.DefaultNamingContext].Value.ToString();
                }
            }
            catch (Exception)
            {
                // Since this is on Domain Controller, we are always expecting it to be there, and therefore failure to have it would be fail-worthy. Probably the only issue we would have belonging to another forest.
                // If not on DC would not expect it, and therefore we will ignore it.
                if (IsDomainController())
                {
                    throw;
                }
            }

            return namingContext;
        }
        /// <summary>
        /// Any exception is logged and swallowed, and null is returned. A failed `as` cast also
        /// gives null, so callers get null for malformed JSON, empty input or a type mismatch.
        /// </summary>
        public static T DeserializeObject<T>(byte[] jsonBytes, Action<string> writeToErrorLog) where T : class
        {
            try
            {
                DataContractJsonSerializerSettings jsonSerializerSettings = new DataContractJsonSerializerSettings();
                using (var ms = new System.IO.MemoryStream(jsonBytes))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T), jsonSerializerSettings);
                    return serializer.ReadObject(ms) as T;
                }
            }
            catch (Exception ex)
            {
                writeToErrorLog($"Problem deserializing data for {typeof(T).Name} with exception: {ex}");
            }

            return null;
        }
        /// <summary>
        /// Reads ProductType from WMI over the local cimv2 namespace.
        /// </summary>
        public static bool IsDomainController()
        {
            int productTypeValue = 0;
            ManagementScope scope = new ManagementScope(@"\\.\root\cimv2");
            scope.Connect();
            ObjectQuery selectQuery = new ObjectQuery("SELECT ProductType FROM Win32_OperatingSystem");
            using (var searcher = new ManagementObjectSearcher(scope, selectQuery))
            using (var results = searcher.Get())
            {
                foreach (var operatingSystem in results)
                {
                    using (operatingSystem)
                    {
                        // Only the first returned instance is read, and the break below ends the
                        // loop after it. With no instances the value stays 0 and the method
                        // returns false.
                        productTypeValue = int.Parse(operatingSystem["ProductType"].ToString());
                    }
                    break;
                }
            }

            // 2 is Domain Controller
            return productTypeValue == 2;
        }
    }
}
