/*
 * Registers a RunOnce entry in the 32-bit HKLM view that starts the given application through cmd
 * START at the next logon. If the key cannot be opened, nothing is written.
 */
using Microsoft.Win32;

namespace InstallerCustomActions.CustomActionRunners.Actions
{
    public static class RunOnceRunner
    {
        public static void PerformSetRunOnce(string appPath)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce", RegistryKeyPermissionCheck.ReadWriteSubTree);
            key?.SetValue("ConfigureGarsaviaForActiveDirectory", "CMD.EXE /c \"START \"EForAD\" \"" + appPath + "\"\"");
            if (key == null) return;
            key.Close();
        }
    }
}
