using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using DALTALIX.Management;
using Xunit;

namespace Security.Tests.Hosts
{
    /// <summary>
    /// The service host as a process (mono AgentMain.exe -console): it starts the engine, serves
    /// management commands over IPC, and stops when told to.
    /// </summary>
    public class AgentMainTests
    {
        [Fact]
        public void ServiceStartsWritesItsChannelAndStops()
        {
            using (var run = new HostRun())
            {
                string guid = run.StartService();
                Assert.Equal(guid, run.Value(HostRun.BaseKey, "portal"));
                Assert.Equal(0, run.StopService());
                Assert.Contains("Engine started", run.Logs);
                Assert.Contains("Engine unloaded", run.Logs);
            }
        }

        [Fact]
        public void AdminCommandRunsInTheService()
        {
            using (var run = new HostRun())
            {
                run.StartService();
                Assert.Equal(0, run.Admin("comment", "through", "ipc"));
                run.StopService();
                Assert.Contains("executing: comment through ipc", run.Logs);
                Assert.Contains("Cmd: through ipc", run.Logs);
            }
        }

        [Fact]
        public void AdminCommandWithABadSecurityTokenIsRefusedByTheService()
        {
            using (var run = new HostRun())
            {
                run.StartService();
                Assert.Equal(DALTALIX.Error.SecurityFailure & 0xFF, run.Admin("vup", "bad", "secret"));
                run.StopService();
                Assert.Contains("Finalized management, CommandExecutedByComputerUser", run.Logs);
            }
        }

        [Fact]
        public void CommandWithAWrongTokenIsRefused()
        {
            using (var run = new HostRun())
            {
                string guid = run.StartService();
                // IpcClientChannel (System.Runtime.Remoting), by name
                var channel = (IChannel)Activator.CreateInstance(Type.GetType("System.Runtime.Remoting.Channels.Ipc.IpcClientChannel, System.Runtime.Remoting, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"),
                    new Hashtable { { "name", Guid.NewGuid().ToString("N") } }, null);
                ChannelServices.RegisterChannel(channel, false);
                try
                {
                    var cmdLine = (CmdLine)Activator.GetObject(typeof(CmdLine), "ipc://" + new Guid(guid).ToString("N") + "/" + CmdLine.UriName);
                    Assert.Equal(1, cmdLine.Command("nobody", 1u, new[] { "comment", "refused" }));
                }
                finally
                {
                    ChannelServices.UnregisterChannel(channel);
                }
                run.StopService();
            }
        }
    }
}
