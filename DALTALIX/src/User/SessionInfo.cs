/*
 * Resolves a session number to a SessionInfo holding its connection state, user and domain.
 * GetSessionsInfo first looks the number up in a cached list of interactive logon sessions read
 * from the LSA. Only when no entry matches does it ask terminal services for the state, user and
 * domain. The nested LogonSessions class builds that list once, on first use, and rebuilds it only
 * through ResetSessionsInfo, so callers see the same data until they reset it.
 * GetActiveConsoleSessionId reads the same cache and falls back to the console session the kernel
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using DALTALIX.Interfaces;
using DALTALIX.Log;
using DALTALIX.Native.Win32;
using static DALTALIX.Native.Win32.kernel;
using static DALTALIX.Native.Win32.secur32;
using static DALTALIX.Native.Win32.wtsapi;
using static DALTALIX.Primitives.Conversion;
using static DALTALIX.TagList;

namespace DALTALIX.User
{
	/// <summary>
	/// Value carrier built by GetSessionsInfo: SessionState is the connected or disconnected
	/// verdict, while State holds the text looked up in CONNECTSTATEList.
	/// </summary>
	public struct SessionInfo
	{
		public SessionInfoState SessionState;
		public int SessionId;
		public string State;
		public string User;
		public string Domain;

		public SessionInfo(SessionInfoState sessionState, int sessionId, string state, string user, string domain)
		{
			SessionState = sessionState;
			SessionId = sessionId;
			State = state;
			User = user;
			Domain = domain;
		}

		/// <summary>
		/// Shared by all calls and stamped whenever loud logging is switched on; it starts at
		/// MinValue.
		/// </summary>
		private static DateTime lastSessionInfoLog = DateTime.MinValue;

		public static SessionInfo GetSessionsInfo(IntPtr hServer, int sessionId, LogCat lcat)
		{
			var debug = false;
			var diff = Helper.TimeDiff(DateTime.Now, lastSessionInfoLog);
			// Once more than 120 seconds have passed since the stamp, this call logs its fallback
			// messages at Critical and restarts the window; otherwise they stay at Debug.
			if (diff.TotalSeconds > 2 * 60)
			{
				debug = true;
				lastSessionInfoLog = DateTime.Now;
			}

			// The logger's extra category is the opposite of the caller's: Security maps to Debug,
			// and anything else maps to Security.
			var logger =
				new LogSource(
					nameof(GetSessionsInfo), 
					lcat,
					eSensitivity.Secret, 
					lcat == LogCat.Security 
					? LogCat.Debug 
					: LogCat.Security);


			var logSeverity = debug 
				? LogSeverity.Critical 
				: LogSeverity.Debug;
			// For the current-session value, the LSA cache is not consulted and the state is fixed
			// at disconnected; only the user and domain come from terminal services.
			if (sessionId == WTS_CURRENT_SESSION)
			{
				var state = WTS_CONNECTSTATE_CLASS.WTSDisconnected;
				return new SessionInfo(
					SessionInfoState.Disconnected,
					sessionId,
					FindWithDefault(CONNECTSTATEList, (int)state),
					QueryWTSSessionInformationAsString(
						hServer, 
						sessionId,
						WTS_INFO_CLASS.WTSUserName),
					QueryWTSSessionInformationAsString(
						hServer,
						sessionId, 
						WTS_INFO_CLASS.WTSDomainName));
			}
			else
			{
				LoginData ld;
				var loginDataSuccess = InteractiveSessionInfo(sessionId, out ld, logSeverity, logger);
				// Nonzero means no cached logon session carries this number, so control drops
				// through to the terminal-services queries below.
				if (loginDataSuccess != 0)
				{
					Service.Log.Write(logSeverity, logger,
						"secur32.InteractiveSessionInfo({0}) Failed with error: {1}, using WTSAPI fallback",
						sessionId, loginDataSuccess);
				}
				else if (ld != null)
				{
					Service.Log.Write(LogSeverity.Debug, logger,
						"secur32.InteractiveSessionInfo({0}) Succeeded: '{1}\\{2}', sid:{3}, isAccountSid: {4}, sidType: {5}, type:{6}, LoginID: '{7}', AuthenticationPackage: '{8}', LogonServer: '{9}'",
						sessionId,
						ld.LoginDomain,
						ld.Username,
						ld.SID,
						ld.IsAccountSID,
						ld.SidType,
						ld.LogonType,
						ld.LoginID,
						ld.AuthenticationPackage,
						ld.LogonServer);

					// Connected needs both an interactive logon and an account SID; the state text
					// uses entry 0 of CONNECTSTATEList for an account SID and entry 2 otherwise.
					return new SessionInfo(
						ld.IsInteractive && ld.IsAccountSID ? SessionInfoState.Connected: SessionInfoState.Disconnected,
						sessionId,
						FindWithDefault(CONNECTSTATEList, ld.IsAccountSID ? 0 : 2),
						ld.Username,
						ld.LoginDomain);
				}
				else
				{
					Service.Log.Write(logSeverity, logger, 
						"secur32.InteractiveSessionInfo({0}) Failed: session data could not be retrieved, using WTSAPI fallback",
						sessionId);
				}

				// Any value other than WTSActive, including the -1 passed here as the default, is
				// reported as Disconnected below.
				var state = (WTS_CONNECTSTATE_CLASS) QueryWTSSessionInformationAsInt(hServer, sessionId,
					WTS_INFO_CLASS.WTSConnectState, -1);
				var user = QueryWTSSessionInformationAsString(hServer, sessionId, WTS_INFO_CLASS.WTSUserName);
				var domain = QueryWTSSessionInformationAsString(hServer, sessionId, WTS_INFO_CLASS.WTSDomainName);
				Service.Log.Write(logSeverity, logger, "WTSAPI({0}) returned {1} with '{2}\\{3}'", sessionId, state, domain,
					user);

				return new SessionInfo(
					state != WTS_CONNECTSTATE_CLASS.WTSActive
						? SessionInfoState.Disconnected
						: SessionInfoState.Connected,
					sessionId,
					FindWithDefault(CONNECTSTATEList, (int) state),
					user,
					domain);
			}
		}

		/// <summary>
		/// Returns an empty string for a zero pointer or when marshalling throws; a non-empty
		/// result is trimmed.
		/// </summary>
		private static string PtrToStringUniAndTrim(IntPtr ptr)
		{
			if (ptr != IntPtr.Zero)
			{
				try
				{
					var sUB = Marshal.PtrToStringUni(ptr);
					if (!string.IsNullOrEmpty(sUB))
						sUB = sUB.Trim();
					return sUB;
				}
				catch (Exception)
				{
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// When no type matches, FirstOrDefault yields the enum's zero value, NullSid, so that
		/// result is the same as for a real null SID.
		/// </summary>
		public static WellKnownSidType GetWellKnownType(SecurityIdentifier sid)
			=> Enum.GetValues(typeof(WellKnownSidType)).Cast<WellKnownSidType>()
				.FirstOrDefault(t => sid.IsWellKnown(t));

		/// <summary>
		/// The WTS call is always made, but its result is used only when no cached session has both
		/// an account SID and an interactive logon; otherwise the first such session in LSA order
		/// wins.
		/// </summary>
		public static int GetActiveConsoleSessionId()
		{
			var logSeverity = LogSeverity.Warning;
			var logger = 
				new LogSource(nameof(GetActiveConsoleSessionId), LogCat.Security, eSensitivity.Secret);
			var interactiveSid = LogonSessions.GetLogonSessions(logSeverity, logger)
				.FirstOrDefault(session => session.IsAccountSID && session.IsInteractive);
			var consoleSid = WTSGetActiveConsoleSessionId();

			return interactiveSid?.Session ?? consoleSid;
		}

		public static void ResetSessionsInfo()
			=> LogonSessions.Reset();

		/// <summary>
		/// Returns 0 with ld set to the first cached session whose Session matches, or the
		/// not-found code with ld null.
		/// </summary>
		private static int InteractiveSessionInfo(int sessionID, out LoginData ld, LogSeverity logSeverity, ILogSource logger)
		{
			var lds = LogonSessions.GetLogonSessions(logSeverity, logger);
			ld = lds.FirstOrDefault(session => session.Session == sessionID);
			if (ld == null)
				return 1168; // ERROR_NOT_FOUND

			return 0;
		}

		private static class LogonSessions
		{
			private static List<LoginData> mLogonSessions = null;

			/// <summary>
			/// Rebuilds the list at once instead of clearing it, so the next read needs no
			/// enumeration.
			/// </summary>
			internal static void Reset()
				=> mLogonSessions = GetLogonSessionsImpl(
					LogSeverity.Warning, 
					new LogSource(nameof(ResetSessionsInfo), LogCat.Security, eSensitivity.Secret));

			/// <summary>
			/// The first result is stored and reused until Reset, even an empty list from a failed
			/// enumeration.
			/// </summary>
			internal static List<LoginData> GetLogonSessions(LogSeverity logSeverity, ILogSource logger)
				=> mLogonSessions = mLogonSessions ?? GetLogonSessionsImpl(logSeverity, logger);

			private static List<LoginData> GetLogonSessionsImpl(LogSeverity logSeverity, ILogSource logger)
			{
				var logonSessions = new List<LoginData>();

				// LoginTime is a Windows FILETIME, counted in 100-nanosecond units from this date,
				// which are the same units as DateTime ticks, so AddTicks converts it directly.
				var baseDate = new DateTime(1601, 1, 1);

				ulong count;
				var luidPtr = IntPtr.Zero;
				try
				{
					// On failure the empty list is returned, and GetLogonSessions caches it.
					var opRes = LsaEnumerateLogonSessions(out count, out luidPtr);
					if (opRes != 0)
						return logonSessions;

					if (luidPtr != IntPtr.Zero)
					{
						//Walk the list of LUIDs returned.
						var iter = luidPtr;
						for (ulong i = 0; i < count; i++)
						{
							var sessionData = IntPtr.Zero;
							try
							{
								opRes = LsaGetLogonSessionData(iter, out sessionData);

								// The pointer moves on before the result is checked, so a skipped
								// entry still advances to the next LUID; the LUIDs sit back to
								// back in the buffer.
								iter = IntPtrPlusOffset(iter, Marshal.SizeOf(typeof(LUID)));

								//Ignore this data - it can happen if logon session has terminated,
								//but hasn't been cleaned up yet, so we get ERROR_NO_SUCH_LOGON_SESSION
								//from LsaGetLogonSessionData
								if (opRes != 0)
									continue;

								var data =
									(SECURITY_LOGON_SESSION_DATA) Marshal.PtrToStructure(sessionData,
										typeof(SECURITY_LOGON_SESSION_DATA));

								var type = (SECURITY_LOGON_TYPE) data.LogonType;

								// Only the interactive-style types below reach the add; any other
								// logon type leaves the switch unrecorded.
								switch (type)
								{
									case SECURITY_LOGON_TYPE.Interactive: //The security principal is logging on interactively.
									case SECURITY_LOGON_TYPE.RemoteInteractive:
										//The security principal is logging using Terminal Services or a Remote Desktop connection.
										//this is equivalent to LOGON32_LOGON_INTERACTIVE logon

									case SECURITY_LOGON_TYPE.CachedInteractive:
									case SECURITY_LOGON_TYPE.CachedRemoteInteractive:
									case SECURITY_LOGON_TYPE.CachedUnlock:
										// A missing SID pointer becomes the null SID, so Value,
										// IsAccountSid and GetWellKnownType still work; such an
										// entry never counts as an account SID.
										var sid = data.PSiD != IntPtr.Zero
											? new SecurityIdentifier(data.PSiD)
											: new SecurityIdentifier(WellKnownSidType.NullSid, null);
										logonSessions.Add(
											new LoginData
											{
												SID = sid.Value,
												IsAccountSID = sid.IsAccountSid(),
												SidType = GetWellKnownType(sid),
												LoginID = data.LoginID,
												Username = data.Username.buffer,
												LoginDomain = data.LoginDomain.buffer,
												AuthenticationPackage = data.AuthenticationPackage.buffer,
												LogonType = type,
												LoginDate = baseDate.AddTicks((long) data.LoginTime),
												LoginTicks = data.LoginTime,
												Session = data.Session,
												LogonServer = data.LogonServer.buffer,
												DnsDomainName = data.DnsDomainName.buffer,
												Upn = data.Upn.buffer
											});
										break;

								}
							}
							finally
							{
								// Runs for every LUID, skipped ones included, so each data buffer
								// that was returned is released.
								LsaFreeReturnBuffer(sessionData);
							}
						}
					}
				}
				catch (Exception ex)
				{
					// An exception ends the walk, but the sessions gathered so far are still
					// returned.
					Service.Log.Write(LogSeverity.Error, logger, ex, nameof(InteractiveSessionInfo));
				}
				finally
				{
					// Frees the LUID array on every path, including the early return.
					LsaFreeReturnBuffer(luidPtr);
				}

				return logonSessions;
			}
		}
	}
}
