/*
 * Defines the severity scale and the category list used to tag log entries. Severities rise
 * numerically from NotSet at zero to Always at seven. LogEventArgs is one log entry as the loggers
 * pass it to their observers, with the tag lists that name its severity, category and sensitivity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace DALTALIX.Log
{
    public enum LogSeverity
    {
        NotSet = 0,
        Debug = 1,
        DebugOnly = 2,
        Info = 3,
        Warning = 4,
        Error = 5,
        Fatal = 6,
        Always = 7,
        /// <summary>
        /// Having no explicit number, this takes the next value after Always, which is 8.
        /// </summary>
        DebugAlways,

        // Other spellings of the levels above, as callers name them.
        UseDefault = NotSet,
        None = NotSet,
        default_log_level = NotSet,
        Verbose = Debug,
        VERBOSE = Debug,
        verbose = Debug,
        debug = Debug,
        DEBUG = Debug,
        Debug1 = Debug,
        Debug2 = Debug,
        Debug3 = Debug,
        HighDebug = Debug,
        Trace = Debug,
        Trace2 = Debug,
        Detail = Debug,
        Detailed = Debug,
        Diagnostic = Debug,
        Diag = Debug,
        Low = Debug,
        Information = Info,
        Informational = Info,
        info = Info,
        INFO = Info,
        Normal = Info,
        Notice = Info,
        Report = Info,
        Comment = Info,
        Status = Info,
        Event = Info,
        @event = Info,
        LowInfo = Info,
        Warn = Warning,
        warn = Warning,
        warning = Warning,
        Warning1 = Warning,
        Issue = Warning,
        ERROR = Error,
        error = Error,
        Failure = Error,
        Fail = Error,
        Fault = Error,
        FAULT = Error,
        Exception = Error,
        Sever = Error,
        Major = Error,
        Critical = Fatal,
        Critical1 = Fatal,
        Emergency = Fatal,
        DisplayAlways = Always,
        Alert = Always,
        Assert = Always
    }

    public enum LogCat
    {
        None,
        EventBus,
        ReportBus,
        Component,
        Location,
        Volume,
        Policy,
        Adapter,
        General,
        Firewall,
        Reporting,
        BlockedPackets,
        Ses,
        Portal,
        Hardware,
        FirewallDriver,
        FSFDDriver,
        TDIDriver,
        SesDriver,
        WiFiDriver,
        CSD,
        User,
        UserComment,
        WiFi,
        DFAC,
        NAC,
        VPN,
        USB,
        ProcessDriver,
        Process,
        Device,
        Integrity,
        Script,
        WiFiMonitor,
        Session,
        ZidPortal,
        ZID,
        Store,
        Secure,
        UserPortal,
        AppControl,
        ScriptError,
        ScriptTrace,
        AllowedPackets,
        ActivityPackets,
        Threads,
        Transaction,
        Template,
        FDE,
        RegistryWatcher,
        MSEncryption,
        ZESDACDriver,
        /// <summary>
        /// Count equals the number of members before it, None included, so it can size a table
        /// indexed by category.
        /// </summary>
        Count,

        // Other names of the categories above, as callers name them. They come after Count so
        // that Count still sizes a table indexed by category.
        Unknown = None,
        UNQUALIFIED = None,
        NIL = None,
        NONE = None,
        none = None,
        _None = None,
        Undefined = None,
        Any = None,
        All = None,
        DEFAULT = None,
        Commands = General,
        Driver = General,
        Trace = General,
        Startup = General,
        Error = General,
        Op = General,
        Misc = General,
        Xml = General,
        Tracking = General,
        Debug = General,
        Diag = General,
        DIAG = General,
        Diagnostics = General,
        Uninstall = General,
        Init = General,
        INIT = General,
        INIT_DALTALIX = General,
        Content = General,
        Config = General,
        zGS = General,
        zError = General,
        common2 = General,
        Warning = General,
        Update = General,
        Test = General,
        TOP = General,
        System = General,
        Status = General,
        Service = General,
        Parse = General,
        LoadTimeStamp = General,
        Info = General,
        Generic = General,
        File = General,
        Exception = General,
        Assert = General,
        WSC = General,
        RVA = General,
        Application = General,
        EventProcessor = EventBus,
        Event = EventBus,
        NetEnvMatch = Location,
        Locations = Location,
        PolicyMatching = Policy,
        PolicyEngine = Policy,
        Policies = Policy,
        RuleMgrMessage = Policy,
        ADPTINFO = Adapter,
        Environment = Adapter,
        Network = Adapter,
        Net = Adapter,
        DNS = Adapter,
        CSNetCFG = Adapter,
        WindowsFirewallActions = Firewall,
        COMPLIANCE = Reporting,
        reporting = Reporting,
        Blocking = BlockedPackets,
        RSD = Ses,
        PORT = Portal,
        HDC = Hardware,
        FirewallDriverIO = FirewallDriver,
        WinFS = FSFDDriver,
        Transport = TDIDriver,
        CATDI = TDIDriver,
        BDService = TDIDriver,
        STDT = SesDriver,
        ComputerUser = User,
        Wireless = WiFi,
        AccessControl = DFAC,
        Usb = USB,
        _ProcessWatch = ProcessDriver,
        ProcessHJWF = Process,
        ManagedDevices = Device,
        Protection = Integrity,
        SessionService = Session,
        Authentication = Secure,
        Security = Secure,
        Crypto = Secure,
        LOG_LOCKS = Threads,
        Timers = Threads,
        Transactions = Transaction,
        PolicyTransaction = Transaction,
        Encryption = MSEncryption,
        DALTALIXDacDriver = ZESDACDriver,
        RegExclusions = RegistryWatcher
    }

    /// <summary>
    /// One log entry. Date and ThreadId are taken when the entry is made; QueueId stays
    /// Int64.MinValue until a queue numbers it.
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs()
        {
            Date = DateTime.Now;
            ThreadId = Thread.CurrentThread.ManagedThreadId;
            QueueId = Int64.MinValue;
            Severity = LogSeverity.Info;
            Sensitivity = eSensitivity.Normal;
        }

        #region Properties
        public DateTime Date { get; set; }
        public int ThreadId { get; set; }
        public long QueueId { get; set; }
        public LogSeverity Severity { get; set; }
        public LogCat Category { get; set; }
        public LogCat Category2 { get; set; }
        public eSensitivity Sensitivity { get; set; }
        public string Message { get; set; }
        public Exception Exception { get; set; }
        public bool SystemEvent { get; set; }
        public bool CommunicationEvent { get; set; }
        public bool LogStack { get; set; }
        public ILogSource LogObject { get; set; }
        public MethodLogged LoggingMethod { get; set; }
        public string Stack { get; set; }

        /// <summary>
        /// The name given, or else the name of LogObject.
        /// </summary>
        public string LogObjectName
        {
            get
            {
                if (m_logObjectName == null && LogObject != null)
                    return LogObject.ObjectName;
                return m_logObjectName;
            }
            set { m_logObjectName = value; }
        }

        /// <summary>
        /// The exception details come from Exception when there is one, otherwise from what was
        /// set (an entry read back from XML carries them as text).
        /// </summary>
        public string ExceptionType
        {
            get { return Exception != null ? Exception.GetType().FullName : m_exceptionType; }
            set { m_exceptionType = value; }
        }

        public string ExceptionMessage
        {
            get { return Exception != null ? Exception.Message : m_exceptionMessage; }
            set { m_exceptionMessage = value; }
        }

        public string ExceptionStack
        {
            get { return Exception != null ? Exception.StackTrace : m_exceptionStack; }
            set { m_exceptionStack = value; }
        }
        #endregion

        #region Stack
        /// <summary>
        /// Keeps the stack of the caller, without the logging frames (those marked SkipStack and
        /// those of the loggers themselves).
        /// </summary>
        public void RecordStack()
        {
            StackTrace trace = new StackTrace(1, true);
            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach (StackFrame frame in trace.GetFrames() ?? new StackFrame[0])
            {
                if (first && IsLoggingFrame(frame))
                    continue;
                if (first)
                {
                    LoggingMethod = new MethodLogged(frame);
                    first = false;
                }
                sb.AppendLine(new MethodLogged(frame).ToString());
            }
            Stack = sb.ToString();
        }

        /// <summary>
        /// Records the method that logged the entry: the first frame above skipFrames that is not
        /// part of the logging itself.
        /// </summary>
        public void GetExecutingMethodInfo(int skipFrames)
        {
            StackTrace trace = new StackTrace(skipFrames, true);
            foreach (StackFrame frame in trace.GetFrames() ?? new StackFrame[0])
            {
                if (!IsLoggingFrame(frame))
                {
                    LoggingMethod = new MethodLogged(frame);
                    return;
                }
            }
        }

        static bool IsLoggingFrame(StackFrame frame)
        {
            System.Reflection.MethodBase method = frame.GetMethod();
            if (method == null)
                return false;
            Type type = method.DeclaringType;
            if (method.IsDefined(typeof(SkipStackAttribute), false))
                return true;
            if (type == null)
                return false;
            return type.IsDefined(typeof(SkipStackAttribute), false) || type == typeof(LogEventArgs)
                || typeof(ILogger).IsAssignableFrom(type) || typeof(ILog).IsAssignableFrom(type);
        }
        #endregion

        /// <summary>
        /// One line: date, thread, severity, categories, the object's name and the message, then the
        /// exception, the method and the recorded stack on lines of their own.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}", Date, ThreadId,
                TagList.FindWithDefault(LogSeverityTagList, (int)Severity),
                TagList.FindWithDefault(LogCatTagList, (int)Category));
            if (Category2 != LogCat.None)
                sb.AppendFormat("/{0}", TagList.FindWithDefault(LogCatTagList, (int)Category2));
            if (!string.IsNullOrEmpty(LogObjectName))
                sb.AppendFormat(" {0}", LogObjectName);
            sb.AppendFormat(": {0}", Message);
            if (Exception != null || !string.IsNullOrEmpty(m_exceptionType))
            {
                sb.AppendFormat("{0}\tException: {1}: {2}", Environment.NewLine, ExceptionType, ExceptionMessage);
                if (!string.IsNullOrEmpty(ExceptionStack))
                    sb.AppendFormat("{0}{1}", Environment.NewLine, ExceptionStack);
            }
            if (LoggingMethod != null && string.IsNullOrEmpty(Stack))
                sb.AppendFormat("{0}\tat {1}", Environment.NewLine, LoggingMethod);
            if (!string.IsNullOrEmpty(Stack))
                sb.AppendFormat("{0}\tStack:{0}{1}", Environment.NewLine, Stack);
            return sb.ToString();
        }

        #region Tag lists
        /// <summary>
        /// Each value once under its own name first, so that a lookup by value gives that name;
        /// the other spellings follow, so that a lookup by name finds any of them.
        /// </summary>
        static TagList[] EnumTags(Type type, params string[] first)
        {
            List<TagList> list = new List<TagList>();
            foreach (string name in first)
                list.Add(new TagList(Convert.ToInt32(Enum.Parse(type, name)), name));
            foreach (string name in Enum.GetNames(type))
            {
                if (Array.IndexOf(first, name) < 0)
                    list.Add(new TagList(Convert.ToInt32(Enum.Parse(type, name)), name));
            }
            return list.ToArray();
        }

        public static readonly TagList[] LogSeverityTagList = EnumTags(typeof(LogSeverity),
            "NotSet", "Debug", "DebugOnly", "Info", "Warning", "Error", "Fatal", "Always", "DebugAlways");

        public static readonly TagList[] LogCatTagList = EnumTags(typeof(LogCat),
            "None", "EventBus", "ReportBus", "Component", "Location", "Volume", "Policy", "Adapter", "General", "Firewall",
            "Reporting", "BlockedPackets", "Ses", "Portal", "Hardware", "FirewallDriver", "FSFDDriver", "TDIDriver", "SesDriver",
            "WiFiDriver", "CSD", "User", "UserComment", "WiFi", "DFAC", "NAC", "VPN", "USB", "ProcessDriver", "Process", "Device",
            "Integrity", "Script", "WiFiMonitor", "Session", "ZidPortal", "ZID", "Store", "Secure", "UserPortal", "AppControl",
            "ScriptError", "ScriptTrace", "AllowedPackets", "ActivityPackets", "Threads", "Transaction", "Template", "FDE",
            "RegistryWatcher", "MSEncryption", "ZESDACDriver");

        public static readonly TagList[] SensitivityTags = EnumTags(typeof(eSensitivity),
            "Unknown", "publicEvent", "sensitiveEvent", "privateEvent");
        #endregion

        string m_logObjectName;
        string m_exceptionType;
        string m_exceptionMessage;
        string m_exceptionStack;
    }
}
