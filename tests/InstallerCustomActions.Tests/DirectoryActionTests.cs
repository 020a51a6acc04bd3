/*
 * Tests of the directory custom actions: each test adds entries with AddEntry, sets this machine's
 * MachineId in the registry, runs one action and checks its ActionResult and the session or helper
 * log. The delegate tests share one layout: a top container whose JSON settings name the
 * delegate's machine id, and a Servers container with one child entry per server holding that
 * server's version and name. EnsureInstallOrUpgradeOnDelegateFirst passes on the delegate itself
 * and fails when the delegate's major.minor is below the product's.
 */
using System;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace InstallerCustomActions.Tests
{
    public class DirectoryActionTests : CustomActionTestBase
    {
        /// <summary>
        /// Each server's entry lives under this container and is named by its machine id, as
        /// AddServer shows.
        /// </summary>
        private const string Servers = "CN=Servers,CN=Garsavia";

        /// <summary>
        /// Schema 5 keeps the delegate id under general.delegateServerMachineId. The doubled braces
        /// are literal braces in the interpolated string, so SettingsV5("me") gives
        /// {"version":5,"general":{"delegateServerMachineId":"me"}}.
        /// </summary>
        private static string SettingsV5(string delegateId) => $"{{\"version\":5,\"general\":{{\"delegateServerMachineId\":\"{delegateId}\"}}}}";

        /// <summary>
        /// The failure message quotes serverName and garsaviaForAdVersion from this JSON, as in
        /// [dc-delegate 3.1.9] below.
        /// </summary>
        private static void AddServer(string machineId, string version)
        {
            AddEntry($"CN={machineId},{Servers}", $"{{\"garsaviaForAdVersion\":\"{version}\",\"serverName\":\"dc-{machineId}\"}}");
        }

        /// <summary>
        /// This machine is "me"; the Garsavia container names the delegate.
        /// </summary>
        private static void SetUpDelegate(string delegateId)
        {
            // The action compares the delegate id with this MachineId, so SetUpDelegate("me")
            // makes this machine the delegate.
            SetRegistryValue(InstallNode, "MachineId", "me");
            AddEntry("CN=Garsavia", SettingsV5(delegateId));
            AddEntry(Servers);
        }

        [Fact]
        public void PerformRemoveServerDeletesTheServerAndTheClientWithTheLastServer()
        {
            SetDomainController();
            AddEntry("CN=Garsavia");
            AddEntry(Servers);
            AddServer("server1", "3.0.0");
            // The directory will not delete an entry that still has children, so removing server1
            // must first remove this child.
            AddEntry($"CN=Health,CN=server1,{Servers}");
            AddServer("server2", "3.0.0");
            // This client entry must stay while any server is left and must go with the last one,
            // as the two runs below check.
            AddEntry("CN=GarsaviaClient");

            SetRegistryValue(InstallNode, "MachineId", "server1");
            Assert.Equal(ActionResult.Success, Run(CustomActions.PerformRemoveServer));
            Assert.False(EntryExists($"CN=server1,{Servers}"));
            Assert.True(EntryExists("CN=GarsaviaClient"));

            SetRegistryValue(InstallNode, "MachineId", "server2");
            Assert.Equal(ActionResult.Success, Run(CustomActions.PerformRemoveServer));
            Assert.False(EntryExists($"CN=server2,{Servers}"));
            Assert.False(EntryExists("CN=GarsaviaClient"));
            // The Servers container itself is kept even when it is empty.
            Assert.True(EntryExists(Servers));
        }

        [Fact]
        public void EnsureInstallOrUpgradeOnDelegateFirstPassesWithoutAContainerAndOnTheDelegate()
        {
            // With no top container there is no delegate to wait for, so the action passes.
            Assert.Equal(ActionResult.Success, Run(CustomActions.EnsureInstallOrUpgradeOnDelegateFirst, "ProductVersion=3.2.0"));

            SetUpDelegate("me");
            Assert.Equal(ActionResult.Success, Run(CustomActions.EnsureInstallOrUpgradeOnDelegateFirst, "ProductVersion=3.2.0"));
            Assert.Contains("This machine is the current delegate.", HelperLog);
        }

        /// <summary>
        /// Only major and minor count. A delegate on 3.2.0 passes 3.2.5, even though the patch is
        /// higher; 3.1.9 blocks 3.2.0; a delegate on 4.0.0 may already be ahead of 3.5.0.
        /// </summary>
        [Theory]
        [InlineData("3.1.9", "3.2.0", ActionResult.Failure)]
        [InlineData("2.9.0", "3.0.0", ActionResult.Failure)]
        [InlineData("3.2.0", "3.2.5", ActionResult.Success)]
        [InlineData("4.0.0", "3.5.0", ActionResult.Success)]
        public void EnsureInstallOrUpgradeOnDelegateFirstFailsWhenTheDelegateIsOnALowerMajorMinor(string delegateVersion, string productVersion, ActionResult expected)
        {
            SetUpDelegate("delegate");
            AddServer("delegate", delegateVersion);

            Assert.Equal(expected, Run(CustomActions.EnsureInstallOrUpgradeOnDelegateFirst, "ProductVersion=" + productVersion));
            // The message appears exactly when the action fails.
            Assert.Equal(expected == ActionResult.Failure, SessionLog.Contains($"because the delegate [dc-delegate {delegateVersion}] must be upgraded first."));
        }

        [Fact]
        public void EnsureInstallOrUpgradeOnDelegateFirstFailsWhenTheDelegateServerCannotBeRead()
        {
            SetUpDelegate("delegate");
            // Settings name an id that has no server entry, so the action fails and names that id.
            Assert.Equal(ActionResult.Failure, Run(CustomActions.EnsureInstallOrUpgradeOnDelegateFirst, "ProductVersion=3.2.0"));
            Assert.Contains("the current delegate was not found by ID [delegate]", SessionLog);

            // An entry that exists but is not JSON fails when it is deserialized, not when it is
            // looked up.
            AddEntry($"CN=delegate,{Servers}", "not json");
            Assert.Equal(ActionResult.Failure, Run(CustomActions.EnsureInstallOrUpgradeOnDelegateFirst, "ProductVersion=3.2.0"));
            Assert.Contains("Problem deserializing data for PartialGarsaviaAdServer", HelperLog);
        }

        [Fact]
        public void EnsureInstallOrUpgradeOnDelegateFirstFailsOnAnUnparsableProductVersion()
        {
            // An unparsable ProductVersion fails even with no container, where a valid one passes.
            Assert.Equal(ActionResult.Failure, Run(CustomActions.EnsureInstallOrUpgradeOnDelegateFirst, "ProductVersion=3.x"));
            Assert.Contains("Unable to determine the version to be installed from versionString: 3.x", SessionLog);
        }

        /// <summary>
        /// No delegate has a server entry, so the action fails naming the id that it found.
        /// </summary>
        [Fact]
        public void DelegateIdComesFromTheHighestGlobalSettingsBeforeTheGarsaviaContainer()
        {
            // Each source names a different id, so the id in the log shows which source won.
            SetUpDelegate("fromGarsavia");
            AddEntry("CN=GarriRex", SettingsV5("fromGarriRex"));
            AddEntry("CN=GlobalSettings,CN=Garsavia");
            AddEntry("CN=9,CN=GlobalSettings,CN=Garsavia", SettingsV5("fromSettings9"));
            // CN=10 beats CN=9, so the names are compared as numbers. As strings, "9" would sort
            // above "10".
            AddEntry("CN=10,CN=GlobalSettings,CN=Garsavia", SettingsV5("fromSettings10"));

            Run(CustomActions.EnsureInstallOrUpgradeOnDelegateFirst, "ProductVersion=3.2.0");
            Assert.Contains("[fromSettings10]", SessionLog);

            // The highest name holds a schema this version does not know, so the next source answers.
            AddEntry("CN=11,CN=GlobalSettings,CN=Garsavia", "{\"version\":6}");
            // Only the highest-numbered entry is read. Its unknown schema makes the action fall
            // back to the top container, not to CN=10.
            Run(CustomActions.EnsureInstallOrUpgradeOnDelegateFirst, "ProductVersion=3.2.0");
            Assert.Contains("[fromGarsavia]", SessionLog);
        }

        /// <summary>
        /// Each schema keeps the id at its own path: primeServerMachineId at the top with no
        /// version, under passwordMonitoring in 2, renamed delegateServerMachineId in 3 and 4, and
        /// under general in 5.
        /// </summary>
        [Theory]
        [InlineData("{\"primeServerMachineId\":\"delegate\"}")]
        [InlineData("{\"version\":2,\"passwordMonitoring\":{\"primeServerMachineId\":\"delegate\"}}")]
        [InlineData("{\"version\":3,\"passwordMonitoring\":{\"delegateServerMachineId\":\"delegate\"}}")]
        [InlineData("{\"version\":4,\"passwordMonitoring\":{\"delegateServerMachineId\":\"delegate\"}}")]
        [InlineData("{\"version\":5,\"general\":{\"delegateServerMachineId\":\"delegate\"}}")]
        public void EachSettingsSchemaFindsItsDelegateIdInGarriRexWhenTheGarsaviaContainerHasNone(string settings)
        {
            SetRegistryValue(InstallNode, "MachineId", "me");
            // The top container holds no settings, so the id must come from the other root entry.
            AddEntry("CN=Garsavia");
            AddEntry("CN=GarriRex", settings);

            Assert.Equal(ActionResult.Failure, Run(CustomActions.EnsureInstallOrUpgradeOnDelegateFirst, "ProductVersion=3.2.0"));
            Assert.Contains("not found by ID [delegate]", SessionLog);
        }

        [Fact]
        public void EnsureInstallOrUpgradeOnDelegateFirstFailsOnADomainControllerWhenTheDirectoryDoesNotAnswer()
        {
            SetDomainController();
            var server = Environment.GetEnvironmentVariable("LDAP_SERVER");
            // Nothing listens on port 1 of loopback, so every directory call fails to connect.
            Environment.SetEnvironmentVariable("LDAP_SERVER", "127.0.0.1:1");
            try
            {
                Assert.Equal(ActionResult.Failure, Run(CustomActions.EnsureInstallOrUpgradeOnDelegateFirst, "ProductVersion=3.2.0"));
            }
            finally
            {
                // This is restored in finally so that a failed assertion does not leave later
                // tests pointing at a dead server.
                Environment.SetEnvironmentVariable("LDAP_SERVER", server);
            }
            Assert.Contains("There is an issue accessing Active Directory.", SessionLog);
        }
    }
}
