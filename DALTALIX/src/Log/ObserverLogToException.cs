/*
 * The Log body is empty, so entries sent here produce no output. Because SystemOnly is true,
 * Attach would subscribe it to system entries only, and LogMgr's failure report skips it.
 */
using System;

using DALTALIX;

namespace DALTALIX.Log
{
    class ObserverLogToException : ILog
    {
        public ObserverLogToException(ILogger logMgr)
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
        }
    }
}
