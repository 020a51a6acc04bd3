/*
 * Makes sure the install registry key under HKLM holds a machine ID. It creates the key if it is
 * absent and writes a new GUID-based ID only when the stored value is missing or blank, so
 * repeated runs keep the first ID.
 */
using System;
using Microsoft.Win32;

namespace InstallerCustomActions.CustomActionRunners.Actions
{
    public static class MachineIdsRunner
    {
        public static void GenerateMachineId(string installNodeName)
        {
            var subKey = Registry.LocalMachine.OpenSubKey(installNodeName,
                RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.FullControl);
            if (subKey == null)
            {
                // Opening returns null when the key does not exist yet, so it is created here
                // instead.
                subKey = Registry.LocalMachine.CreateSubKey(installNodeName, RegistryKeyPermissionCheck.ReadWriteSubTree);                
            }

            if (subKey != null)
            {
                try
                {
                    var machineId = subKey.GetValue(Constants.MachineIdValueName, string.Empty).ToString();
                    if (string.IsNullOrWhiteSpace(machineId))
                    {
                        machineId = CreateCleanGuidString();
                        subKey.SetValue(Constants.MachineIdValueName, machineId);
                    }
                }
                finally
                {
                    // The key is closed even if reading or writing the value throws.
                    subKey.Close();
                }
            }
        }

        static string CreateCleanGuidString()
        {
            // Hyphens are stripped and the text is lowercased, giving 32 hex characters.
            return System.Guid.NewGuid().ToString().Replace("{",string.Empty).Replace("}",string.Empty).Replace("-",string.Empty).ToLower();
        }
    }
}
