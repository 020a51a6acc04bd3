/*
 * Gates installer runs on the delegate role recorded in Active Directory. An install or upgrade is
 * stopped when another machine is the delegate and its recorded version is lower in major or minor
 * than the version being installed. An uninstall of the delegate is stopped while other servers in
 * the Servers container still look active. Both entry points resolve the naming context, check
 * that the Garsavia container exists, read this machine's id from the registry and compare it with
 * a delegate id taken from settings JSON, which is searched in three places in order and parsed by
 * its schema version. The blocking cases above log to both sinks and throw a dedicated exception,
 * while passing cases return true.
 */
using InstallerCustomActions.Models;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using Microsoft.Win32;

namespace InstallerCustomActions.CustomActionRunners.Prerequisites
{
    public static class DelegateCheckRunner
    {
        /// <summary>
        /// Returns true when the install may proceed. It returns false for an unparseable version,
        /// or for a blank naming context on a machine that is not a domain controller. It throws
        /// when a domain controller has no naming context, or when another machine is the delegate
        /// and is behind. A blank delegate id, a missing Garsavia container or this machine being
        /// the delegate all lead to true.
        /// </summary>
        public static bool EnsureInstallOrUpgradeOnDelegateFirst(string versionString, string installNodeName, Action<string> sessionLog, Action<string> writeToErrorLog)
        {
            // TryParse leaves installVersion null on failure; a string needs at least major and
            // minor, so "5" fails while "5.2" parses as 5.2.
            Version.TryParse(versionString, out var installVersion);
            if (installVersion is null)
            {
                var message = $"Unable to determine the version to be installed from versionString: {versionString}";
                writeToErrorLog(message);
                sessionLog(message);
                return false;
            }

            writeToErrorLog($"Evaluating prerequisites to install Garsavia version {installVersion}");

            var namingContext = CustomActionRunnerUtils.GetNamingContext(writeToErrorLog);

            if (string.IsNullOrWhiteSpace(namingContext))
            {
                // If this machine is a DC then something is wrong, stop the install.
                // Otherwise go ahead and let it install since it couldn't determine that it is on a domain (stand-alone system?)
                if (CustomActionRunnerUtils.IsDomainController())
                {
                    throw new Exception("Naming Context is missing.");
                }
                else
                {
                    return false;
                }
            }

            // Without the Garsavia container there is no delegate data to compare, so the check
            // falls through to true.
            if (DirectoryEntry.Exists(LdapQueryPaths.GarsaviaContainerPath(namingContext)))
            {
                // A missing key or value gives an empty id, which differs from any non-blank
                // delegate id and so is handled as a non-delegate machine.
                var machineId = GetMachineId(installNodeName, writeToErrorLog);

                writeToErrorLog($"Found Garsavia container. Checking if this machine [{machineId}] is the current delegate");
                var currentDelegateId = GetCurrentDelegateMachineId(namingContext, writeToErrorLog);
                writeToErrorLog($"The settings have [{currentDelegateId}] as the server machine ID for the current delegate.");
                if (string.IsNullOrWhiteSpace(currentDelegateId))
                {
                    writeToErrorLog("This current delegate could not be determined. Probably leftover from an older version.");
                }
                else if (currentDelegateId != machineId)
                {
                    // This is not the current delegate.  Checking the upgraded version on the delegate.  We don't want to install if delegate is not updated first
                    writeToErrorLog($"This machine is not the current delegate. Checking that the current delegate [{currentDelegateId}] version is not less than this install version");

                    var currentDelegateServer = GetDelegateServer(namingContext, currentDelegateId, writeToErrorLog);
                    // A delegate server that could not be found is passed as null and counts as
                    // lower, so a delegate id with no matching Servers entry still blocks the
                    // install.
                    if (IsDelegateServerOnLowerVersion(currentDelegateServer, installVersion, writeToErrorLog))
                    {
                        // Stays empty when the server is null, so the thrown message then carries
                        // no name and version in brackets.
                        string detailInfo = string.Empty;
                        if (currentDelegateServer is null)
                        {
                            writeToErrorLog($"This machine is not the delegate and the current delegate was not found by ID [{currentDelegateId}]. Stopping installation.");
                            sessionLog($"This machine is not the delegate and the current delegate was not found by ID [{currentDelegateId}]. The delegate must be upgraded first.");

                        }
                        else
                        {
                            detailInfo = $" [{currentDelegateServer.ServerName} {currentDelegateServer.GarsaviaForAdVersion}]";
                            writeToErrorLog($"The current delegate version{detailInfo} is less than install version. Stopping installation.");
                            sessionLog($"Garsavia for Active Directory cannot be installed on this computer because the delegate{detailInfo} must be upgraded first.");
                        }

                        throw new DelegateNotUpdatedFirstException($"Garsavia for Active Directory cannot be installed on this computer because the delegate{detailInfo} must be upgraded first.");
                    }
                    writeToErrorLog("This current delegate's version is not less than install version.");
                }
                else
                {
                    // this is the current delegate, doesn't need to be upgraded first
                    writeToErrorLog("This machine is the current delegate.");
                }
            }
            else
            {
                writeToErrorLog("Garsavia container not found in Active Directory.");
            }

            // After all that, all looks good
            writeToErrorLog("Proceeding with installation.");

            return true;
        }


