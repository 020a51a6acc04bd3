/*
 * Decides whether this machine may install or upgrade the product by comparing the version being
 * installed with the version recorded in Active Directory for the current delegate server. The
 * entry point parses the version and gets the naming context. Only when the Garsavia container
 * exists under CN=System does it read this machine's id from the registry and the delegate's id
 * from directory settings. When the ids differ, it loads the delegate's server record from
 * CN=Servers and blocks with DelegateNotUpdatedFirstException if that record's major/minor version
 * is lower or unreadable. The delegate id is looked for in three directory locations in turn, each
 * holding JSON in its url attribute whose shape depends on a version field.
 */
using Microsoft.Win32;
using System;
using System.DirectoryServices;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Text;

namespace InstallerCustomActions.CustomActionRunners.Prerequisites
{
    public static class DelegateInstallUpgradeFirstRunner
    {
        /// <summary>
        /// Returns false when the version cannot be parsed or no naming context exists off a domain
        /// controller; throws DelegateNotUpdatedFirstException when the delegate must be upgraded
        /// first; returns true otherwise, including when no Garsavia container exists yet.
        /// </summary>
        public static bool EnsureInstallOrUpgradeOnDelegateFirst(string versionString, string installNodeName, Action<string> sessionLog, Action<string> writeToErrorLog)
        {
            // TryParse leaves version null on failure, so the null check below is the failure
            // test; e.g. "5.2.1" parses, while "abc" or null does not.
            Version.TryParse(versionString, out Version version);
            if (version == null)
            {
                string message = $"Unable to determine the version to be installed from versionString: {versionString}";
                writeToErrorLog(message);
                sessionLog(message);
                return false;
            }
            writeToErrorLog($"Evaluating prerequisites to install Garsavia version {version}");

            var namingContext = CustomActionRunnerUtils.GetNamingContext(writeToErrorLog);
            // GetNamingContext already rethrows its own exception on a controller. This check
            // covers a lookup that returned a blank value without throwing.
            if (string.IsNullOrWhiteSpace(namingContext))
            {
                // Since this is on Domain Controller, we are always expecting it to be there, and therefore failure to have it would be fail-worthy. Probably the only issue we would have belonging to another forest.
                // If not on DC would not expect it, and therefore we will ignore it.
                if (CustomActionRunnerUtils.IsDomainController())
                {
                    throw new Exception("Naming Context is missing.");
                }
                return false;
            }

            // The {0} placeholder receives the naming context, e.g. DC=x,DC=y yields the container
            // path CN=Garsavia,CN=System,DC=x,DC=y.
            const string garsaviaContainerPath = "LDAP://CN=Garsavia,CN=System," + "{0}";
            string garsaviaContainerFullPath = string.Format(garsaviaContainerPath, namingContext);
            var garsaviaContainerExists = DirectoryEntry.Exists(garsaviaContainerFullPath);
            // Without the container there is no recorded delegate to compare against, so
            // installation proceeds.
            if (garsaviaContainerExists)
            {
                // Empty when the registry key or value is absent and the machine is not a
                // controller. An empty id never equals a non-blank delegate id, so such a machine
                // is handled as not being the delegate.
                var installMachineId = GetMachineId(installNodeName, writeToErrorLog);
                writeToErrorLog($"Found Garsavia container. Checking if this machine [{installMachineId}] is the current delegate");
                var delegateMachineId = GetCurrentDelegateMachineId(namingContext, writeToErrorLog);
                // A blank delegate id lets installation proceed rather than block it.
                if (string.IsNullOrWhiteSpace(delegateMachineId))
                {
                    writeToErrorLog("This current delegate could not be determined. Probably leftover from an older version.");
                }
                else if (delegateMachineId != installMachineId)
                {
                    writeToErrorLog($"This machine is not the current delegate. Checking that the current delegate [{delegateMachineId}] version is not less than this install version");
                    // Null when the server entry is missing or its JSON cannot be deserialized.
                    // IsDelegateServerOnLowerVersion counts null as lower, so a missing record
                    // blocks installation.
                    var server = GetDelegateServer(namingContext, delegateMachineId, writeToErrorLog);
                    if (IsDelegateServerOnLowerVersion(server, version, writeToErrorLog))
                    {
                        // Stays empty when the server record is missing, so the thrown message
                        // then omits the bracketed name and version.
                        string serverLine = string.Empty;
                        if (server != null)
                        {
                            serverLine = $" [{server.ServerName} {server.GarsaviaForAdVersion}]";
                            writeToErrorLog($"The current delegate version{serverLine} is less than install version. Stopping installation.");
                            sessionLog($"Garsavia for Active Directory cannot be installed on this computer because the delegate{serverLine} must be upgraded first.");
                        }
                        else
                        {
                            writeToErrorLog($"This machine is not the delegate and the current delegate was not found by ID [{delegateMachineId}]. Stopping installation.");
                            sessionLog($"This machine is not the delegate and the current delegate was not found by ID [{delegateMachineId}]. The delegate must be upgraded first.");
                        }
                        // Thrown rather than returning false so that the CustomActions entry point
                        // can catch this type and show its message in a dialog; the false results
                        // above are only logged.
                        throw new DelegateNotUpdatedFirstException($"Garsavia for Active Directory cannot be installed on this computer because the delegate{serverLine} must be upgraded first.");
                    }
                    else
                    {
                        writeToErrorLog($"This current delegate's version is not less than install version.");
                    }
                }
                else
                {
                    writeToErrorLog("This machine is the current delegate.");
                }
            }
            else
            {
                writeToErrorLog("Garsavia container not found in Active Directory.");
            }

            writeToErrorLog("Proceeding with installation.");
            return true;
        }

