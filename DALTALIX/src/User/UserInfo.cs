/*
 * The user at the console: which Windows session is the active console session, whether a user is
 * logged on in it, and the start of the agent's user process in a session when it is not running
 * there yet.
 */
using System;
using System.Diagnostics;

using DALTALIX.Log;

namespace DALTALIX.User
{
	public class UserInfo
	{
		/// <summary>
		/// The user of the active console session.
		/// </summary>
		public UserInfo()
			: this(LogCat.User)
		{
		}

		UserInfo(LogCat cat)
		{
			SessionId = SessionInfo.GetActiveConsoleSessionId();
			SessionInfo info = SessionInfo.GetSessionsInfo(IntPtr.Zero, SessionId, cat);
			State = info.SessionState;
			UserName = info.User;
			Domain = info.Domain;
		}

		public static UserInfo GetUserInfo(LogCat cat)
		{
			return new UserInfo(cat);
		}

		public int SessionId { get; private set; }
		public SessionInfoState State { get; private set; }
		public string UserName { get; private set; }
		public string Domain { get; private set; }

		/// <summary>
		/// A user is logged on in the session and it is connected.
		/// </summary>
		public bool IsUserActive()
		{
			return State == SessionInfoState.Connected && !string.IsNullOrEmpty(UserName);
		}

		/// <summary>
		/// The id of the process named processName that runs in the session (preferredPid when that
		/// one does); when none runs, starts path and gives the new process's id. 0 when it could not
		/// be started.
		/// </summary>
		public static int LaunchProcessIfNeeded(LogCat cat, int sessionId, string processName, string path, int preferredPid)
		{
			int found = 0;
			foreach (Process p in Process.GetProcessesByName(processName))
			{
				using (p)
				{
					try
					{
						if (p.SessionId != sessionId)
							continue;
						if (found == 0 || p.Id == preferredPid)
							found = p.Id;
					}
					catch (InvalidOperationException e)
					{
						e.DoNothing();
					}
				}
			}
			if (found != 0)
				return found;

			try
			{
				using (Process p = Process.Start(new ProcessStartInfo(path) { UseShellExecute = false }))
				{
					Service.Log.Write(LogSeverity.Info, cat, "Started user process {0} for session {1}: pid {2}", path, sessionId, p.Id);
					return p.Id;
				}
			}
			catch (Exception e)
			{
				Service.Log.Write(LogSeverity.Error, cat, e, "Start of user process {0} for session {1} failed", path, sessionId);
				return 0;
			}
		}
	}
}
