// Stand-in for Microsoft.Deployment.WindowsInstaller, the Windows Installer SDK. The real one only
// wraps msi.dll, and Windows Installer, the host, is not on these machines: here the host (the
// example RunCustomAction, or a test) makes the Session and sets its properties.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        Failure,
    }

    /// <summary>
    /// Marks the public static methods that the host may call as custom actions.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        /// <summary>
        /// An installer property; one that was never set reads as an empty string.
        /// </summary>
        public string this[string property]
        {
            get
            {
                string value;
                return properties.TryGetValue(property, out value) ? value : string.Empty;
            }
            set
            {
                properties[property] = value;
            }
        }

        /// <summary>
        /// What a deferred action is handed: the CustomActionData property.
        /// </summary>
        public CustomActionData CustomActionData => new CustomActionData(this["CustomActionData"]);

        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }
    }

    public class CustomActionData
    {
        private readonly Dictionary<string, string> data = new Dictionary<string, string>();

        /// <summary>
        /// Takes "key=value" pairs split on ';', for example "appName=Product;appPath=C:\app.exe".
        /// </summary>
        public CustomActionData(string keyValueList)
        {
            foreach (var pair in keyValueList.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var keyAndValue = pair.Split(new[] { '=' }, 2);
                data[keyAndValue[0]] = keyAndValue.Length > 1 ? keyAndValue[1] : string.Empty;
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for a key the list does not hold.
        /// </summary>
        public string this[string key] => data[key];
    }
}