        /// <summary>
        /// Returns true when the uninstall may proceed, and handles the naming context the same way
        /// as the install check. Only the delegate machine is held back, and only when at least one
        /// other server in the Servers container is not offline by its last heartbeat.
        /// </summary>
        public static bool EnsureDelegateIsLastToUninstall(string installNodeName, Action<string> sessionLog, Action<string> writeToErrorLog)
        {
            writeToErrorLog("Evaluating prerequisites to uninstall Garsavia");

            var namingContext = CustomActionRunnerUtils.GetNamingContext(writeToErrorLog);

            if (string.IsNullOrWhiteSpace(namingContext))
            {
                // If this machine is a DC then something is wrong, stop the install.
                // Otherwise go ahead and let it uninstall since it couldn't determine that it is on a domain (stand-alone system?)
                if (CustomActionRunnerUtils.IsDomainController())
                {
                    throw new Exception("Naming Context is missing.");
                }
                else
                {
                    return false;
                }
            }

            if (DirectoryEntry.Exists(LdapQueryPaths.GarsaviaContainerPath(namingContext)))
            {
                
                var machineId = GetMachineId(installNodeName, writeToErrorLog);

                writeToErrorLog($"Found Garsavia container. Checking if this machine [{machineId}] is the current delegate");
                var delegateServerMachineId = GetCurrentDelegateMachineId(namingContext, writeToErrorLog);
                writeToErrorLog($"The settings have [{delegateServerMachineId}] as the server machine ID for the current delegate.");
                // Both ids must be non-blank and equal; a blank registry id is never taken as the
                // delegate, so that machine goes on to proceed.
                if (!string.IsNullOrWhiteSpace(delegateServerMachineId) && !string.IsNullOrWhiteSpace(machineId) && delegateServerMachineId == machineId)
                {
                    // this is the current delegate
                    writeToErrorLog("This machine is the current delegate. Checking if there are any other servers still installed.");

                    var allServers = GetGarsaviaServers(namingContext, writeToErrorLog);
                    // With one server or none there is nobody else to wait for, so the filter
                    // below is skipped; the filter also drops this machine's own entry by id.
                    if (allServers.Count > 1)
                    {
                        // see if any others are running, we don't want to allow uninstall of the delegate if other servers are installed
                        var utcNow = DateTime.Now;
                        // Keeps entries whose MachineId differs from this machine and that
                        // IsServerOffline does not judge offline; e.g. this server plus one
                        // offline and one live server leave one entry and block the uninstall.
                        var checkList = allServers.Where(s => s.MachineId != machineId && !CustomActionRunnerUtils.IsServerOffline(utcNow, s.LastHeartbeat)).ToList();

                        if (checkList.Any())
                        {
                            var checkListInfo = $"The following servers are still showing active:{Environment.NewLine}{string.Join(Environment.NewLine, checkList.Select(s => $"{s.ServerName} ({s.MachineId})"))}";
                            writeToErrorLog($"Garsavia for Active Directory cannot be uninstalled on this computer. This machine is the delegate and there is at least one known active server found in the Servers container. Stopping uninstall.{Environment.NewLine}Either choose another server to be delegate or the other servers need to be uninstalled first.{Environment.NewLine}{checkListInfo}");
                            var userMessage = $"Cannot uninstall Garsavia for Active Directory on the delegate machine while there are other servers showing active.{Environment.NewLine}See InstallerHelper.log for more information.";
                            sessionLog(userMessage);

                            throw new DelegateNotLastToUninstallException(userMessage);
                        }
                    }

                    writeToErrorLog("There are no other known active servers running Garsavia for Active Directory.");
                    
                }
                else
                {
                    // this is not the delegate
                    writeToErrorLog("This machine is not the current delegate.");
                }
            }
            else
            {
                writeToErrorLog("Garsavia container not found in Active Directory.");
            }

            writeToErrorLog("Proceeding with uninstallation.");

            return true;
        }

