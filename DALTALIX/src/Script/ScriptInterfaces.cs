/*
 * What the script host needs from the agent that runs it: the owner that hears the script's
 * state changes and errors (IScriptingInterface), the sink behind the script object Storage, and
 * the trace log. ActiveHostThread.Start takes them with the Query and Action sinks
 * (ScriptRequestInterfaces.cs).
 */
using System;
using System.Collections.Generic;
using DALTALIX.Event;
using DALTALIX.Log;

namespace DALTALIX.Script
{
    public interface IScriptingInterface : IEventProducer
    {
        /// <summary>
        /// The context the script runs in; the default for calls that name none.
        /// </summary>
        ScriptContext Context { get; }

        void OnStart(object assocObject);
        void OnLeave(object assocObject);
        void OnTerminate(object assocObject);
        void OnStateChange(object assocObject, eScriptState state);
        void Error(object assocObject, ScriptError error);
        void ParseException(object assocObject, Exception ex);
    }

    public interface IScriptTrace
    {
        void Trace(LogSeverity severity, string message);
        void Trace(LogSeverity severity, eSensitivity sensitivity, string message);
        void Trace(ILogSource source, LogSeverity severity, string format, params object[] args);
    }

    public interface IScriptStorage
    {
        bool NameValueExists(string tag);
        string GetNameValue(string tag);
        int SetNameValue(string tag, string value);
        void ClearNameValue(string tag);

        bool PersistStringExists(string tag);
        string GetPersistString(string tag);
        int SetPersistString(string tag, string value);
        void ClearPersistString(string tag);
    }
}
