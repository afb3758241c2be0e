/*
 * Runs one policy script on its own thread and reports on it. ActiveHostThread keeps the script's
 * policy data and the query, action, storage and trace interfaces it is given. Start or Restart
 * creates a named DALTALIXThread whose body, StartInternal, wraps those interfaces, loads the policy
 * variables into storage once, and executes the text in an ActiveScriptingHost. Status writes a
 * host's identity, statistics and last error to a Script element, or reads one or many back. The
 * COM-visible classes give scripts read-only views of scripts, policies, locations and location
 * changes, plus indexable lists with tracing that return null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

using Microsoft.JScript;

using DALTALIX.Log;

namespace DALTALIX.Script
{
    /// <summary>
    /// m_monitor guards m_thread, which is non-null from Start or Restart until StartInternal ends
    /// or Terminate runs. IsRunning reports this.
    /// </summary>
    public class ActiveHostThread
    {
        private DALTALIXThread m_thread;
        private ActiveScriptingHost m_host;
        private ComponentManagerAbstract m_mgr;

        /// <summary>
        /// These are set by Start and reused by every later run, including runs begun by Restart.
        /// </summary>
        private IScriptQuery m_query;
        private IScriptAction m_action;
        private IScriptStorage m_storage;
        private IScriptTrace m_trace;

        private Object m_monitor = new Object();

        private ActiveScriptQuery m_asQuery;
        private ActiveScriptAction m_asAction;
        private ActiveScriptStorage m_asStorage;

        List<ScriptVariable> m_varList;
        /// <summary>
        /// Set after the first run, so policy variables are pushed into storage only once per host.
        /// </summary>
        bool m_bVarsApplied;

        /// <summary>
        /// Replaced with a fresh dictionary on every run and handed to that run's
        /// ActiveScriptingHost.
        /// </summary>
        private Dictionary<string, object> namedItems = new Dictionary<string, object>();
        private List<String> msgId = new List<String>();
        private List<FWTrafficMatchGroup> m_trafficMatchList = new List<FWTrafficMatchGroup>();

        public ActiveHostThread(ComponentManagerAbstract mgr, IScriptingInterface scriptInf, string referenceId, ScriptLanguage language, List<ScriptVariable> varList)
        {
            m_mgr = mgr;

            ScriptInf = scriptInf;
            Name = String.Empty;
            SessionId = String.Empty;
            ReferenceId = referenceId;
            Version = String.Empty;
            Language = language;
            Text = String.Empty;

            LastRun = DateTime.MinValue;
            Count = 0;
            Missed = 0;
            ErrorCount = 0;
            LastError = null;

            m_varList = varList;
        }

        // Policy Content Data
        public IScriptingInterface ScriptInf { get; set; }
        public string SessionId { get; set; }
        public string Name { get; set; }
        public string ReferenceId { get; set; }
        public string Version { get; set; }
        public ScriptLanguage Language { get; set; }
        public string Text { get; set; }
        public string Source { get; set; }
        public int ScriptRule { get; set; }
        public string XmlReason { get; set; }

        // Status/Stats
        public int Count { get; set; }
        public int Missed { get; set; }

        /// <summary>
        /// This host has been told to shutdown!
        /// </summary>
        public bool Shutdown
        {
            get
            {
                if (m_host != null)
                    return m_host.Shutdown;
                return false;
            }
        }

        public bool IsRunning()
        {
            lock (m_monitor)
            {
                if (m_thread != null)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// The host is stopped and released before m_thread is cleared under the lock, so IsRunning
        /// turns false only after the script host has been told to end.
        /// </summary>
        public void Terminate()
        {
            if (m_host != null)
            {
                m_host.Terminate();
                m_host = null;
            }

            lock (m_monitor)
            {
                m_thread = null;
            }
        }

        public IScriptQuery QueryInterface
        {
            get { return m_query; }
        }

        public IScriptAction ActionInterface
        {
            get { return m_action; }
        }
        public IScriptStorage StorageInterface
        {
            get { return m_storage; }
        }
        public IScriptTrace TraceInterface
        {
            get { return m_trace; }
        }

        public List<FWTrafficMatchGroup> TrafficMatchList
        {
            get { return m_trafficMatchList; }
        }

        public DateTime LastRun { get; set; }
        public int ErrorCount { get; set; }
        public ScriptError LastError { get; set; }

        /// <summary>
        /// Thread body for each run. It stamps LastRun, increments Count and clears LastError
        /// before building new Query, Action and Storage wrappers over the interfaces saved by
        /// Start. It then exposes them to the script under those three names and runs Text.
        /// </summary>
        public void StartInternal(ComponentManagerAbstract mgr, object obj, DALTALIXThread threadInfo)
        {
            LastRun = DateTime.Now;
            Count += 1;
            LastError = null;

            m_asQuery = new ActiveScriptQuery(this, m_query, m_trace);
            m_asAction = new ActiveScriptAction(this, m_action, m_trace);
            m_asStorage = new ActiveScriptStorage(this, m_storage, m_trace);

            // one-time population of variables
            if (m_bVarsApplied == false && m_varList != null)
            {
                foreach (ScriptVariable v in m_varList)
                {
                    m_asStorage.SetNameValue(v.Name, v.Value);
                }
            }
            m_bVarsApplied = true;

            namedItems = new Dictionary<string, object>();

            // A new host is built for every run, so no script engine state carries over between
            // runs except what the storage interface keeps.
            try
            {
                m_host = new ActiveScriptingHost(ScriptInf, this, ReferenceId, Language, namedItems);
            }
            catch (COMException ex)
            {
                // No engine for the language: the run ends here with the error.
                ErrorCount += 1;
                if (ScriptInf != null)
                    ScriptInf.ParseException(this, ex);
                lock (m_monitor)
                {
                    m_thread = null;
                }
                return;
            }
            m_host.AddNamedItem("Query", m_asQuery);
            m_host.AddNamedItem("Action", m_asAction);
            m_host.AddNamedItem("Storage", m_asStorage);

            m_host.Execute(Text);

            // Clearing m_thread after Execute returns is what makes IsRunning report false once
            // the script ends.
            lock (m_monitor)
            {
                m_thread = null;
            }
        }

        /// <summary>
        /// Must run before Restart, which reuses the interfaces stored here. The thread name joins
        /// session, reference id and version, so session "S1", id "A" and version "3" give
        /// "S1:A:3".
        /// </summary>
        public void Start(IScriptTrace trace, IScriptQuery query, IScriptAction action, IScriptStorage storage)
        {
            m_query = query;
            m_action = action;
            m_storage = storage;
            m_trace = trace;

            string sName = string.Format("{0}:{1}:{2}", SessionId, ReferenceId, Version);
            lock (m_monitor)
            {
                m_thread = new DALTALIXThread(sName, m_mgr, this, new DALTALIXThread.ThreadStart(StartInternal), false, true, false);
            }
        }

        /// <summary>
        /// Starts another run with the same name and the query, action, storage and trace from the
        /// last Start.
        /// </summary>
        public void Restart()
        {
            string sName = string.Format("{0}:{1}:{2}", SessionId, ReferenceId, Version);
            lock (m_monitor)
            {
                m_thread = new DALTALIXThread(sName, m_mgr, this, new DALTALIXThread.ThreadStart(StartInternal), false, true, false);
            }
        }
    }

    /// <summary>
    /// Holds the same fields that ToXml writes for an ActiveHostThread. Hosts that are not local
    /// can therefore be inspected from their XML.
    /// </summary>
    public class Status
    {
        /// <summary>
        /// Used by ListFromXml, which fills the instance with FromXml(XmlReader) afterwards.
        /// </summary>
        private Status()
        {
        }
        public Status(string xml)
        {
            FromXml(xml);
        }

        public string Name { get; set; }
        public string ReferenceId { get; set; }
        public string Version { get; set; }
        public bool IsRunning { get; set; }

        // State Info
        public ScriptContext Context { get; set; }
        public ScriptLanguage Language { get; set; }
        public string Text { get; set; }
        public string Source { get; set; }

        // Counts
        public int Count { get; set; }
        public int Missed { get; set; }
        public int ErrorCount { get; set; }

        // Last the script ran
        public DateTime LastRun { get; set; }

        // Last Error reported
        public ScriptError LastError { get; set; }

        /// <summary>
        /// Expects the reader on a Script element. Attributes come first, then the Statistics,
        /// Error and Text children. Any other child is skipped as a whole. A missing child leaves
        /// its properties at their defaults, so LastRun stays at its default value and LastError
        /// stays null.
        /// </summary>
        public void FromXml(XmlReader reader)
        {
            // read the attributes
            Name       = XmlHelper.ReadAttributeAsString(reader, "Name", String.Empty);
            ReferenceId= XmlHelper.ReadAttributeAsString(reader, "ID", String.Empty);
            Version    = XmlHelper.ReadAttributeAsString(reader, "Version", String.Empty);
            IsRunning  = XmlHelper.ReadAttributeAsBool(reader, "Running", false);
            Context    = (ScriptContext)XmlHelper.ReadAttributeAsTag(reader, CONST.ContextTags, "Context", (int)ScriptContext.None);
            Language   = (ScriptLanguage)XmlHelper.ReadAttributeAsTag(reader, CONST.LanguageTags, "Language", (int)ScriptLanguage.None);
            Source     = XmlHelper.ReadAttributeAsString(reader, "Source", String.Empty);

            // read subtree for status information
            using (XmlReader subReader = reader.ReadSubtree())
            {
                // skip over our own element
                subReader.Read();
                while (subReader.Read())
                {
                    if (subReader.NodeType == XmlNodeType.Element)
                    {
                        if (subReader.Name == "Statistics")
                        {
                            using (XmlReader subElementReader = subReader.ReadSubtree())
                            {
                                subElementReader.Read();
                                // Count is stored under "Requests". The LastRun_Local text that
                                // ToXml adds is only for display and is not read back.
                                LastRun = XmlHelper.ReadAttributeAsDate(subElementReader, "LastRun", DateTime.MinValue);
                                Count = XmlHelper.ReadAttributeAsInt(subElementReader, "Requests", 0);
                                Missed = XmlHelper.ReadAttributeAsInt(subElementReader, "Missed", 0);
                                ErrorCount= XmlHelper.ReadAttributeAsInt(subElementReader, "Errors", 0);
                            }
                        }
                        else if (subReader.Name == "Error")
                        {
                            // The description, source and scode go into a COM EXCEPINFO, and the
                            // line data goes into the ScriptError itself, matching where ToXml
                            // takes them from.
                            ScriptError err = new ScriptError();
                            System.Runtime.InteropServices.ComTypes.EXCEPINFO ei = new System.Runtime.InteropServices.ComTypes.EXCEPINFO();
                            using (XmlReader subElementReader = subReader.ReadSubtree())
                            {
                                subElementReader.Read();
                                err.errTime     = XmlHelper.ReadAttributeAsDate(subElementReader, "Date", DateTime.MinValue);
                                ei.bstrDescription = XmlHelper.ReadAttributeAsString(subElementReader, "Description", String.Empty);
                                ei.bstrSource   = XmlHelper.ReadAttributeAsString(subElementReader, "Source", String.Empty);
                                err.line        = XmlHelper.ReadAttributeAsString(subElementReader, "line", String.Empty);
                                err.lineNumber  = XmlHelper.ReadAttributeAsUInt(subElementReader, "lineNo", (uint)0);
                                err.charPosition = XmlHelper.ReadAttributeAsInt(subElementReader, "charPosition", 0);
                                err.RuntimeError= XmlHelper.ReadAttributeAsBool(subElementReader, "RuntimeError", false);
                                ei.scode        = XmlHelper.ReadAttributeAsInt(subElementReader, "scode", 0);
                                err.info = ei;
                                LastError = err;
                            }
                        }
                        else if (subReader.Name == "Text")
                        {
                            using (XmlReader scriptReader = subReader.ReadSubtree())
                            {
                                scriptReader.Read();
                                // ReadElementContentAsString returns the text inside the Text
                                // element, which ToXml writes only when the code was asked for.
                                Text = scriptReader.ReadElementContentAsString();
                            }
                        }
                        else
                        {
                            using (XmlReader skipReader = subReader.ReadSubtree())
                            {
                                skipReader.Read();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the first Script element in the string. If there is none, every property keeps its
        /// default.
        /// </summary>
        public void FromXml(string xml)
        {
            bool bFound;
            using (XmlReader reader = XmlHelper.FindElement(xml, "Script", out bFound))
            {
                if (bFound)
                    FromXml(reader);
            }
        }

        /// <summary>
        /// host.ScriptInf must be non-null, because its Context is always written. Statistics are
        /// written only once LastRun has been set by a run, and the Error element only while
        /// LastError is non-null.
        /// </summary>
        public static void ToXml(ActiveHostThread host, XmlNode parent, bool bIncludeCode)
        {
            XmlNode node = XmlHelper.AddElement("Script", null, parent, null);

            XmlHelper.AddAttribute<string>("Name", host.Name, node);
            XmlHelper.AddAttribute<string>("ID", host.ReferenceId, node);
            XmlHelper.AddAttribute<string>("Version", host.Version, node);
            XmlHelper.AddAttributeAsBool("Running", host.IsRunning(), node);
            XmlHelper.AddAttributeAsTag(CONST.ContextTags, "Context", (int)host.ScriptInf.Context, node);
            XmlHelper.AddAttributeAsTag(CONST.LanguageTags, "Language", (int)host.Language, node);
            if (!String.IsNullOrEmpty(host.Source))
                XmlHelper.AddAttribute<string>("Source", host.Source, node);

            if (bIncludeCode)
                XmlHelper.AddElement("Text", host.Text, node, null);

            if (host.LastRun != DateTime.MinValue)
            {
                XmlNode statsNode = XmlHelper.AddElement("Statistics", null, node, null);
                XmlHelper.AddAttributeAsDate("LastRun", host.LastRun, statsNode, false);
                // The _Local attributes and scode_hex are for readers of the XML. FromXml ignores
                // them.
                XmlHelper.AddAttribute<String>("LastRun_Local", host.LastRun.ToLocalTime().ToString(), statsNode);
                XmlHelper.AddAttributeAsInt("Requests", host.Count, statsNode);
                XmlHelper.AddAttributeAsInt("Missed", host.Missed, statsNode);
                XmlHelper.AddAttributeAsInt("Errors", host.ErrorCount, statsNode);
            }

            if (host.LastError != null)
            {
                ScriptError err = host.LastError;
                XmlNode errNode = XmlHelper.AddElement("Error", null, node, null);
                XmlHelper.AddAttributeAsDate("Date", err.errTime, errNode, false);
                XmlHelper.AddAttribute<String>("Date_Local", err.errTime.ToLocalTime().ToString(), errNode);
                // Source is written only together with a non-empty description, so on reading, an
                // error without a description also comes back without a source.
                if (!String.IsNullOrEmpty(err.info.bstrDescription))
                {
                    XmlHelper.AddAttribute<string>("Description", err.info.bstrDescription, errNode);
                    XmlHelper.AddAttribute<string>("Source", err.info.bstrSource, errNode);
                }
                if (!String.IsNullOrEmpty(err.line))
                    XmlHelper.AddAttribute<string>("line", err.line, errNode);
                XmlHelper.AddAttributeAsUInt("lineNo", err.lineNumber, errNode);
                XmlHelper.AddAttributeAsInt("charPosition", err.charPosition, errNode);
                XmlHelper.AddAttributeAsInt("scode", err.info.scode, errNode);
                XmlHelper.AddAttribute<String>("scode_hex", err.info.scode.ToString("x"), errNode);
                XmlHelper.AddAttributeAsBool("RuntimeError", err.RuntimeError, errNode);
            }
        }

        /// <summary>
        /// Appends one Status for each Script element found under the first Scripts element. If
        /// there is no such block, statusList is left untouched.
        /// </summary>
        public static void ListFromXml(string xml, List<Status> statusList)
        {
            // look for the block of status messages
            bool bFound;
            using (XmlReader reader = XmlHelper.FindElement(xml, "Scripts", out bFound))
            {
                if (bFound)
                {
                    using (XmlReader valueReader = reader.ReadSubtree())
                    {
                        if (valueReader.Read())
                        {
                            while (valueReader.Read())
                            {
                                if (valueReader.NodeType == XmlNodeType.Element &&
                                    valueReader.Name == "Script")
                                {
                                    // Each Script is read through its own subtree reader, so its
                                    // children are consumed here and not seen again by the outer
                                    // loop.
                                    using (XmlReader msgReader = valueReader.ReadSubtree())
                                    {
                                        msgReader.Read();
                                        Status info = new Status();
                                        info.FromXml(msgReader);
                                        statusList.Add(info);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Read-only list for scripts: only internal code can add to it. Every Count and Item call is
    /// traced under the array name.
    /// </summary>
    [ComVisible(true)]
    public class ObjList_COM
    {
        private IScriptTrace m_trace;
        private string m_arrayName;
        private List<Object> m_objList = new List<object>();

        internal ObjList_COM(string name, IScriptTrace traceInf)
        {
            m_trace = traceInf;
            m_arrayName = name;
        }

        internal void Add(object obj)
        { m_objList.Add(obj); }

        public int Count
        {
            get
            {
                m_trace.Trace(LogSeverity.Verbose, String.Format("ObjectArray: {0} - Length: {1}", m_arrayName, m_objList.Count));
                return m_objList.Count;
            }
        }

        /// <summary>
        /// An out-of-range index is traced and returns null instead of throwing. With 3 items,
        /// Item(3) and Item(-1) both give null.
        /// </summary>
        public object Item(int idx)
        {
            if (idx < 0 || idx >= m_objList.Count)
            {
                m_trace.Trace(LogSeverity.Verbose, String.Format("ObjectArray: {0} - Item: {1} - index out of range, max: {2}",
                    m_arrayName, idx, m_objList.Count));
                return null;
            }
            else
            {
                m_trace.Trace(LogSeverity.Verbose, String.Format("ObjectArray: {0} - Item: {1}", m_arrayName, idx));
                return m_objList[idx];
            }
        }
    }

    /// <summary>
    /// Same as ObjList_COM, but it holds IMatchObject items so that scripts can also look one up by
    /// id or name with Find.
    /// </summary>
    [ComVisible(true)]
    public class ObjMatchList_COM
    {
        private IScriptTrace m_trace;
        private string m_arrayName;
        private List<IMatchObject> m_objList = new List<IMatchObject>();

        internal ObjMatchList_COM(string name, IScriptTrace traceInf)
        {
            m_trace = traceInf;
            m_arrayName = name;
        }

        internal void Add(IMatchObject obj)
        { m_objList.Add(obj); }

        public int Count
        {
            get
            {
                m_trace.Trace(LogSeverity.Verbose, String.Format("ObjectMatchArray: {0} - Length: {1}", m_arrayName, m_objList.Count));
                return m_objList.Count;
            }
        }

        public object Item(int idx)
        {
            if (idx < 0 || idx >= m_objList.Count)
            {
                m_trace.Trace(LogSeverity.Verbose, String.Format("ObjectMatchArray: {0} - Item: {1} - index out of range, max: {2}",
                        m_arrayName, idx, m_objList.Count));
                return null;
            }
            else
            {
                m_trace.Trace(LogSeverity.Verbose, String.Format("ObjectMatchArray: {0} - Item: {1}", m_arrayName, idx));
                return m_objList[idx];
            }
        }

        /// <summary>
        /// Returns the first item, in the order added, whose Match accepts the value, or null if
        /// none does.
        /// </summary>
        public object Find(string value)
        {
            foreach (IMatchObject obj in m_objList)
            {
                if (obj.Match(value))
                {
                    m_trace.Trace(LogSeverity.Verbose, String.Format("ObjectArray: {0} - Find: {1}, found", m_arrayName, value));
                    return obj;
                }
            }
            m_trace.Trace(LogSeverity.Verbose, String.Format("ObjectArray: {0} - Find: {1}, not found", m_arrayName, value));
            return null;
        }
    }

    /// <summary>
    /// Read-only script view over a Status snapshot. Values do not change if the script later runs
    /// again.
    /// </summary>
    [ComVisible(true)]
    public class ScriptInfo_COM : IMatchObject
    {
        private Status m_status;

        internal ScriptInfo_COM(Status status)
        {
            m_status = status;
        }

        /// <summary>
        /// The id is compared with Helper.IdEqual and the name with a case-insensitive comparison.
        /// Either one matching is enough.
        /// </summary>
        public bool Match(string value)
        {
            if (Helper.IdEqual(value, Id) || String.Compare(value, Name, true) == 0)
                return true;
            return false;
        }

        public string Id { get { return m_status.ReferenceId; } }
        public string Name { get { return m_status.Name; } }
        public string Version { get { return m_status.Version; } }
        /// <summary>
        /// Context and Language are given to scripts as names from the ActiveScriptQuery tag
        /// tables, with that table's default when a value has no entry.
        /// </summary>
        public string Context { get { return TagList.FindWithDefault(ActiveScriptQuery.QueryContextTags, (int)m_status.Context); } }
        public string Language { get { return TagList.FindWithDefault(ActiveScriptQuery.QueryLanguageTags, (int)m_status.Language); } }

        public bool Running { get { return m_status.IsRunning; } }
        public DateTime LastRun { get { return m_status.LastRun; } }
        public int Requests { get { return m_status.Count; } }
        public int MissedRequests { get { return m_status.Missed; } }
        public int Errors { get { return m_status.ErrorCount; } }
        /// <summary>
        /// DateTime.MinValue means that no error has been recorded.
        /// </summary>
        public DateTime LastError
        {
            get
            {
                if (m_status.LastError != null)
                    return m_status.LastError.errTime;
                else
                    return DateTime.MinValue;
            }
        }
    }

    /// <summary>
    /// Script view of a policy name and its order. It keeps its own copy of the PolicyName, so the
    /// setters and IncrementVersion change only this wrapper.
    /// </summary>
    [ComVisible(true)]
    public class PolicyInfo_COM : IMatchObject
    {
        /// <summary>
        /// is this a GUID?
        /// ^(\{[a-fA-F\d]{8}(?:-[a-fA-F\d]{4}){3}-[a-fA-F\d]{12}\})|([a-fA-F\d]{8}(?:-[a-fA-F\d]{4}){3}-[a-fA-F\d]{12})|([a-fA-F\d]{32})$
        /// </summary>
        private static System.Text.RegularExpressions.Regex _isGuid = new System.Text.RegularExpressions.Regex(
        @"^(\{[a-fA-F\d]{8}(?:-[a-fA-F\d]{4}){3}-[a-fA-F\d]{12}\})|([a-fA-F\d]{8}(?:-[a-fA-F\d]{4}){3}-[a-fA-F\d]{12})|([a-fA-F\d]{32})$",
        System.Text.RegularExpressions.RegexOptions.Compiled);

        private PolicyName m_pn;
        private int m_order;

        internal PolicyInfo_COM(PolicyName pn, int order)
        {
            m_pn = (PolicyName)pn.Clone();
            m_order = order;
        }

        /// <summary>
        /// Both Id and Name are compared as case-insensitive plain strings.
        /// </summary>
        public bool Match(string value)
        {
            if (String.Compare(value, Id, true) == 0)
                return true;
            if (String.Compare(value, Name, true) == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Moves the version forward, keeps the new value and returns it. A GUID version gets a new
        /// GUID in braced "B" form. An integer version is increased by one, so "7" becomes "8".
        /// Anything else is replaced with the current local time in sortable form followed by its
        /// time zone offset.
        /// </summary>
        public string IncrementVersion()
        {
            int v;
            bool bGuid = false;

            // test its version to see if its a guid - if its not a guid treat it as a number
            try
            {
                // Any exception from the pattern test or the Guid constructor is ignored, leaving
                // bGuid false so the number and timestamp handling below still applies.
                if (_isGuid.IsMatch(Version))
                {
                    new Guid(this.Version);
                    this.Version = Guid.NewGuid().ToString("B");
                    bGuid = true;
                }
            }
            catch (Exception) { }

            if (bGuid == false)
            {
                // test its version to see if its a number
                if (Int32.TryParse(Version, out v) == true)
                    Version = (++v).ToString();
                else
                    Version = DateTime.Now.ToString("s") + DateTime.Now.ToString("zzzz");
            }

            return (this.Version);
        }

        [System.Xml.Serialization.XmlAttributeAttribute("ID")]
        public string Id { get { return m_pn.Id; } set { m_pn.Id = value; } }

        [System.Xml.Serialization.XmlAttributeAttribute("Version")]
        public string Version { get { return m_pn.Version; } set { m_pn.Version = value; } }

        [System.Xml.Serialization.XmlAttributeAttribute("Name")]
        public string Name { get { return m_pn.Name; } set { m_pn.Name = value; } }

        public string PolicyType { get { return m_pn.PolicyType; } }
        public string Session { get { return m_pn.SessionTag; } }

        public int Order { get { return m_order; } }

        [System.Xml.Serialization.XmlAttributeAttribute("DateCreated")]
        public DateTime DateCreated { get; internal set; }

        [System.Xml.Serialization.XmlAttributeAttribute("DateModified")]
        public DateTime DateModified { get { return m_pn.Modification; } set { m_pn.Modification = value; } }

        [System.Xml.Serialization.XmlAttributeAttribute("ConflictResolution")]
        public PolicyConflictResolution ConflictResolution { get { return m_pn.ConflictResolution; } set { m_pn.ConflictResolution = value; } }
    }

    /// <summary>
    /// Read-only script view of a LocationAssignment. Match compares Id and Name
    /// case-insensitively.
    /// </summary>
    [ComVisible(true)]
    public class LocationAssignment_COM : IMatchObject
    {
        private LocationAssignment m_loc;

        internal LocationAssignment_COM(LocationAssignment loc)
        {
            m_loc = loc;
        }

        public string Id { get { return m_loc.Id; } }
        public string Name { get { return m_loc.Name; } }
        public bool Match(string value)
        {
            if (String.Compare(value, Id, true) == 0)
                return true;
            if (String.Compare(value, Name, true) == 0)
                return true;
            return false;
        }

        public DateTime DateModified { get { return m_loc.DateModified; } }
        public int Order { get { return m_loc.Order; } }

        public bool Mobile { get { return m_loc.Mobile; } }
        /// <summary>
        /// Only tsTrue gives true, so every other state of the TriStateBool reads as false.
        /// </summary>
        public bool AllowsManualChange
        {
            get
            {
                if (m_loc.AllowManualChange == TriStateBool.tsTrue)
                    return true;
                else
                    return false;
            }
        }
        public bool ShowInMenu
        {
            get
            {
                if (m_loc.ShowInMenu == TriStateBool.tsTrue)
                    return true;
                else
                    return false;
            }
        }
    }

    /// <summary>
    /// Script view of one location change, built by Read from the XML that Write produces.
    /// </summary>
    [ComVisible(true)]
    public class LocationChange_COM
    {
        /// <summary>
        /// Gives the names that scripts see for each change type. These can differ from the names
        /// in the XML, which come from ZESCONST.LocationChangeTypeList; forced, for example,
        /// becomes "re-calc".
        /// </summary>
        public static TagList[] ScriptChangeTypeList = new TagList[]
        {
            new TagList((int)LocationChangeType.none,       "none"),
            new TagList((int)LocationChangeType.policy,     "policy"),
            new TagList((int)LocationChangeType.network,    "network"),
            new TagList((int)LocationChangeType.manual,     "manual"),
            new TagList((int)LocationChangeType.rule,       "rule"),
            new TagList((int)LocationChangeType.permanent,  "permanent"),
            new TagList((int)LocationChangeType.start,      "start"),
            new TagList((int)LocationChangeType.cached,     "cached"),
            new TagList((int)LocationChangeType.boot,       "boot"),
            new TagList((int)LocationChangeType.forced,     "re-calc"),
            new TagList((int)LocationChangeType.information,"information"),
            new TagList((int)LocationChangeType.dns,        "dns")
        };

        private LocationAssignment m_assignloc;

        /// <summary>
        /// Defaults describe a change with no reason. Producer stays null until Read finds a Change
        /// element.
        /// </summary>
        internal LocationChange_COM()
        {
            Reason = TagList.Find(ScriptChangeTypeList, (int)LocationChangeType.none);
            RuleId = String.Empty;
            RuleName = String.Empty;
            Level = 0;
        }

        /// <summary>
        /// Builds a new wrapper on each access. Null means that no Change element was read.
        /// </summary>
        public LocationAssignment_COM SecurityLocation
        {
            get
            {
                if (m_assignloc != null)
                    return new LocationAssignment_COM(m_assignloc);
                return null;
            }
        }

        public string Reason { get; private set; }
        public string Producer { get; private set; }
        public string RuleId { get; private set; }
        public string RuleName { get; private set; }
        public int Level { get; private set; }

        /// <summary>
        /// Produces a Script root with one Change child that holds the serialized location.
        /// Producer, RuleID and RuleName are left out when empty, and Level when 0, which Read
        /// turns back into empty strings and 0.
        /// </summary>
        public static XmlDocument Write(LocationAssignment loc, LocationChangeType reason, string producer, string ruleId, string ruleName, int level)
        {
            XmlDocument xmlDoc;
            XmlNode node;
            XmlHelper.CreateDocument("Script", out xmlDoc, out node);
            XmlNode changeNode = XmlHelper.AddElement("Change", null, node, null);
            loc.AddXml(changeNode);
            XmlHelper.AddAttributeAsTag(ZESCONST.LocationChangeTypeList, "Reason", (int)reason, changeNode);
            if (!String.IsNullOrEmpty(producer))
                XmlHelper.AddAttribute<string>("Producer", producer, changeNode);
            if (!String.IsNullOrEmpty(ruleId))
                XmlHelper.AddAttribute<string>("RuleID", ruleId, changeNode);
            if (!String.IsNullOrEmpty(ruleName))
                XmlHelper.AddAttribute<string>("RuleName", ruleName, changeNode);
            if (level != 0)
                XmlHelper.AddAttributeAsInt("Level", level, changeNode);
            return xmlDoc;
        }
        /// <summary>
        /// If the XML has no Change element, the result keeps its constructor defaults and has no
        /// SecurityLocation.
        /// </summary>
        public static LocationChange_COM Read(string xml)
        {
            LocationChange_COM locChng = new LocationChange_COM();
            bool bFound;
            using (XmlReader reader = XmlHelper.FindElement(xml, "Change", out bFound))
            {
                if (bFound)
                {
                    LocationChangeType lct = (LocationChangeType)XmlHelper.ReadAttributeAsTag(reader, ZESCONST.LocationChangeTypeList, "Reason", (int)LocationChangeType.none);
                    // The reason is decoded with the XML table and then renamed through
                    // ScriptChangeTypeList for scripts.
                    locChng.Reason = TagList.Find(LocationChange_COM.ScriptChangeTypeList, (int)lct);
                    locChng.Producer = XmlHelper.ReadAttributeAsString(reader, "Producer", String.Empty);
                    locChng.RuleName = XmlHelper.ReadAttributeAsString(reader, "RuleName", String.Empty);
                    locChng.RuleId = XmlHelper.ReadAttributeAsString(reader, "RuleID", String.Empty);
                    locChng.Level = XmlHelper.ReadAttributeAsInt(reader, "Level", 0);

                    LocationAssignment locAssign = new LocationAssignment();
                    // The location is read by LocationAssignment.ReadXml from the whole XML
                    // string, not from the Change reader.
                    locAssign.ReadXml(xml);
                    locChng.m_assignloc = locAssign;
                }
            }
            return locChng;
        }
    }

    /// <summary>
    /// Read-only script view of a LocationRelation, matched by case-insensitive Id or Name like the
    /// other location wrappers.
    /// </summary>
    [ComVisible(true)]
    public class LocationNetwork_COM : IMatchObject
    {
        private LocationRelation m_loc;

        internal LocationNetwork_COM(LocationRelation loc)
        {
            m_loc = loc;
        }

        public string Id { get { return m_loc.Id; } }
        public string Name { get { return m_loc.Name; } }
        public bool Match(string value)
        {
            if (String.Compare(value, Id, true) == 0)
                return true;
            if (String.Compare(value, Name, true) == 0)
                return true;
            return false;
        }

        public DateTime DateModified { get { return m_loc.DateModified; } }
        public int Order { get { return m_loc.Order; } }
        public bool Mobile { get { return m_loc.Mobile; } }
    }
}
