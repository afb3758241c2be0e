/*
 * Wraps a Mutex and a ReaderWriterLockSlim in disposable objects that take the lock in their
 * constructor and give it up in Dispose, logging each step under the locks category. They are
 * meant for using blocks. The finalizers only mark the object disposed and never release, because
 * both kinds of lock belong to the thread that took them and a finalizer runs on another thread.
 * WriteLock can also downgrade to a read lock, and it then remembers which exits it owes.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace DALTALIX
{
	public class Lock : IDisposable
	{
		bool mDisposed;

		public bool Acquired { get; private set; }

		private Mutex mMutex;
		private string mName;

		public Lock(Mutex mutex, string name, int timeout = -1)
		{
			mMutex = mutex;
			mName = name;

			bool isAbandoned = false;
			try
			{
				Service.Log.Write(Log.LogSeverity.Debug, Log.LogCat.LOG_LOCKS, "Attempting to acquire mutex '{0}' with timeout {1}, Stack trace:\r\n{2}", mName, timeout, CleanStack(System.Environment.StackTrace));
				// A timeout of -1 waits forever. A finite timeout that expires leaves Acquired
				// false, and Dispose then releases nothing.
				Acquired = mMutex.WaitOne(timeout);
			}
			catch (AbandonedMutexException)
			{
				// if the mutex is abandoned, we've still acquired it. this means we have to release it.
				Acquired = true;
				isAbandoned = true;
			}
			Service.Log.Write(Log.LogSeverity.Debug, Log.LogCat.LOG_LOCKS, "Did {0}acquire {1}mutex '{2}'", Acquired ? "" : "not ", isAbandoned ? "abandoned " : "", mName);
		}

		/// <summary>
		/// Environment.StackTrace begins with its own frames and then this constructor. Cutting
		/// after the first line that names the class makes the logged trace start at the caller.
		/// The searches for "\r\n" rely on CRLF line breaks.
		/// </summary>
		private string CleanStack(string stack)
		{
			// remove from the stack trace all the stuff up to the constructor for this class
			stack = stack.Substring(stack.IndexOf("\r\n", stack.IndexOf("DALTALIX.Lock")) + Environment.NewLine.Length);

			// cut off any trailing framework calls, keep only product and user server code references
			int endOfStackIndex = stack.IndexOf("\r\n   at System.");
			if (endOfStackIndex > 0)
				stack = stack.Substring(0, endOfStackIndex);
			endOfStackIndex = stack.IndexOf("\r\n   at Novell.");
			if (endOfStackIndex > 0)
				stack = stack.Substring(0, endOfStackIndex);

			return stack;
		}

		~Lock()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			// Only an explicit Dispose of an acquired lock releases it. Clearing Acquired and
			// mMutex makes a second Dispose do nothing.
			if (disposing && !mDisposed && Acquired)
			{
				if (null != mMutex)
				{
					Acquired = false;
					mMutex.ReleaseMutex();
					Service.Log.Write(Log.LogSeverity.Debug, Log.LogCat.LOG_LOCKS, "Released mutex '{0}'", mName);
				}
			}

			mDisposed = true;
			mMutex = null;
		}
	}

	/// <summary>
	/// Base class for help w/ slim read-writer locks.
	/// </summary>
	public abstract class RWLock :
		IDisposable
	{
		bool mDisposed;

		protected abstract void AcquireLock();
		protected abstract void ReleaseLock();

		/// <summary>
		/// Create a lock.
		/// </summary>
		protected RWLock(ReaderWriterLockSlim rwlock)
		{
			mLock = rwlock;
			// The abstract AcquireLock runs from the base constructor, before any derived
			// constructor body, so overrides can rely only on mLock and on field initializers.
			AcquireLock();
		}

		~RWLock()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (disposing && !mDisposed && (null != mLock))
			{
				this.ReleaseLock();
			}

			mLock = null;
			mDisposed = true;
		}

		protected ReaderWriterLockSlim mLock;
	}

	public class ReadLock :
		RWLock
	{
		public ReadLock(ReaderWriterLockSlim rwlock):
			base(rwlock)
		{
		}

		protected override void AcquireLock()
		{
			Service.Log.Write(Log.LogSeverity.Debug, Log.LogCat.LOG_LOCKS, "Acquiring read lock");
			mLock.EnterReadLock();
			Service.Log.Write(Log.LogSeverity.Debug, Log.LogCat.LOG_LOCKS, "Acquired read lock");
		}

		protected override void ReleaseLock()
		{
			mLock.ExitReadLock();
			Service.Log.Write(Log.LogSeverity.Debug, Log.LogCat.LOG_LOCKS, "Released read lock");
		}
	}

	public class WriteLock :
		RWLock
	{
		private bool mIsReadLock = false;

		public WriteLock(ReaderWriterLockSlim rwlock) :
			base(rwlock)
		{
		}

		protected override void AcquireLock()
		{
			Service.Log.Write(Log.LogSeverity.Debug, Log.LogCat.LOG_LOCKS, "Acquiring write lock");
			// The lock holds both modes together, and ReleaseLock exits them in the reverse order.
			mLock.EnterUpgradeableReadLock();
			mLock.EnterWriteLock();
			Service.Log.Write(Log.LogSeverity.Debug, Log.LogCat.LOG_LOCKS, "Acquired write lock");
		}

		protected override void ReleaseLock()
		{
			// Only DowngradeToReadLock sets mIsReadLock, so the flag decides which exits are owed.
			if (mIsReadLock == true)
			{
				mLock.ExitReadLock();
				Service.Log.Write(Log.LogSeverity.Debug, Log.LogCat.LOG_LOCKS, "WriteLock: Released downgraded read lock");
			}
			else
			{
				mLock.ExitWriteLock();
				mLock.ExitUpgradeableReadLock();
				Service.Log.Write(Log.LogSeverity.Debug, Log.LogCat.LOG_LOCKS, "Released write lock");
			}
		}

		/// <summary>
		/// Downgrade the write lock to a read lock.
		/// </summary>
		public void DowngradeToReadLock()
		{
			Service.Log.Write(Log.LogSeverity.Debug, Log.LogCat.LOG_LOCKS, "DowngradeToReadLock: releasing write lock");
			// The write and upgradeable locks are both exited before the read lock is entered.
			// Another writer may get in between, so data seen under the write lock may have
			// changed by the time the read lock is held.
			mLock.ExitWriteLock();
			mLock.ExitUpgradeableReadLock();
			Service.Log.Write(Log.LogSeverity.Debug, Log.LogCat.LOG_LOCKS, "DowngradeToReadLock: Acquiring read lock");
			mLock.EnterReadLock();
			mIsReadLock = true;
			Service.Log.Write(Log.LogSeverity.Debug, Log.LogCat.LOG_LOCKS, "DowngradeToReadLock: Acquired read lock");
		}
	}
}
