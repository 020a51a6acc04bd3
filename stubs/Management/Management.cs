// Stand-in for System.Management (WMI), whose Mono build throws NotImplementedException. A query
// "SELECT <Property> FROM <Class>" is answered from the environment variable WMI_<Class>_<Property>:
// True or False comes back as a bool, other text as the string, and an unset variable gives no
// instance. For example WMI_Win32_OperatingSystem_ProductType=2 makes this machine a domain controller.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }

        /// <summary>
        /// Nothing to connect to: the answers come from the environment.
        /// </summary>
        public void Connect()
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(query.QueryString, @"^\s*SELECT\s+(\w+)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new NotSupportedException($"Only SELECT <Property> FROM <Class> is answered: {query.QueryString}");
            }

            var property = match.Groups[1].Value;
            var text = Environment.GetEnvironmentVariable($"WMI_{match.Groups[2].Value}_{property}");
            var instances = new ManagementObjectCollection();
            if (text != null)
            {
                bool flag;
                instances.Add(new ManagementObject(property, bool.TryParse(text, out flag) ? (object)flag : text));
            }
            return instances;
        }

        /// <summary>
        /// Holds no WMI handle: there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        /// <summary>
        /// Holds no WMI handle: there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        private readonly string property;
        private readonly object value;

        internal ManagementObject(string property, object value)
        {
            this.property = property;
            this.value = value;
        }

        /// <summary>
        /// Only the selected property is there; any other name throws.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                if (!string.Equals(propertyName, property, StringComparison.OrdinalIgnoreCase))
                {
                    throw new KeyNotFoundException($"Not found: {propertyName}");
                }
                return value;
            }
        }

        /// <summary>
        /// Holds no WMI handle: there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
