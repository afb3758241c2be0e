/*
 * A named worker thread of the library. The constructor that takes a body starts the thread at
 * once; the body gets the component manager, its owner and this object, and watches Stop and
 * Pause to know when to end or wait. The constructor that takes only a name stands for the thread
 * that makes it, so that work done inline can be handed the same Stop and Pause flags. Every live
 * thread is listed by its managed thread id, so LookupThread can name the thread behind an id;
 * StartOp and EndOp record what the thread is doing at the moment.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using DALTALIX.Log;

namespace DALTALIX
{
	public class DALTALIXThread
	{
		/// <summary>
		/// The body of a thread.
		/// </summary>
		public delegate void ThreadStart(ComponentManagerAbstract mgr, object obj, DALTALIXThread daltalixThread);

		#region Constructors
		/// <summary>
		/// Stands for the calling thread under the given name; nothing is started.
		/// </summary>
		public DALTALIXThread(string name)
		{
			Name = name;
			LCat = LogCat.Threads;
			m_thread = Thread.CurrentThread;
			ThreadId = m_thread.ManagedThreadId;
		}

		public DALTALIXThread(string name, ComponentManagerAbstract mgr, object owner, ThreadStart start)
			: this(name, mgr, owner, start, false, true, false)
		{
		}

		/// <summary>
		/// Starts the thread. queueThread marks a thread that serves a queue for as long as the
		/// process runs; background threads do not keep the process alive; startPaused leaves Pause
		/// set, so the body waits until it is cleared.
		/// </summary>
		public DALTALIXThread(string name, ComponentManagerAbstract mgr, object owner, ThreadStart start, bool queueThread, bool background, bool startPaused)
		{
			Name = name;
			Manager = mgr;
			Owner = owner;
			QueueThread = queueThread;
			Pause = startPaused;
			LCat = LogCat.Threads;
			m_start = start;

			m_thread = new Thread(Run);
			m_thread.IsBackground = background;
			m_thread.Name = name;
			ThreadId = m_thread.ManagedThreadId;
			lock (g_threads)
			{
				g_threads[ThreadId] = this;
			}
			m_thread.Start();
		}
		#endregion

		#region Properties
		public string Name { get; private set; }
		public int ThreadId { get; private set; }
		public ComponentManagerAbstract Manager { get; private set; }
		public object Owner { get; private set; }
		public bool QueueThread { get; private set; }
		public LogCat LCat { get; set; }

		/// <summary>
		/// Asks the body to end; the body reads it between pieces of work.
		/// </summary>
		public bool Stop
		{
			get { return m_stop; }
			set { m_stop = value; }
		}

		public bool Pause
		{
			get { return m_pause; }
			set { m_pause = value; }
		}

		public Thread Thread { get { return m_thread; } }

		/// <summary>
		/// The same thread, under the name the event queues use.
		/// </summary>
		public Thread thread { get { return m_thread; } }

		public bool IsAlive { get { return m_thread != null && m_thread.IsAlive; } }

		/// <summary>
		/// What the thread is doing now (null between operations), and since when.
		/// </summary>
		public string Operation { get; private set; }
		public string OperationDetail { get; private set; }
		public DateTime OperationStart { get; private set; }
		#endregion

		#region Operations
		public void StartOp(string operation, string detail)
		{
			Operation = operation;
			OperationDetail = detail;
			OperationStart = DateTime.Now;
		}

		public void EndOp()
		{
			Operation = null;
			OperationDetail = null;
		}

		/// <summary>
		/// Waits for the thread to end, at most timeout milliseconds; true when it has ended.
		/// </summary>
		public bool Join(int timeout)
		{
			if (m_thread == null || m_thread == Thread.CurrentThread)
				return true;
			return m_thread.Join(timeout);
		}

		/// <summary>
		/// The live thread with this managed thread id, or null.
		/// </summary>
		public static DALTALIXThread LookupThread(int threadId)
		{
			lock (g_threads)
			{
				DALTALIXThread thread;
				g_threads.TryGetValue(threadId, out thread);
				return thread;
			}
		}
		#endregion

		void Run()
		{
			Thread.CurrentThread.FixCultureDatePatternForLogging();
			try
			{
				m_start(Manager, Owner, this);
			}
			catch (ThreadAbortException e)
			{
				e.DoNothing();
			}
			catch (Exception e)
			{
				if (Service.Log != null)
					Service.Log.Write(LogSeverity.Error, LCat, e, "Thread {0} ended by an exception", Name);
			}
			finally
			{
				lock (g_threads)
				{
					g_threads.Remove(ThreadId);
				}
			}
		}

		readonly Thread m_thread;
		readonly ThreadStart m_start;
		volatile bool m_stop;
		volatile bool m_pause;

		static readonly Dictionary<int, DALTALIXThread> g_threads = new Dictionary<int, DALTALIXThread>();
	}
}
