/*
 * Defines the central logger and the objects that feed it. Each entry is tagged with a severity,
 * one or two categories and a sensitivity. The caller gives these directly or passes an ILogSource
 * that carries its own categories and sensitivity. Severity and SetSeverity read and change the
 * level for each category. IsLogable lets a caller test whether an entry would be written before
 * building it. Entries go to ILog observers added with Attach and removed with Detach.
 */
using System;
using System.Xml;

namespace DALTALIX.Log
{
    public interface ILogger
    {
        /// <summary>
        /// Returns the severity configured for a single category, the one that SetSeverity changes.
        /// </summary>
        LogSeverity Severity(LogCat cat);
        void SetSeverity(LogCat cat, LogSeverity severity);
        LogSeverity ZENworksLogging
        {
            get;
        }
        LogSeverity MinimumLoggingLevel
        {
            get;
        }
        bool DBGTraceLogging
        {
            get;
            set;
        }
        string CategoryName(LogCat cat);
        void SettingsDoc(out XmlDocument doc);
        eSensitivity Sensitivity
        {
            get;
        }

        string Header
        {
            get;
        }
        /// <summary>
        /// The defaults leave the second category as None and the sensitivity as publicEvent, so a
        /// short call asks about public entries in one category.
        /// </summary>
        bool IsLogable(LogSeverity severity, LogCat category1, LogCat category2 = LogCat.None, eSensitivity sensitive = eSensitivity.publicEvent);
        /// <summary>
        /// These overloads carry a raw byte buffer alongside the formatted message.
        /// </summary>
        void WriteBuffer(LogSeverity severity, LogCat category, eSensitivity sensitivity, byte[] buffer, string format, params object[] arg);
        void WriteBuffer(LogSeverity severity, ILogSource source, eSensitivity sensitivity, byte[] buffer, string format, params object[] arg);
        /// <summary>
        /// Each overload pairs a format string with its arguments. The LogCat forms and the
        /// ILogSource forms otherwise take the same optional sensitivity and exception.
        /// </summary>
        void Write(LogSeverity severity, LogCat category, string message, params object[] messageArgs);
        void Write(LogSeverity severity, LogCat category, Exception exception, string message, params object[] messageArgs);
        void Write(LogSeverity severity, LogCat category, eSensitivity sensitivity, string message, params object[] messageArgs);
        void Write(LogSeverity severity, LogCat category, eSensitivity sensitivity, Exception exception, string message, params object[] messageArgs);
        void Write(LogSeverity severity, ILogSource source, string message, params object[] messageArgs);
        void Write(LogSeverity severity, ILogSource source, Exception exception, string message, params object[] messageArgs);
        void Write(LogSeverity severity, ILogSource source, eSensitivity sensitivity, string message, params object[] messageArgs);
        void Write(LogSeverity severity, ILogSource source, eSensitivity sensitivity, Exception exception, string message, params object[] messageArgs);
        void Write(LogEventArgs e);
        /// <summary>
        /// SystemWrite repeats the same eight overloads as Write under a separate name.
        /// </summary>
        void SystemWrite(LogSeverity severity, LogCat category, string message, params object[] messageArgs);
        void SystemWrite(LogSeverity severity, LogCat category, Exception exception, string message, params object[] messageArgs);
        void SystemWrite(LogSeverity severity, LogCat category, eSensitivity sensitivity, string message, params object[] messageArgs);
        void SystemWrite(LogSeverity severity, LogCat category, eSensitivity sensitivity, Exception exception, string message, params object[] messageArgs);
        void SystemWrite(LogSeverity severity, ILogSource source, string message, params object[] messageArgs);
        void SystemWrite(LogSeverity severity, ILogSource source, Exception exception, string message, params object[] messageArgs);
        void SystemWrite(LogSeverity severity, ILogSource source, eSensitivity sensitivity, string message, params object[] messageArgs);
        void SystemWrite(LogSeverity severity, ILogSource source, eSensitivity sensitivity, Exception exception, string message, params object[] messageArgs);
        void Attach(ILog observer);
        void Detach(ILog observer);
        void LogException(ILog observer);
    }
}

namespace DALTALIX
{
    /// <summary>
    /// Lets an object describe itself to the logger with a name, a primary and a secondary
    /// category, and the sensitivity of what it logs.
    /// </summary>
    public interface ILogSource
    {
        string ObjectName
        {
            get;
        }
        DALTALIX.Log.LogCat LCat
        {
            get;
        }
        DALTALIX.Log.LogCat LCat2
        {
            get;
        }
        eSensitivity Sensitivity
        {
            get;
        }
    }
}