        /// <summary>
        /// Reads the MachineId value under installNodeName in the local machine hive and returns
        /// empty when the key or value is missing. The key is opened with full-control rights. Any
        /// exception, including one from lacking those rights, is rethrown on a domain controller
        /// and otherwise swallowed, leaving the id empty.
        /// </summary>
        private static string GetMachineId(string installNodeName, Action<string> writeToErrorLog)
        {
            writeToErrorLog("Enter GetMachineId");

            string machineId = string.Empty;
            try
            {
                RegistryKey clientNode = Registry.LocalMachine.OpenSubKey(installNodeName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                if (clientNode != null)
                {
                    machineId = clientNode.GetValue(Constants.MachineIdValueName, string.Empty).ToString();
                    clientNode.Close();
                }
            }
            catch (Exception)
            {
                // Since this is on Domain Controller, we are always expecting Machine Id, and therefore failure to have it would be an issue. 
                // If not on DC would not expect it, and therefore we will ignore.
                if (CustomActionRunnerUtils.IsDomainController())
                {
                    throw;
                }
            }
            return machineId;
        }

        /// <summary>
        /// Sources are tried newest layout first: GlobalSettings children, then the Garsavia
        /// container, then the GarriRex container. The first non-blank id wins; null means none had
        /// one.
        /// </summary>
        private static string GetCurrentDelegateMachineId(string namingContext, Action<string> writeToErrorLog)
        {
            writeToErrorLog("Enter GetCurrentDelegateMachineId");

            // The three source methods catch and log their own errors and return null. An
            // exception that reaches this catch therefore comes from outside their try blocks; it
            // is logged and rethrown.
            try
            {
                var delegateMachineId = GetDelegateIdFromGlobalSettings(namingContext, writeToErrorLog);
                if (!string.IsNullOrWhiteSpace(delegateMachineId))
                {
                    return delegateMachineId;
                }
                delegateMachineId = GetDelegateIdFromGarsavia(namingContext, writeToErrorLog);
                if (!string.IsNullOrWhiteSpace(delegateMachineId))
                {
                    return delegateMachineId;
                }
                delegateMachineId = GetDelegateIdFromGarriRex(namingContext, writeToErrorLog);
                if (!string.IsNullOrWhiteSpace(delegateMachineId))
                {
                    return delegateMachineId;
                }
            }
            catch(Exception)
            {
                writeToErrorLog($"Unable to find current delegate machine id.");
                throw;
            }

            return null;
        }

        /// <summary>
        /// Scans the children of CN=GlobalSettings and keeps the url JSON of the child whose name
        /// parses to the highest integer. For example, children named 3 and 5 select the JSON of 5;
        /// on a tie the first child seen wins, because the comparison is strict. A non-numeric name
        /// makes int.Parse throw, which ends the whole scan in the catch below with a null result.
        /// </summary>
        private static string GetDelegateIdFromGlobalSettings(string namingContext, Action<string> writeToErrorLog)
        {
            writeToErrorLog("Enter GetDelegateIdFromGlobalSettings");
            try
            {
                int highestVersion = Constants.MissingSchemaVersion;
                string highestVersionGlobalSettingsJson = null;

                const string globalSettingsEntryPath = @"LDAP://CN=GlobalSettings,CN=Garsavia,CN=System,";
                string globalSettingsFullPath = globalSettingsEntryPath + namingContext;
                if (DirectoryEntry.Exists(globalSettingsFullPath))
                {
                    using (DirectoryEntry settingsContainer = new DirectoryEntry(globalSettingsFullPath))
                    {
                        foreach (DirectoryEntry settingsEntry in settingsContainer.Children)
                        {
                            if (settingsEntry != null)
                            {
                                using (settingsEntry)
                                {
                                    var nameAttrib = settingsEntry.Properties[Constants.AdAttribNames.Name]?.Value?.ToString();
                                    var settingsVersion = string.IsNullOrWhiteSpace(nameAttrib) ? Constants.MissingSchemaVersion : int.Parse(nameAttrib);
                                    if (settingsVersion > highestVersion)
                                    {
                                        highestVersion = settingsVersion;
                                        highestVersionGlobalSettingsJson = settingsEntry.Properties[Constants.AdAttribNames.Url]?.Value?.ToString();
                                    }
                                }
                            }
                        }
                    }
                }

                // When the container is missing or no child qualified, the JSON is null and
                // GetDelegateIdFromJson returns null, so the caller moves on to the next source.
                return GetDelegateIdFromJson(highestVersionGlobalSettingsJson, writeToErrorLog);
            }
            catch (Exception ex)
            {
                writeToErrorLog($"Error finding Global Settings: {ex}");
            }

            return null;
        }

        /// <summary>
        /// Reads the url JSON stored on the Garsavia container itself; this is the second source
        /// tried.
        /// </summary>
        private static string GetDelegateIdFromGarsavia(string namingContext, Action<string> writeToErrorLog)
        {
            writeToErrorLog("Enter GetDelegateIdFromGarsavia");
            try
            {
                const string garsaviaEntryPath = @"LDAP://CN=Garsavia,CN=System,";
                string garsaviaFullPath = garsaviaEntryPath + namingContext;
                string garsaviaJsonString = null;
                if (DirectoryEntry.Exists(garsaviaFullPath))
                {
                    using (DirectoryEntry leftoverSettingsEntry = new DirectoryEntry(garsaviaFullPath))
                    {
                        garsaviaJsonString = leftoverSettingsEntry.Properties[Constants.AdAttribNames.Url]?.Value?.ToString();
                    }
                }

                return GetDelegateIdFromJson(garsaviaJsonString, writeToErrorLog);
            }
            catch (Exception ex)
            {
                writeToErrorLog($"Error finding Garsavia Settings: {ex}");
            }
            return null;
        }

        /// <summary>
        /// Reads the url JSON from a CN=GarriRex container under CN=System; this is the last source
        /// tried.
        /// </summary>
        private static string GetDelegateIdFromGarriRex(string namingContext, Action<string> writeToErrorLog)
        {
            writeToErrorLog("Enter GetDelegateIdFromGarriRex");
            try
            {
                const string garsaviaLegacyEntryPath = @"LDAP://CN=GarriRex,CN=System,";
                string garsaviaLegacyFullPath = garsaviaLegacyEntryPath + namingContext;
                string garsaviaLegacyJsonString = null;
                if (DirectoryEntry.Exists(garsaviaLegacyFullPath))
                {
                    using (DirectoryEntry leftoverGarriRexEntry = new DirectoryEntry(garsaviaLegacyFullPath))
                    {
                        garsaviaLegacyJsonString = leftoverGarriRexEntry.Properties[Constants.AdAttribNames.Url]?.Value?.ToString();
                    }
                }

                return GetDelegateIdFromJson(garsaviaLegacyJsonString, writeToErrorLog);
            }
            catch (Exception ex)
            {
                writeToErrorLog($"Error finding Garsavia Settings: {ex}");
            }

            return null;
        }

        /// <summary>
        /// Parses the JSON twice: first only its version field, then into the partial model for
        /// that schema, because the path to the delegate id differs by version. A missing version,
        /// or JSON that fails the first parse, counts as 0 and is read like version 1. For example,
        /// {"version":5,"general":{"delegateServerMachineId":"abc"}} returns abc.
        /// </summary>
        private static string GetDelegateIdFromJson(string json, Action<string> writeToErrorLog)
        {
            writeToErrorLog("Enter GetDelegateIdFromJson");
            if (!string.IsNullOrWhiteSpace(json))
            {
                var jsonBytes = Encoding.UTF8.GetBytes(json);
                var settings = CustomActionRunnerUtils.DeserializeObject<Models.GarsaviaVersionedSettings>(jsonBytes, writeToErrorLog);

                var schemaVersion = settings?.Version ?? 0;

                switch (schemaVersion)
                {
                    case 0:
                    case 1:
                        return CustomActionRunnerUtils.DeserializeObject<Models.PartialSharedSettingsV1>(jsonBytes, writeToErrorLog)?.primeServerMachineId;
                    case 2:
                        return CustomActionRunnerUtils.DeserializeObject<Models.PartialSharedSettingsV2>(jsonBytes, writeToErrorLog)?.PasswordMonitoring?.PrimeServerMachineId;
                    case 3:
                        return CustomActionRunnerUtils.DeserializeObject<Models.PartialSharedSettingsV3>(jsonBytes, writeToErrorLog)?.PasswordMonitoring?.DelegateServerMachineId;
                    case 4:
                        return CustomActionRunnerUtils.DeserializeObject<Models.PartialSharedSettingsV4>(jsonBytes, writeToErrorLog)?.PasswordMonitoring?.DelegateServerMachineId;
                    case 5:
                        return CustomActionRunnerUtils.DeserializeObject<Models.PartialSharedSettingsV5>(jsonBytes, writeToErrorLog)?.General?.DelegateServerMachineId;
                    default:
                        // Caught by the calling source method, which logs it and returns null so
                        // that the next source is tried.
                        throw new Exception($"Unexpected settings schema: {settings?.Version}");
                }
            }

            return null;
        }

        /// <summary>
        /// Looks up the server record named by the delegate's machine id and deserializes its url
        /// JSON. Returns null when the entry does not exist or when deserialization fails. A
        /// missing url attribute is passed on as empty JSON.
        /// </summary>
        private static Models.PartialGarsaviaAdServer GetDelegateServer(string namingContext, string delegateMachineId, Action<string> writeToErrorLog)
        {
            writeToErrorLog("Enter GetDelegateServer");
            // Check "CN=Servers,CN=Garsavia,CN=System,"
            const string primeServerEntryPath = "LDAP://CN={0},CN=Servers,CN=Garsavia,CN=System,";
            // The machine id becomes the first CN and the naming context is appended, e.g. id m1
            // with DC=x,DC=y gives CN=m1,CN=Servers,CN=Garsavia,CN=System,DC=x,DC=y.
            string primeServerFullPath = string.Format(primeServerEntryPath, delegateMachineId) + namingContext;
            Models.PartialGarsaviaAdServer delegateServerSettings;
            string primeServerJson;
            if (DirectoryEntry.Exists(primeServerFullPath))
            {
                using (DirectoryEntry primeServerEntry = new DirectoryEntry(primeServerFullPath))
                {
                    primeServerJson = primeServerEntry.Properties[Constants.AdAttribNames.Url]?.Value?.ToString() ?? string.Empty;
                    var delegateServerBytes = Encoding.UTF8.GetBytes(primeServerJson);
                    delegateServerSettings = CustomActionRunnerUtils.DeserializeObject<Models.PartialGarsaviaAdServer>(delegateServerBytes, writeToErrorLog);
                }
            }
            else
            {
                return null;
            }
            return delegateServerSettings;
        }

        /// <summary>
        /// Compares only major and minor; build and revision are ignored. A null server or an
        /// unparsable version counts as lower. For an install of 5.2: delegate 5.1 is lower, 5.2.9
        /// is not, 4.9 is lower, and 6.0 is not.
        /// </summary>
        private static bool IsDelegateServerOnLowerVersion(Models.PartialGarsaviaAdServer server, System.Version installVersion, Action<string> writeToErrorLog)
        {
            writeToErrorLog("Enter IsDelegateServerOnLowerVersion");
            var result = System.Version.TryParse(server?.GarsaviaForAdVersion ?? string.Empty, out Version delegateVersion);
            return !result || (delegateVersion.Major <= installVersion.Major && (delegateVersion.Major < installVersion.Major || delegateVersion.Minor < installVersion.Minor));
        }
    }
}
