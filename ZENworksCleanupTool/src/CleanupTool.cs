/*
 * The work behind the cleanup tool's window and its unattended run. PerformCommand takes the
 * switches of the encryption or the security step, checks the credentials it is given with the
 * checks of Support_Dlg (a support key, or the uninstall password against the agent's settings
 * document), and only then removes the component through Windows Installer. ExecuteCommand runs
 * the scripts and programs beside the tool, StopZenworksServices stops the agent's services before
 * AgentCleanup.exe runs, and LogWriter keeps the run's log in Paths.LogFolder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using DALTALIX;
using DALTALIX.Auth;
using DALTALIX.Store;
using Novell.Zenworks.ZeUtil;
using ZENworksCleanupTool.Stubs;

namespace ZENworksCleanupTool
{
    /// <summary>
    /// Static state and helpers of one run of the tool.
    /// </summary>
    internal static class CleanupTool
    {
        /// <summary>
        /// PerformCommand's result when the credentials were not accepted.
        /// </summary>
        public const int AUTHENTICATION_FAILED = -916;

        /// <summary>
        /// The names under which Windows Installer knows the two components the tool removes.
        /// </summary>
        public const string ZFDE_PRODUCT = "ZENworks Full Disk Encryption";
        public const string ZESM_PRODUCT = "ZENworks Location Awareness and ZESM";

        /// <summary>
        /// The agent's services (as named in the service registry that AgentCleanup.exe removes),
        /// stopped before AgentCleanup.exe runs.
        /// </summary>
        private static readonly string[] m_zenworksServices = { "Novell ZENworks Agent Service", "ZENPreAgent", "Novell ZENworks Image-Safe Data Service", "ZENworksUpdaterService" };

        private static bool m_securityLoaded;
        private static readonly object m_logLock = new object();
        private static StreamWriter m_log;
        private static string m_logPath;

        /// <summary>
        /// Set by the unattended run's -hideStatusDialog: no status dialog while the steps run.
        /// </summary>
        public static bool hideStatus;

        /// <summary>
        /// Set by the unattended run's -hideAuthDialog: PerformCommand never asks for credentials
        /// that were not given.
        /// </summary>
        public static bool hideAuthDialog;

        /// <summary>
        /// Who calls PerformCommand; written to the log with each command.
        /// </summary>
        public static string commandContext = string.Empty;

        /// <summary>
        /// Set by Support_Dlg.Apply_Clicked: true once the credentials were accepted.
        /// </summary>
        public static bool OkToUninstall { get; set; }

        /// <summary>
        /// Set from -showAuthFailureDialog: Support_Dlg tells of a failed check in a message box.
        /// </summary>
        public static bool ShowAuthFailureDialogs { get; set; }

        #region Log
        /// <summary>
        /// Opens the log in Paths.LogFolder (creating the folder) and writes what the run starts
        /// with: the tool's version, the machine and the user.
        /// </summary>
        public static void LogStartupInfo()
        {
            lock (m_logLock)
            {
                OpenLog();
            }
            LogWriter("==== ZENworks Clean-up Tool {0} started ====", typeof(CleanupTool).Assembly.GetName().Version);
            LogWriter("Machine: {0}, user: {1}, OS: {2}", Environment.MachineName, Environment.UserName, Environment.OSVersion);
            LogWriter("Executable folder: {0}, log folder: {1}", Paths.ExePath, Paths.LogFolder);
        }

        /// <summary>
        /// Writes one time-stamped line to the log. With no arguments the text is written as it
        /// is, so braces in it need no escaping.
        /// </summary>
        public static void LogWriter(string format, params object[] args)
        {
            string text = (args == null || args.Length == 0) ? format : string.Format(format, args);
            lock (m_logLock)
            {
                try
                {
                    OpenLog();
                    m_log.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, text);
                }
                catch (IOException)
                {
                    // A log that cannot be written must not stop the clean-up.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>
        /// (Re)opens the log file when the log folder changed since it was opened.
        /// </summary>
        private static void OpenLog()
        {
            string path = Path.Combine(Paths.LogFolder, "ZENworksCleanupTool.log");
            if (m_log != null && m_logPath == path)
            {
                return;
            }
            if (m_log != null)
            {
                m_log.Dispose();
                m_log = null;
            }
            Directory.CreateDirectory(Paths.LogFolder);
            m_log = new StreamWriter(path, true);
            m_log.AutoFlush = true;
            m_logPath = path;
        }
        #endregion

        #region PerformCommand
        /// <summary>
        /// Removes the encryption (-unZfde) and/or the security component (-unZesm) once the
        /// credentials are accepted: -support key password client, or -chkUninstallPassword
        /// password. Without credentials Support_Dlg asks for them, unless -hideAuthDialog.
        /// Returns 0 when done, AUTHENTICATION_FAILED (-916) when the credentials were refused, and
        /// any other value when the removal failed.
        /// </summary>
        public static int PerformCommand(string[] args)
        {
            bool unZfde = false;
            bool unZesm = false;
            bool showEncryptedDataWarning = false;
            bool hideAuth = hideAuthDialog;
            bool useSupportKey = false;
            string key = null;
            string password = null;
            string client = null;

            ShowAuthFailureDialogs = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "-unzfde":
                        unZfde = true;
                        break;
                    case "-unzesm":
                        unZesm = true;
                        break;
                    case "-showencrypteddatawarning":
                        showEncryptedDataWarning = true;
                        break;
                    case "-showauthfailuredialog":
                        ShowAuthFailureDialogs = true;
                        break;
                    case "-hideauthdialog":
                        hideAuth = true;
                        break;
                    case "-chkuninstallpassword":
                        useSupportKey = false;
                        password = NextArgument(args, ref i);
                        break;
                    case "-support":
                        useSupportKey = true;
                        key = NextArgument(args, ref i);
                        password = NextArgument(args, ref i);
                        client = NextArgument(args, ref i);
                        break;
                    default:
                        LogWriter("PerformCommand: unknown switch '{0}'", args[i]);
                        return -1;
                }
            }

            LogWriter("PerformCommand from {0}: encryption {1}, security {2}, support key {3}", commandContext, unZfde, unZesm, useSupportKey);
            if (!unZfde && !unZesm)
            {
                LogWriter("PerformCommand: no component to remove");
                return -1;
            }

            if (!LoadSecurity())
            {
                return -1;
            }

            if (!Authenticate(useSupportKey, key, password, client, hideAuth))
            {
                LogWriter("PerformCommand: Authentication FAILED");
                return AUTHENTICATION_FAILED;
            }

            int result = 0;
            if (unZfde)
            {
                if (showEncryptedDataWarning)
                {
                    TopMostMessageBox.Show(null, "Data that is still encrypted cannot be read once ZENworks Full Disk Encryption is removed.", "ZENworks Clean-up Tool", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                result = UninstallProduct(ZFDE_PRODUCT);
            }
            if (unZesm && result == 0)
            {
                result = UninstallProduct(ZESM_PRODUCT);
            }
            return result;
        }

        /// <summary>
        /// The value after switch i, or null when the command line ends there.
        /// </summary>
        private static string NextArgument(string[] args, ref int i)
        {
            if (i + 1 < args.Length)
            {
                i++;
                return args[i];
            }
            return null;
        }

        /// <summary>
        /// Runs Support_Dlg's check on the given credentials. With none given, the dialog asks for
        /// them (one attempt per showing, at most MAX_PASSWORD_ATTEMPTS showings), unless the
        /// authentication dialog is hidden.
        /// </summary>
        private static bool Authenticate(bool useSupportKey, string key, string password, string client, bool hideAuth)
        {
            OkToUninstall = false;
            bool given = useSupportKey ? !string.IsNullOrEmpty(key) : !string.IsNullOrEmpty(password);

            using (Support_Dlg dialog = new Support_Dlg(key, password, client, useSupportKey))
            {
                if (given)
                {
                    dialog.Apply_Clicked(null, EventArgs.Empty);
                }
                else if (!hideAuth)
                {
                    for (int attempt = 0; attempt < Support_Dlg.MAX_PASSWORD_ATTEMPTS && !OkToUninstall; attempt++)
                    {
                        dialog.ShowDialog();
                    }
                }
                else
                {
                    LogWriter("No credentials given and the authentication dialog is hidden");
                }
            }
            return OkToUninstall;
        }

        /// <summary>
        /// Removes one product through Windows Installer, quietly.
        /// </summary>
        private static int UninstallProduct(string productName)
        {
            LogWriter("Uninstalling {0}", productName);
            int result = WindowsInstaller.UninstallProduct(productName);
            LogWriter("Uninstall of {0} returned {1}", productName, result);
            return result;
        }
        #endregion

        #region Security library
        /// <summary>
        /// Loads the library's folders and its common and security modules once, as the agent's
        /// command process does before it checks keys or opens the service store, and sets the
        /// store's access tags.
        /// </summary>
        public static bool LoadSecurity()
        {
            if (m_securityLoaded)
            {
                return true;
            }

            // The folders (the service store's among them) come from the agent's registry key.
            if (!Directories.Instance.Load())
            {
                LogWriter("Loading the agent's folders failed");
                return false;
            }
            Service.Directories = Directories.Instance;

            LogWriter("Loading Common Library");
            if (!CommonModule.Instance.Load(Support_Dlg.CommonMunge))
            {
                LogWriter("Loading Common Library failed authentication");
                return false;
            }

            string reason;
            LogWriter("Loading Security Library");
            int hr = DALTALIX.IOWrapper.Secure.Init(out reason);
            if (hr != 0)
            {
                LogWriter("Load of Secure lib failed: 0x{0:x} : {1}", hr, reason);
                return false;
            }

            ServiceStore.AccessTag1 = 1808;
            ServiceStore.AccessTag2 = 1809;
            m_securityLoaded = true;
            return true;
        }

        #endregion

        #region Processes and services
        /// <summary>
        /// Starts fileName with arguments in the given ProcessWindowStyle. With waitForExit it
        /// waits up to timeout milliseconds and returns the exit code (-1 when it did not end in
        /// time); otherwise it returns 0 once the process started. -1 when it could not start.
        /// </summary>
        public static int ExecuteCommand(string fileName, string arguments, int timeout, int windowStyle, bool waitForExit)
        {
            LogWriter("Executing: {0} {1}", fileName, arguments);
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
                startInfo.UseShellExecute = true;
                startInfo.WindowStyle = (ProcessWindowStyle)windowStyle;
                startInfo.WorkingDirectory = Paths.ExePath;
                using (Process process = Process.Start(startInfo))
                {
                    if (!waitForExit || process == null)
                    {
                        return 0;
                    }
                    if (!process.WaitForExit(timeout))
                    {
                        LogWriter("{0} did not end within {1} ms", fileName, timeout);
                        return -1;
                    }
                    LogWriter("{0} exited with {1}", fileName, process.ExitCode);
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                LogWriter("Could not run {0}: {1}", fileName, ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Stops every installed agent service and waits for it to stop. Returns 0 when all of
        /// them are stopped (or none is installed), -1 when one could not be stopped.
        /// </summary>
        public static int StopZenworksServices()
        {
            int result = 0;
            List<string> names = new List<string>(m_zenworksServices);
            foreach (ServiceController service in ServiceController.GetServices())
            {
                using (service)
                {
                    if (!names.Exists(n => string.Equals(n, service.ServiceName, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    try
                    {
                        if (service.Status != ServiceControllerStatus.Stopped)
                        {
                            LogWriter("Stopping service {0}", service.ServiceName);
                            service.Stop();
                            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(2));
                        }
                        LogWriter("Service {0} is stopped", service.ServiceName);
                    }
                    catch (Exception ex)
                    {
                        LogWriter("Could not stop service {0}: {1}", service.ServiceName, ex.Message);
                        result = -1;
                    }
                }
            }
            return result;
        }
        #endregion

        #region Store
        /// <summary>
        /// True once the agent's service store has been moved to its new layout (upgrade version
        /// 1 or later); an older agent still keeps it in the driver store.
        /// </summary>
        public static bool useNewStore()
        {
            return ServiceStore.UpgradeVersion() >= 1;
        }

        /// <summary>
        /// Adds an access entry for the current user to the store's folder, so that the tool may
        /// read and write the store. A folder whose access list cannot be changed is left as it is.
        /// </summary>
        public static void EnsureStoreAccess(ServiceStore store)
        {
            try
            {
                DirectoryInfo folder = new DirectoryInfo(store.StorePath);
                DirectorySecurity security = folder.GetAccessControl();
                security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                folder.SetAccessControl(security);
                LogWriter("Access entry added to {0}", store.StorePath);
            }
            catch (Exception ex)
            {
                LogWriter("Could not add an access entry to {0}: {1}", store.StorePath, ex.Message);
            }
        }
        #endregion
    }
}