        /// <summary>
        /// Reads the machine id value from the HKLM subkey named by installNodeName, returning
        /// empty when the key or value is missing. The key is opened asking for full control, so a
        /// permission failure throws; that is rethrown on a domain controller and swallowed
        /// elsewhere, leaving an empty id.
        /// </summary>
        private static string GetMachineId(string installNodeName, Action<string> writeToErrorLog)
        {
            writeToErrorLog("Enter GetMachineId");
            string machineId = string.Empty;
            try
            {
                var key = Registry.LocalMachine.OpenSubKey(
                    installNodeName,
                    RegistryKeyPermissionCheck.ReadWriteSubTree,
                    RegistryRights.FullControl);
                if (key != null)
                {
                    machineId = key.GetValue(Constants.MachineIdValueName, string.Empty).ToString();
                    key.Close();
                }
            }
            catch (Exception)
            {
                if (CustomActionRunnerUtils.IsDomainController())
                {
                    throw;
                }
                // just continue if not a DC, we still need to uninstall things.  Otherwise we're working with registry in testing
            }

            return machineId;
        }

        /// <summary>
        /// Looks for the delegate id in GlobalSettings first, then in the Garsavia container, then
        /// in GarriRex, and returns the first non-blank id. Returns null if none of them has one.
        /// </summary>
        private static string GetCurrentDelegateMachineId(string namingContext, Action<string> writeToErrorLog)
        {
            writeToErrorLog("Enter GetCurrentDelegateMachineId");
            // Each helper catches its own errors and returns null, so a failure in one source
            // moves the search on to the next instead of ending it.
            try
            {
                var id = GetDelegateIdFromGlobalSettings(namingContext, writeToErrorLog);
                if (!string.IsNullOrWhiteSpace(id))
                {
                    return id;
                }
                id = GetDelegateIdFromGarsavia(namingContext, writeToErrorLog);
                if (!string.IsNullOrWhiteSpace(id))
                {
                    return id;
                }
                id = GetDelegateIdFromGarriRex(namingContext, writeToErrorLog);
                if (!string.IsNullOrWhiteSpace(id))
                {
                    return id;
                }
            }
            catch (Exception)
            {
                writeToErrorLog("Unable to find current delegate machine id.");
                throw;
            }
            return null;
        }

