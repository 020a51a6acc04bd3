using Microsoft.Win32;

namespace InstallerCustomActions.CustomActionRunners.Actions
{
    public static class StoreVersionRunner
    {
        /// <summary>
        /// Saves the installed version under Upgrades so UpgradeRunner can compare it on the next
        /// install. A missing version is stored as "0.0.0".
        /// </summary>
        public static void PerformStoreVersion(string productName, string installNodeName)
        {
            // get the current product version
            RegistryKey productKey = Registry.LocalMachine.OpenSubKey(installNodeName);
            string currentVersion = productKey?.GetValue(Constants.VersionValueName, Constants.DefaultVersion).ToString() ?? Constants.DefaultVersion;
            productKey?.Close();

            // make sure the upgrades key has been created
            productKey = Registry.LocalMachine.OpenSubKey(Constants.GarsaviaUpgradesNodeName, true);
            if (productKey == null)
            {
                productKey = Registry.LocalMachine.CreateSubKey(Constants.GarsaviaUpgradesNodeName);
            }

            // write the install version to the upgrades key
            productKey?.SetValue(productName, currentVersion, RegistryValueKind.String);
            productKey?.Close();
        }
    }
}
