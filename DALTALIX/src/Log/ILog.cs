/*
 * An observer that receives entries from an ILogger through Log, and keeps the last write failure
 * and its time until ClearException is called.
 */
using System;

namespace DALTALIX.Log
{
    public interface ILog
    {
        bool SystemOnly
        {
            get;
        }
        DateTime LastWriteException
        {
            get;
        }
        Exception WriteException
        {
            get;
        }
        void ClearException();

        bool DisplayHeader
        {
            get;
            set;
        }
        void Log(ILogger sender, LogEventArgs e);
    }
}
