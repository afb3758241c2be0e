/*
 * Routes each log entry to observers (event log, trace, file, simple file, console) chosen by a
 * bit mask in Load. DoWrite either dispatches on the caller's thread or hands the entry to a
 * LogQThread that delivers it from a background thread. Both paths send system entries to
 * system-only observers and every entry to the regular ones. A failure inside one observer is held
 * and reported as an Alert to the others before the next delivery. Severity, sensitivity and
 * rollover limits come from the registry or an XML settings document, and changing them
 * invalidates the cached header.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;
using DALTALIX;
using DALTALIX.Base.Properties;
using DALTALIX.SecureImpl;
using DALTALIX.Primitives;
using System.Windows.Forms;

namespace DALTALIX.Log
{
    /// <summary>
    /// Created only through the Singleton helper behind Instance, since the constructor is private.
    /// </summary>
    public sealed class LogMgr : LogManagerBase
    {
        public delegate void LogEventHandler(ILogger sender, LogEventArgs e);

        /// <summary>
        /// Captured once in the constructor from the current process and afterwards only read, by
        /// the header.
        /// </summary>
        private int ProcessId { get; set; }
        private int SessionId { get; set; }
        private string ExePath { get; set; }
        private DateTime ProcessStartTime { get; set; }

        /// <summary>
        /// Shared key for WriteLogEncrypt and ReadLogDecrypt; both turn it into ASCII bytes, so
        /// both sides use the same key bytes.
        /// </summary>
        public const string LOG_BASIC_KEY = "LOG_KEY_PLACEHOLDER_32_CHARS_XXX";
        #region Static Members

        /// <summary>
        /// Bit flags for Load's logTypes, combined with OR; for example 5 = INCLUDE_EVENT_LOG |
        /// INCLUDE_FILE_LOG selects the event log and file observers.
        /// </summary>
        public const int INCLUDE_EVENT_LOG = 1;
        public const int INCLUDE_TRACE_LOG = 2;
        public const int INCLUDE_FILE_LOG = 4;
        public const int INCLUDE_CONSOLE_LOG = 8;
        public const int INCLUDE_SYSTEM_EXCEPTION_BREAK = 16;
        public const int INCLUDE_SIMPLE_FILE_LOG = 32;

        public static readonly string MachineName = Environment.MachineName;
        #endregion

        #region Constructor
        /// <summary>
        /// ReadRegistry runs here before any file observer exists, so the rollover setters do
        /// nothing at this point; Load calls it again once the file observer is created.
        /// </summary>
        private LogMgr()
        {
            DisplayHeader = false;
            m_exceptionObserver = null;
                
            // Process is disposable, so only the plain values are kept after the using block.
            using (var currentProcess = Process.GetCurrentProcess())
            {
                ProcessId = currentProcess.Id;
                SessionId = currentProcess.SessionId;
                ExePath = currentProcess.MainModule.FileName;
                ProcessStartTime = currentProcess.StartTime;
            }

            ReadRegistry();
        }
        #endregion

        #region InitSingleton
        public static LogMgr Instance { get { return Singleton<LogMgr>.Instance; } }
        #endregion

        public override string ObjectName { get { return "Log Manager"; } }

        /// <summary>
        /// A real change makes the header rebuild on next use; assigning the current value does
        /// nothing.
        /// </summary>
        public override eSensitivity Sensitivity
        {
            get { return m_sensitivity; }
            protected set
            {
                if (m_sensitivity != value)
                {
                    m_sensitivity = value;
                    DisplayHeader = true;
                }
            }
        }

        /// <summary>
        /// The effective severity is the configured category value, capped by the ZEN value when
        /// that is not None, then capped by MinimumLoggingLevel. For example, configured 6, ZEN 4
        /// and minimum 5 give 4; with ZEN None the same inputs give 5. Callers hold m_monitor.
        /// </summary>
        private LogSeverity CalcSeverity(LogCat cat)
        {
            LogSeverity  severity = _SeverityLevel[(int)cat];
            LogSeverity zenSeverity = _ZENSeverityLevel[(int)cat];

            if (zenSeverity != LogSeverity.None)
            {
                if (severity > zenSeverity)
                    severity = zenSeverity;
            }
            if (severity > MinimumLoggingLevel)
                severity = MinimumLoggingLevel;

            return severity;
        }

        public override LogSeverity Severity(LogCat cat)
        {
            lock (m_monitor)
            {
                return CalcSeverity(cat);
            }
        }

        public override bool DisplayHeader
        {
            get
            {
                return base.DisplayHeader;
            }

            // Setting true drops the cached header so Header rebuilds it and flags every observer
            // to write it again; setting false only clears the base flag.
            set
            {
                base.DisplayHeader = value;
                if (value == true)
                {
                    // The TrueForAll below uses an assignment that evaluates to true, so it never
                    // stops early and reaches every observer.
                    mHeader = null;
                    // Tell all of my observers my header is invalid
                    m_observerList.TrueForAll(log => (log.DisplayHeader = true));
                }
            }
        }

        /// <summary>
        /// Cached header text; null means Header must rebuild it from HeaderInternal on the next
        /// read.
        /// </summary>
        private string mHeader;
        /// <summary>
        /// Builds the header from scratch on every read: OS, process, version and logging settings,
        /// then one tab-indented line per category in keyList showing the effective severity as
        /// tag/number.
        /// </summary>
        private string HeaderInternal
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat(@"{0}OS Version: {1}", Environment.NewLine, OS.Description)
                  .Append(string.Format(@"{0}OS Build: {1}, Release {2}", Environment.NewLine, OS.OSBuild, OS.ReleaseId))
                  .AppendFormat(@"{0}OS Edition: {1}", Environment.NewLine, OS.EditionName)
                  .AppendFormat(@"{0}OS EditionID: {1}: {2}", Environment.NewLine, (int)OS.Edition, OS.Edition)
                  .AppendFormat(@"{0}OS Arch: {1} bit {2}", Environment.NewLine, OS.Is64Bit ? 64 : 32, OS.IsWorkstation ? "Workstation" : "Server")
                  .AppendFormat(@"{0}BootType: {1} @ {2:o}", Environment.NewLine, OS.BootType, OS.BootTime.ToLocalTime())
                  .AppendFormat(@"{0}Process ID: {1} @ {2:o}", Environment.NewLine, ProcessId, ProcessStartTime.ToLocalTime())
                  .AppendFormat(@"{0}Logical Process LogID: {1}", Environment.NewLine, LogicalLogID)
                  .AppendFormat(@"{0}Session ID: {1}", Environment.NewLine, SessionId)
                  .AppendFormat(@"{0}Process Path: {1}, Version: {2}", Environment.NewLine, ExePath, Application.ProductVersion)
                  .AppendFormat(@"{0}Machine Name: {1}", Environment.NewLine, MachineName)
                  .AppendFormat(@"{0}Build: {1}", Environment.NewLine, DALTALIX.Build.Description)
                  .AppendFormat(@"{0}ZESM Version: {1}", Environment.NewLine, Assembly.GetExecutingAssembly().GetName().Version)
                  .AppendFormat(@"{0}{1}: {2}/{3}", Environment.NewLine, "*Adaptive Agent Logging Level",  ZENworksLogging, (int)ZENworksLogging)
                  .AppendFormat(@"{0}{1}: {2}/{3}", Environment.NewLine, "Minimum Logging Level", TagList.Find(LogEventArgs.LogSeverityTagList, (int)MinimumLoggingLevel), (int)MinimumLoggingLevel)
                  .AppendFormat(@"{0}{1}:", Environment.NewLine, "Logging")
                  .AppendFormat(@"{0}{1}{2}: {3}",Environment.NewLine, "\t", "Sensitivity", m_sensitivity);


                // None categories are skipped. A category using ZEN logging gets a '*' after its
                // name, and if its effective severity differs from its configured one the
                // configured tag/number follows in parentheses, as in "SubKey*: tagA/4 (tagB/6)".
                foreach (Key kp in keyList)
                {
                    if (kp.Category == LogCat.None)
                        continue;
                    string temp = "";
                    LogSeverity severity = CalcSeverity(kp.Category);
                    string sevTag = TagList.Find(LogEventArgs.LogSeverityTagList, (int)severity);
                    if (kp.UseZENLogging)
                    {
                        temp = "*";
                        LogSeverity defaultSeverity = _SeverityLevel[(int)kp.Category];
                        if (defaultSeverity != severity)
                        {
                            sb.AppendFormat(@"{0}{1}{2}{3}: {4}/{5} ({6}/{7})",
                            Environment.NewLine,
                            "\t", kp.SubKey, temp, sevTag, (int)severity, TagList.Find(LogEventArgs.LogSeverityTagList, (int)defaultSeverity), (int)defaultSeverity);
                            continue;
                        }
                    }

                    sb.AppendFormat(@"{0}{1}{2}{3}: {4}/{5}",
                        Environment.NewLine,
                        "\t", kp.SubKey, temp, sevTag, (int)severity);
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Built lazily and cached under m_monitor, so concurrent readers share one build until
        /// DisplayHeader = true clears it.
        /// </summary>
        public override string Header
        {
            get
            {
                lock (m_monitor)
                {
                    return mHeader ?? (mHeader = HeaderInternal);
                }
            }
        }


        /// <summary>
        /// Produces a Logging document holding Sensitivity, Severity (the ZEN level plus one Key
        /// per category with its configured, not effective, severity), the Rollover limits and a
        /// DbgTracing attribute. The element skeleton is built before the lock and filled in under
        /// it.
        /// </summary>
        public override void SettingsDoc(out XmlDocument doc)
        {
            XmlNode sec;
            XmlHelper.CreateDocument("Logging", out doc, out sec);
            XmlNode sens = XmlHelper.AddElement("Sensitivity", null, sec);
            XmlNode severity = XmlHelper.AddElement("Severity", null, sec);
            XmlNode rollover = XmlHelper.AddElement("Rollover", null, sec);

            lock (m_monitor)
            {
                XmlHelper.AddAttributeAsInt("Value", (int)m_sensitivity, sens);
                XmlHelper.AddAttributeAsTag(LogEventArgs.LogSeverityTagList, "ZENworksSeverity", (int)ZENworksLogging, severity);

                foreach (Key kp in keyList)
                {
                    XmlNode keyNode = XmlHelper.AddElement("Key", String.Empty, severity);
                    XmlHelper.AddAttributeAsTag(LogEventArgs.LogCatTagList, "Name", (int)kp.Category, keyNode);
                    XmlHelper.AddAttributeAsTag(LogEventArgs.LogSeverityTagList, "Severity", (int)_SeverityLevel[(int)kp.Category], keyNode);
                    XmlHelper.AddAttributeAsBool("UseZEN", kp.UseZENLogging, keyNode);
                }

                XmlHelper.AddAttributeAsLong("MaxLogSize", MaxLogSize, rollover);
                XmlHelper.AddAttributeAsInt("MaxLogFiles", MaxLogFiles, rollover);
                XmlHelper.AddAttributeAsBool("DbgTracing", DBGTraceLogging, sec);
            }
        }

        /// <summary>
        /// Acts only on a real change, which also invalidates the header. Setting INIT also sets
        /// INIT_DALTALIX to the same value; setting INIT_DALTALIX leaves INIT alone.
        /// </summary>
        private void ApplySeverity(LogSeverity severity, Key catKey)
        {
            if (_SeverityLevel[(int)catKey.Category] != severity)
            {
                DisplayHeader = true;
                _SeverityLevel[(int)catKey.Category] = severity;
                switch (catKey.Category)
                {
                    case LogCat.INIT:
                        // INIT_DALTALIX is copied to match the severity of INIT
                        _SeverityLevel[(int)LogCat.INIT_DALTALIX] = severity;
                        break;
                }
            }
        }

        /// <summary>
        /// Reads three independent sections, each applied only when FindElement reports it found; a
        /// missing section leaves current values alone. Everything runs under m_monitor, and the
        /// Permanent attribute on Severity decides whether the result is written to the registry at
        /// the end.
        /// </summary>
        public void ApplySettingsDoc(string settingsDoc)
        {
            XmlReader reader;
            bool valueFunc;
            bool permState = false;
            lock (m_monitor)
            {
                
                using (reader = XmlHelper.FindElement(settingsDoc, "Severity", out valueFunc))
                {
                    if (valueFunc)
                    {
                        permState = XmlHelper.ReadAttributeAsBool(reader, "Permanent", false);

                        // Walks every element under Severity. Only Key elements whose Name matches
                        // a category in keyList change anything, and the category's DefaultValue
                        // is passed as the default for its Severity attribute.
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                using (var reader1 = reader.ReadSubtree())
                                {
                                    reader1.Read();
                                    if (reader1.Name == "Key")
                                    {
                                        LogCat cat = (LogCat)XmlHelper.ReadAttributeAsTag(reader1, LogEventArgs.LogCatTagList, "Name", -1);
                                        foreach (Key kp in keyList)
                                        {
                                            if (kp.Category == cat)
                                            {
                                                LogSeverity severity = (LogSeverity)XmlHelper.ReadAttributeAsTag(reader1, LogEventArgs.LogSeverityTagList, "Severity", (int)kp.DefaultValue);
                                                ApplySeverity(severity, kp);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                using (reader = XmlHelper.FindElement(settingsDoc, "Rollover", out valueFunc))
                {
                    if (valueFunc)
                    {
                        // Non-positive values are ignored, so the previous limits stay.
                        int maxLogFiles = XmlHelper.ReadAttributeAsInt(reader, "MaxLogFiles", 0);
                        long maxLogSize = XmlHelper.ReadAttributeAsLong(reader, "MaxLogSize", 0);
                        if (maxLogFiles > 0)
                            MaxLogFiles = maxLogFiles;
                        if (maxLogSize > 0)
                            MaxLogSize = maxLogSize;
                    }
                }

                using (reader = XmlHelper.FindElement(settingsDoc, "Sensitivity", out valueFunc))
                {
                    if (valueFunc)
                    {
                        // Read with Low as the default; the Sensitivity setter marks the header
                        // dirty if the value changed.
                        Sensitivity = (eSensitivity)XmlHelper.ReadAttributeAsInt(reader, "Value", (int)eSensitivity.Low);
                    }
                }


                // With false, SaveToRegistry writes each rollover limit only where it differs from
                // the file observer's default.
                if (permState)
                    SaveToRegistry(false);
            }
        }


        /// <summary>
        /// Without a file observer, reads return 300 and writes are ignored. The comparison uses
        /// the raw value but the stored one is clamped to at least 2, so setting 1 when 2 is stored
        /// still stores 2 and marks the header dirty.
        /// </summary>
        public int MaxLogFiles
        {
            get
            {
                return m_fileLogger != null ? m_fileLogger.MaxNumFiles : 300;
            }

            set
            {
                if (m_fileLogger != null && value != m_fileLogger.MaxNumFiles)
                {
                    m_fileLogger.MaxNumFiles = Math.Max(2, value);
                    DisplayHeader = true;
                }
            }
        }

        /// <summary>
        /// Same pattern as MaxLogFiles: 1048576 without a file observer, and at least 1024 when
        /// set, so 500 is stored as 1024.
        /// </summary>
        public long MaxLogSize
        {
            get
            {
                return m_fileLogger != null ? m_fileLogger.MaxFileSize : 1048576L;
            }

            set
            {
                if (m_fileLogger != null && value != m_fileLogger.MaxFileSize)
                {
                    m_fileLogger.MaxFileSize = Math.Max(1024L, value);
                    DisplayHeader = true;
                }
            }
        }

        /// <summary>
        /// Turns a held observer failure into an Alert entry and delivers it directly to every
        /// non-system observer except the one that failed, then clears the failure so it is
        /// reported once. Both the direct and queued paths call this before each delivery.
        /// </summary>
        public void LogException()
        {
            if (m_exceptionObserver != null)
            {
                LogEventArgs le = new LogEventArgs();
                le.Category = LCat;
                le.Category2 = LCat2;
                le.Sensitivity = eSensitivity.Low;
                le.Severity = LogSeverity.Alert;
                le.Message = string.Format(@"{0}: Exception: ", m_exceptionObserver.ToString());
                le.Exception = m_exceptionObserver.WriteException;
                le.Date = (DateTime)m_exceptionObserver.LastWriteException;

                foreach (ILog o in m_observerList)
                {
                    if (o.SystemOnly == false && m_exceptionObserver != o)
                        o.Log(this, le);
                }
                // clean up 
                m_exceptionObserver.ClearException();
                m_exceptionObserver = null;
            }
        }

        /// <summary>
        /// The ASCII bytes of the text are compressed and encrypted with LOG_BASIC_KEY, then
        /// written as a base-32 string so the result is plain text that fits in a log line.
        /// </summary>
        public static string WriteLogEncrypt(string sInput)
        {
            byte[] sInputBytes = Encoding.ASCII.GetBytes(sInput);
            string key = LOG_BASIC_KEY;
            byte[] bKey = Encoding.ASCII.GetBytes(key);
            byte[] encData = Net.CompressAndEncryptBlock(bKey, sInputBytes);
            string encDataString = encData.ToBase32String();
            return encDataString;
        }

        /// <summary>
        /// Reverses WriteLogEncrypt: base-32 decode, decrypt and decompress, then UTF-8 decode. Any
        /// failure is logged as an Alert and an empty string is returned, so an empty result can
        /// also mean failure.
        /// </summary>
        public string ReadLogDecrypt(string sInput)
        {
            string sRet = string.Empty;

            try
            {
                string key = LOG_BASIC_KEY;
                byte[] bKey = Encoding.ASCII.GetBytes(key);
                byte[] encBytes = ((string)sInput).FromBase32String();
                byte[] decData = Net.DecryptAndDecompressBlock(bKey, encBytes);
                sRet = Encoding.UTF8.GetString(decData);
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Alert, this, "FDE - ReadLogDecrypt - Exception reading encrypted log entry: {0}", e.ToString());
            }
            return sRet;
         }
        #region LogMgr methods
         /// <summary>
         /// Runs under m_logMonitor, so direct deliveries are serialized and the queue thread is
         /// created at most once. Stack or method details are captured here, on the caller's
         /// thread, because that is the stack they describe. In queued mode the entry then goes to
         /// LogQThread; otherwise system entries go to SystemLog and every entry to Log, after any
         /// pending failure report.
         /// </summary>
         protected override void DoWrite(LogEventArgs e)
        {
            lock (m_logMonitor)
            {
                if (e.LogStack)
                    e.RecordStack();
                else if (RecordMethodInfo)
                    e.GetExecutingMethodInfo(3);

                if (m_qLog)
                {
                    // Created on the first queued write after EnterQueuedLogging, or after
                    // ExitQueuedLogging has cleared it.
                    if (m_qThread == null)
                        m_qThread = new LogQThread(this);

                    m_qThread.Log(e);
                }
                else
                {
                    if (e.SystemEvent)
                        BaseSystemQLog(e);
                    if (Log != null)
                    {
                        LogException();
                        BaseQLog(e);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the queue reference under m_logMonitor but flushes outside it, so DoWrite callers
        /// are not blocked during the wait. Does nothing in direct mode, where delivery finishes
        /// before DoWrite returns.
        /// </summary>
        public void EnsureMessageIsLogged()
        {
            LogQThread queue = null;
            lock (m_logMonitor)
            {
                if (m_qLog)
                    queue = m_qThread;
            }
            if (queue != null)
                queue.Flush();
        }

         /// <summary>
         /// Public so LogQThread can deliver from its own thread; the null check skips delivery
         /// when no regular observer is attached.
         /// </summary>
         public void BaseQLog(LogEventArgs e)
         {
             if (Log != null)
                 Log(this, e);
         }

         public void BaseSystemQLog(LogEventArgs e)
         {
             if (SystemLog != null)
                 SystemLog(this, e);
         }

         /// <summary>
         /// A new observer is flagged to write the header and listed once, but its handler is
         /// subscribed on every call, so attaching the same observer twice delivers each entry to
         /// it twice. System-only observers subscribe to SystemLog, others to Log.
         /// </summary>
         public override void Attach(ILog observer)
         {
             if (!m_observerList.Contains(observer))
             {
                 observer.DisplayHeader = true;
                 m_observerList.Add(observer);
             }
 
             if (observer.SystemOnly)
                 SystemLog += observer.Log;
             else
                 Log += observer.Log;
         }

         /// <summary>
         /// Removes one subscription and the list entry.
         /// </summary>
         public override void Detach(ILog observer)
         {
             if (observer.SystemOnly)
                 SystemLog -= observer.Log;
             else
                 Log -= observer.Log;

             m_observerList.Remove(observer);
         }

         /// <summary>
         /// Called by an observer whose write failed. A failure still held from another observer is
         /// cleared and replaced, so only the latest is reported.
         /// </summary>
         public override void LogException(ILog observer)
         {
             if (m_exceptionObserver != null)
                 m_exceptionObserver.ClearException();
             m_exceptionObserver = observer;
         }

         /// <summary>
         /// Only client processes write. With writeAllValues false, each limit is written only if
         /// it differs from the file observer's default; with no file observer the ?. yields null,
         /// which never equals the value, so both are written.
         /// </summary>
         public override void SaveToRegistry(bool writeAllValues)
         {
             if (Service.ProcessType == ProcessTypeID.Client)
             {
                 base.SaveToRegistry(writeAllValues);

                 if (writeAllValues || m_fileLogger?.DefaultMaxFileSize != MaxLogSize)
                     ConfigStore.Instance.SetRegItem(null, "Log", "MaxLogSize", MaxLogSize);
                 if (writeAllValues || m_fileLogger?.DefaultMaxNumFiles != MaxLogFiles)
                     ConfigStore.Instance.SetRegItem(null, "Log", "MaxLogFiles", MaxLogFiles);
             }
         }


         /// <summary>
         /// Refreshes and reads the limits under m_monitor. A missing value reads as -1, and any
         /// non-positive value resets to the default 1048576 or 300 instead of keeping the current
         /// one. Values are cast to int before use.
         /// </summary>
         public override void ReadRegistry()
         {
             lock (m_monitor)
             {
                 RefreshSensitivity();
                 ConfigStore.Instance.RegistryRefresh(null, "Log", "MaxLogSize");
                 ConfigStore.Instance.RegistryRefresh(null, "Log", "MaxLogFiles");

                 int maxLogSize = (int)ConfigStore.Instance.ConfigValue("Log", "MaxLogSize", -1L);
                 int maxLogFiles = (int)ConfigStore.Instance.ConfigValue("Log", "MaxLogFiles", -1L);

                 if (maxLogSize > 0)
                     MaxLogSize = maxLogSize;
                 else
                     MaxLogSize = 1048576L;

                 if (maxLogFiles > 0)
                     MaxLogFiles = maxLogFiles;
                 else
                     MaxLogFiles = 300;

                 base.ReadRegistry();
             }
         }

         /// <summary>
         /// Reads LogSensitivity from the Debug section, defaulting to the Low tag. A number is
         /// used only within Low..High and otherwise becomes Low; text is looked up in
         /// SensitivityTags with Low as the default. The field is assigned directly, so unlike the
         /// Sensitivity setter this does not mark the header dirty.
         /// </summary>
         private void RefreshSensitivity()
         {
             eSensitivity defaultVal = eSensitivity.Low;
             ConfigStore.Instance.RegistryRefresh(null, "Debug", "LogSensitivity");
             string data = ConfigStore.Instance.Item("Debug", "LogSensitivity", TagList.Find(LogEventArgs.SensitivityTags, (int)defaultVal)).Trim();
             int rc;
             if (int.TryParse(data, out rc))
             {
                 if (rc >= (int)eSensitivity.Low && rc <= (int)eSensitivity.High)
                     m_sensitivity = (eSensitivity)rc;
                 else
                     m_sensitivity = defaultVal;
             }
             else
                 m_sensitivity = (eSensitivity)TagList.Find(LogEventArgs.SensitivityTags, data, (int)defaultVal);
         }
         #endregion

         /// <summary>
         /// The observers a kind of process logs to: the command line logs to its file.
         /// </summary>
         public enum LogContext
         {
             Command = INCLUDE_FILE_LOG
         }

         public bool Load(string filePrefix, LogContext context, string accessAccount)
         {
             return Load(filePrefix, (int)context, accessAccount);
         }

         /// <summary>
         /// Creates and attaches one observer per set bit. ReadRegistry is repeated right after the
         /// file observer exists, because rollover limits can only be applied to it then. Always
         /// returns true.
         /// </summary>
         public bool Load(string filePrefix, int logTypes, string accessAccount)
         {
             if ((logTypes & INCLUDE_EVENT_LOG) == INCLUDE_EVENT_LOG)
             {
                 m_eventLogger = new ObserverLogToEventlog(this);
                 Attach(m_eventLogger);
             }

             if ((logTypes & INCLUDE_TRACE_LOG) == INCLUDE_TRACE_LOG)
             {
                 m_traceLogger = new ObserverLogToTrace(this);
                 Attach(m_traceLogger);
             }

             if ((logTypes & INCLUDE_FILE_LOG) == INCLUDE_FILE_LOG)
             {

                 m_fileLogger = new ObserverLogToFile(this, filePrefix, accessAccount);
                 Attach(m_fileLogger);
                 ReadRegistry();
             }

             if ((logTypes & INCLUDE_CONSOLE_LOG) == INCLUDE_CONSOLE_LOG)
             {
                 m_consoleLogger = new ObserverLogToConsole(this);
                 Attach(m_consoleLogger);
             }

             if ((logTypes & INCLUDE_SIMPLE_FILE_LOG) == INCLUDE_SIMPLE_FILE_LOG)
             {
                 m_simplefileLogger = new ObserverLogToSimpleFile(this, filePrefix, accessAccount);
                 Attach(m_simplefileLogger);
             }

             return true;
         }


         /// <summary>
         /// Stops queued delivery if a queue thread exists; the thread delivers its remaining
         /// entries before it exits.
         /// </summary>
         public void Unload()
         {
             if (m_qThread != null)
             {
                 ExitQueuedLogging();
                 if (m_qThread != null)
                     m_qThread.Stop = true;
                 m_qLog = false;
             }
         }

         public bool UseQueue { get { return m_qLog; } }

         /// <summary>
         /// Only sets the flag, without locking; the thread starts on the next DoWrite.
         /// </summary>
         public void EnterQueuedLogging()
         {
             m_qLog = true;
         }

         /// <summary>
         /// Holds m_logMonitor so no DoWrite is midway through a hand-off. The stopped thread
         /// delivers what it holds, and later writes take the direct path.
         /// </summary>
         public void ExitQueuedLogging()
         {
             if (m_qLog == true)
             {
                 lock (m_logMonitor)
                 {
                     m_qLog = false;
                     if (m_qThread != null)
                         m_qThread.Stop = true;
                     m_qThread = null;
                 }
             }
         }

        #region details
        /// <summary>
        /// Log reaches regular observers and SystemLog reaches system-only ones; both are raised
        /// only through BaseQLog and BaseSystemQLog.
        /// </summary>
        private event LogEventHandler Log;
        private event LogEventHandler SystemLog;

        /// <summary>
        /// Every attached observer of either kind; used to flag header rewrites and to choose the
        /// targets of failure reports.
        /// </summary>
        List<ILog> m_observerList = new List<ILog>();

        private DateTime LastExceptionEvent = DateTime.MinValue;
        private eSensitivity m_sensitivity;

        private ObserverLogToEventlog m_eventLogger = null;
        private ObserverLogToTrace m_traceLogger = null;
        private ObserverLogToFile m_fileLogger = null;
        private ObserverLogToSimpleFile m_simplefileLogger = null;
        private ObserverLogToConsole m_consoleLogger = null;
        /// <summary>
        /// The observer whose last write failed, waiting to be reported by LogException(); null
        /// when there is none.
        /// </summary>
        private ILog m_exceptionObserver = null;
        private bool m_qLog = false;
        private LogQThread m_qThread = null;

        #endregion

    }


    /// <summary>
    /// Buffers entries in a FIFO queue filled by Log and drained by a background DALTALIXThread running
    /// LogQHandler. m_monitor guards the queue and is waited on and pulsed to wake the handler.
    /// </summary>
    public sealed class LogQThread : ILogSource
    {
        private long m_queueId;
        private long m_lastDequeueId;
        private long m_lastEnqueueId;

        private Queue<LogEventArgs> m_logQ = new Queue<LogEventArgs>();
        private LogMgr m_logMgr;
        private DALTALIXThread m_thread;
        private object m_monitor = new object();
        /// <summary>
        /// Longest wait in milliseconds when the queue is empty or paused, so Stop and Pause
        /// changes are seen within that time even without a pulse.
        /// </summary>
        private int m_maxSleep = 2000;

        public LogQThread(LogMgr lm)
        {
            m_logMgr = lm;
        }

        public string ObjectName { get { return "LogQThread"; } }

        public LogCat LCat { get { return LogCat.Application; } }

        public LogCat LCat2 { get { return LogCat.None; } }

        public eSensitivity Sensitivity { get { return eSensitivity.Low; } }

        public DALTALIXFeature Feature { get { return DALTALIXFeature.Log; } }

        public DALTALIXThread Thread { get { return m_thread; } }

        public int MaxSleep { get { return m_maxSleep; } set { m_maxSleep = value; } }

        /// <summary>
        /// Unpausing pulses the monitor so the handler resumes at once instead of after MaxSleep.
        /// </summary>
        public bool Pause
        {
            set
            {
                if (m_thread != null)
                    m_thread.Pause = value;
                if (value == false)
                    Pulse();
            }
        }

        /// <summary>
        /// Setting true pulses so the handler leaves its wait and exits promptly.
        /// </summary>
        public bool Stop
        {
            set
            {
                if (m_thread != null)
                    m_thread.Stop = value;
                if (value)
                    Pulse();
            }
        }

        /// <summary>
        /// PulseAll requires holding the monitor, hence the Enter/Exit pair.
        /// </summary>
        private void Pulse()
        {
            try
            {
                Monitor.Enter(m_monitor);
                Monitor.PulseAll(m_monitor);
            }
            finally
            {
                Monitor.Exit(m_monitor);
            }
        }
         /// <summary>
         /// Not synchronized itself; only Log calls it, under m_monitor. IDs start at 1.
         /// </summary>
         public long NextQueueId
        {
            get
            {
                m_queueId++;
                return m_queueId;
            }
        }

        /// <summary>
        /// The worker thread starts with the first entry, so m_thread is non-null once any entry
        /// has been queued, which Flush relies on.
        /// </summary>
        public void Log(LogEventArgs le)
        {
            try
            {
                Monitor.Enter(m_monitor);

                if (m_thread == null)
                {
                    m_thread = new DALTALIXThread(ObjectName, Service.Component, this, LogQHandler, true, true, false);
                    m_thread.LCat = LCat;
                }
                if (m_thread != null)
                {
                    le.QueueId = NextQueueId;
                    m_lastEnqueueId = le.QueueId;
                    m_logQ.Enqueue(le);
                    Monitor.Pulse(m_monitor);
                }
            }
            finally
            {
                Monitor.Exit(m_monitor);
            }
        }

        /// <summary>
        /// Each pass waits up to MaxSleep if paused or empty, takes at most one entry under the
        /// lock, then delivers it outside the lock so producers are never held up by slow
        /// observers. Delivery follows DoWrite's direct path. After Stop, the remaining entries are
        /// delivered before the handler returns.
        /// </summary>
        private void LogQHandler(ComponentManagerAbstract mgr, object obj, DALTALIXThread daltalixThread)
        {
            LogEventArgs le;
            while (daltalixThread.Stop == false)
            {
                le = null;
                try
                {
                    Monitor.Enter(m_monitor);
                    if (daltalixThread.Stop == false)
                    {
                        if (daltalixThread.Pause || m_logQ.Count == 0)
                            Monitor.Wait(m_monitor, MaxSleep);
                        if (daltalixThread.Pause == false && m_logQ.Count > 0)
                            le = m_logQ.Dequeue();
                    }
                }
                finally
                {
                    Monitor.Exit(m_monitor);
                }
                if (le != null || daltalixThread.Pause == false)
                {
                    if (le != null)
                    {
                        if (le.SystemEvent)
                            m_logMgr.BaseSystemQLog(le);
                        m_logMgr.LogException();
                        m_logMgr.BaseQLog(le);
                        lock (m_monitor)
                        {
                            m_lastDequeueId = le.QueueId;
                        }
                    }
                }
            }

            // Drains entries queued before Stop, so entries that Log accepted are still delivered
            // when queuing ends.
            while(m_logQ.Count > 0)
            {
                le = m_logQ.Dequeue();
                if(le != null)
                {
                    if (le.SystemEvent)
                        m_logMgr.BaseSystemQLog(le);
                    m_logMgr.LogException();
                    m_logMgr.BaseQLog(le);
                    m_lastDequeueId = le.QueueId;
                }
            }
        }

        /// <summary>
        /// Keeps pulsing the handler and yielding until it has delivered every entry queued before
        /// the call or the thread is stopped.
        /// </summary>
        public void Flush()
        {
            long lastId;
            lock (m_monitor)
            {
                lastId = m_lastEnqueueId;
            }
            while (m_thread.Stop == false)
            {
                lock (m_monitor)
                {
                    if (m_logQ.Count == 0 && m_lastDequeueId >= lastId)
                        break;
                }
                Pulse();
                System.Threading.Thread.Sleep(0);
            }
        }
    }
}
