using System.IO;
using DALTALIX;
using Xunit;

namespace Security.Tests.Hosts
{
    /// <summary>
    /// The admin command line as a process (mono RemoteAdmin.exe), with no service running: each
    /// command falls back to running stand-alone.
    /// </summary>
    public class RemoteAdminTests
    {
        [Fact]
        public void HelpListsTheCommands()
        {
            using (var run = new HostRun())
            {
                string stdout;
                Assert.Equal(0, run.Admin(out stdout, "?"));
                Assert.Contains("comment", stdout);
            }
        }

        [Fact]
        public void CommentIsLoggedStandAlone()
        {
            using (var run = new HostRun())
            {
                Assert.Equal(0, run.Admin("comment", "hello", "there"));
                Assert.Contains("Executing command in user space (after attempting service)", run.Logs);
                Assert.Contains("Cmd: hello there", run.Logs);
            }
        }

        [Fact]
        public void HupWithoutUninstallPasswordIsInvalidFunction()
        {
            using (var run = new HostRun())
            {
                Assert.Equal(Error.InvalidFunction, run.Admin("hup", "Development"));
            }
        }

        [Fact]
        public void VupWithABadTokenIsRefused()
        {
            using (var run = new HostRun())
            {
                Assert.Equal(Error.SecurityFailure & 0xFF, run.Admin("vup", "bad", "secret"));
            }
        }

        [Fact]
        public void CsdEnabledIsUnsetOnANewMachine()
        {
            using (var run = new HostRun())
            {
                // -1 (not set); a process exit code keeps its low 8 bits here
                Assert.Equal(-1 & 0xFF, run.Admin("csdEnabled", "Development"));
            }
        }

        [Fact]
        public void UnknownCommandIsNotFound()
        {
            using (var run = new HostRun())
            {
                // NotFound (1168); a process exit code keeps its low 8 bits here
                Assert.Equal(1168 & 0xFF, run.Admin("noSuchCommand"));
            }
        }

        [Fact]
        public void ReportWithoutFileIsInvalidParameter()
        {
            using (var run = new HostRun())
            {
                Assert.Equal(87, run.Admin("report", "usb"));
            }
        }

        [Fact]
        public void ReportOfAnUnknownKindIsNotFound()
        {
            using (var run = new HostRun())
            {
                Assert.Equal(1168 & 0xFF, run.Admin("report", "printers", "File=" + Path.Combine(run.Dir, "p.xml")));
            }
        }

        [Fact]
        public void UsbReportIsWrittenThroughTheEngineAssembly()
        {
            using (var run = new HostRun())
            {
                string file = Path.Combine(run.Dir, "usb.xml");
                Assert.Equal(0, run.Admin("report", "usb", "File=" + file));
                Assert.Contains("ESMReportGroup", File.ReadAllText(file));
            }
        }
    }
}
