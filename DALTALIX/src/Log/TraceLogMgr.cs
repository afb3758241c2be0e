/*
 * Sends log entries to System.Diagnostics.Trace. TraceLogMgr installs ObserverLogToTrace as its
 * writer before loading registry settings. The observer writes each entry only while the sender's
 * DBGTraceLogging is on, and it records any write failure and reports it back through
 * LogException.
 */
using System;

namespace DALTALIX.Log
{

	/// <summary>
	/// Debug (TRACE) Logger.
	/// </summary>
	public sealed class TraceLogMgr : LogManagerBase
	{
		public TraceLogMgr()
		{
			m_logger = new ObserverLogToTrace(this);
			ReadRegistry();
		}

		public override string ObjectName
		{
			get { return "Trace Log Manager"; }
		}
	}	// class TraceLogMgr

	public class ObserverLogToTrace : ILog
	{
		/// <summary>
		/// logMgr is not kept; the sender arrives with each Log call.
		/// </summary>
		public ObserverLogToTrace(ILogger logMgr)
		{
			ClearException();
		}

		public bool SystemOnly
		{
			get { return false; }
		}

		public DateTime LastWriteException
		{
			get;
			private set;
		}

		public Exception WriteException
		{
			get;
			private set;
		}

		public void ClearException()
		{
			LastWriteException = DateTime.MinValue;
			WriteException = null;
		}

		public bool DisplayHeader
		{
			get;
			set;
		}

		public void Log(ILogger sender, LogEventArgs e)
		{
			if (sender.DBGTraceLogging == true)
			{
				try
				{
					System.Diagnostics.Trace.WriteLine(e.ToString());
				}
				catch (Exception x)
				{
					LastWriteException = DateTime.Now;
					WriteException = x;
					sender.LogException(this);
				}
			}
		}
	}	// class ObserverLogToTrace
} // namespace DALTALIX.Log
