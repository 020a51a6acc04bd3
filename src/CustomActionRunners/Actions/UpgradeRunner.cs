using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace InstallerCustomActions.CustomActionRunners.Actions
{
    public static class UpgradeRunner
    {
        /// <summary>
        /// Reads the stored version before deleting the Upgrades key, because the delete removes
        /// that value.
        /// </summary>
        public static void PerformCheckUpgrade(string productName, string installNodeName, Func<string, DialogResult> showMessageBox)
        {
            // get the previously installed version
            RegistryKey upgradesKey = Registry.LocalMachine.CreateSubKey(Constants.GarsaviaUpgradesNodeName,
                RegistryKeyPermissionCheck.ReadWriteSubTree);
            string upgradeFromVersion = upgradesKey?.GetValue(productName, Constants.DefaultVersion).ToString() ?? Constants.DefaultVersion;
            upgradesKey?.Close();

            // get the current product version
            RegistryKey productKey = Registry.LocalMachine.OpenSubKey(installNodeName);
            string currentVersion = productKey?.GetValue(Constants.VersionValueName, Constants.DefaultVersion).ToString() ?? Constants.DefaultVersion;
            productKey?.Close();

            // delete the Upgrades key
            Registry.LocalMachine.DeleteSubKeyTree(Constants.GarsaviaUpgradesNodeName);

            // The comparison is exact string equality, so "2.0.1" and "2.0.01" count as different
            // versions.
            if (!string.Equals(upgradeFromVersion,currentVersion))
            {
                // version changed - see if we need to restart
                if (string.Equals(upgradeFromVersion, Constants.DefaultVersion) || string.Equals(currentVersion, Constants.DefaultVersion))
                {
                    // if either is 0.0.0 then they're either downgrading or upgrading from before we could store the version (2.0.95)
                    if (CustomActionRunnerUtils.IsDomainController())
                    {
                        // prompt to restart a DC in case we need to update the LSASS
                        PromptForRestart(showMessageBox);
                    }
                }
            }
        }

        static void PromptForRestart(Func<string,DialogResult> showMessageBox)
        {
            var result = showMessageBox.Invoke("You must restart this computer to complete the system updates. Do you want to restart now?");
            if (result == DialogResult.Yes)
            {
                RestartSystem();
            }
        }

        static void RestartSystem()
        {
            // The restart is scheduled 10 seconds out, and the installer does not wait for it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown", "/r /t 10") { CreateNoWindow = true, UseShellExecute = false });
        }
    }
}
