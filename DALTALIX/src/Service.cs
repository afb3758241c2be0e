/*
 * Holds the agent's process-wide state in one singleton and exposes each piece through static
 * properties. It also carries messages to the helper process in user sessions. PortalSend uses the
 * given connection, or finds or starts the primary one through PrimaryUserProcessConnection and
 * StartUserProcess. It then calls the installed send delegate, tears the connection down on an
 * exception, and may retry once. PortalSendToWinSession wraps this with up to three attempts aimed
 * at one Windows session. NELossReason writes and reads, as XML, why a network location lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml;

using DALTALIX.Base;
using DALTALIX.CrossConnection;
using DALTALIX.Diagnostics;
using DALTALIX.Event;
using DALTALIX.Interface;
using DALTALIX.Log;
using DALTALIX.PIDCache;
using DALTALIX.Reporting;
using DALTALIX.User;
using DALTALIX.USB;
using DALTALIX.Volumes;
using DALTALIX.Utils;
using DALTALIX.Primitives;


namespace DALTALIX
{
    public sealed class Service
    {
		#region Service 
		/// <summary>
		/// m_logger and the static m_traceLogger start as the same TraceLogMgr, which Log falls
		/// back to whenever it is set to null.
		/// </summary>
		private Service()
		{
			m_UserProcessName = null;
			m_UserProcessExe = null;
			m_logger = m_traceLogger = new TraceLogMgr();
		}
		
		public static Service Instance
		{
			get { return Singleton<Service>.Instance; }
		}
		
		/// <summary>
		/// These accessors only read and write fields of the singleton without checks, so each
		/// value stays null until startup code assigns it.
		/// </summary>
		public static IZESEngine Engine {
			get { return Service.Instance.m_engine; }
			set { Service.Instance.m_engine = value; }
		}
		
        public static ILogger Log 
        { 
            get { return Service.Instance.m_logger; }
            // Assigning null restores the TraceLogMgr from the constructor, so once the instance
            // exists Log never returns null.
            set {Service.Instance.m_logger = value == null ? m_traceLogger : value;}
        }

		public static DALTALIX.Event.IEventMgr Event {
			get { return Service.Instance.m_event; }
			set { Service.Instance.m_event = value; }
		}

		public static DALTALIX.Event.IEventMgr Report {
   	        get { return Service.Instance.m_report; }
   	        set { Service.Instance.m_report = value; }
		}

        public static IReportSettings RptSetting {
            get { return Service.Instance.m_rptSettings; }
        	set { Service.Instance.m_rptSettings = value; }
        }

 		public static IDiagSettings Diagnostics {
			get { return Service.Instance.m_diagSettings;}
			set { Service.Instance.m_diagSettings = value;}
		}

        public static ITestSettings Testing
		{
			get { return Service.Instance.m_testSettings;}
			set { Service.Instance.m_testSettings = value;}
		}

        public static ComponentManagerAbstract Component
        {
            get { return Service.Instance.m_component; }
            set { Service.Instance.m_component = value; }
        }

		public static IDirectories Directories {
			get { return Service.Instance.m_directories; }
            set { Service.Instance.m_directories = value; }
		}

		public static IConnections Connections {
			get { return Service.Instance.m_connections; }
			set { Service.Instance.m_connections = value; }
		}

		public static IManagement Management {
			get { return Service.Instance.m_management; }
			set { Service.Instance.m_management = value; }
		}
		
		public static GlobalSettings Settings {
			// Settings and TaggedData come from their own singletons, not from fields of this
			// instance.
			get { return GlobalSettings.Instance; }
		}

		public static ISessionSettings SessionSetting {
			get { return Service.Instance.m_sessionSettings; }
			set { 
				Service.Instance.m_sessionSettings = value;
				// Every assignment, null included, also asks ForeignKeys for a refresh.
				ForeignKeys.RequestFKRefresh();
			}
		}

		public static ISessionManager SessionMgr {
			get { return Service.Instance.m_sessionMgr; }
			set { Service.Instance.m_sessionMgr = value;  }
		}

		public static NetworkStatus NetworkStatus {
			get { return Service.Instance.m_networkStatus; }
			set { Service.Instance.m_networkStatus = value; }
		}

		public static IWindowsService WindowsService {
			get { return Service.Instance.m_windowsService; }
			set { Service.Instance.m_windowsService = value; }
		}

		public static TaggedDataStore TaggedData {
			get { return TaggedDataStore.Instance; }
		}

        public static AddressCache AddressCache
        {
            get { return Service.Instance.m_addressCache; }
            set { Service.Instance.m_addressCache = value; }
        }

        public static IUSBCache USBCache
        {
            get { return Service.Instance.m_usbCache; }
            set { Service.Instance.m_usbCache = value; }
        }

        public static IVolumeCache VolumeCache
        {
            get { return Service.Instance.m_volumeList; }
            set { Service.Instance.m_volumeList = value; }
        }

        public static IPIDCache PIDCache
        {
            get { return Service.Instance.m_pidCache; }
            set { Service.Instance.m_pidCache = value; }
        }

		public static bool ServerOSMode {
			get { return Service.Instance.m_serverOSMode; }
			set { Service.Instance.m_serverOSMode = value;}
		}
		
		/// <summary>
		/// StartUserProcess and PrimaryUserProcessConnection read this flag to stop their waiting
		/// loops early.
		/// </summary>
		public static bool Stop {
			get { return Service.Instance.m_bStop;}
			set { Service.Instance.m_bStop = value;}
		}

        public static bool NeedPreStop
        {
            get { return Service.Instance.mNeedPreStop; }
            set { Service.Instance.mNeedPreStop = value; }
        }

		public static Boolean Started{
			get{ return Service.Instance.mStarted; }
			set{ Service.Instance.mStarted = value; }
		}

		public static Boolean ShutdownInProgress{
			get{ return Service.Instance.mShutdownInProgress; } 
			set{ Service.Instance.mShutdownInProgress = value; }
		}

		public static bool Pause {
			get { return Service.Instance.m_bPause;}
			set { Service.Instance.m_bPause = value;}
		}

        /// <summary>
        /// A static auto-property, stored outside the singleton unlike the others.
        /// </summary>
        public static ProcessTypeID ProcessType
        {
            get;
            set;
        }

		bool m_serverOSMode;
		bool m_bStop;
        bool mStarted;
        bool mShutdownInProgress;
        bool mNeedPreStop;
		bool m_bPause;
		
		IZESEngine			m_engine;
		ILogger             m_logger;
    	IEventMgr   		m_event;
    	IEventMgr   		m_report;
        IReportSettings			m_rptSettings;
        IDiagSettings			m_diagSettings;
        ITestSettings     		m_testSettings;
        ComponentManagerAbstract m_component;
        IDirectories			m_directories;
        IConnections			m_connections;
        IManagement				m_management;	
        ISessionSettings		m_sessionSettings;
        ISessionManager			m_sessionMgr;
        NetworkStatus           m_networkStatus;
        IWindowsService			m_windowsService;
		AddressCache			m_addressCache;
        IUSBCache				m_usbCache;
        IVolumeCache			m_volumeList;
        IPIDCache               m_pidCache;

    #endregion // Service

	#region Diagnostic processing
	/// <summary>
	/// Logs only when condition is false. With no args the message is used unformatted, so braces
	/// in it need no escaping. A format failure from mismatched args is swallowed and the raw
	/// message is logged instead.
	/// </summary>
	[SkipStack]
	public static void Assert(bool condition, LogCat cat, string message, params object[] args) {
		if (condition) return;

		String msg = message;
		try
		{
			msg =  args.IsNullOrEmpty() ? message : String.Format(message, args);
		}
		catch (Exception excpt) { excpt.DoNothing ();}

		if (Log != null) Log.Write(new LogEventArgs() {
			Severity = LogSeverity.Assert,
			Category = cat,
			Message = msg,
			LogStack = true
		});
	}

	[SkipStack]
	public static void Assert(bool condition, ILogSource obj, string message, params object[] args) {
		if (condition) return;

		String msg = message;
		try
		{
			msg =  args.IsNullOrEmpty() ? message : String.Format(message, args);
		}
		catch (Exception excpt) { excpt.DoNothing ();}

		if (Log != null) Log.Write(new LogEventArgs() {
			Severity = LogSeverity.Assert,
			Category = obj.LCat,
			Message = msg,
			LogStack = true,
			LogObject = obj,
			LogObjectName = obj.ObjectName,
			Sensitivity = obj.Sensitivity
		});
	}

	#endregion

	#region Common communication with other processes

	/// <summary>
	/// Hands out ids 0, 1, 2 and so on under a lock on the instance, so concurrent callers never
	/// receive the same id.
	/// </summary>
	public static int PortalResponseID() {
		lock (Instance)
		{
			return Instance.m_nextResponseId++;
		}
	}
	/// <summary>
	/// The number of attempts PortalSendToWinSession makes.
	/// </summary>
	const int maxSendRetry = 3;
	/// <summary>
	/// Eight sleeps of 500 ms bound the wait for a helper connection in StartUserProcess to about 4
	/// seconds.
	/// </summary>
	const int maxProcessStartSleep = 500;	 // sleep 500 MS times checking for 8 times for PID to be active
	const int maxProcessSleeps = 8;		  
	
	static TraceLogMgr m_traceLogger;

	int m_nextResponseId;

	/// <summary>
	/// These delegates are null until their Set methods run, and each Portal wrapper below does
	/// nothing, or uses a default, while its delegate is null.
	/// </summary>
	PortalSendDelegate m_send;
	PortalReceiveDelegate m_receive;
	PortalTrackConnection m_trackOutbound;
	PortalTrackConnection m_trackConnection;
	PortalFinalizeDelegate m_connFinalize;
	PortalTearDown m_connTearDown;

	/// <summary>
	/// The request is dropped without notice when no receive delegate is installed.
	/// </summary>
	public static void PortalReceive(Connection conn, eSensitivity sLevel, string request) {
		if (Service.Instance.m_receive != null)
			Service.Instance.m_receive(conn, sLevel, request);
	}

	/// <summary>
	/// Returns null without launching anything when the Debug/UserProcess config value is false; it
	/// defaults to true. Otherwise it launches the helper in sessionId if needed and polls that
	/// session's userProcess connections. The result is the chosen connection, which may not be
	/// Ready yet, or null if none appeared in time.
	/// </summary>
	private static Connection StartUserProcess(int sessionId, int preferredUserProcess)
	{
		Connection primaryConnection = null;
		if (ConfigStore.Instance.ConfigBool("Debug", "UserProcess", true))
		{
			// Launch the user process -- maybe this will then kill and restart ZPM.
			// give a few seconds to see if the Primary user process connection gets established
			string userProc = Directories.GetExecFilePath(UserProcessExe);
			int userProcessPID = DALTALIX.User.UserInfo.LaunchProcessIfNeeded (LogCat.ComputerUser, sessionId, UserProcessName, userProc, preferredUserProcess);
			
			IList <Connection> connections = Connections.LookupByWinSession(sessionId, ConnectionRequestsHandled.userProcess);
			int totalSleeps = 0;
			// Polling ends as soon as the session shows any userProcess connection, after eight
			// tries, or when Stop is set.
			while ((connections.Count == 0 || primaryConnection == null) && totalSleeps < maxProcessSleeps && !Stop )
			{
				if (connections.Count == 0) Thread.Sleep(maxProcessStartSleep);
				connections = Connections.LookupByWinSession(sessionId, ConnectionRequestsHandled.userProcess);
				++totalSleeps;
				if (connections.Count > 0)
				{
					if (preferredUserProcess != 0) 
					{	// if the user process asking for this are working on the primary connection,
						// try and get the same winPID for the new userprocess, otherwise assume it is
						//OK to grap the first item on the list.
						foreach (Connection conn in connections)
						{
							if (conn.WinPID == userProcessPID)
							{
								primaryConnection = conn;
								break;
							}
						}
					}
					if (primaryConnection == null)
						primaryConnection = connections[0];  // Have at least one process running
				}
				if (primaryConnection != null)
				{
					// A connection is made outbound here only when none is set yet and the active
					// user's session matches the connection's session, so a helper in an inactive
					// session is never promoted by this step.
					if (Connections.OutboundConnection == null) 
					{
						UserInfo user = new UserInfo();
						if (user.IsUserActive() && user.SessionId == primaryConnection.WinSessionID)
						{
							// it is ok to do this first connection here if primary outbound is not yet set
							// really only used when a new connection for same program wishes to "take over", but
							// this protects us if SetOutboundConnection failed to get called and the PIDPuller
							// did not yet get around to offering up the connection
							Connections.SetOutboundConnection(primaryConnection.WinSessionID, primaryConnection.WinPID);
						}
					}
					if (primaryConnection.Ready)
						break; // We have connected to at least one pipe
				}
			} 
		}
		return primaryConnection;
	}

	/// <summary>
	/// Serializes PrimaryUserProcessConnection, so a second caller waiting on the lock sees the
	/// connection the first one set instead of launching another helper.
	/// </summary>
	private static Object startOutboundLock = new Object();

	// Get the primary connection -- if none start one.  If not primary connections
	// you must specifically start one for each operation since this routine searches for 
	// the process that should be running to get the topology correct.
	private static Connection PrimaryUserProcessConnection(bool startDefaultUserProcess)
	{
		lock (startOutboundLock)
		{
			if (Connections.OutboundConnection == null && startDefaultUserProcess)
			{
				UserInfo user = UserInfo.GetUserInfo(LogCat.ComputerUser);
				if (user.IsUserActive())
				{
					// Winlogon has stated that the user has logged in and the user shell is instancing
					// lets try and get the UserProcess started before we read ahead with the SSRDConfig.
					for (int startCount = 0; startCount < MAX_START_RETRIES && Stop == false; startCount++)
					{
						if (Connections.OutboundConnection != null)
						{
							break;  // Missed that this happened again
						}

						// Settings.UserProcessPID becomes the preferred PID; any nonzero value
						// makes StartUserProcess prefer the connection whose PID equals the one it
						// launched.
						Connection primaryConnection = StartUserProcess(user.SessionId, Settings.UserProcessPID);
						if (primaryConnection != null)
						{
							// This sets the outbound connection even when the session check in
							// StartUserProcess did not.
							Connections.SetOutboundConnection(primaryConnection.WinSessionID, primaryConnection.WinPID);
							break;
						}
						// Give us a chance to get started
						Thread.Sleep(maxProcessStartSleep);
					}
				}
			}
			return Connections.OutboundConnection;
		}
	}

	// Portal send handles the multiple attempts to send messages
	const int MAX_START_RETRIES = 3;

	private static object m_sendLock = new object ();

	/// <summary>
	/// Returns the send delegate's result, or a ConnectionCommands code cast to int. The code is
	/// PIDNotActive when there is no connection and starting one is not allowed, ZMEConnectionBreak
	/// after an exception, and IPCFailed when no send delegate is installed.
	/// </summary>
	public static int PortalSend(Connection conn, eSensitivity sLevel, string msg, PortalResponseDelegate p, PortalResponseDelegate ack, bool startDefaultUserProcess)
	{
		int retVal = 0;
		string id = string.Empty;

		bool resend = false;
		// Use this call to send a request to a UserProcess
		int connectionAttempts = startDefaultUserProcess ? 2 : 1;  // try twice if overall OK to start default user process
		bool startDefaultProcess = startDefaultUserProcess;
			
		while (connectionAttempts > 0)
		{
			// We can try this twice, allowing the primary user process to be restarted as a "retry" Option
			resend = true;
			id = string.Empty;
			retVal = (int)ConnectionCommands.IPCFailed;
			// Everyone is waiting for one process aware of the user.
			--connectionAttempts;
			try
			{
				if (Instance.m_send != null)
				{
					// Send the command from the one known UserProcess connection for that user
					if (conn == null) 
					{
						// A connection supplied by the caller is used as-is on the first pass;
						// only null triggers the lookup.
						conn = PrimaryUserProcessConnection(startDefaultUserProcess);
					}
                    
					// When starting is allowed, a null conn still reaches the send delegate.
					if (conn == null && !startDefaultUserProcess)
					{
						Log.Write(LogSeverity.Info, LogCat.ComputerUser,"Primary User Process not yet started.");
					    retVal = (int)ConnectionCommands.PIDNotActive;
						break;
					}
					
					// The id is captured before sending so the catch blocks know which connection
					// to tear down. It stays empty for a null conn, so nothing is torn down.
					if (conn != null) id = conn.Id;
					retVal = Instance.m_send(startDefaultProcess, conn, sLevel, msg, p, ack);
					// Reached only when the delegate returns without throwing, so a failure code
					// it returns is passed back without a retry.
					resend = false;
				}
			}
			catch (RemotingException re)
			{
				if (conn != null)
				{
					Log.Write(new LogEventArgs () { Exception = re, Category = LogCat.ComputerUser, 
						Severity = LogSeverity.Error, Message = "Remoting Exception in PortalSend (Pipe Broken) connection Id: " + id,
						CommunicationEvent = true });
				}
				else 
				{
					Log.Write(new LogEventArgs () { Exception = re, Category = LogCat.ComputerUser, 
						Severity = LogSeverity.Warning, Message = "Remoting Exception in PortalSend with no primary connection",
						CommunicationEvent = true });
				}
				if (!String.IsNullOrEmpty(id)) Connections.TearDown(id);
				retVal = (int)ConnectionCommands.ZMEConnectionBreak;
				
			}
			catch (Exception excp)
			{ 
				if (conn != null)
				{
					Log.Write(new LogEventArgs () { Exception = excp, Category = LogCat.ComputerUser, 
						Severity = LogSeverity.Error, Message = "Exception in PortalSend (Pipe Broken) connection Id: " + id,
						CommunicationEvent = true });
				}
				else 
				{
					Log.Write(new LogEventArgs () { Exception = excp, Category = LogCat.ComputerUser, 
						Severity = LogSeverity.Warning, Message = "Exception in PortalSend with no primary connection",
						CommunicationEvent = true });
				}
				if (!String.IsNullOrEmpty(id)) Connections.TearDown(id); 
				retVal = (int)ConnectionCommands.ZMEConnectionBreak;
				
			}
			// Exits after a send that did not throw, or once the attempts are used up.
			if (!resend || connectionAttempts <= 0) break;
			// The second pass never reuses the connection that just failed, even one the caller
			// supplied.
			conn = null;	// On a resend start from scratch
			// shut down any primary user process remoting and try again;
			if (connectionAttempts == 1) 
				startDefaultProcess = false;		// On the last attempt to fix the problem don't start the default process
			Log.Write(LogSeverity.Trace,LogCat.ComputerUser,"Portal Send message again, startDefaultProcess: {0}",startDefaultUserProcess);
			Log.Write(LogSeverity.Trace,LogCat.ComputerUser,sLevel,"Portal Send message again, no connection: {0}", msg);
		}
		return retVal;
	}

	// When we want to send a request to the primary user process connection
	public static int PortalSend(Connection conn, eSensitivity sLevel, string msg, 
		PortalResponseDelegate p, bool startDefaultUserProcess = false)
	{
		return Service.PortalSend(conn, sLevel, msg, p, null, startDefaultUserProcess);
	}
  
	public static int PortalSend(Connection conn, eSensitivity sLevel, string msg, 
		bool startDefaultUserProcess = false)
	{
		return Service.PortalSend(conn, sLevel, msg, null, null, startDefaultUserProcess);
	}
	
	/// <summary>
	/// Sends to the primary connection with no response delegates.
	/// </summary>
	public static int PortalSend(eSensitivity sLevel, string msg, bool startDefaultUserProcess = false)
	{
		return Service.PortalSend((Connection)null, sLevel, msg, null, null, startDefaultUserProcess);
	}
		
	/// <summary>
	/// Sends msg to a helper in sessionID. It makes up to maxSendRetry attempts while the status is
	/// ZMEConnectionBreak, IPCFailed or PIDNotActive; any other status ends the loop. retVal only
	/// counts attempts, and the last status is what gets returned.
	/// </summary>
	public static int PortalSendToWinSession(ILogSource log, string msg, int sessionID)
	{
		int retVal = 0;
		int status = (int)ConnectionCommands.PIDNotActive;
		int winPID = 0;
		
		Log.Write(LogSeverity.Info, log, "{0} request, windows session {1}", msg, sessionID);
		while (retVal < maxSendRetry && (status == (int)ConnectionCommands.ZMEConnectionBreak || status == (int)ConnectionCommands.IPCFailed || status == (int)ConnectionCommands.PIDNotActive))
		{
			Connection sendConn = null;
			retVal++;
			
			IList <Connection> connections = Connections.LookupByWinSession(sessionID, ConnectionRequestsHandled.userProcess);
			// With no helper connection one is started. The PID seen on an earlier attempt is
			// passed as the preferred PID, then reset to 0.
			if (connections.Count == 0)
			{
				// Only start the primary user process here rather than on every request, so use null;
				Log.Write(LogSeverity.Trace, log, "{0} windows session {1} does not have user process, attempting to start", msg, sessionID);
				sendConn = StartUserProcess(sessionID, winPID);
				Thread.Sleep (1000);		// See if we have a problem and then start the checking loop
				winPID = 0;
			}
			else
			{
				sendConn = connections[0];
				winPID = sendConn.WinPID;
			}
			
			if (sendConn != null)
			{
				// Passing false keeps PortalSend to one pass on sendConn; this loop retries
				// through a lookup by sessionID.
				status = Service.PortalSend(sendConn, eSensitivity.ZENworks, msg, false);
				if (status == (int)ConnectionCommands.IPCSuccess)
				{
					break;
				}
				Log.Write(LogSeverity.Trace, log, "{0} windows session {1}: user process {2} failed {3}", msg, sendConn.WinSessionID, sendConn.WinPID, status);
			}
			else
			{
				Log.Write(LogSeverity.Trace, log, "{0} windows session {1}: user process failed to start", msg, sessionID);
				status = (int)ConnectionCommands.PIDNotActive;
				Thread.Sleep (1000);
			}
		}
  		return status;
	}
	
	// No need to send to all, only to explicitly needed user processes, depending on notification need
	public static bool PortalFinalize(Connection conn)
	{
		// Returns true when no finalize delegate is installed, so a connection counts as finalized
		// by default.
		return Service.Instance.m_connFinalize == null || Service.Instance.m_connFinalize(conn); 
	}

	public static void PortalTearDown(Connection conn)
	{
		if (Service.Instance.m_connTearDown != null)
			Service.Instance.m_connTearDown(conn);
	}

	public static void PortalTrackOutboundConnnection(Connection conn, int  change)
	{
		if (Service.Instance.m_trackOutbound != null)
			Service.Instance.m_trackOutbound (conn, change);
	}

	public static void PortalTrackConnnection(Connection conn, int  change)
	{
		if (Service.Instance.m_trackConnection != null)
			Service.Instance.m_trackConnection (conn, change);
	}

	public static void SetPortalSendDelegate(PortalSendDelegate send)
	{
		Instance.m_send = send;
	}


	public static void SetPortalReceiveDelegate(PortalReceiveDelegate receive)
	{
		Instance.m_receive = receive;
	}

	public static void SetPortalTrackOutboundConnection(PortalTrackConnection track)
	{
		// += combines delegates, so several trackers can be attached at once, while the send,
		// receive, finalize and teardown setters replace the delegate they hold.
		Instance.m_trackOutbound += track;
	}

	public static void RemovePortalTrackOutboundConnection(PortalTrackConnection track)
	{
		Instance.m_trackOutbound -= track;
	}

	public static void SetPortalConnectionChange(PortalTrackConnection track)
	{
		Instance.m_trackConnection += track;
	}

	public static void RemovePortalConnectionChange(PortalTrackConnection track)
	{
		Instance.m_trackConnection -= track;
	}

	public static void SetPortalFinalize(PortalFinalizeDelegate finalize)
	{
		Instance.m_connFinalize = finalize;
	}

	public static void SetPortalTearDown(PortalTearDown tearDown)
	{
		Instance.m_connTearDown = tearDown;
	}

	/// <summary>
	/// Null until assigned. StartUserProcess passes this name to the launcher together with the
	/// path built from UserProcessExe.
	/// </summary>
	private string m_UserProcessName { get; set; }    
	public static string UserProcessName {
		get { return Service.Instance.m_UserProcessName; }
		set { Service.Instance.m_UserProcessName = value; }
	}

	private string m_UserProcessExe { get; set; }
	public static string UserProcessExe {
		get { return Service.Instance.m_UserProcessExe; }
		set { Service.Instance.m_UserProcessExe = value; }
	}
	#endregion // Common communication with other processes

	#region Status
	/// <summary>
	/// Values of the service configuration as the registry keeps them.
	/// </summary>
	public static class Status
	{
		/// <summary>
		/// The Start value of a service or driver.
		/// </summary>
		public static class ServiceStartType
		{
			public const int Boot = 0;
			public const int System = 1;
			public const int Automatic = 2;
			public const int Manual = 3;
			public const int Disabled = 4;
		}
	}
	#endregion
}

	#region NELossReason
    public class NELossReason
    {

		/// <summary>
		/// Int32.MaxValue marks the two values as not set, and AddXml writes them only when
		/// WinningValue differs from it.
		/// </summary>
		public NELossReason() {Reason = String.Empty; WinningValue = Int32.MaxValue; LosingValue = Int32.MaxValue;}
		
		/// <summary>
		/// Copies only Reason and the two values; Type and the location and network environment
		/// fields stay null.
		/// </summary>
		public NELossReason(NELossReason source)
		{
			Reason = source.Reason;
			WinningValue = source.WinningValue;
			LosingValue = source.LosingValue;
		}

		public String Type { get; set; }
		public String LocationName {get;set;}
		public String LocationId {get;set;}
		public String NEName {get;set;}
		public String NEId {get;set;}
		public String Reason { get; set; }
		public Int64 WinningValue { get; set; }
		public Int64 LosingValue { get; set; }


		/// <summary>
		/// Adds a Reason element under parent and always writes Type and Reason on it. Location
		/// name and id are written only when LocationId is non-empty, and environment name and id
		/// only when NEId is non-empty.
		/// </summary>
		public System.Xml.XmlNode AddXml(System.Xml.XmlNode parent)
		{
			System.Xml.XmlNode node = XmlHelper.AddElement("Reason", String.Empty, parent, null);
			XmlHelper.AddAttribute("Type", Type, node);
			XmlHelper.AddAttribute("Reason", Reason, node);
			if (!String.IsNullOrEmpty(LocationId)) 
			{
				XmlHelper.AddAttribute("LocationName", LocationName, node);
				XmlHelper.AddAttribute("LocationID", LocationId, node);
			}
			if (!String.IsNullOrEmpty(NEId)) 
			{
				XmlHelper.AddAttribute("NetworkEnvName", NEName, node);
				XmlHelper.AddAttribute("NetworkEnvID", NEId, node);
			}
			if (WinningValue != Int32.MaxValue)
			{
				XmlHelper.AddAttributeAsLong("WinningValue", WinningValue, node);
				XmlHelper.AddAttributeAsLong("LosingValue", LosingValue, node);
			}
			return node;
		}

		/// <summary>
		/// Reads the attributes of the current element through a subtree reader. Disposing that
		/// reader moves srcReader past the element's content. Missing attributes become empty
		/// strings or 0.
		/// </summary>
		public void ReadXml (System.Xml.XmlReader srcReader)
		{
			using (XmlReader xmlReader = srcReader.ReadSubtree())
			{
				xmlReader.Read();
				Type = xmlReader.ReadAttributeAsString("Type", String.Empty);
				Reason = xmlReader.ReadAttributeAsString("Reason", String.Empty);
				LocationName = xmlReader.ReadAttributeAsString("LocationName", String.Empty);
				LocationId = xmlReader.ReadAttributeAsString("LocationID", String.Empty);
				NEName = xmlReader.ReadAttributeAsString("NetworkEnvName", String.Empty);
				NEId = xmlReader.ReadAttributeAsString("NetworkEnvID", String.Empty);
				WinningValue = xmlReader.ReadAttributeAsLong("WinningValue", 0);
				LosingValue = xmlReader.ReadAttributeAsLong("LosingValue", 0);
			}
		}

		/// <summary>
		/// Appends to list and never clears it. The first Read enters the outer element, and each
		/// direct child named Reason becomes an item. Other elements are skipped whole, so
		/// &lt;L&gt;&lt;Reason/&gt;&lt;X&gt;&lt;Reason/&gt;&lt;/X&gt;&lt;/L&gt; yields one item.
		/// </summary>
		public static void ReadXmlList(System.Xml.XmlReader srcReader, List<NELossReason> list)
		{
			using (XmlReader xmlReader = srcReader.ReadSubtree())
			{
				xmlReader.Read();
				while(xmlReader.Read())
				{
					if (xmlReader.NodeType == XmlNodeType.Element)
					{
						if (xmlReader.Name == "Reason")
						{
							NELossReason item = new NELossReason();
							item.ReadXml(xmlReader);
							list.Add(item);
						}
						else
						{
							using (XmlReader xmlSubReader = xmlReader.ReadSubtree())
							{
								// read entire subtree, position next read to next element at same level or up
								xmlSubReader.Read();	// read the root element
							}
						}
					}
				}
			}
		}
    }
	#endregion		
}
