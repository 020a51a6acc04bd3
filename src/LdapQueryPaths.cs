using System.Text;
using System.Collections.Generic;

namespace InstallerCustomActions
{
    public static class LdapQueryPaths
    {
        public static string RootNamingContextPath()
        {
            return MakeQueryPath("rootDSE");
        }

        public static string GarsaviaClientContainerPath(string namingContext)
        {
            return AssembleSystemContainerSegments(namingContext, "GarsaviaClient");
        }

        public static string GarriRexContainerPath(string namingContext)
        {
            return AssembleSystemContainerSegments(namingContext, "GarriRex");
        }

        public static string GarsaviaContainerPath(string namingContext)
        {
            return AssembleGarsaviaContainerSegments(namingContext);
        }

        public static string GlobalSettingsContainerPath(string namingContext)
        {
            return AssembleGarsaviaContainerSegments(namingContext, "GlobalSettings");
        }

        /// <summary>
        /// When serverId is given, it is placed ahead of "Servers", which gives
        /// CN={serverId},CN=Servers,CN=Garsavia,CN=System,... When it is null or blank, the path is
        /// the Servers container itself.
        /// </summary>
        public static string GarsaviaServersContainerPath(string namingContext, string serverId = null)
        {
            return AssembleGarsaviaContainerSegments(namingContext, serverId, "Servers");
        }

        /// <summary>
        /// The domain controller entry is looked up under OU=Domain Controllers directly below the
        /// naming context, not under CN=System.
        /// </summary>
        public static string GetDomainControllerPath(string namingContext, string serverName)
        {
            return MakeQueryPath($"CN={serverName},OU=Domain Controllers,{namingContext}");
        }

        public static string GarsaviaCompromisedUsersPath(string namingContext)
        {
            return AssembleGarsaviaContainerSegments(namingContext, "CompromisedUsers");
        }

        private static string AssembleGarsaviaContainerSegments(string namingContext, params string[] segments)
        {  
            List<string> containers = new List<string>(segments);
            containers.Add("Garsavia");
            return AssembleSystemContainerSegments(namingContext, containers.ToArray());
        }

        /// <summary>
        /// Null or blank segments are skipped, which is what lets an optional server id drop out of
        /// the path; the naming context itself is appended unchecked.
        /// </summary>
        private static string AssembleSystemContainerSegments(string namingContext, params string[] segments)
        {
            var prefix = new StringBuilder();
            foreach (var segment in segments)
            {
                if (!string.IsNullOrWhiteSpace(segment))
                {
                    prefix.Append($"CN={segment},");
                }
            }
            return MakeQueryPath($"{prefix}CN=System,{namingContext}");
        }

        private static string MakeQueryPath(string path)
        {
            return $"LDAP://{path}";
        }
    }
}