        /// <summary>
        /// Picks the child of the GlobalSettings container with the highest numeric name and parses
        /// its Url attribute; e.g. children named 1, 3 and 2 select 3. Ties keep the first child
        /// seen, since only a strictly higher id replaces the choice.
        /// </summary>
        private static string GetDelegateIdFromGlobalSettings(string namingContext, Action<string> writeToErrorLog)
        {
            writeToErrorLog("Enter GetDelegateIdFromGlobalSettings");
            try
            {
                int globalSettingId = Constants.MissingSchemaVersion;
                string globalSettingsJson = null;
                var path = LdapQueryPaths.GlobalSettingsContainerPath(namingContext);
                if (DirectoryEntry.Exists(path))
                {
                    using (var entry = new DirectoryEntry(path))
                    {
                        foreach (DirectoryEntry child in entry.Children)
                        {
                            if (child != null)
                            {
                                using (child)
                                {
                                    var nameProp = child.Properties[Constants.AdAttribNames.Name]?.Value?.ToString();
                                    // A blank name maps to the missing-schema marker and cannot
                                    // beat the starting value; a non-numeric name makes int.Parse
                                    // throw, which the catch below turns into a null result for
                                    // this whole source.
                                    var id = !string.IsNullOrWhiteSpace(nameProp) ? int.Parse(nameProp) : Constants.MissingSchemaVersion;
                                    if (id > globalSettingId)
                                    {
                                        globalSettingId = id;
                                        globalSettingsJson = child.Properties[Constants.AdAttribNames.Url]?.Value?.ToString();
                                    }
                                }
                            }
                        }
                    }
                }
                // If no child qualified, the json is still null and the parser returns null.
                return GetDelegateIdFromJson(globalSettingsJson, writeToErrorLog);
            }
            catch (Exception e)
            {
                writeToErrorLog($"Error finding Global Settings: {e}");
            }
            return null;
        }

        /// <summary>
        /// Reads the settings JSON from the Url attribute of the Garsavia container itself; the
        /// GarriRex method below does the same for its own container.
        /// </summary>
        private static string GetDelegateIdFromGarsavia(string namingContext, Action<string> writeToErrorLog)
        {
            writeToErrorLog("Enter GetDelegateIdFromGarsavia");
            try
            {
                string garsaviaJson = null;
                var path = LdapQueryPaths.GarsaviaContainerPath(namingContext);
                if (DirectoryEntry.Exists(path))
                {
                    using (var entry = new DirectoryEntry(path))
                    {
                        garsaviaJson = entry.Properties[Constants.AdAttribNames.Url]?.Value?.ToString();
                    }
                }
                return GetDelegateIdFromJson(garsaviaJson, writeToErrorLog);
            }
            catch (Exception e)
            {
                writeToErrorLog($"Error finding Garsavia Settings: {e}");
            }
            return null;
        }

        private static string GetDelegateIdFromGarriRex(string namingContext, Action<string> writeToErrorLog)
        {
            writeToErrorLog("Enter GetDelegateIdFromGarriRex");
            try
            {
                string pwPingJson = null;
                var path = LdapQueryPaths.GarriRexContainerPath(namingContext);
                if (DirectoryEntry.Exists(path))
                {
                    using (var entry = new DirectoryEntry(path))
                    {
                        pwPingJson = entry.Properties[Constants.AdAttribNames.Url]?.Value?.ToString();
                    }
                }
                return GetDelegateIdFromJson(pwPingJson, writeToErrorLog);
            }
            catch (Exception e)
            {
                writeToErrorLog($"Error finding Garsavia Settings: {e}");
            }
            return null;
        }

