/*
 * The two folders the cleanup tool works with: the folder of its own executable, where the scripts
 * and AgentCleanup.exe it runs sit beside it, and the log folder that a run chooses.
 */
using System;
using System.IO;

namespace Novell.Zenworks.ZeUtil
{
    /// <summary>
    /// Folder paths shared by the window, the unattended run and the log.
    /// </summary>
    public static class Paths
    {
        private static string m_logFolder;

        /// <summary>
        /// The folder of the tool's own executable. It is taken from this assembly's code base, so
        /// it is right under Mono too, where the process module is the runtime itself.
        /// </summary>
        public static string ExePath
        {
            get
            {
                return Path.GetDirectoryName(new Uri(typeof(Paths).Assembly.CodeBase).LocalPath);
            }
        }

        /// <summary>
        /// The folder the log is written to; until a run sets it, the Logs folder beside the
        /// executable.
        /// </summary>
        public static string LogFolder
        {
            get
            {
                return m_logFolder ?? Path.Combine(ExePath, "Logs");
            }
            set
            {
                m_logFolder = value;
            }
        }
    }
}
