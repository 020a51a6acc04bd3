// Stand-in for System.DirectoryServices (ADSI): Mono's own takes the text after "LDAP://" for a host
// name, so it cannot bind serverless paths such as LDAP://rootDSE or LDAP://CN=...,DC=.... This one
// hands each call on to a real LDAP server, the one that LDAP_SERVER (host:port) names, default
// localhost:389, through Mono's Novell.Directory.Ldap, bound anonymously. In the tests that server is
// Debian's slapd, started by stubs/ldap/start.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        internal const string Protocol = "LDAP://";
        private PropertyCollection properties;

        /// <summary>
        /// Binds nothing yet: the server is asked when properties or children are read.
        /// </summary>
        public DirectoryEntry(string path)
        {
            Path = path;
            DistinguishedName = path.Substring(Protocol.Length).Replace(@"\/", "/");
            if (string.Equals(DistinguishedName, "rootDSE", StringComparison.OrdinalIgnoreCase))
            {
                DistinguishedName = string.Empty;
            }
        }

        public string Path { get; }

        internal string DistinguishedName { get; }

        /// <summary>
        /// Read once, on first use. As in Active Directory, "name" holds the value of the entry's RDN.
        /// </summary>
        public PropertyCollection Properties
        {
            get
            {
                if (properties == null)
                {
                    var entry = Ldap(connection => connection.Read(DistinguishedName));
                    properties = new PropertyCollection();
                    foreach (LdapAttribute attribute in entry.getAttributeSet())
                    {
                        properties.Add(attribute.Name, attribute.StringValueArray);
                    }
                    var rdnValues = LdapDN.explodeDN(DistinguishedName, true);
                    if (rdnValues.Length > 0)
                    {
                        properties.Add("name", new[] { rdnValues[0] });
                    }
                }
                return properties;
            }
        }

        public DirectoryEntries Children => new DirectoryEntries(this);

        public DirectoryEntry Parent =>
            new DirectoryEntry(Protocol + string.Join(",", LdapDN.explodeDN(DistinguishedName, false).Skip(1).Select(LdapDN.escapeRDN)));

        /// <summary>
        /// Nothing is queued: properties are never written through this stand-in, and Children.Remove
        /// deletes at once, as ADSI does.
        /// </summary>
        public void CommitChanges()
        {
        }

        /// <summary>
        /// False only when the server has no such object; any other LDAP error throws.
        /// </summary>
        public static bool Exists(string path)
        {
            try
            {
                Ldap(connection => connection.Read(new DirectoryEntry(path).DistinguishedName));
                return true;
            }
            catch (DirectoryServicesCOMException ex) when ((ex.InnerException as LdapException)?.ResultCode == LdapException.NO_SUCH_OBJECT)
            {
                return false;
            }
        }

        /// <summary>
        /// Holds no connection: each call opens and closes its own.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Runs one operation on a new anonymous connection; LDAP errors become
        /// DirectoryServicesCOMException, as ADSI's COM errors do.
        /// </summary>
        internal static T Ldap<T>(Func<LdapConnection, T> operation)
        {
            var server = (Environment.GetEnvironmentVariable("LDAP_SERVER") ?? "localhost:389").Split(':');
            var connection = new LdapConnection();
            try
            {
                connection.Connect(server[0], int.Parse(server[1]));
                return operation(connection);
            }
            catch (LdapException ex)
            {
                throw new DirectoryServicesCOMException(ex.Message, ex);
            }
            finally
            {
                connection.Disconnect();
            }
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        private readonly DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// The entries one level below the parent, read when the enumeration starts.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            var children = DirectoryEntry.Ldap(connection =>
            {
                var found = new List<DirectoryEntry>();
                var results = connection.Search(parent.DistinguishedName, LdapConnection.SCOPE_ONE, "(objectClass=*)", new[] { "1.1" }, false);
                while (results.hasMore())
                {
                    found.Add(new DirectoryEntry(DirectoryEntry.Protocol + results.next().DN));
                }
                return found;
            });
            return children.GetEnumerator();
        }

        /// <summary>
        /// Deletes the entry from the server at once; it must have no children left.
        /// </summary>
        public void Remove(DirectoryEntry entry)
        {
            DirectoryEntry.Ldap(connection =>
            {
                connection.Delete(entry.DistinguishedName);
                return true;
            });
        }
    }

    public class PropertyCollection
    {
        private readonly Dictionary<string, PropertyValueCollection> values =
            new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal void Add(string name, string[] attributeValues)
        {
            values[name] = new PropertyValueCollection(attributeValues);
        }

        /// <summary>
        /// Never null: an attribute the entry lacks gives a collection whose Value is null.
        /// </summary>
        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                PropertyValueCollection found;
                return values.TryGetValue(propertyName, out found) ? found : new PropertyValueCollection(new string[0]);
            }
        }
    }

    public class PropertyValueCollection
    {
        private readonly string[] attributeValues;

        internal PropertyValueCollection(string[] attributeValues)
        {
            this.attributeValues = attributeValues;
        }

        /// <summary>
        /// Null when there is no value, the value when there is one, an array when there are several.
        /// </summary>
        public object Value => attributeValues.Length == 0 ? null : attributeValues.Length == 1 ? (object)attributeValues[0] : attributeValues;
    }

    public class DirectoryServicesCOMException : COMException
    {
        public DirectoryServicesCOMException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
