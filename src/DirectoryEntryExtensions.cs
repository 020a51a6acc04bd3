/*
 * Extension that reads a directory entry's Url attribute as UTF-8 JSON and deserializes it to T,
 * with a missing attribute read as an empty string.
 */
using System;
using System.DirectoryServices;
using System.Text;
using InstallerCustomActions.CustomActionRunners;

namespace InstallerCustomActions
{
    public static class DirectoryEntryExtensions
    {
        public static T GetPayload<T>(this DirectoryEntry entry, Action<string> writeToErrorLog) where T : class
        {
            try
            {
                string payload = entry.Properties[Constants.AdAttribNames.Url]?.Value?.ToString() ?? string.Empty;
                return CustomActionRunnerUtils.DeserializeObject<T>(Encoding.UTF8.GetBytes(payload), writeToErrorLog);
            }
            catch (Exception ex)
            {
                writeToErrorLog(ex.Message);
            }
            // Any exception is logged by its message only and turned into null, so callers must
            // handle a null payload.
            return default(T);
        }
    }
}