        /// <summary>
        /// Deserializes once only to read the schema version, then again into the partial model for
        /// that version, since the delegate id sits under a different property in each schema.
        /// </summary>
        private static string GetDelegateIdFromJson(string json, Action<string> writeToErrorLog)
        {
            writeToErrorLog("Enter GetDelegateIdFromJson");
            if (!string.IsNullOrWhiteSpace(json))
            {
                var payloadBytes = Encoding.UTF8.GetBytes(json);
                var settings = CustomActionRunnerUtils.DeserializeObject<GarsaviaVersionedSettings>(payloadBytes, writeToErrorLog);

                // A null result or a missing version both give 0, which is read with the version 1
                // layout; e.g. JSON without a version field is read through primeServerMachineId.
                switch (settings?.Version ?? 0)
                {
                    case 0:
                    case 1:
                        // SharedSettingsV1
                        return CustomActionRunnerUtils.DeserializeObject<PartialSharedSettingsV1>(payloadBytes, writeToErrorLog)?.primeServerMachineId;
                    case 2:
                        // SharedSettingsV2
                        return CustomActionRunnerUtils.DeserializeObject<PartialSharedSettingsV2>(payloadBytes, writeToErrorLog)?.PasswordMonitoring?.PrimeServerMachineId;
                    case 3:
                        // SharedSettingsV3
                        return CustomActionRunnerUtils.DeserializeObject<PartialSharedSettingsV3>(payloadBytes, writeToErrorLog)?.PasswordMonitoring?.DelegateServerMachineId;
                    case 4:
                        // SharedSettingsV4
                        return CustomActionRunnerUtils.DeserializeObject<PartialSharedSettingsV4>(payloadBytes, writeToErrorLog)?.PasswordMonitoring?.DelegateServerMachineId;
                    case 5:
                        // SharedSettingsV5
                        return CustomActionRunnerUtils.DeserializeObject<PartialSharedSettingsV5>(payloadBytes, writeToErrorLog)?.General?.DelegateServerMachineId;
                    // Any version outside 0 to 5 throws; the calling source method catches it,
                    // logs it and returns null, so the lookup falls back to the next source.
                    default:
                        throw new Exception($"Unexpected settings schema: {settings?.Version}");
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up the entry CN={delegateMachineId} under the Servers container and returns its
        /// payload, or null when that entry does not exist or its payload cannot be read.
        /// </summary>
        private static PartialGarsaviaAdServer GetDelegateServer(string namingContext, string delegateMachineId, Action<string> writeToErrorLog)
        {
            writeToErrorLog("Enter GetDelegateServer");
            var path = LdapQueryPaths.GarsaviaServersContainerPath(namingContext, delegateMachineId);
            if (DirectoryEntry.Exists(path))
            {
                using (var entry = new DirectoryEntry(path))
                {
                    return entry.GetPayload<PartialGarsaviaAdServer>(writeToErrorLog);
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Collects the payload of every child of the Servers container, skipping children whose
        /// payload reads as null; a missing container gives an empty list.
        /// </summary>
        private static IList<PartialGarsaviaAdServer> GetGarsaviaServers(string namingContext, Action<string> writeToErrorLog)
        {
            writeToErrorLog("Enter GetGarsaviaServers");
            var allServers = new List<PartialGarsaviaAdServer>();
            var path = LdapQueryPaths.GarsaviaServersContainerPath(namingContext);
            if (DirectoryEntry.Exists(path))
            {
                using (var entry = new DirectoryEntry(path))
                {
                    foreach (DirectoryEntry child in entry.Children)
                    {
                        // Each child is disposed once its payload is read.
                        using (child)
                        {
                            var payload = child.GetPayload<PartialGarsaviaAdServer>(writeToErrorLog);
                            if (payload != null)
                            {
                                allServers.Add(payload);
                            }
                        }
                    }
                }
            }

            return allServers;
        }

        private static bool IsDelegateServerOnLowerVersion(PartialGarsaviaAdServer server, Version installVersion, Action<string> writeToErrorLog)
        {
            writeToErrorLog("Enter IsDelegateServerOnLowerVersion");

            // Version component:
            // Compare the major and minor versions to the install version
            // Return true if the payload versions are lower than install versions (not installed,
            // major version is lower, or for major version equal if minor version is lower)
            return !Version.TryParse(server?.GarsaviaForAdVersion ?? string.Empty, out var payloadVersion) ||
                payloadVersion.Major < installVersion.Major || (payloadVersion.Major == installVersion.Major && payloadVersion.Minor < installVersion.Minor);
        }
    }
}
