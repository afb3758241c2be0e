/*
 * Writes system entries to the Windows event log. Being system-only, it is subscribed by LogMgr to
 * SystemLog and sees only entries flagged SystemEvent. Failures are recorded and passed back to
 * the sender, as in the other observers.
 */
using System;
using System.Diagnostics;

using DALTALIX;

namespace DALTALIX.Log
{
    class ObserverLogToEventlog : ILog
    {
        /// <summary>
        /// Opened on the local machine (".") with log and source names taken from the resources.
        /// </summary>
        EventLog mEventLog = new EventLog(DALTALIX.Base.Properties.Resources.Event_Log_Name,
                                              ".", DALTALIX.Base.Properties.Resources.Event_Log_Source_Name);

        public ObserverLogToEventlog(ILogger logMgr)
        {
            ClearException();
        }
        #region Additional Traits

        public bool SystemOnly { get { return true; } }

        public DateTime LastWriteException { get; private set; }

        public Exception WriteException { get; private set; }

        public void ClearException()
        {
            LastWriteException = DateTime.MinValue;
            WriteException = null;
        }

        public bool DisplayHeader { get; set; }

        #endregion

        public void Log(ILogger sender, LogEventArgs e)
        {
            EventLogEntryType type;
            // Severities below Warning, plus Alert and Emergency, become Information; those from
            // Warning up to below Error become Warning; all others become Error.
            if (e.Severity < LogSeverity.Warning || e.Severity == LogSeverity.Alert || e.Severity == LogSeverity.Emergency)
                type = EventLogEntryType.Information;
            else if (e.Severity < LogSeverity.Error)
                type = EventLogEntryType.Warning;
            else
                type = EventLogEntryType.Error;

            try
            {
                mEventLog.WriteEntry(e.ToString(), type);
            }
            catch (Exception ex)
            {
                LastWriteException = DateTime.Now;
                WriteException = ex;
                sender.LogException(this);
            }
        }
    }
}
