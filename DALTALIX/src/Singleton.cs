/*
 * Holds the one instance of a class per process. The instance is made on first use, through the
 * class's own non-public constructor, and every caller after that gets the same object.
 */
using System;

namespace DALTALIX
{
	public static class Singleton<T> where T : class
	{
		/// <summary>
		/// Built once, thread-safely, when first asked for. An exception from T's constructor is
		/// thrown unwrapped to the caller, and the next call tries again.
		/// </summary>
		public static T Instance
		{
			get
			{
				T instance = m_instance;
				if (instance == null)
				{
					lock (m_lock)
					{
						if (m_instance == null)
						{
							try
							{
								m_instance = (T)Activator.CreateInstance(typeof(T), true);
							}
							catch (System.Reflection.TargetInvocationException e)
							{
								if (e.InnerException != null)
								{
									System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
								}
								throw;
							}
						}
						instance = m_instance;
					}
				}
				return instance;
			}
		}

		static volatile T m_instance;
		static readonly object m_lock = new object();
	}
}
