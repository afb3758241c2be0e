using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using DALTALIX;
using DALTALIX.Log;
using DALTALIX.Script;
using Xunit;

namespace Security.Tests.Network
{
    /// <summary>
    /// The script host where no Active Scripting engine exists (Mono has no COM).
    /// </summary>
    public class ScriptHostTests
    {
        static ScriptHostTests()
        {
            NetworkTestEnv.Init();
        }

        private sealed class Owner : IScriptingInterface, IScriptTrace
        {
            public readonly List<Exception> Errors = new List<Exception>();

            public ScriptContext Context { get { return ScriptContext.System; } }
            public string ObjectName { get { return "ScriptHostTests"; } }
            public LogCat LCat { get { return LogCat.Script; } }
            public LogCat LCat2 { get { return LogCat.Script; } }
            public eSensitivity Sensitivity { get { return eSensitivity.Low; } }
            public DALTALIXFeature Feature { get { return default(DALTALIXFeature); } }

            public void OnStart(object assocObject) { }
            public void OnLeave(object assocObject) { }
            public void OnTerminate(object assocObject) { }
            public void OnStateChange(object assocObject, eScriptState state) { }
            public void Error(object assocObject, ScriptError error) { }

            public void ParseException(object assocObject, Exception ex)
            {
                lock (Errors)
                {
                    Errors.Add(ex);
                }
            }

            public void Trace(LogSeverity severity, string message) { }
            public void Trace(LogSeverity severity, eSensitivity sensitivity, string message) { }
            public void Trace(ILogSource source, LogSeverity severity, string format, params object[] args) { }
        }

        [Fact]
        public void RunEndsWithTheEngineErrorWhenNoEngineCanBeCreated()
        {
            Owner owner = new Owner();
            ActiveHostThread host = new ActiveHostThread(null, owner, "script-1", ScriptLanguage.VBScript, new List<ScriptVariable>());
            host.Text = "x = 1";
            host.XmlReason = string.Empty;

            host.Start(owner, null, null, null);
            Stopwatch wait = Stopwatch.StartNew();
            while (host.IsRunning() && wait.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(20);
            }

            Assert.False(host.IsRunning());
            Assert.IsType<COMException>(Assert.Single(owner.Errors));
            Assert.Equal(1, host.ErrorCount);
        }
    }
}
