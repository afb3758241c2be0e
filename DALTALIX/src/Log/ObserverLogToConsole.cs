/*
 * Writes each entry's text to standard output. Because it is not system-only, LogMgr subscribes it
 * to ordinary entries. A write failure is stored in LastWriteException and WriteException and
 * passed back to the sender, which reports it through the other observers.
 */
using System;

using DALTALIX;

namespace DALTALIX.Log
{
    class ObserverLogToConsole : ILog
    {
        public ObserverLogToConsole(ILogger logMgr)
        {
            ClearException();
        }
        #region Additional Traits

        public bool SystemOnly { get { return false; } }
        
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
            try
            {
                Console.WriteLine(e.ToString());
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
