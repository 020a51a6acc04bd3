/*
 * Tests of the custom actions that ask WMI about this machine. The answers come from
 * WMI_<Class>_<Property> environment variables, which are set here directly or through the base
 * class's helpers.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace InstallerCustomActions.Tests
{
    public class WmiActionTests : CustomActionTestBase
    {
        [Fact]
        public void EnsureDomainJoinedFailsOffADomain()
        {
            // "True" is parsed to a bool, so the action sees a machine that is joined to a domain.
            Environment.SetEnvironmentVariable("WMI_Win32_ComputerSystem_PartOfDomain", "True");
            Assert.Equal(ActionResult.Success, Run(CustomActions.EnsureDomainJoined));

            Environment.SetEnvironmentVariable("WMI_Win32_ComputerSystem_PartOfDomain", "False");
            // UILevel 2 is Windows Installer's no-UI level, so the reason for the failure is
            // checked in the session log.
            Assert.Equal(ActionResult.Failure, Run(CustomActions.EnsureDomainJoined, "UILevel=2"));
            Assert.Contains("cannot be installed on this computer because it is not joined to a domain", SessionLog);
        }

        [Fact]
        public void PerformCheckUpgradeOnADomainControllerWithoutUiDeletesUpgradesWithoutAPrompt()
        {
            SetDomainController();
            SetRegistryValue(InstallNode, "Version", "3.0.0");

            // Without UI, the action deletes Upgrades on a domain controller instead of asking.
            Assert.Equal(ActionResult.Success, Run(CustomActions.PerformCheckUpgrade, "UILevel=2"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(UpgradesNode));
        }

        [Fact]
        public void GenerateRsaKeyPairOffADomainControllerMakesNoKey()
        {
            // This is the container the action uses, in the machine key store with provider type 1
            // (PROV_RSA_FULL).
            var key = new CspParameters
            {
                ProviderType = 1,
                ProviderName = "Microsoft Strong Cryptographic Provider",
                KeyContainerName = Constants.RsaKeyProperties.PrivateKeyContainerName,
                Flags = CspProviderFlags.UseMachineKeyStore,
            };
            // Not persisting the key deletes the container, so the test starts without one.
            using (var provider = new RSACryptoServiceProvider(key))
            {
                provider.PersistKeyInCsp = false;
            }

            Assert.Equal(ActionResult.Success, Run(CustomActions.GenerateRsaKeyPair));

            // UseExistingKey opens a container without creating one, so the exception shows the
            // action made no key.
            key.Flags |= CspProviderFlags.UseExistingKey;
            Assert.Throws<CryptographicException>(() => new RSACryptoServiceProvider(key));
        }

        [Fact]
        public void PerformRemoveServerWithoutMachineIdFailsOnlyOnADomainController()
        {
            // Off a domain controller, the action succeeds even without a MachineId.
            Assert.Equal(ActionResult.Success, Run(CustomActions.PerformRemoveServer));

            SetDomainController();
            Assert.Equal(ActionResult.Failure, Run(CustomActions.PerformRemoveServer));
            Assert.Contains("MachineId is missing.", HelperLog);
        }
    }
}
