/*
 * Records what is known about one process ID and turns it into XML report nodes. The constructor
 * stores the start time, PID, parent PID and load path, asks Windows for the session ID, and then
 * calls GetUserInfo, whose lookups depend on that session ID. The executable path, file names and
 * version names are filled in lazily. PIDToExePath, GetFileNames and GetFileInfo each guard their
 * work with a flag or an empty check, and all three fall back on GetProcessInfo, which fills
 * several fields in one query. One monitor object guards the shared state, and the report writers
 * read whatever has been cached, so the lookups should run before AddXml or ToReportXml.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Diagnostics;
using System.Runtime.InteropServices;
using DALTALIX.Volumes;	
using DALTALIX.Interfaces;
using DALTALIX.Utilities;
using DALTALIX.Log;
using DALTALIX.Native.Win32;
using Win32 = DALTALIX.Native.Win32;

namespace DALTALIX.PIDCache
{
    /// <summary>
    /// Calculates and records information gleened from a process ID. The
    /// process start time is supplied when it is instantiated.
    /// 
	/// This class stores the path to the executable, its shortname, longname and 
	/// process State date (start date).
	/// 
	/// Objects
	/// of this class implement IComparable, as such the CompareTo(object obj) method
	/// is supplied for sorting lists of this object. The Equals and GetHashCode are also 
	/// supplied.
	/// </summary>

    public class PIDTracker
        : IComparable, ICloneable
    {
        /// <summary>
        /// Start time supplied by the caller; DateTime.MinValue means unknown and makes AddXml
        /// leave out the StartTime attributes.
        /// </summary>
        private DateTime m_startTime;
        private int m_id;
        /// <summary>
        /// Parent PID, where -1 means not yet known; GetParentId queries the system while it holds
        /// -1.
        /// </summary>
        private int m_parentPID;
        /// <summary>
        /// Load path given at creation; GetProcessInfo passes it by reference, so the query may
        /// replace it.
        /// </summary>
        private string m_fqPath;
        private int m_sessionID;
        /// <summary>
        /// Resolved executable path; empty means unresolved, which is the condition PIDToExePath
        /// tests before it queries.
        /// </summary>
        private string m_exePath;
        /// <summary>
        /// Set once a long or short name has been recorded; while it is false, neither report
        /// writes ShortName or LongName.
        /// </summary>
        private bool m_fileNamesRetrieved;
        private string m_shortName;
        private string m_longName;
        /// <summary>
        /// Plays the same role as m_fileNamesRetrieved for the version resource's internal and
        /// original names.
        /// </summary>
        private bool m_fileInfoRetrieved;
        private string m_internalName;
        private string m_originalName;
        private bool m_terminated;
        private DateTime m_terminatedDate;
        private MatchReason m_Match;
        private bool m_GrandfatherReported;
        private Volume m_volume;
        /// <summary>
        /// Separates a lookup not yet made from one that returned null, so ProcessVolume looks the
        /// volume up only once.
        /// </summary>
        private bool m_volumeTried;
        private long m_hits;
        private DateTime m_firstAccess;
        private DateTime m_lastAccess;
        /// <summary>
        /// The single lock for all mutable fields. .NET monitors are reentrant, so methods that
        /// hold it may call this instance's locking properties without blocking.
        /// </summary>
        private object m_monitor = new object();

        #region Constructors / initializers
        /// <summary>
        /// The order in the body matters: m_sessionID has to be filled before GetUserInfo runs,
        /// because the session lookups there use SessionID.
        /// </summary>
        public PIDTracker (
            DateTime startTime, 
            int pid,
            int ppid,
            string fqPath)
		{
            m_id = pid;
            m_parentPID = ppid;
            m_fqPath = fqPath;
            // Writes the session ID straight into the field through the ref argument.
            Win32.kernel.ProcessIdToSessionId(pid, ref m_sessionID);
            m_exePath = string.Empty;
            m_fileNamesRetrieved = false;
            m_shortName = string.Empty;
            m_longName = string.Empty;
            m_fileInfoRetrieved = false;
            m_internalName = string.Empty;
            m_originalName = string.Empty;
            m_startTime = startTime;
            m_hits = 0;
            m_firstAccess = DateTime.MinValue;
            m_lastAccess = DateTime.MinValue;
            m_terminated = false;
            m_terminatedDate = DateTime.MinValue;

            // Called last so that it sees the session ID fetched above; it resolves the session
            // records and the account that owns the process.
            GetUserInfo();
		}

		/// <summary>
        /// Copy constructor
		/// </summary>
		/// <param name="source"></param>
        public PIDTracker(
            PIDTracker source)
        {
            // The field initializer has already created m_monitor when this body runs, so it can
            // be locked here. Holding the source's lock as well means its fields are read as one
            // consistent state.
            lock (m_monitor)
            {
                lock (source.m_monitor)
                {
                    this.m_startTime = source.m_startTime;
                    this.m_id = source.m_id;
                    this.m_parentPID = source.m_parentPID;
                    this.m_fqPath = source.m_fqPath;
                    this.m_sessionID = source.m_sessionID;
                    this.m_exePath = source.m_exePath;
                    this.m_fileNamesRetrieved = source.m_fileNamesRetrieved;
                    this.m_shortName = source.m_shortName;
                    this.m_longName = source.m_longName;
                    this.m_fileInfoRetrieved = source.m_fileInfoRetrieved;
                    this.m_internalName = source.m_internalName;
                    this.m_originalName = source.m_originalName;
                    this.m_hits = source.m_hits;
                    this.m_firstAccess = source.m_firstAccess;
                    this.m_lastAccess = source.m_lastAccess;
                    this.m_terminated = source.m_terminated;
                    this.m_terminatedDate = source.m_terminatedDate;
                }
            }
        }	
		/// <summary>
		/// Inteface ICloneable: calls copy contructor to return
		/// new instance.
		/// </summary>
		/// <returns>New instance of this object</returns>

        public object Clone()
        {
            return new PIDTracker(this);
        }
        #endregion 

        #region Properties

        public DateTime StartTime
        {
            get
            {
                lock (m_monitor)
                {
                    return m_startTime;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    m_startTime = value;
                }
            }
        }

        public int Id
        {
            get
            {
                lock (m_monitor)
                {
                    return m_id;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    m_id = value;
                }
            }
        }

        /// <summary>
        /// Setting this back to -1 makes the next read of GetParentId query the system again.
        /// </summary>
        public int PPId
        {
            get
            {
                lock (m_monitor)
                {
                    return m_parentPID;
                }
            }

            set
            {
                lock (m_monitor)
                {
                    m_parentPID = value;
                }
            }
        }

        /// <summary>
        /// PNode does not supply the parent process ID in the event information.
        /// We need to use PlatformInvoke to get it. 
        /// </summary>

        public int GetParentId
        {
            // Reads the cached value under the lock, makes the query with no lock held, then
            // stores the result only if the field is still -1. All concurrent callers therefore
            // return the first value that was stored.
            get
            {
                int parentPID = -1;
                lock (m_monitor)
                {
                    // A value other than -1 came from the constructor, the setter or an earlier
                    // query, so no query is made.
                    if (m_parentPID != -1)
                    {
                        return m_parentPID;
                    }
                }

                // Don't hold a monitor while we make potentially
                // bad external calls.

                parentPID = ProcessInfo.ParentProcessId(Id);

                // Reacquire the lock and determine if another thread set
                // the the parent process and return it if it has been set.
                // The first thread to need this information must record it.

                lock (m_monitor)
                {
                    // Don't update if another thread already updated it.
                    if (m_parentPID == -1)
                    {
                        // If the query itself returned -1, the field stays -1 and the next read
                        // queries again.
                        m_parentPID = parentPID;
                    }

                    return m_parentPID;
                }
            }
        }

        public string FQPath
        {
            get
            {
                lock (m_monitor)
                {
                    return m_fqPath;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    m_fqPath = value;
                }
            }
        }

        public int SessionID
        {
            get
            {
                lock (m_monitor)
                {
                    return m_sessionID;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    m_sessionID = value;
                }
            }
        }

        public string ExePath
        {
            get
            {
                lock (m_monitor)
                {
                    return m_exePath;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    m_exePath = value;
                }
            }
        }

        public bool FileNameRetrieved
        {
            get
            {
                lock (m_monitor)
                {
                    return m_fileNamesRetrieved;
                }
            }
        }

        public string ShortName
        {
            get
            {
                lock (m_monitor)
                {
                    return m_shortName;
                }
            }
        }

        public string LongName
        {
            get
            {
                lock (m_monitor)
                {
                    return m_longName;
                }
            }
        }

        public ZENworksSession ZENInfo
        {
            get;
            private set;
        }

        public WindowsSessionInfo WindowsInfo
        {
            get;
            private set;
        }
        
        public string UserName
        {
            get;
            private set;
        }

        public string Domain
        {
            get;
            private set;
        }

        /// <summary>
        /// First writer wins: once the flag is set, later calls to this method change nothing. For
        /// example, after RecordFileInfo("Setup.exe", "SETUP.EXE"), a second call with other names
        /// keeps the first pair. Because GetFileNames checks the same flag, it also skips its
        /// lookup after this call.
        /// </summary>
        public void RecordFileInfo(
            string longName,
            string shortName)
        {
            lock (m_monitor)
            {
                if (!m_fileNamesRetrieved)
                {
                    m_fileNamesRetrieved = true;
                    m_longName = longName;
                    m_shortName = shortName;
                }
            }
        }

        public bool FileInfoRetrieved
        {
            get
            {
                lock (m_monitor)
                {
                    return m_fileInfoRetrieved;
                }
            }
        }

        public string InternalName
        {
            get
            {
                lock (m_monitor)
                {
                    return m_internalName;
                }
            }
        }

        public string OriginalName
        {
            get
            {
                lock (m_monitor)
                {
                    return m_originalName;
                }
            }
        }

        /// <summary>
        /// Follows the same rule as RecordFileInfo: only the first pair passed in is kept, and
        /// GetFileInfo skips its lookup once the flag is set.
        /// </summary>
        public void RecordNameInfo(
            string internalName,
            string originalName)
        {
            lock (m_monitor)
            {
                if (!m_fileInfoRetrieved)
                {
                    m_fileInfoRetrieved = true;
                    m_internalName = internalName;
                    m_originalName = originalName;
                }
            }
        }

        public bool Terminated
        {
            get
            {
                lock (m_monitor)
                {
                    return m_terminated;
                }
            }
        }

        public DateTime TerminatedDate
        {
            get
            {
                lock (m_monitor)
                {
                    return m_terminatedDate;
                }
            }
        }

        /// <summary>
        /// Every call overwrites the date, so the last recorded time wins. AddXml writes the
        /// Terminated attributes only after this has been called.
        /// </summary>
        public void RecordTermination(
            DateTime when)
        {
            lock (m_monitor)
            {
                m_terminated = true;
                m_terminatedDate = when;
            }
        }

        /// <summary>
        /// Determine if this was accessed because the executable
        /// has been selected for coverage.
        /// 
        /// Records if the process' image file name, the short name, long name, 
        /// internal name or original name matches the entries in 
        /// the collection maintained by PIDContentManager
        /// </summary>

        public MatchReason Match
        {
            get
            {
                lock (m_monitor)
                {
                    return m_Match;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    m_Match = value;
                }
            }
        }
        
        /// <summary>
        /// None 0 Did not match anything during coverage detection
        /// By_FileName 1 Match FQPath to FileName form
        /// By_ShortName 2 Match ShortName entry
        /// By_LongName 3 Match Long Name entry
        /// By_InternalName 4 Match Resource Internal Name entry
        /// By_OriginalName 5 Match Resource Original Name entry
        /// </summary>
        public static TagList[] MatchReasonTags = new TagList[] 
        { 
            new TagList((int)MatchReason.By_FileName, "FileName"),
            new TagList((int)MatchReason.By_ShortName, "ShortName"),
            new TagList((int)MatchReason.By_LongName, "LongName"),
            new TagList((int)MatchReason.By_InternalName, "InternalName"), 
            new TagList((int)MatchReason.By_OriginalName, "OrigionalName")
        };

        /// <summary>
        /// To avoid duplicating Grandfather process events, this flag records if 
        /// this process has been reported as active.
        /// </summary>
        public bool GrandfatherReported
        {
            get
            {
                lock (m_monitor)
                {
                    return m_GrandfatherReported;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    m_GrandfatherReported = value;
                }
            }
        }
        #endregion

        /// <summary>
        /// Retrieves the terminate, session and exePath. 
        /// </summary>
        public void PIDToExePath(
            ILogSource source)
        {
            // The query runs only while the exe path is still empty. GetProcessInfo must run
            // inside the lock because it writes several fields without locking.
            lock (m_monitor)
            {
                if (string.IsNullOrEmpty(m_exePath))
                {
                    GetProcessInfo(source);
                }
            }

            // Logging happens after the lock is released; the ExePath property takes the lock
            // again for each read.
            if (!string.IsNullOrEmpty(this.ExePath))
            {
                Service.Log.Write(LogSeverity.Detailed, source, "Create Event, Operation: ProcessId: {0}, {1}, {2} -> {3}",
                    Id,
                    PPId,
                    FQPath,
                    this.ExePath);
            }
            else
            {
                Service.Log.Write(LogSeverity.Detailed, source, "Create Event, Operation: ProcessId: {0}, {1}, {2}", Id, PPId, FQPath);
            }
        }

        /// <summary>
        /// The caller must hold m_monitor, because every field here is written directly. One
        /// ProcessInfo query returns the load path, executable path, session and all four names.
        /// Each retrieved flag is then derived from the result, so a pair counts as found when
        /// either of its names is non-empty.
        /// </summary>
        private void GetProcessInfo(ILogSource source)
        {
            // JIC
            if (m_id > 0)
            {
                // Reached only for a positive PID; for zero or a negative PID nothing is queried,
                // and all fields and flags keep their values.
                string path;
                int session;

                ProcessInfo.PIDToExePath(
                    source, m_id,
                    ref (m_fqPath),
                    out path, out session,
                    ref (m_longName), ref (m_shortName),
                    ref (m_originalName), ref (m_internalName));

                // Init flag based on if we found anything
                m_fileNamesRetrieved = !string.IsNullOrEmpty(m_longName) || !string.IsNullOrEmpty(m_shortName);
                // GetFileInfo sets this flag to true afterwards no matter what was found here;
                // m_fileNamesRetrieved keeps the value derived here.
                m_fileInfoRetrieved = !string.IsNullOrEmpty(m_originalName) || !string.IsNullOrEmpty(m_internalName);
                m_exePath = path;
                // The session from this query replaces the one fetched in the constructor.
                // GetUserInfo must be called again for the session records to follow it.
                m_sessionID = session;
            }
        }

        /// <summary>
        /// Runs only while no names are recorded. With a known exe path, it reads the long and
        /// short names from the file's directory entry through FindFirstFile. When there is no
        /// path, the find fails, or the name is 260 characters or longer, it falls back on
        /// GetProcessInfo.
        /// </summary>
        public void GetFileNames(ILogSource source)
        {
            lock (m_monitor)
            {
                if (!m_fileNamesRetrieved)
                {
                    bool tryQuery = true;

                    if (!string.IsNullOrEmpty(m_exePath))
                    {
                        Win32.kernel.WIN32_FIND_DATA findFileData;
                        // The using block closes the find handle on both the failure branch and
                        // the success branch.
                        using (Win32.kernel.SafeFindHandle findFileHandle =
                            Win32.kernel.FindFirstFile(m_exePath, out findFileData))
                        {
                            if (findFileHandle.IsInvalid)
                            {
                                // The error code is logged in hex, so an error of 5 prints as 0x5.
                                // tryQuery stays true, so GetProcessInfo is tried next.
                                int err = Marshal.GetLastWin32Error();
                                Service.Log.Write(LogSeverity.Warning, source,
                                    "GetFileName: FindFirstFile failed: 0x{0:x}, {1}", err, m_exePath);
                            }
                            else
                            {
                                // Will need to call GetProcessInfo to get the short FQP
                                if (findFileData.cFileName.Length < 260)
                                {
                                    // The flag is set even if the short name from the find record
                                    // is empty, so this lookup is not repeated.
                                    m_fileNamesRetrieved = true;
                                    m_longName = findFileData.cFileName;
                                    m_shortName = findFileData.cAlternate;
                                    tryQuery = false;
                                }
                            }
                        }
                    }
                    // Reached when there is no exe path, the find failed, or the name length
                    // reached the 260-character MAX_PATH limit.
                    if (tryQuery)
                    {
                        GetProcessInfo(source);
                    }
                }
            }
        }

        #region File Info
        /// <summary>
        /// Reads the original and internal names from the version resource of ExePath. When the
        /// path is empty, or no version object is returned, it falls back on GetProcessInfo. The
        /// flag is set at the end on every branch, including after an exception, so this lookup
        /// runs at most once per tracker even when both names end up empty.
        /// </summary>
        public void GetFileInfo(ILogSource logger)
        {
            lock (m_monitor)
            {
                if (!m_fileInfoRetrieved)
                {
                    bool tryQuery = true;
                    // Reading this.ExePath takes the lock again while it is already held; the
                    // monitor is reentrant, so this does not block.
                    if (!string.IsNullOrEmpty(this.ExePath))
                    {
                        try
                        {
                            FileVersionInfo versionInfo =
                               FileVersionInfo.GetVersionInfo(this.ExePath);
                            if (versionInfo != null)
                            {
                                m_originalName = versionInfo.OriginalFilename;
                                m_internalName = versionInfo.InternalName;
                                tryQuery = false;
                            }
                            else
                            {
                                // Clearing both names keeps earlier partial values out of the
                                // reports; tryQuery stays true, so GetProcessInfo gets a chance.
                                m_originalName = m_internalName = "";
                            }
                        }
                        catch (Exception e)
                        {
                            // A file whose version resource cannot be read is logged only at the
                            // detailed level. The names are cleared and tryQuery stays true, so
                            // the process query is still tried.
                            Service.Log.Write(
                                 LogSeverity.Detailed,
                                 LogCat.Misc, e,
                                 "Unable to obtain version information for '{0}'", this.ExePath);
                            m_originalName = m_internalName = "";
                        }
                    }

                    if (tryQuery)
                    {
                        GetProcessInfo(logger);
                    }
                    m_fileInfoRetrieved = true;
                }
            }
        }

        #endregion

        /// <summary>
        /// May be called again to refresh the session data. The session manager's record is
        /// replaced only when the manager returns one with a different session type or user ID. The
        /// Windows session record and the account are looked up only while they are missing.
        /// Nothing is done while Service.SessionMgr is null.
        /// </summary>
        public void GetUserInfo()
        {        
            lock (m_monitor)
            {
                if (Service.SessionMgr != null)
                {
                    if (this.ZENInfo == null)
                    {
                        this.ZENInfo = Service.SessionMgr.FindZENSession(this.SessionID);
                    }
                    else
                    {
                        ZENworksSession updatedInfo = Service.SessionMgr.FindZENSession(this.SessionID);
                        if (updatedInfo != null)
                        {
                            // User IDs are compared without regard to case and culture, so "ADMIN"
                            // and "admin" match; if the session type is also unchanged, the
                            // existing record is kept.
                            if ((updatedInfo.sessionType != this.ZENInfo.sessionType) ||
                                (string.Compare(this.ZENInfo.userId, updatedInfo.userId, StringComparison.InvariantCultureIgnoreCase) != 0))
                            {
                                this.ZENInfo = updatedInfo;
                            }
                        }
                    }

                    // The null-coalescing operator keeps an existing Windows session record and
                    // queries only while it is null.
                    this.WindowsInfo = this.WindowsInfo ?? Service.SessionMgr.FindWindowsSession(this.SessionID);

                    //
                    // Query the user account
                    //

                    if (string.IsNullOrEmpty(this.UserName))
                    {
                        string userName;
                        string domain;

                        // The account is read by PID and stored as it comes back; if the name is
                        // empty, the next call to GetUserInfo tries again.
                        SID.ProcessUserInfo(Id, out domain, out userName);
                        this.Domain = domain;
                        this.UserName = userName;
                    }
                }
            }
        }
        
        /// <summary>
        /// Get the volume for this process
        /// </summary>
        /// <returns></returns>
        public Volume ProcessVolume(ILogSource source)
        {
            // The first call fixes the result. The volume found for ExePath at that moment, or
            // null, is returned by every later call.
            lock (m_monitor)
            {
                if (!m_volumeTried)
                {
                    // Get the volume for this process
                    m_volume = Volume.GetVolumeFromPath(this.ExePath);
                    m_volumeTried = true;                    
                }
                return m_volume;
            }
        }

        /// <summary>
        /// Each assignment stamps LastAccess with the local time, and FirstAccess is stamped only
        /// when the count was still zero. For example, setting Hits to 1 at 10:00 sets both times
        /// to 10:00; setting it to 2 at 10:05 moves only LastAccess to 10:05.
        /// </summary>
        public long Hits
        {
            get
            {
                lock (m_monitor)
                {
                    return m_hits;
                }
            }

            set
            {
                lock (m_monitor)
                {
                    m_lastAccess = DateTime.Now;
                    if (m_hits == 0)
                    {
                        m_firstAccess = m_lastAccess;
                    }
                    m_hits = value;
                }
            }
        }

        public DateTime FirstAccess
        {
            get
            {
                lock (m_monitor)
                {
                    return m_firstAccess;
                }
            }
        }

        public DateTime LastAccess
        {
            get
            {
                lock (m_monitor)
                {
                    return m_lastAccess;
                }
            }
        }

		/// <summary>
		/// Override Object.Equals. To be considered equal, other.GetHashCode()
        /// must be equal.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns>true if the same - see above</returns>

        public override bool Equals(object obj)
        {
            // Identity is the PID alone, so two trackers for the same PID are equal even when
            // their start times or paths differ. This matches GetHashCode, which returns the PID.
            if (obj != null)
            {
                PIDTracker other = (PIDTracker)obj;
                if (this.Id == other.Id)
                {
                    return true;
                }
            }
            return false;
        }

		/// <summary>
		/// Override Object.GetHashCode
		/// </summary>
		/// <returns></returns>

        public override int GetHashCode()
        {
            return Id;
        }

        /// <summary>
        /// Compare two instances of this class. This method is defined by IComparable
        /// interface, therefore can be used as a delegate.
        /// 
        /// Sorts based on the increasing order of the process id
        /// </summary>
        /// <param name="obj">other object of same type</param>
        /// <returns>1: this is greater, 0: both equal, -1: other is greater</returns>

        public int CompareTo(object obj)
        {
            // Orders trackers by ascending PID: comparing PID 4 with PID 10 gives -1, PID 10 with
            // PID 4 gives 1, and equal PIDs give 0.
            if (obj != null)
            {
                PIDTracker other = (PIDTracker)obj;
                if (this.Id > other.Id)
                {
                    return 1;
                }
                else if (this.Id == other.Id)
                {
                    return 0;
                }
            }
            return -1;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("PID: {0}, ExePath: {1}, FQPath: {2}, StartTime: {3}",
                Id, this.ExePath, this.FQPath, this.StartTime);
            return sb.ToString();
        }

        /// <summary>
        /// Adds a Process element with the PID, session and paths. Names follow only when their
        /// flag is set and the value is non-empty. Then come the hit count, both access times,
        /// termination data if recorded, a WindowsSession child, and the session manager's record.
        /// The access times are always written, so a tracker with no hits reports DateTime.MinValue
        /// for both.
        /// </summary>
        public XmlNode AddXml(XmlNode parent)
        {
            XmlNode xmlNode =
                XmlHelper.AddElement(@"Process", null, parent, null);

            // Fixed fields
            XmlHelper.AddAttributeAsInt(@"PID", m_id, xmlNode);
            XmlHelper.AddAttributeAsInt(@"Session", m_sessionID, xmlNode);

            // Variable fields. We will call them if we have them.
            XmlHelper.AddAttribute(@"ExePath", m_exePath, xmlNode);
            // Path.GetFileName keeps the last path segment, for example app.exe from
            // C:\Tools\app.exe; an empty ExePath gives an empty string.
            XmlHelper.AddAttribute(@"FileName", System.IO.Path.GetFileName(this.ExePath), xmlNode);
            XmlHelper.AddAttribute(@"FQPath", m_fqPath, xmlNode);

            if (m_startTime != DateTime.MinValue)
            {
                XmlHelper.AddAttributeAsDate(@"StartTime", m_startTime, xmlNode);
                // The _Local attribute holds the time converted to local time and formatted by
                // ToString, which follows the current culture's default format.
                XmlHelper.AddAttribute(@"StartTime_Local", m_startTime.ToLocalTime().ToString(), xmlNode);
            }

            if (m_fileInfoRetrieved)
            {
                if (!string.IsNullOrEmpty(m_internalName))
                {
                    XmlHelper.AddAttribute(@"InternalName", m_internalName, xmlNode);
                }
                if (!string.IsNullOrEmpty(m_originalName))
                {
                    XmlHelper.AddAttribute(@"OriginalName", m_originalName, xmlNode);
                }
            }

            if (m_fileNamesRetrieved)
            {
                if (!string.IsNullOrEmpty(m_shortName))
                {
                    XmlHelper.AddAttribute(@"ShortName", m_shortName, xmlNode);
                }
                if (!string.IsNullOrEmpty(m_longName))
                {
                    XmlHelper.AddAttribute(@"LongName", m_longName, xmlNode);
                }
            }

            // HitCount is written even when it is zero.
            XmlHelper.AddAttributeAsLong(@"HitCount", m_hits, xmlNode);

            XmlHelper.AddAttributeAsDate(@"FirstAccess", m_firstAccess, xmlNode);
            XmlHelper.AddAttribute(@"FirstAccess_Local", m_firstAccess.ToLocalTime().ToString(), xmlNode);
            XmlHelper.AddAttributeAsDate(@"LastAccess", m_lastAccess, xmlNode);
            XmlHelper.AddAttribute(@"LastAccess_Local", m_lastAccess.ToLocalTime().ToString(), xmlNode);

            // Termination attributes appear only after RecordTermination has run, so a running
            // process has no Terminated attribute at all.
            if (m_terminated)
            {
                XmlHelper.AddAttributeAsBool(@"Terminated", m_terminated, xmlNode);
                XmlHelper.AddAttributeAsDate(@"TerminatedDate", m_terminatedDate, xmlNode);
                XmlHelper.AddAttribute(@"TerminatedDate_Local", m_terminatedDate.ToLocalTime().ToString(), xmlNode);
            }
            // The WindowsSession child is always created with the terminal ID; user and domain are
            // added only when a Windows session record exists.
            XmlNode windowsNode = XmlHelper.AddElement(@"WindowsSession", string.Empty, xmlNode, null);
            XmlHelper.AddAttributeAsInt(@"TerminalId", SessionID, windowsNode);
            if (this.WindowsInfo != null)
            {
                XmlHelper.AddAttribute(@"UserName", this.WindowsInfo.name, windowsNode);
                XmlHelper.AddAttribute(@"Domain", this.WindowsInfo.domain, windowsNode);
            }

            if (this.ZENInfo != null)
            {
                ZENInfo.ReportAddXml(xmlNode);
            }
            return xmlNode;
        }

        /// <summary>
        /// Create or populate a process node
        /// </summary>
        /// <param name="source">Logging source</param>
        /// <param name="parent">Node to append to or populate</param>
        /// <param name="processNode">Instantiated process node </param>
        /// <param name="windowsNode">Instantiated windows node - See ZENWorksRefStatus.xsd</param>
        /// <param name="deviceNode">Instantiated device node</param>
        /// <param name="makeProcessNode">If true, create a new process node and add attributes; otherwise append attributes</param>
        public void ToReportXml(
            ILogSource source,
            XmlNode parent,
            out XmlNode processNode,
            out XmlNode windowsNode,
            out XmlNode deviceNode,
            bool makeProcessNode = true)
        {
            // Everything runs under the lock, so all attributes come from one state of the
            // tracker. With makeProcessNode false, the attributes go onto parent itself, which is
            // then returned as processNode. deviceNode stays null unless the exe path is known and
            // a volume is found.
            lock (m_monitor)
            {
                // No device by default (this is from all, not just hits).
                // This makes for smaller, more concise data a user of this
                // information won't find useful. This is also why the 
                // statistics (see ReportStatistics) are not provided.
                deviceNode = null;
                windowsNode = null;

                if(makeProcessNode)
                {
                    processNode = XmlHelper.AddElement(@"Process", string.Empty, parent);
                }
                else
                {
                    processNode = parent;
                }
                XmlHelper.AddAttributeAsInt(@"ID", this.Id, processNode);
                XmlHelper.AddAttribute(@"LoadPath", this.FQPath, processNode);

                // Unlike AddXml, the names are written whenever their flag is set, even if a value
                // is empty.
                if (m_fileInfoRetrieved)
                {
                    XmlHelper.AddAttribute(@"OriginalName", this.OriginalName, processNode);
                    XmlHelper.AddAttribute(@"InternalName", this.InternalName, processNode);
                }

                if (m_fileNamesRetrieved)
                {
                    XmlHelper.AddAttribute(@"ShortName", this.ShortName, processNode);
                    XmlHelper.AddAttribute(@"LongName", this.LongName, processNode);
                }

                windowsNode = XmlHelper.AddElement(@"WindowsSession", string.Empty, processNode);
                XmlHelper.AddAttributeAsInt(@"TerminalId", SessionID, windowsNode);

                //
                // Always write the user account of the windows login vendor. Fall back
                // on the user form the WITS provider it won't initialize properly.
                //

                if (this.WindowsInfo == null
                    || this.WindowsInfo.name == null
                    || this.WindowsInfo.name.Length == 0)
                {
                    // The account read by GetUserInfo is the fallback when there is no Windows
                    // session record or its name is null or empty.
                    XmlHelper.AddAttribute(@"UserName", this.UserName, windowsNode);
                    XmlHelper.AddAttribute(@"Domain", this.Domain, windowsNode);
                }
                else
                {
                    XmlHelper.AddAttribute(@"UserName", this.WindowsInfo.name, windowsNode);
                    XmlHelper.AddAttribute(@"Domain", this.WindowsInfo.domain, windowsNode);
                }

                if (this.ZENInfo != null)
                {
                    ZENInfo.ReportAddXml(processNode);
                }


                // ExePath, FileName and Device all depend on the resolved executable path, so a
                // process whose path was never found reports only its ID, load path and session
                // data.
                if (!string.IsNullOrEmpty(this.ExePath))
                {
                    XmlHelper.AddAttribute(@"ExePath", this.ExePath, processNode);
                    XmlHelper.AddAttribute(@"FileName", System.IO.Path.GetFileName(this.ExePath), processNode);

                    // Device
                    Volume volume = ProcessVolume(null);
                    // ProcessVolume takes the monitor that is already held here and returns its
                    // cached result, so repeated reports do not look the volume up again.
                    if (volume != null)
                    {
                        deviceNode = XmlHelper.AddElement(@"Device", string.Empty, processNode);
                        XmlHelper.AddAttribute(@"Name", volume.DosDeviceName, deviceNode);
                        XmlHelper.AddAttribute(@"MountPoint", volume.FilePath, deviceNode);
                        XmlHelper.AddAttributeAsTag(Volume.ReportDriveTypeTags, @"VolumeType", volume.DriveType, deviceNode);
                    }
                }
            }
        }
    }
}
