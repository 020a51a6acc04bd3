/*
 * Resets shared machine state before each test and runs custom actions against a hand-built
 * Session. The constructor clears the Garsavia registry tree, the helper log, the WMI environment
 * answers and the directory entries below the System container. Helpers then seed that state and
 * read it back. Run fills the Session with default product properties, overrides them from
 * "Name=Value" strings, and captures console output so that Session.Log text lands in SessionLog.
 * Directory access goes through the private Ldap helper, which opens a fresh connection for each
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Novell.Directory.Ldap;
using Xunit;

// The registry, the files, the directory and the statics of CustomActions are shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallerCustomActions.Tests
{
    /// <summary>
    /// Runs custom actions as Windows Installer does, with a Session holding the given properties, each
    /// test from a clean state: no Garsavia registry keys, no helper log, no WMI answers (so not a
    /// domain controller) and nothing below CN=System in the directory.
    /// </summary>
    public abstract class CustomActionTestBase
    {
        protected const string Product = "Product";
        protected const string InstallNode = @"SOFTWARE\Garsavia\" + Product;
        protected const string UpgradesNode = @"SOFTWARE\Garsavia\Upgrades";
        protected const string SystemContainer = "CN=System,DC=example,DC=com";
        protected static readonly string ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        protected static readonly string HelperLogFile = Path.Combine(ProgramData, @"Garsavia\Garsavia for Active Directory\Logs\InstallerHelper.log");

        protected CustomActionTestBase()
        {
            // Passing false lets a first run, where the tree does not exist yet, go on without
            // throwing.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Garsavia", false);
            File.Delete(HelperLogFile);
            Environment.SetEnvironmentVariable("WMI_Win32_OperatingSystem_ProductType", null);
            Environment.SetEnvironmentVariable("WMI_Win32_ComputerSystem_PartOfDomain", null);
            Ldap(connection =>
            {
                // The subtree search includes the System container itself. "1.1" asks for no
                // attributes, since only the DNs are needed.
                var results = connection.Search(SystemContainer, LdapConnection.SCOPE_SUB, "(objectClass=*)", new[] { "1.1" }, false);
                var names = new List<string>();
                while (results.hasMore())
                {
                    names.Add(results.next().DN);
                }
                // A child's name is longer than its parent's, so children go first.
                foreach (var name in names.Where(n => n.Length > SystemContainer.Length).OrderByDescending(n => n.Length))
                {
                    connection.Delete(name);
                }
            });
        }

        /// <summary>What the last Run wrote to the session log.</summary>
        protected string SessionLog { get; private set; }

        protected static string HelperLog => File.ReadAllText(HelperLogFile);

        /// <summary>
        /// ProductName and CustomActionData (appName) name the product unless a property says otherwise.
        /// </summary>
        protected ActionResult Run(Func<Session, ActionResult> customAction, params string[] properties)
        {
            var session = new Session();
            session["ProductName"] = Product;
            session["CustomActionData"] = "appName=" + Product;
            foreach (var property in properties)
            {
                var nameAndValue = property.Split(new[] { '=' }, 2);
                // Each property must contain '=', or this index throws. The split stops at the
                // first '=', so "CustomActionData=appName=Other" replaces the default with
                // "appName=Other".
                session[nameAndValue[0]] = nameAndValue[1];
            }

            var console = Console.Out;
            var output = new StringWriter();
            // Session.Log writes to Console, so this redirect is what fills SessionLog.
            Console.SetOut(output);
            try
            {
                return customAction(session);
            }
            finally
            {
                // The finally restores the console and records the log even when the custom action
                // throws.
                Console.SetOut(console);
                SessionLog = output.ToString();
            }
        }

        protected static void SetDomainController()
        {
            Environment.SetEnvironmentVariable("WMI_Win32_OperatingSystem_ProductType", "2");
        }

        protected static void SetRegistryValue(string node, string name, string value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(node))
            {
                key.SetValue(name, value);
            }
        }

        protected static object RegistryValue(string node, string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(node))
            {
                // This is null when either the key or the value is missing.
                return key?.GetValue(name);
            }
        }

        /// <summary>
        /// Adds a container below CN=System, for example AddEntry("CN=Servers,CN=Garsavia"), with an
        /// optional url attribute.
        /// </summary>
        protected static void AddEntry(string relativeName, string url = null)
        {
            var name = relativeName + "," + SystemContainer;
            var attributes = new LdapAttributeSet();
            attributes.Add(new LdapAttribute("objectClass", "container"));
            // For "CN=Servers,CN=Garsavia" the full name is
            // "CN=Servers,CN=Garsavia,CN=System,DC=example,DC=com" and cn is "Servers". The
            // parent, here CN=Garsavia, must already exist.
            attributes.Add(new LdapAttribute("cn", LdapDN.explodeDN(name, true)[0]));
            if (url != null)
            {
                attributes.Add(new LdapAttribute("url", url));
            }
            Ldap(connection => connection.Add(new LdapEntry(name, attributes)));
        }

        protected static bool EntryExists(string relativeName)
        {
            var exists = true;
            Ldap(connection =>
            {
                try
                {
                    // Any LDAP error other than NO_SUCH_OBJECT propagates to the test.
                    connection.Read(relativeName + "," + SystemContainer);
                }
                catch (LdapException ex) when (ex.ResultCode == LdapException.NO_SUCH_OBJECT)
                {
                    exists = false;
                }
            });
            return exists;
        }

        private static void Ldap(Action<LdapConnection> operation)
        {
            var server = (Environment.GetEnvironmentVariable("LDAP_SERVER") ?? "localhost:389").Split(':');
            var connection = new LdapConnection();
            // LDAP_SERVER must be host:port, or server[1] throws. Unlike DirectoryEntry.Ldap, this
            // leaves errors as raw LdapException, which EntryExists relies on. A failed Connect
            // throws before the try, so no Disconnect follows.
            connection.Connect(server[0], int.Parse(server[1]));
            try
            {
                operation(connection);
            }
            finally
            {
                connection.Disconnect();
            }
        }
    }
}
