/*
 * Exposes the Windows Installer custom-action entry points. Each wraps its work in
 * TryPerformCustomAction, so any exception is logged and turned into a Failure result instead of
 * escaping to the installer. Deferred actions read the application name or path from
 * CustomActionData and hand it to a runner class. The prerequisite checks read session properties
 * and may show a system-modal dialog when the UI level allows it. Two static fields carry the
 * product name and its registry node for one action: the wrapper sets them before the body runs
 * and clears them afterward. Diagnostics go to the session log and to a shared file under common
 * application data.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;
using InstallerCustomActions.CustomActionRunners.Actions;
using InstallerCustomActions.CustomActionRunners.Prerequisites;
using System.Text;

namespace InstallerCustomActions
{
    public class CustomActions
    {
        /// <summary>
        /// Fixed file under the common application data folder; WriteToErrorLog creates its
        /// directory when it is missing.
        /// </summary>
        private static readonly string LogFile =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Garsavia\Garsavia for Active Directory\Logs\InstallerHelper.log"
            );

        // MB_SYSTEMMODAL
        private const MessageBoxOptions SystemModalOption = (MessageBoxOptions)0x1000;

        /// <summary>
        /// Set from the ProductName session property at the start of each wrapped action and reset
        /// to empty when it ends, so it holds a value only inside an action body.
        /// </summary>
        private static string InstallNodeName;
        private static string ProductName;

        [CustomAction]
        public static ActionResult PerformCleanupObsoleteLogs(Session session)
        {
            return TryPerformCustomAction(session, nameof(PerformCleanupObsoleteLogs), () =>
            {
                // Deferred actions cannot read session properties directly, so the application
                // name comes from the appName entry of the action's data.
                var appName = session.CustomActionData[Constants.InstallerSessionCustomDataKeys.AppName];
                WriteToErrorLog($@"Cleanup logs for {appName}");

                CleanupRunner.PerformCleanupObsoleteLogs(appName);

                return ActionResult.Success;
            });
        }

        [CustomAction]
        public static ActionResult PerformCleanupLocalCache(Session session)
        {
            return TryPerformCustomAction(session, nameof(PerformCleanupLocalCache), () =>
            {
                CleanupRunner.PerformCleanupLocalCache();
                return ActionResult.Success;
            });
        }

        [CustomAction]
        public static ActionResult GenerateMachineId(Session session)
        {
            return TryPerformCustomAction(session, nameof(GenerateMachineId), () =>
            {
                var appName = session.CustomActionData[Constants.InstallerSessionCustomDataKeys.AppName];
                var installPath = Constants.GetInstallNodeName(appName);
                WriteToErrorLog($@"Generating for {installPath}");

                MachineIdsRunner.GenerateMachineId(installPath);

                return ActionResult.Success;
            });
        }
        [CustomAction]
        public static ActionResult PerformRemoveServer(Session session)
        {
            return TryPerformCustomAction(session, nameof(PerformRemoveServer), () =>
            {
                var appName = session.CustomActionData[Constants.InstallerSessionCustomDataKeys.AppName];
                var installPath = Constants.GetInstallNodeName(appName);
                WriteToErrorLog($@"Removing {installPath}");

                RemoveServerRunner.RemoveServer(installPath, WriteToErrorLog);

                return ActionResult.Success;
            });
        }

        [CustomAction]
        public static ActionResult GenerateRsaKeyPair(Session session)
        {
            return TryPerformCustomAction(session, nameof(GenerateRsaKeyPair), () =>
            {
                RsaKeyPairRunner.GenerateRsaKeyPair(WriteToErrorLog);

                return ActionResult.Success;
            });
        }

        [CustomAction]
        public static ActionResult PerformSetRunOnce(Session session)
        {
            return TryPerformCustomAction(session, nameof(PerformSetRunOnce), () =>
            {
                var appPath = session.CustomActionData[Constants.InstallerSessionCustomDataKeys.AppPath];
                WriteToErrorLog($@"Run once for {appPath}");

                RunOnceRunner.PerformSetRunOnce(appPath);

                return ActionResult.Success;
            });
        }

        [CustomAction]
        public static ActionResult PerformStoreVersion(Session session)
        {
            return TryPerformCustomAction(session, nameof(PerformStoreVersion), () =>
            {
                var appName = session.CustomActionData[Constants.InstallerSessionCustomDataKeys.AppName];
                var installPath = Constants.GetInstallNodeName(appName);
                WriteToErrorLog($@"Storing version for {installPath}");

                StoreVersionRunner.PerformStoreVersion(appName, installPath);

                return ActionResult.Success;
            });
        }

        [CustomAction]
        public static ActionResult PerformCheckUpgrade(Session session)
        {
            return TryPerformCustomAction(session, nameof(PerformCheckUpgrade), () =>
            {
                var appName = session.CustomActionData[Constants.InstallerSessionCustomDataKeys.AppName];
                var installPath = Constants.GetInstallNodeName(appName);
                WriteToErrorLog($@"Checking {installPath}");

                // The callback lets the upgrade runner ask a yes/no question. Under a UI level
                // other than reduced or full, ShowMessageBox returns DialogResult.None instead of
                // a button choice.
                UpgradeRunner.PerformCheckUpgrade(
                    appName,
                    installPath,
                    (text) =>
                    {
                        return ShowMessageBox(session, text, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                    }
                );

                return ActionResult.Success;
            });
        }

        [CustomAction]
        public static ActionResult EnsureDomainJoined(Session session)
        {
            return TryPerformCustomAction(session, nameof(EnsureDomainJoined), () =>
            {
                const string message = "Garsavia for Active Directory cannot be installed on this computer because it is not joined to a domain.";
                // When the machine is not joined, the message is always written to both logs but
                // is shown in a dialog only for a reduced or full UI; Failure is returned either
                // way.
                var isDomainJoined = DomainCheckRunner.IsDomainJoined();
                if (!isDomainJoined)
                {
                    session.Log(message);
                    WriteToErrorLog(message);

                    ShowMessageBox(session, message, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }

                return isDomainJoined ? ActionResult.Success : ActionResult.Failure;
            });
        }

        [CustomAction]
        public static ActionResult EnsureInstallOrUpgradeOnDelegateFirst(Session session)
        {
            return TryPerformCustomAction(session, nameof(EnsureInstallOrUpgradeOnDelegateFirst), () =>
            {
                ActionResult result;

                // DelegateNotUpdatedFirstException is caught here so its message can be shown to
                // the user. Other exceptions fall through to the wrapper, which logs them and
                // returns Failure.
                try
                {
                    // InstallNodeName was filled by the wrapper from the ProductName property just
                    // before this body runs.
                    var ensureResult = DelegateInstallUpgradeFirstRunner.EnsureInstallOrUpgradeOnDelegateFirst(
                        session[Constants.InstallerSessionProperties.ProductVersion],
                        InstallNodeName,
                        session.Log,
                        WriteToErrorLog);

                    result = ensureResult ? ActionResult.Success : ActionResult.Failure;
                }
                catch (DelegateNotUpdatedFirstException ex)
                {
                    session.Log("There is an issue accessing Active Directory. See InstallerHelper.log for more information.");

                    ShowMessageBox(session, ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

                    result = ActionResult.Failure;
                }

                return result;
            });
        }

        /// <summary>
        /// Order matters: the static name fields are filled before the body runs and cleared after
        /// it. Because the body's exceptions are caught here, the clearing also happens when the
        /// body fails.
        /// </summary>
        private static ActionResult TryPerformCustomAction(Session session, string customActionName, Func<ActionResult> customAction)
        {
            session.Log($"Enter {customActionName}");
            WriteToErrorLog($"Enter {customActionName}");

            ProductName = session[Constants.InstallerSessionProperties.ProductName];
            InstallNodeName = Constants.GetInstallNodeName(ProductName);

            ActionResult result;
            try
            {
                result = customAction.Invoke();
            }
            catch (DirectoryServicesCOMException ex)
            {
                WriteToErrorLog($"{ex}");

                session.Log("There is an issue accessing Active Directory. See InstallerHelper.log for more information.");

                result = ActionResult.Failure;
            }
            catch (Exception ex)
            {
                WriteToErrorLog($"{ex}");

                session.Log($"Unable to execute custom action: { customActionName }. See InstallerHelper.log for more information.");

                result = ActionResult.Failure;
            }

            ProductName = string.Empty;
            InstallNodeName = string.Empty;

            return result;
        }

        /// <summary>
        /// Displays a system-modal message box when the installer runs with a reduced or full UI
        /// </summary>
        private static DialogResult ShowMessageBox(Session session, string text, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            int uiLevelValue;
            // A missing or non-numeric UILevel parses to 0 before the cast. Any level other than
            // Reduced or Full shows nothing and returns None.
            int.TryParse(session[Constants.InstallerSessionProperties.UILevel], out uiLevelValue);
            UiLevel uiValue = (UiLevel)uiLevelValue;

            if (uiValue == UiLevel.Reduced || uiValue == UiLevel.Full)
            {
                return MessageBox.Show(text, "Garsavia for Active Directory Installer", buttons, icon, MessageBoxDefaultButton.Button1, SystemModalOption);
            }

            return DialogResult.None;
        }

        /// <summary>
        /// Rebuilds the file on every call: the existing text is read in full, a line stamped with
        /// local time in general format plus the zone offset is added, and the whole text is
        /// written back.
        /// </summary>
        private static void WriteToErrorLog(string text)
        {
            var directoryName = Path.GetDirectoryName(LogFile);
            if (!Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }

            var sb = new StringBuilder();
            if (File.Exists(LogFile))
            {
                sb.AppendLine(File.ReadAllText(LogFile));
            }
            var now = DateTime.Now;
            sb.AppendLine($@"{now:G}{now:%K} - {text}");
            File.WriteAllText(LogFile, sb.ToString());
        }
    }

    /// <summary>
    /// Raised when the current delegate runs a lower major/minor version; its message is the text
    /// shown to the user.
    /// </summary>
    public class DelegateNotUpdatedFirstException: Exception
    {
        public DelegateNotUpdatedFirstException(string msg): base(msg)
        {
        }
    }
}
