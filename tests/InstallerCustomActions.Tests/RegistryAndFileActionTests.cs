/*
 * Tests of the custom actions that work on the registry and on folders under ProgramData; each
 * runs one action and reads the keys and files back. The Upgrades node holds the version installed
 * before: PerformStoreVersion copies it from the install node's Version, and
 * PerformCleanupObsoleteLogs reads it to decide whether the old log folders are deleted.
 */
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace InstallerCustomActions.Tests
{
    public class RegistryAndFileActionTests : CustomActionTestBase
    {
        /// <summary>
        /// This is the 32-bit view of RunOnce on a 64-bit machine; PerformSetRunOnce writes here
        /// only when this key already exists.
        /// </summary>
        private const string RunOnceNode = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce";

        [Fact]
        public void PerformStoreVersionCopiesTheInstalledVersionToUpgrades()
        {
            Assert.Equal(ActionResult.Success, Run(CustomActions.PerformStoreVersion));
            // With no Version in the install node, 0.0.0 is stored.
            Assert.Equal("0.0.0", RegistryValue(UpgradesNode, Product));

            SetRegistryValue(InstallNode, "Version", "3.2.1");
            Assert.Equal(ActionResult.Success, Run(CustomActions.PerformStoreVersion));
            Assert.Equal("3.2.1", RegistryValue(UpgradesNode, Product));
        }

        [Fact]
        public void PerformCheckUpgradeOffADomainControllerDeletesUpgrades()
        {
            // Off a domain controller, the Upgrades key is deleted whatever version it holds.
            SetRegistryValue(UpgradesNode, Product, "2.0.1");
            SetRegistryValue(InstallNode, "Version", "3.0.0");

            Assert.Equal(ActionResult.Success, Run(CustomActions.PerformCheckUpgrade));
            Assert.Null(Registry.LocalMachine.OpenSubKey(UpgradesNode));
        }

        [Fact]
        public void GenerateMachineIdWritesAnIdOnlyWhenThereIsNone()
        {
            Assert.Equal(ActionResult.Success, Run(CustomActions.GenerateMachineId));
            // A new id is 32 lowercase hex digits.
            Assert.Matches("^[0-9a-f]{32}$", (string)RegistryValue(InstallNode, "MachineId"));

            SetRegistryValue(InstallNode, "MachineId", "existing");
            Assert.Equal(ActionResult.Success, Run(CustomActions.GenerateMachineId));
            Assert.Equal("existing", RegistryValue(InstallNode, "MachineId"));
        }

        [Fact]
        public void PerformSetRunOnceWritesTheStartCommandOnlyWhenTheKeyIsThere()
        {
            const string appPath = @"C:\Program Files\Product\Configure.exe";
            // Passing false means no exception when the key is already gone.
            Registry.LocalMachine.DeleteSubKeyTree(RunOnceNode, false);
            Assert.Equal(ActionResult.Success, Run(CustomActions.PerformSetRunOnce, "CustomActionData=appPath=" + appPath));
            // The action does not create the RunOnce key itself.
            Assert.Null(Registry.LocalMachine.OpenSubKey(RunOnceNode));

            Registry.LocalMachine.CreateSubKey(RunOnceNode).Close();
            Assert.Equal(ActionResult.Success, Run(CustomActions.PerformSetRunOnce, "CustomActionData=appPath=" + appPath));
            // The path is quoted inside START, and the whole command is quoted again for CMD /c;
            // START takes its first quoted argument as the window title.
            Assert.Equal($"CMD.EXE /c \"START \"EForAD\" \"{appPath}\"\"", RegistryValue(RunOnceNode, "ConfigureGarsaviaForActiveDirectory"));
        }

        /// <summary>
        /// 2.0.110 is the first version that keeps the folders, and no stored version keeps them as
        /// well, so only an upgrade from 2.0.109 or older deletes them.
        /// </summary>
        [Theory]
        [InlineData("2.0.109", true)]
        [InlineData("2.0.110", false)]
        [InlineData(null, false)]
        public void PerformCleanupObsoleteLogsDeletesTheOldFoldersOnlyWhenComingFromBefore2_0_110(string storedVersion, bool deleted)
        {
            var folders = new[]
            {
                Path.Combine(ProgramData, "GarsaviaService"),
                Path.Combine(ProgramData, "GarsaviaConsole"),
                Path.Combine(ProgramData, @"Garsavia\Garsavia for Active Directory\Filter"),
            };
            foreach (var folder in folders)
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "old.log"), "old");
            }
            // A null case leaves Upgrades unset rather than empty.
            if (storedVersion != null)
            {
                SetRegistryValue(UpgradesNode, Product, storedVersion);
            }

            Assert.Equal(ActionResult.Success, Run(CustomActions.PerformCleanupObsoleteLogs));
            foreach (var folder in folders)
            {
                Assert.Equal(!deleted, Directory.Exists(folder));
            }
        }

        [Fact]
        public void PerformCleanupObsoleteLogsFailsOnAVersionThatIsNotNumbersAndLogsWhy()
        {
            // The stored version is parsed as numbers, so "beta" raises a FormatException, which
            // the action logs and turns into Failure.
            SetRegistryValue(UpgradesNode, Product, "2.0.beta");

            Assert.Equal(ActionResult.Failure, Run(CustomActions.PerformCleanupObsoleteLogs));
            Assert.Contains("Unable to execute custom action: PerformCleanupObsoleteLogs", SessionLog);
            Assert.Contains("System.FormatException", HelperLog);
        }

        [Fact]
        public void PerformCleanupLocalCacheDeletesTheCacheAndTheHealthStatus()
        {
            // Both the cache folder with its files and the health status file beside it must be
            // deleted.
            var cacheFolder = Path.Combine(ProgramData, @"Garsavia\Garsavia for Active Directory\Cache");
            var healthStatusFile = Path.Combine(ProgramData, @"Garsavia\Garsavia for Active Directory\ServiceHealthStatus.json");
            Directory.CreateDirectory(cacheFolder);
            File.WriteAllText(Path.Combine(cacheFolder, "roles.json"), "{}");
            File.WriteAllText(healthStatusFile, "{}");

            Assert.Equal(ActionResult.Success, Run(CustomActions.PerformCleanupLocalCache));
            Assert.False(Directory.Exists(cacheFolder));
            Assert.False(File.Exists(healthStatusFile));
        }
    }
}
