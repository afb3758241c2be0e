using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Security.Tests.Hosts
{
    /// <summary>
    /// A machine of its own for the programs RemoteAdmin.exe and AgentMain.exe run under mono: a
    /// registry whose Parameters\AppData points at a data folder, both in a temp folder.
    /// </summary>
    public sealed class HostRun : RegistryFolder, IDisposable
    {
        public const string BaseKey = @"SOFTWARE\Novell-DALTALIX";
        public string Data { get { return Path.Combine(Dir, "data"); } }
        private Process m_service;

        public HostRun() : base("hosts-")
        {
            Key(BaseKey + @"\Parameters", "AppData", Data);
        }

        /// <summary>All the log files of the data folder, one after the other.</summary>
        public string Logs
        {
            get
            {
                string dir = Path.Combine(Data, "Logs");
                return Directory.Exists(dir) ? string.Concat(Directory.GetFiles(dir).OrderBy(f => f).Select(File.ReadAllText)) : string.Empty;
            }
        }

        private Process Start(string exe, string[] args)
        {
            string path = Path.Combine(Path.GetDirectoryName(new Uri(typeof(HostRun).Assembly.CodeBase).LocalPath), exe);
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { path }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Dir
            };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "reg");
            return Process.Start(info);
        }

        /// <summary>Runs mono RemoteAdmin.exe args; the exit code, and the output in stdout.</summary>
        public int Admin(out string stdout, params string[] args)
        {
            using (Process p = Start("RemoteAdmin.exe", args))
            {
                p.StandardInput.Close();
                var err = p.StandardError.ReadToEndAsync();
                stdout = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(120000))
                {
                    p.Kill();
                    throw new TimeoutException("RemoteAdmin " + string.Join(" ", args));
                }
                stdout += err.Result;
                return p.ExitCode;
            }
        }

        public int Admin(params string[] args)
        {
            string stdout;
            return Admin(out stdout, args);
        }

        /// <summary>
        /// Starts mono AgentMain.exe -console and waits until it has written its management GUID.
        /// </summary>
        public string StartService()
        {
            m_service = Start("AgentMain.exe", new[] { "-console" });
            for (int i = 0; i < 600 && !m_service.HasExited; i++)
            {
                string guid = Value(BaseKey, "management");
                if (guid != null)
                {
                    return guid;
                }
                Thread.Sleep(100);
            }
            throw new InvalidOperationException("service did not start: " + m_service.StandardOutput.ReadToEnd() + m_service.StandardError.ReadToEnd());
        }

        /// <summary>Ends the console service with a line on its input; its exit code.</summary>
        public int StopService()
        {
            m_service.StandardInput.WriteLine();
            m_service.StandardInput.Close();
            if (!m_service.WaitForExit(60000))
            {
                m_service.Kill();
                throw new TimeoutException("service did not stop");
            }
            int code = m_service.ExitCode;
            m_service.Dispose();
            m_service = null;
            return code;
        }

        public void Dispose()
        {
            if (m_service != null)
            {
                try { m_service.Kill(); } catch (InvalidOperationException) { }
                m_service.Dispose();
            }
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
