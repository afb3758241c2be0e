/*
 * The command table behind Service.Management. Command handlers register their CmdLineItem lists
 * here and Execute runs the first registered entry whose name matches argv[0] and whose flags fit
 * the way the command arrived (Local, Session, StandAlone, LocalOnly, or Original for a command
 * that reached the service over IPC, which runs the Remote entries).
 */
using System;
using System.Collections.Generic;
using DALTALIX.Log;

namespace DALTALIX.Engine.Management
{
    /// <summary>
    /// Registered command line items of this process.
    /// </summary>
    public sealed class Commands : IManagement
    {
        #region member variables
        private object m_monitor = new object();
        private object m_executeLock = new object();
        private List<CmdLineItem> m_commands = new List<CmdLineItem>();
        #endregion

        #region InitSingleton
        public static Commands Instance { get { return Singleton<Commands>.Instance; } }

        private Commands()
        {
        }
        #endregion

        /// <summary>
        /// Starts with an empty table.
        /// </summary>
        /// <param name="service">true when loaded inside the service (the table is the same)</param>
        public bool Load(bool service)
        {
            lock (m_monitor)
            {
                m_commands.Clear();
            }
            return true;
        }

        public void Unload()
        {
            lock (m_monitor)
            {
                m_commands.Clear();
            }
        }

        /// <summary>
        /// A copy of the registered items; the caller may sort it.
        /// </summary>
        public List<CmdLineItem> List()
        {
            lock (m_monitor)
            {
                return new List<CmdLineItem>(m_commands);
            }
        }

        /// <summary>
        /// Name of an operation file in the store: prefix, number and extension, e.g. NPOP12.xml.
        /// </summary>
        public static string OperationFileName(string prefix, int number, string extension)
        {
            return string.Format("{0}{1}.{2}", prefix, number, extension);
        }

        #region IManagement Members

        public void Register(CmdLineItem[] items)
        {
            if (items == null)
            {
                return;
            }

            lock (m_monitor)
            {
                m_commands.AddRange(items);
            }
        }

        public void Unregister(CmdLineItem[] items)
        {
            if (items == null)
            {
                return;
            }

            lock (m_monitor)
            {
                foreach (CmdLineItem item in items)
                {
                    m_commands.Remove(item);
                }
            }
        }

        public bool HasCommand(CmdFlags flags, string command)
        {
            return Find(flags, command) != null;
        }

        /// <summary>
        /// Runs the handler of the first entry that fits; NotFound when none does.
        /// </summary>
        public int Execute(CmdFlags flags, string[] argv)
        {
            if (argv == null || argv.Length == 0)
            {
                return (int)Error.InvalidParameter;
            }

            string command = (argv[0] ?? "").TrimStart(new char[] { '-', '/' });
            CmdLineItem item = Find(flags, command);
            if (item == null)
            {
                return (int)Error.NotFound;
            }

            if (item.OutsideLock)
            {
                return item.Handler(argv);
            }

            lock (m_executeLock)
            {
                return item.Handler(argv);
            }
        }

        /// <summary>
        /// The token is the installer's security token kept in the settings (ISAT); resetISAT
        /// makes a matching token single use.
        /// </summary>
        public bool VerifySecurityToken(string token, bool resetISAT)
        {
            string isat = Service.Settings.ISAT;
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(isat))
            {
                return false;
            }

            if (string.Compare(isat, token, true) != 0)
            {
                return false;
            }

            if (resetISAT)
            {
                Service.Settings.ISAT = string.Empty;
                Service.Settings.Write(null);
            }

            return true;
        }

        #endregion

        /// <summary>
        /// A command from IPC (Original) runs the entries meant for the service (Remote).
        /// </summary>
        private CmdLineItem Find(CmdFlags flags, string command)
        {
            if ((flags & CmdFlags.Original) == CmdFlags.Original)
            {
                flags = (flags & ~CmdFlags.Original) | CmdFlags.Remote;
            }

            lock (m_monitor)
            {
                foreach (CmdLineItem item in m_commands)
                {
                    if (item.Handler != null
                        && (item.Flags & flags) != 0
                        && string.Compare(item.Command, command, true) == 0)
                    {
                        return item;
                    }
                }
            }

            return null;
        }
    }
}
