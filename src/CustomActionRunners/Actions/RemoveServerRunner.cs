using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.DirectoryServices;

namespace InstallerCustomActions.CustomActionRunners.Actions
{
    public static class RemoveServerRunner
    {
        /// <summary>
        /// On a domain controller, a missing id or naming context throws and rolls the install
        /// back. On other machines those cases return quietly.
        /// </summary>
        public static void RemoveServer(string installNodeName, Action<string> writeToErrorLog)
        {
            // get namingContext
            string namingContext = CustomActionRunnerUtils.GetNamingContext(writeToErrorLog);

            // get the server GUID
            string machineId = String.Empty;
            try
            {
                var subKey = Registry.LocalMachine.OpenSubKey(installNodeName,
                    RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.FullControl);
                if (subKey != null)
                {
                    machineId = subKey.GetValue(Constants.MachineIdValueName, String.Empty).ToString();
                    subKey.Close();
                }
            }
            catch (Exception)
            {
                // The registry read error is only rethrown on a DC. Elsewhere machineId stays
                // empty and the method returns below.
                if (CustomActionRunnerUtils.IsDomainController())
                {
                    throw;
                }
                // not a DC - swallow exception
            }

            if (String.IsNullOrWhiteSpace(machineId))
            {
                if (CustomActionRunnerUtils.IsDomainController())
                {
                    // causes a rollback
                    throw new Exception("MachineId is missing.");
                }
                else
                {
                    // not a DC - swallow exception
                    return;
                }
            }

            if (String.IsNullOrWhiteSpace(namingContext))
            {
                if (CustomActionRunnerUtils.IsDomainController())
                {
                    // causes a rollback
                    throw new Exception("Naming Context is missing.");
                }
                else
                {
                    // not a DC - swallow exception
                    return;
                }
            }

            // machineId and namingContext go into the DN unescaped.
            string path = $"LDAP://CN={machineId},CN=Servers,CN=Garsavia,CN=System,{namingContext}";
            if (DirectoryEntry.Exists(path))
            {
                // The server container is deleted before the check below, so the last server's
                // removal finds CN=Servers empty.
                DeleteContainer(path, writeToErrorLog);

                RemoveGarsaviaClientIfLastServer(namingContext, writeToErrorLog);
            }
        }

        /// <summary>
        /// Deletes a subtree depth first, because a directory object that still has children cannot
        /// be removed. Any failure is wrapped with the path of the level where it occurred.
        /// </summary>
        private static void DeleteContainer(string path, Action<string> writeToErrorLog)
        {
            writeToErrorLog.Invoke($"Enter DeleteContainer");
            try
            {
                var directoryEntries = new List<DirectoryEntry>();

                using (DirectoryEntry de = new DirectoryEntry(EscapeDistinguishedName(path)))
                {
                    // Children are copied into a list before recursing, so no entry is deleted
                    // while the collection is still being enumerated.
                    foreach (DirectoryEntry child in de.Children)
                    {
                        directoryEntries.Add(child);
                    }

                    foreach (var child in directoryEntries)
                    {
                        using (child)
                        {
                            DeleteContainer(child.Path, writeToErrorLog);
                        }
                    }
                }

                // A fresh entry is bound for the delete, after the children are gone.
                using (DirectoryEntry de = new DirectoryEntry(EscapeDistinguishedName(path)))
                {
                    using (var parent = de.Parent)
                    {
                        parent.Children.Remove(de);
                        parent.CommitChanges();
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception($"Failed to delete container: {path} - {e.Message}",e);
            }
        }

        static void RemoveGarsaviaClientIfLastServer(string namingContext, Action<string> writeToErrorLog)
        {
            writeToErrorLog.Invoke($"Enter RemoveGarsaviaClientIfLastServer");
            // check for any child containers of the CN=Servers container
            string path = $"LDAP://CN=Servers,CN=Garsavia,CN=System,{namingContext}";
            using (DirectoryEntry de = new DirectoryEntry(path))
            {

                // if there are no remaining child containers then we need to delete the client ID that was written by the specific client
                bool foundChild = false;
                // A single child object is enough. An empty CN=Servers means no server is left, so
                // the shared GarsaviaClient container is removed.
                foreach (var child in de.Children)
                {
                    if (child is DirectoryEntry childEntry)
                    {
                        childEntry.Dispose();
                        foundChild = true;
                        break;
                    }
                }

                if (!foundChild)
                {
                    path = $"LDAP://CN=GarsaviaClient,CN=System,{namingContext}";
                    if (DirectoryEntry.Exists(path))
                    {
                        DeleteContainer(path, writeToErrorLog);
                    }
                }
            }
        }


        /// <summary>
        /// Escapes a distinguished name (DN) so that all forward slashes not
        /// followed by a backslash are prefixed with a backslash. This
        /// ensures that the slashes can be used in Active-Directory APIs.
        /// </summary>
        /// <param name="dn"></param>
        /// <returns></returns>
        static string EscapeDistinguishedName(string dn)
        {
            var hasProtocol = HasProtocolPrefix(dn);

            var strippedName = StripProtocol(dn);
            var unescapedName = UnescapeDistinguishedName(strippedName);
            var escapedName = unescapedName.Replace("/", @"\/");

            return !hasProtocol ? escapedName : "LDAP://" + escapedName;
        }

        /// <summary>
        /// Unescapes a distinguished name (DN) so that the exact DN
        /// appears without forward slashes being escaped.
        /// </summary>
        /// <param name="dn"></param>
        /// <returns></returns>
        static string UnescapeDistinguishedName(string dn)
        {
            return dn.Replace(@"\/", "/");
        }

        static bool HasProtocolPrefix(string dn)
        {
            return dn.ToLower().StartsWith("ldap://");
        }

        static string StripProtocol(string dn)
        {
            return HasProtocolPrefix(dn) ? dn.Remove(0, "ldap://".Length) : dn;
        }
    }
}
