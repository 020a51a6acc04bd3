using System;
using System.Linq;
using Microsoft.Win32;
using System.IO;

namespace InstallerCustomActions.CustomActionRunners.Actions
{
    /// <summary>
    /// Installer steps that remove files left by earlier versions. Each delete is guarded by an
    /// existence check, so running a step again on a clean machine does nothing.
    /// </summary>
    public static class CleanupRunner
    {
        public static void PerformCleanupObsoleteLogs(string productName)
        {
            // get the previously installed version
            RegistryKey upgradesKey = Registry.LocalMachine.CreateSubKey(Constants.GarsaviaUpgradesNodeName,
                RegistryKeyPermissionCheck.ReadWriteSubTree);
            string upgradeFromVersion = upgradesKey?.GetValue(productName, Constants.DefaultVersion).ToString() ?? Constants.DefaultVersion;
            upgradesKey?.Close();

            // int.Parse throws on any part that is not a number, so a stored value such as
            // "2.0.beta" fails the whole step. RemoveEmptyEntries turns "2..1" into two parts,
            // which then skips the cleanup.
            var upgradeFromVersionParts = upgradeFromVersion.Split(new[] {'.'}, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            // Only a three-part version counts. Any 1.x, or 2.0.x below 110, qualifies; 2.0.109
            // cleans up and 2.0.110 does not. The "0.0.0" default never matches, so a first
            // install leaves these folders alone.
            if (upgradeFromVersionParts.Length == 3 && (upgradeFromVersionParts[0] == 1 || (upgradeFromVersionParts[0] == 2 && upgradeFromVersionParts[1] == 0 && upgradeFromVersionParts[2] < 110)))
            {
                // removed the log folders if coming from 2.0.x 
                var programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                // obsolete - Garsavia Service logs
                string legacyUserFolder = Path.Combine(programDataPath, "GarsaviaService");
                if (Directory.Exists(legacyUserFolder))
                {
                    // The recursive delete throws if a file inside is open or read-only, and that
                    // fails the action.
                    Directory.Delete(legacyUserFolder, true);
                }
                // obsolete - Garsavia console logs
                string consoleUserFolder = Path.Combine(programDataPath, "GarsaviaConsole");
                if (Directory.Exists(consoleUserFolder))
                {
                    Directory.Delete(consoleUserFolder, true);
                }

                // obsolete - filter folder, only log files
                string logPath = Path.Combine(programDataPath, @"Garsavia\Garsavia for Active Directory\Filter");
                if (Directory.Exists(logPath))
                {
                    Directory.Delete(logPath, true);
                }
            }
        }

        /// <summary>
        /// Runs on every call, with no version check.
        /// </summary>
        public static void PerformCleanupLocalCache()
        {
            // Removing the entire cache directory since that will be automatically recreated by anything that needs it and the roles may have changed
            var programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string cacheFolder = Path.Combine(programDataPath, @"Garsavia\Garsavia for Active Directory\Cache");
            if (Directory.Exists(cacheFolder))
            {
                Directory.Delete(cacheFolder, true);
            }

            // removing health status - it'll get recreated on service start
            string healthMonitorStatusFile = Path.Combine(programDataPath,
                @"Garsavia\Garsavia for Active Directory\ServiceHealthStatus.json");
            if (File.Exists(healthMonitorStatusFile))
            {
                // File.Delete throws if another process holds the file open, for example a running
                // service.
                File.Delete(healthMonitorStatusFile);
            }
        }
    }
}
