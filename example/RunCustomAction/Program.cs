using System;
using System.Reflection;
using InstallerCustomActions;
using Microsoft.Deployment.WindowsInstaller;

namespace RunCustomAction
{
    /// <summary>
    /// Plays Windows Installer's part: sets the given properties on a new Session and calls one
    /// custom action of CustomActions with it.
    /// Usage: RunCustomAction EntryPoint [Property=Value]...
    /// Example: RunCustomAction GenerateMachineId ProductName=Product "CustomActionData=appName=Product"
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: RunCustomAction EntryPoint [Property=Value]...");
                return 2;
            }

            var entryPoint = args[0];
            var method = typeof(CustomActions).GetMethod(entryPoint, BindingFlags.Public | BindingFlags.Static);
            if (method == null || method.GetCustomAttribute<CustomActionAttribute>() == null)
            {
                Console.Error.WriteLine($"CustomActions has no custom action {entryPoint}");
                return 2;
            }

            var session = new Session();
            for (var i = 1; i < args.Length; i++)
            {
                var propertyAndValue = args[i].Split(new[] { '=' }, 2);
                session[propertyAndValue[0]] = propertyAndValue.Length > 1 ? propertyAndValue[1] : string.Empty;
            }

            var result = (ActionResult)method.Invoke(null, new object[] { session });
            Console.WriteLine($"{entryPoint} returned {result}");
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
