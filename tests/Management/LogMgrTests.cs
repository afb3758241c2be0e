using System;
using System.IO;
using DALTALIX;
using DALTALIX.Log;
using Xunit;

namespace Security.Tests.Management
{
    [Collection("Management")]
    public class LogMgrTests
    {
        [Fact]
        public void WritesToRollingFileAndConsoleAtConfiguredSeverity()
        {
            string mark = Guid.NewGuid().ToString("N");
            string console = ManagementEnv.Console(() =>
            {
                ManagementEnv.LoadLog();
                LogMgr.Instance.SetSeverity(LogCat.Commands, LogSeverity.Warning);
                LogMgr.Instance.MaxLogFiles = 100;
                LogMgr.Instance.MaxLogSize = 4096;
                LogMgr.Instance.Write(LogSeverity.Info, LogCat.Commands, "below {0}", mark);
                for (int i = 0; i < 20; i++)
                {
                    LogMgr.Instance.Write(LogSeverity.Error, LogCat.Commands, "entry{0} {1} {2}", i, mark, new string('x', 100));
                }
            });

            Assert.Contains("entry19 " + mark, console);
            Assert.DoesNotContain("below " + mark, console);
            Assert.True(Directory.GetFiles(Service.Directories.LogPath, ManagementEnv.LogPrefix + "_*.txt").Length >= 2);
            string log = ManagementEnv.LogText();
            Assert.Contains("entry0 " + mark, log);
            Assert.Contains("entry19 " + mark, log);
            Assert.DoesNotContain("below " + mark, log);
        }
    }
}
