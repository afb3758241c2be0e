using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Security.Tests.AgentCleanup
{
    /// <summary>
    /// One run of AgentCleanup.exe under mono in a folder of its own: its own registry, agent
    /// home, program files, windir, working folder, log and MoveFileEx record; stdin closed at once.
    /// </summary>
    public sealed class AgentRun : RegistryFolder, IDisposable
    {
        public string Home { get { return Path.Combine(Dir, "zen"); } }
        public string Cwd { get { return Path.Combine(Dir, "cwd"); } }
        public string LogFile { get { return Path.Combine(Dir, "log.txt"); } }
        public string Log { get { return File.Exists(LogFile) ? File.ReadAllText(LogFile) : null; } }
        public string Stdout;
        public int ExitCode;

        public AgentRun() : base("agentcleanup-")
        {
            Directory.CreateDirectory(Path.Combine(Home, "bin"));
            Directory.CreateDirectory(Cwd);
        }

        /// <summary>Writes an executable #!/bin/sh script.</summary>
        public void Script(string path, string body)
        {
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "755 \"" + path + "\"").WaitForExit();
        }

        public AgentRun Run(params string[] args)
        {
            return RunAs(null, args);
        }

        /// <summary>Runs mono AgentCleanup.exe args, through runuser as user when given.</summary>
        public AgentRun RunAs(string user, params string[] args)
        {
            string exe = Path.Combine(Path.GetDirectoryName(new Uri(typeof(AgentRun).Assembly.CodeBase).LocalPath), "AgentCleanup.exe");
            string line = string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\""));
            var info = user == null ? new ProcessStartInfo("mono", line) : new ProcessStartInfo("runuser", "-u " + user + " -- mono " + line);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardInput = true;
            info.WorkingDirectory = Cwd;
            info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "reg");
            info.Environment["ZENWORKS_HOME"] = Home;
            info.Environment["PROGRAMFILES"] = Path.Combine(Dir, "pf");
            info.Environment["windir"] = Path.Combine(Dir, "win");
            info.Environment["WIN32STUB_MOVEFILE_LOG"] = Path.Combine(Dir, "movefile.txt");
            info.Environment.Remove("PROCESSOR_ARCHITECTURE");
            info.Environment.Remove("DISPLAY");
            using (Process p = Process.Start(info))
            {
                p.StandardInput.Close();
                Stdout = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(120000))
                {
                    p.Kill();
                }
                ExitCode = p.ExitCode;
            }
            return this;
        }

        public void Dispose()
        {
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
