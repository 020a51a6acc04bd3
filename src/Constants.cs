/*
 * Holds the fixed registry paths, value names, directory attribute names, installer session keys
 * and key-container settings that the custom actions and runners share.
 */
namespace InstallerCustomActions
{
    public static class Constants
    {
        /// <summary>
        /// Builds the application's subkey under the local machine hive, e.g. an application name
        /// of App gives SOFTWARE\Garsavia\App.
        /// </summary>
        public static string GetInstallNodeName(string applicationName) => $@"SOFTWARE\Garsavia\{applicationName}";

        public const string LogFileName = "InstallerHelper.log";
        public const string MachineIdValueName = "MachineId";

        public static class AdAttribNames
        {
            public const string Name = "name";
            public const string Url = "url";
            public const string DefaultNamingContext = "defaultNamingContext";
        }

        public static class InstallerSessionCustomDataKeys
        {
            public const string AppName = "appName";
            public const string AppPath = "appPath";
        }

        public static class InstallerSessionProperties
        {
            public const string ProductName = "ProductName";
            public const string ProductVersion = "ProductVersion";
            public const string UILevel = "UILevel";
        }

        public static class RsaKeyProperties
        {
            public const string PrivateKeyContainerName = "Garsavia-E635EBB4F6E94F7391651151CB5DA8EB";
            public const string ProviderName = "Microsoft Strong Cryptographic Provider";
        }

        /// <summary>
        /// Sentinel below any real schema number: GetDelegateIdFromGlobalSettings starts its search
        /// from it and gives blank-named entries this value, so those entries can never be chosen.
        /// </summary>
        public const int MissingSchemaVersion = -1;

        public const string GarsaviaUpgradesNodeName = @"SOFTWARE\Garsavia\Upgrades";
        // impossibly low version used by default
        public const string DefaultVersion = "0.0.0";
        public const string VersionValueName = "Version";
    }
}
