/*
 * Fills in missing remediation details in the cached alert queue during install. It acts only when
 * the cache file exists and the version recorded in the registry is older than 3.5. For each
 * pending password or credential alert whose action, delay and notify fields are all unset, the
 * values are copied from the matching compromised-user record in Active Directory.
 * PerformUpdateCheck runs the version test, then Update loads the JSON, queries Active Directory
 * lazily, on the first item that needs filling, and writes the file back only if an item changed.
 * Failures are reported through the two caller-supplied log callbacks rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using InstallerCustomActions.Models.CompromisedUser;

namespace InstallerCustomActions.CustomActionRunners.Actions
{
    public static class GarsaviaAlertQueueUpdateRunner
    {
        /// <summary>
        /// Serves both as a folder name in the cache path and as the registry value name holding
        /// the installed version.
        /// </summary>
        private const string AppTitle = "Garsavia for Active Directory";
        private const string AlertQueueCacheFilename = "GarsaviaAlertQueue.json";

        public static void PerformUpdateCheck(Action<string> sessionLog, Action<string> writeToErrorLog)
        {
            var alertQueuesFilePath = GetStorageFilename();
            if (ShouldUpdateFile(alertQueuesFilePath))
            {
                // Both messages appear only when the version check selects the file, so a skipped
                // migration leaves no log trace.
                WriteToLogs("Updating [GarsaviaAlertQueue.json].", sessionLog, writeToErrorLog);
                Update(alertQueuesFilePath, sessionLog, writeToErrorLog);
                WriteToLogs("Done with update to [GarsaviaAlertQueue.json].", sessionLog, writeToErrorLog);
            }
        }

        /// <summary>
        /// Each sink has its own try block so a failing callback does not stop the other from
        /// receiving the message; exceptions from either are discarded.
        /// </summary>
        private static void WriteToLogs(string message, Action<string> sessionLog, Action<string> writeToErrorLog)
        {
            try
            {
                writeToErrorLog(message);
            }
            catch (Exception)
            {
            }

            try
            {
                sessionLog(message);
            }
            catch (Exception)
            {
            }
        }

        private static string GetStorageFilename()
        {
            // Resolves to CommonApplicationData\Garsavia\Garsavia for Active
            // Directory\Cache\GarsaviaAlertQueue.json, with the backslashes written into the
            // relative part.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Garsavia\\" + AppTitle + "\\Cache\\" + AlertQueueCacheFilename
            );
        }

        private static bool ShouldUpdateFile(string alertQueuesFilePath)
        {
            // A missing file means there is nothing to migrate, so the registry is never opened.
            if (!File.Exists(alertQueuesFilePath))
            {
                return false;
            }

            // CreateSubKey opens the key or creates it if absent, with read/write access, so an
            // absent key leads to the default version rather than a failure.
            RegistryKey upgradesKey = Registry.LocalMachine.CreateSubKey(
                Constants.GarsaviaUpgradesNodeName,
                RegistryKeyPermissionCheck.ReadWriteSubTree, 
                RegistryOptions.None
            );

            // GetValue falls back to Constants.DefaultVersion when the value is missing, and the
            // null-coalescing covers a null key.
            var existingAppVersion = upgradesKey?.GetValue(AppTitle, Constants.DefaultVersion).ToString() ?? Constants.DefaultVersion;

            upgradesKey?.Close();

            Version parsedVersion;
            if (Version.TryParse(existingAppVersion, out parsedVersion))
            {
                // Any version below 3.5 qualifies, so 3.4, 2.7 and 2.1 do but 3.5 does not; the
                // default 0.0.0 also qualifies.
                return parsedVersion < new Version(3, 5);
            }

            // An unparsable version string skips the migration.
            return false;
        }

        private static void Update(string alertQueuesFilePath, Action<string> sessionLog, Action<string> writeToErrorLog)
        {
            try
            {
                var alertQueues = Load(alertQueuesFilePath, writeToErrorLog);
                if (alertQueues == null)
                {
                    writeToErrorLog($"No alert queues found in {alertQueuesFilePath}");
                    return;
                }

                // Gates the save so an unchanged file is not rewritten.
                var recordUpdated = false;
                // Stays null until the first item needing data, so Active Directory is not queried
                // when every item is already filled.
                List<CompromiseTrackingItemModified> compromisedUsers = null;

                foreach (var alertQueuePair in alertQueues)
                {
                    // Error and summary queues are not about a user and would otherwise be mapped
                    // to Password; null or empty queues have nothing to fill.
                    if (alertQueuePair.Key == AlertType.CriticalError ||
                        alertQueuePair.Key == AlertType.PeriodicSummary ||
                        alertQueuePair.Key == AlertType.CriticalErrorResolved ||
                        alertQueuePair.Value == null ||
                        !alertQueuePair.Value.Any())
                    {
                        continue;
                    }

                    foreach (var alertItem in alertQueuePair.Value)
                    {
                        // An item with any of the three fields already set is left entirely as is;
                        // only items with all three unset are filled.
                        if (alertItem.ActionTaken != null || alertItem.DelayHours != null || alertItem.NotifyAffectedUser != null)
                        {
                            continue;
                        }

                        if (compromisedUsers == null)
                        {
                            compromisedUsers = FetchCompromisedUsersFromActiveDirectory(writeToErrorLog);
                            if (compromisedUsers == null)
                            {
                                continue;
                            }
                        }

                        // For example, a CredentialMonitoringAlertResolved queue matches against
                        // Credential records, while PasswordMonitoringAlertResolved matches
                        // Password records.
                        var compromiseType = MapAlertTypeToCompromiseAlertType(alertQueuePair.Key);
                        // The first matching record wins, and null entries in the list are
                        // ignored.
                        var compromisedUser = compromisedUsers.FirstOrDefault(u => u != null && u.IsMatch(alertItem, compromiseType));
                        if (compromisedUser != null) {
                            alertItem.ActionTaken = compromisedUser.ActionTaken;
                            alertItem.DelayHours = compromisedUser.DelayHours;
                            alertItem.NotifyAffectedUser = compromisedUser.NotifyAffectedUser;
                            recordUpdated = true;
                        }
                    }
                }

                if (recordUpdated)
                {
                    Save(alertQueuesFilePath, alertQueues, writeToErrorLog);
                    writeToErrorLog("One or more alert queue items were updated.");
                }
                else
                {
                    writeToErrorLog("None of the alert queue items needed to be updated.");
                }
            }
            catch (Exception ex)
            {
                // Any exception from loading, matching or the loop lands here and goes to both
                // sinks; the file is then not saved.
                WriteToLogs(
                    $"Unable to update [{AlertQueueCacheFilename}]. Reason: " +
                    $"{Environment.NewLine}{ex}",
                    sessionLog,
                    writeToErrorLog);
            }
        }

        /// <summary>
        /// Returns an empty list, not null, when the container does not exist, so Update then finds
        /// no matches.
        /// </summary>
        private static List<CompromiseTrackingItemModified> FetchCompromisedUsersFromActiveDirectory(Action<string> writeToErrorLog)
        {
            var compromisedUsers = new List<CompromiseTrackingItemModified>();

            var sourcePath = LdapQueryPaths.GarsaviaCompromisedUsersPath(
                CustomActionRunnerUtils.GetNamingContext(writeToErrorLog));

            if (DirectoryEntry.Exists(sourcePath))
            {
                using (var garsaviaCompromisedUsers = new DirectoryEntry(sourcePath))
                {
                    // Records whose payload cannot be read are logged and skipped instead of
                    // aborting the whole fetch.
                    foreach (DirectoryEntry compromisedUserRecord in garsaviaCompromisedUsers.Children)
                    {
                        if (compromisedUserRecord == null)
                        {
                            continue;
                        }

                        // Disposes each child entry once its payload has been read.
                        using (compromisedUserRecord)
                        {
                            var compromisedData = compromisedUserRecord.GetPayload<CompromiseTrackingItemModified>(
                                writeToErrorLog);

                            if (compromisedData == null)
                            {
                                writeToErrorLog($"No compromised data found in 'url' attribute for: {compromisedUserRecord.Path}");
                                continue;
                            }

                            compromisedUsers.Add(compromisedData);
                        }
                    }
                }
            }

            return compromisedUsers;
        }

        /// <summary>
        /// Returns null when the file is missing or reading throws; Update treats null as nothing
        /// to do.
        /// </summary>
        private static Dictionary<AlertType, List<AlertSubjectUserInfoModified>> Load(
            string alertQueuesFilePath, Action<string> writeToErrorLog)
        {
            try
            {
                if (File.Exists(alertQueuesFilePath))
                {
                    var fileContents = File.ReadAllText(alertQueuesFilePath);
                    return CustomActionRunnerUtils.DeserializeObject<Dictionary<AlertType, List<AlertSubjectUserInfoModified>>>(
                        fileContents, writeToErrorLog);
                }
            }
            catch (Exception ex)
            {
                writeToErrorLog(
                    $"Unable to read [{AlertQueueCacheFilename}]. Reason: " +
                    $"{Environment.NewLine}{ex}");
            }

            return null;
        }

        private static void Save(
            string alertQueuesFilePath, Dictionary<AlertType, List<AlertSubjectUserInfoModified>> alertQueues, Action<string> writeToErrorLog)
        {
            try
            {
                var storageBytes = CustomActionRunnerUtils.SerializeObject(alertQueues, writeToErrorLog);

                // if nothing was read in, don't write it out
                if (storageBytes.Length == 0)
                {
                    // The throw goes straight to the catch below, which logs it, so an empty
                    // serialization result never overwrites the file.
                    throw new ArgumentNullException(nameof(alertQueues), "No data found to serialize back to file.");
                }

                File.WriteAllBytes(alertQueuesFilePath, storageBytes);
            }
            catch (Exception ex)
            {
                writeToErrorLog(
                    $"Unable to save [{AlertQueueCacheFilename}]. Reason: " +
                    $"{Environment.NewLine}{ex}");
            }
        }

        private static CompromiseAlertType MapAlertTypeToCompromiseAlertType(AlertType alertType)
        {
            // Relies on enum declaration order: values 5 through 9 are credential alerts, so
            // CredentialMonitoringDelayedActionTaken (6) gives Credential and
            // PasswordMonitoringAlertResolved (2) gives Password.
            if (alertType >= AlertType.CredentialMonitoring && alertType <= AlertType.CredentialMonitoringAlertResolvedConfigChanged)
            {
                return CompromiseAlertType.Credential;
            }

            return CompromiseAlertType.Password;
        }
    }
}
