using System;
using System.Collections.Generic;
using System.IO;

namespace Security.Tests.Cleanup
{
    /// <summary>
    /// A folder of its own for one run of the tool: the stand-ins' record, the log folder, and the
    /// environment that AgentCleanup.exe (started by the tool, so inheriting this process's
    /// environment) works in: registry, agent home, program files and windir. Dispose puts the
    /// environment back.
    /// </summary>
    internal sealed class AgentHome : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "cleanuptool-" + Guid.NewGuid().ToString("N"));
        private readonly Dictionary<string, string> m_saved = new Dictionary<string, string>();

        public string Record { get { return Path.Combine(Dir, "record.txt"); } }

        public string AgentLog { get { return Path.Combine(Dir, "Logs", "zcmRemoval.log"); } }

        /// <summary>
        /// The agent's data folder of this test process (the service store lies under it): that of
        /// the management tests, whose registry names it before the library's folders load.
        /// </summary>
        public static readonly string AppData = Path.Combine(Security.Tests.Management.ManagementEnv.Root, "data");

        public AgentHome()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "zen", "bin"));
            Directory.CreateDirectory(Path.Combine(Dir, "reg"));
            Set("CLEANUP_STANDIN_RECORD", Record);
            Set("MONO_REGISTRY_PATH", Path.Combine(Dir, "reg"));
            Set("ZENWORKS_HOME", Path.Combine(Dir, "zen"));
            Set("PROGRAMFILES", Path.Combine(Dir, "pf"));
            Set("windir", Path.Combine(Dir, "win"));
            Set("WIN32STUB_MOVEFILE_LOG", Path.Combine(Dir, "movefile.txt"));
        }

        private void Set(string name, string value)
        {
            m_saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        public void Dispose()
        {
            foreach (var saved in m_saved)
            {
                Environment.SetEnvironmentVariable(saved.Key, saved.Value);
            }
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
