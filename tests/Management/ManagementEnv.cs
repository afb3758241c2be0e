using System;
using System.IO;
using Microsoft.Win32;
using DALTALIX;
using DALTALIX.Log;
using DALTALIX.Auth;
using DALTALIX.Store;
using Xunit;

namespace Security.Tests.Management
{
    /// <summary>
    /// The data folder of the management tests: a registry of its own (MONO_REGISTRY_PATH, unless
    /// the run already set one) whose Parameters\AppData points the library at a temp folder, and
    /// the library's folders loaded from it, as the command line loads them.
    /// </summary>
    internal static class ManagementEnv
    {
        private static readonly object s_lock = new object();
        private static string s_root;

        public static string Root
        {
            get
            {
                lock (s_lock)
                {
                    if (s_root == null)
                    {
                        s_root = Path.Combine(Path.GetTempPath(), "management-" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(s_root);
                        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")))
                        {
                            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(s_root, "registry"));
                        }
                        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Novell-DALTALIX\Parameters"))
                        {
                            key.SetValue("AppData", Path.Combine(s_root, "data"));
                            key.SetValue("ZENworksLogging", "Always");
                        }
                        // category severities apply as configured (no lower central or minimum level)
                        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Novell-DALTALIX\Log"))
                        {
                            key.SetValue("MinimumLevel", "Always");
                        }
                        Directories.Instance.Load();
                        Service.Directories = Directories.Instance;
                    }
                    return s_root;
                }
            }
        }

        private static bool s_logLoaded;
        private static string s_logPath;
        private static bool s_libraryStarted;

        /// <summary>
        /// The library start of the command line (LocalCommandHandler.Load, Engine): log, common
        /// module handshake, security library, service store access.
        /// </summary>
        public static void StartLibrary()
        {
            LoadLog();
            lock (s_lock)
            {
                if (!s_libraryStarted)
                {
                    Assert.True(CommonModule.Instance.Load(CommonMunge));
                    string reason;
                    Assert.Equal(0, DALTALIX.IOWrapper.Secure.Init(out reason));
                    ServiceStore.AccessTag1 = 1808;
                    ServiceStore.AccessTag2 = 1809;
                    s_libraryStarted = true;
                }
            }
        }

        /// <summary>
        /// The hash of the common module handshake, as its callers compute it.
        /// </summary>
        private static void CommonMunge(Guid[] tokens, out uint rdwHash)
        {
            uint hash = 0;
            foreach (Guid token in tokens)
            {
                byte[] b = token.ToByteArray();
                hash += BitConverter.ToUInt32(b, 0);
                hash -= BitConverter.ToUInt16(b, 4);
                hash |= BitConverter.ToUInt16(b, 6);
                hash += 5;
            }
            rdwHash = hash;
        }

        /// <summary>
        /// The prefix of the log files LogMgr writes for these tests.
        /// </summary>
        public const string LogPrefix = "MgmtTest";

        /// <summary>
        /// LogMgr loaded once, to a file and the console, as Service.Log.
        /// </summary>
        public static void LoadLog()
        {
            string root = Root;
            lock (s_lock)
            {
                if (!s_logLoaded)
                {
                    s_logPath = Service.Directories.LogPath;
                    LogMgr.Instance.Load(LogPrefix, LogMgr.INCLUDE_FILE_LOG | LogMgr.INCLUDE_CONSOLE_LOG, null);
                    // log entries of every sensitivity, as a support configuration does
                    LogMgr.Instance.ApplySettingsDoc("<Log><Sensitivity Value=\"3\"/></Log>");
                    s_logLoaded = true;
                }
                Service.Log = LogMgr.Instance;
            }
        }

        /// <summary>
        /// The text of every log file of these tests (in the log folder of the time LogMgr was
        /// loaded: other tests load the folders again on data folders of their own).
        /// </summary>
        public static string LogText()
        {
            string text = string.Empty;
            foreach (string file in Directory.GetFiles(s_logPath, LogPrefix + "_*.txt"))
            {
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream))
                {
                    text += reader.ReadToEnd();
                }
            }
            return text;
        }

        /// <summary>
        /// Runs the action with the console captured; returns what it printed.
        /// </summary>
        public static string Console(Action action)
        {
            TextWriter old = System.Console.Out;
            StringWriter sw = new StringWriter();
            System.Console.SetOut(sw);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(old);
            }
            return sw.ToString();
        }
    }

    [CollectionDefinition("Management", DisableParallelization = true)]
    public class ManagementCollection
    {
    }
}
