using System;
using DALTALIX;
using DALTALIX.Engine.Management;
using DALTALIX.Log;
using Xunit;

namespace Security.Tests.Management
{
    [Collection("Management")]
    public class LocalCommandHandlerTests
    {
        [Fact]
        public void QuestionMarkPrintsTheCommandHelp()
        {
            ManagementEnv.LoadLog();
            Service.ProcessType = ProcessTypeID.Engine;
            int result = -1;
            string output = ManagementEnv.Console(() =>
            {
                result = LocalCommandHandler.ProcessCommandLine(new[] { "?" }, ProcessTypeID.Management);
            });

            Assert.Equal(0, result);
            Assert.Contains("   ?" + Environment.NewLine, output);
            Assert.Contains("   comment" + Environment.NewLine, output);
            Assert.Contains("   cleanupValidate" + Environment.NewLine, output);
        }

        [Fact]
        public void CommentIsLogged()
        {
            ManagementEnv.LoadLog();
            LogMgr.Instance.SetSeverity(LogCat.Test, LogSeverity.Info);
            Service.ProcessType = ProcessTypeID.Management;
            string mark = Guid.NewGuid().ToString("N");

            int result = LocalCommandHandler.ProcessCommandLine(new[] { "comment", "hello", mark }, ProcessTypeID.Management);

            Assert.Equal(0, result);
            Assert.Contains("Cmd: hello " + mark, ManagementEnv.LogText());
        }
    }
}
