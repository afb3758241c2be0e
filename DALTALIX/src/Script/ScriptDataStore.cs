/*
 * Holds per-owner and shared script name/value pairs in a case-insensitive dictionary, turns them
 * into XML and writes them to an encrypted file through ServiceStore. ActiveScriptStorage is a
 * COM-visible front that forwards each call to an IScriptStorage and traces it, while
 * ScriptStorageXml carries one read, write or clear request or response as a single XML element.
 * ScriptDataStore keys items by owner and tag, or by the tag alone when it starts with '/', so
 * shared items are seen by every owner. Changes set a dirty flag and reach the file only when
 * WriteToStore is on, and every public member of the store runs under one lock.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using DALTALIX.Collections.Generic;
using DALTALIX.Op;
using DALTALIX.Log;
using DALTALIX.Event;
using DALTALIX.Store;
using DALTALIX.UpgradeLog;

namespace DALTALIX.Script
{
    /// <summary>
    /// Exposes script storage to COM callers: each method forwards to m_storage unchanged and then
    /// logs the tag, the value and the result at Debug level, so stored values appear in the trace.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class ActiveScriptStorage
    {
        private ActiveHostThread m_host;
        private IScriptStorage m_storage;
        private IScriptTrace m_trace;

        public ActiveScriptStorage(ActiveHostThread host, IScriptStorage storage, IScriptTrace trace)
		{
            m_host = host;
            m_storage = storage;
            m_trace = trace;
		}

        public bool NameValueExists(string tag)
        {
            bool res = m_storage.NameValueExists(tag);
            m_trace.Trace(LogSeverity.Debug, string.Format("Storage: NameValueExists: Tag: {0}, return: {1}", tag, res));
            return res;
        }

        public string GetNameValue(string tag)
        {
            string value = string.Empty;
            value = m_storage.GetNameValue(tag);
            m_trace.Trace(LogSeverity.Debug, string.Format("Storage: GetNameValue: Tag: {0}, return: {1}", tag, value));
            return value;
        }

        /// <summary>
        /// The storage result is returned as is; the trace prints it in hex, so a result of 0 shows
        /// as 0x0.
        /// </summary>
        public int SetNameValue(string tag, string value)
        {
            int res = m_storage.SetNameValue(tag, value);
            m_trace.Trace(LogSeverity.Debug, string.Format("Storage: SetNameValue: Tag: {0}, set: {1}, res: 0x{2:x}", tag, value, res));
            return res;
        }

        public void ClearNameValue(string tag)
        {
            m_storage.ClearNameValue(tag);
            m_trace.Trace(LogSeverity.Debug, string.Format("Storage: ClearNameValue: Tag: {0}", tag));
        }

        /// <summary>
        /// The PersistString members mirror the NameValue ones and differ only in which m_storage
        /// methods they call.
        /// </summary>
        public bool PersistStringExists(string tag)
        {
            bool res = m_storage.PersistStringExists(tag);
            m_trace.Trace(LogSeverity.Debug, string.Format("Storage: PersistStringExists: Tag: {0}, return: {1}", tag, res));
            return res;
        }

        public string GetPersistString(string tag)
        {
            string value = string.Empty;
            value = m_storage.GetPersistString(tag);
            m_trace.Trace(LogSeverity.Debug, string.Format("Storage: GetPresistString: Tag: {0}, return: {1}", tag, value));
            return value;
        }

        public int SetPersistString(string tag, string value)
        {
            int res = m_storage.SetPersistString(tag, value);
            m_trace.Trace(LogSeverity.Debug, string.Format("Storage: SetPersistString: Tag: {0}, storing: {1}, res: 0x{2:x}", tag, value, res));
            return res;
        }

        public void ClearPersistString(string tag)
        {
            m_storage.ClearPersistString(tag);
            m_trace.Trace(LogSeverity.Debug, string.Format("Storage: ClearPersistString: Tag: {0}", tag));
        }
    }

    /// <summary>
    /// One storage request or response as a single XML element whose attributes map to the
    /// properties below; the OP_ constants are the values offered for op.
    /// </summary>
    public class ScriptStorageXml
    {
		// XML Tags and Attributes
		public const string XML_ROOT = "Scripting";
		public const string XML_RESPONSE = "Response";
		public const string XML_REQUEST = "Request";
	
		public const string OP_READ = "Read";
		public const string OP_WRITE = "Write";
		public const string OP_CLEAR = "Clear";

        /// <summary>
        /// These defaults match what AddXml leaves out and what ReadXml falls back to, so an object
        /// written and read back keeps its empty fields empty and lastWritten at DateTime.MinValue.
        /// </summary>
        public ScriptStorageXml()
        {
            Presist = false;
            op = string.Empty;
            owner = string.Empty;
            tag = string.Empty;
            value = string.Empty;
            source = string.Empty;
            sourceName = string.Empty;
            lastWritten = DateTime.MinValue;
            Success = false;
        }

        public bool Presist { get; set; }
        public string op { get; set; }
        public string owner { get; set; }
        public string tag { get; set; }
        public string value { get; set; }
        public string source { get; set; }
        public string sourceName { get; set; }
        public DateTime lastWritten { get; set; }
        public bool Success { get; set; }

        /// <summary>
        /// Builds a new document with root rootName, puts this object's element under it and
        /// returns the whole document as a string.
        /// </summary>
        public string AddXml(string rootName, string elemName)
        {
            XmlDocument doc;
            XmlNode parent;
            XmlHelper.CreateDocument(rootName, out doc, out parent);
            AddXml(elemName, parent);
            return doc.OuterXml;
        }

        /// <summary>
        /// Presist and Op are always written; ID, Tag and Value only when non-empty, SourceName
        /// only next to a non-empty Source, LastWritten only when set, and Success only when true,
        /// so a false Success is carried by the attribute being absent.
        /// </summary>
        public void AddXml(string elemName, XmlNode parent)
        {
            XmlNode elem = XmlHelper.AddElement(elemName, null, parent);

            XmlHelper.AddAttributeAsBool("Presist", Presist, elem);
            XmlHelper.AddAttribute("Op", op, elem);
            if (!string.IsNullOrEmpty(owner))
                XmlHelper.AddAttribute("ID", owner, elem);
            if (!string.IsNullOrEmpty(tag))
                XmlHelper.AddAttribute("Tag", tag, elem);
            if (!string.IsNullOrEmpty(value))
                XmlHelper.AddAttribute("Value", value, elem);

            if (!string.IsNullOrEmpty(source))
            {
                XmlHelper.AddAttribute("Source", source, elem);
                XmlHelper.AddAttribute("SourceName", sourceName, elem);
            }

            if (lastWritten != DateTime.MinValue)
                XmlHelper.AddAttributeAsDate("LastWritten", lastWritten, elem);

            if (Success)
                XmlHelper.AddAttributeAsBool("Success", Success, elem);
        }

        /// <summary>
        /// Fills the properties from the first element named elemName; when it is absent every
        /// property keeps its current value, so callers get defaults only by starting from a new
        /// object. Missing attributes fall back to the constructor's defaults.
        /// </summary>
        public void ReadXml(string elemName, string xml)
        {
            bool found;

            using (XmlReader reader = XmlHelper.FindElement(xml, elemName, out found))
            {
                if (found)
                {
                    Presist = XmlHelper.ReadAttributeAsBool(reader, "Presist", false);
                    op = XmlHelper.ReadAttributeAsString(reader, "Op", string.Empty);
                    owner = XmlHelper.ReadAttributeAsString(reader, "ID", string.Empty);
                    tag = XmlHelper.ReadAttributeAsString(reader, "Tag", string.Empty);
                    value = XmlHelper.ReadAttributeAsString(reader, "Value", string.Empty);

                    source = XmlHelper.ReadAttributeAsString(reader, "Source", string.Empty);
                    sourceName = XmlHelper.ReadAttributeAsString(reader, "SourceName", string.Empty);

                    lastWritten = XmlHelper.ReadAttributeAsDate(reader, "LastWritten", DateTime.MinValue);

                    Success = XmlHelper.ReadAttributeAsBool(reader, "Success", false);
                }
            }
        }
    }

    /// <summary>
    /// Keeps script data in memory and mirrors it to FileName. m_monitor guards the dictionary and
    /// the flags; Write and AddXml run while it is held, and C# locks are re-entrant, so AddXml
    /// taking it again from Write does not block.
    /// </summary>
    public sealed class ScriptDataStore
    {
        /// <summary>
        /// One stored value, with who first wrote it (Originator) and who wrote it last (Source).
        /// </summary>
        private class ScriptDataItem : IComparer<ScriptDataItem>            
        {
            /// <summary>
            /// An empty originator falls back to source and sourceName, so the first writer is
            /// recorded as the originator when none is given.
            /// </summary>
            public ScriptDataItem(string originator, string originatorName, string tag, string item, string source, string sourceName, DateTime lastWritten)
            {
                Originator = originator;
                OriginatorName = originatorName;
                if (string.IsNullOrEmpty(Originator))
                {
                    Originator = source;
                    OriginatorName = sourceName;
                }
                Source = source;
                SourceName = sourceName;
                Tag = tag;
                Item = item;
                LastWritten = lastWritten;
            }

            /// <summary>
            /// Used for items set through SetItem, where the writer is also the originator.
            /// </summary>
            public ScriptDataItem(string tag, string item, string source, string sourceName, DateTime lastWritten)
                : this(source, sourceName, tag, item, source, sourceName, lastWritten)
            {
            }

            public string Originator { get; private set; }
            public string OriginatorName { get; private set; }
            public string Tag { get; private set; }
            public string Item { get; set; }
            public string Source { get; set; }
            public string SourceName { get; set; }
            public DateTime LastWritten { get; set; }

            /// <summary>
            /// Orders by tag, then by originator, both ignoring case; tags "a" and "A" compare
            /// equal and the originators decide.
            /// </summary>
            public int Compare(ScriptDataItem x, ScriptDataItem y)
            {
                int res = string.Compare(x.Tag, y.Tag, true);
                if (res == 0)
                    res = string.Compare(x.Originator, y.Originator, true);
                return res;
            }
        }

        private object m_monitor = new Object();
        /// <summary>
        /// Every accessor checks this and throws ArgumentOutOfRangeException while it is false.
        /// </summary>
        private bool m_bLoaded;
        /// <summary>
        /// Dirty flag: set when the dictionary changes, cleared by Write before saving and by Read
        /// after loading.
        /// </summary>
        private bool m_bStore;
        private bool m_bWriteToStore;
        public const int DOC_VERSION = 1;
        public const string XML_ITEM = "Item";
        public const string XML_LIST = "List";
        public const char SHARED_STORAGE_CHAR = '/';
        /// <summary>
        /// Keyed by GenKey and ignoring case, so "Bob;Color" and "bob;color" name the same item.
        /// </summary>
        private NoThrowDictionary<string, ScriptDataItem> m_dataList = null;

        /// <summary>
        /// Assigning WriteToStore false goes through its setter, which also sets m_bLoaded, so a
        /// new store accepts calls before Read.
        /// </summary>
        public ScriptDataStore()
        {
            m_dataList = NewDataList();
            m_bLoaded = false;
            DefaultProducer = null;
            FileName = string.Empty;
            WriteToStore = false;
        }

        public IEventProducer DefaultProducer { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// While false, changes stay in memory and Write does nothing; turning it off also marks
        /// the store loaded so no Read is needed, while turning it on leaves m_bLoaded as it is.
        /// </summary>
        public bool WriteToStore
        {
            get
            {
                return m_bWriteToStore;
            }
            set
            {
                m_bWriteToStore = value;
                if (!value)
                    m_bLoaded = true;
            }
        }

        private NoThrowDictionary<string, ScriptDataItem> NewDataList()
        {
            return new NoThrowDictionary<string, ScriptDataItem>(StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Owner "S1" with tag "count" gives "S1;count", while tag "/count" gives "/count" for
        /// every owner, which is what makes an item shared; a null owner gives ";count".
        /// </summary>
        private string GenKey(string owner, string tag)
        {
            // return tag if / is used, this is shared
            if (!string.IsNullOrEmpty(tag) && tag[0] == '/')
                return tag;

            return owner + ";" + tag;
        }
        
        /// <summary>
        /// An item whose value is the empty string counts as missing here, even though Item still
        /// returns it with success.
        /// </summary>
        public bool Exists(string owner, string tag)
        {
            lock (m_monitor)
            {
                if (!m_bLoaded)                
                    throw new ArgumentOutOfRangeException("Script Data Store not loaded");

                string key = GenKey(owner, tag);
                ScriptDataItem sdi = m_dataList[key];
                if (sdi == null || string.IsNullOrEmpty(sdi.Item))
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Returns 1168 with an empty item when the key is absent, otherwise SCRIPTERR_SUCCESS and
        /// the stored value.
        /// </summary>
        public int Item(string owner, string tag, out string item)
        {
            lock (m_monitor)
            {
                item = string.Empty;

                if (!m_bLoaded)
                    throw new ArgumentOutOfRangeException("Script Data Store not loaded");

                string key = GenKey(owner ,tag);
                ScriptDataItem sdi = m_dataList[key];
                if (sdi == null)
                {
                    return 1168;
                }
                item = sdi.Item;

                return ScriptError.SCRIPTERR_SUCCESS; 
            }
        }

        /// <summary>
        /// Same lookup as the one-value overload, also giving who last wrote the item and when;
        /// every out stays empty or DateTime.MinValue when 1168 is returned.
        /// </summary>
        public int Item(string owner, string tag, out string value, out string source, out string sourceName, out DateTime lastWritten)
        {
            lock (m_monitor)
            {
                value = string.Empty;
                source = string.Empty;
                sourceName = string.Empty;
                lastWritten = DateTime.MinValue;

                if (!m_bLoaded)
                    throw new ArgumentOutOfRangeException("Script Data Store not loaded");

                string key = GenKey(owner, tag);
                ScriptDataItem sdi = m_dataList[key];
                if (sdi == null)
                {
                    return 1168;
                }
                value = sdi.Item;
                source = sdi.Source;
                sourceName = sdi.SourceName;
                lastWritten = sdi.LastWritten;

                return ScriptError.SCRIPTERR_SUCCESS; 
            }
        }

        /// <summary>
        /// Removes the item and always marks the store dirty, so a write happens even when the key
        /// was absent; the result is Write's, which is SUCCESS when WriteToStore is off.
        /// </summary>
        public int ClearItem(IEventProducer producer, string owner, string tag)
        {   
            lock (m_monitor)
            {
                if (!m_bLoaded)
                    throw new ArgumentOutOfRangeException("Script Data Store not loaded");

                string key = GenKey(owner, tag);

                m_dataList.Remove(key);

                m_bStore = true;
                return Write(producer);
            }
        }
        
        /// <summary>
        /// Used when loading: the key comes from the stored originator, so each item goes back to
        /// the slot it was saved from. An existing item changes only when its value differs; an
        /// equal value keeps the old source and time and leaves the dirty flag alone.
        /// </summary>
        private void SetTagInternal(string originator, string originatorName, string tag, string item, string source, string sourceName, DateTime lastWritten)
        {
            string key = GenKey(originator, tag);
            ScriptDataItem sdi = m_dataList[key];
            if (sdi == null)
            {
                ScriptDataItem newItem = new ScriptDataItem(originator, originatorName, tag, item, source, sourceName, lastWritten);
                m_dataList.Add(key, newItem);
                m_bStore = true;
            }
            else
            {
                if (sdi.Item != item)
                {
                    sdi.Item = item;
                    sdi.Source = source;
                    sdi.SourceName = sourceName;
                    sdi.LastWritten = lastWritten;
                    m_bStore = true;
                }
            }
        }

        /// <summary>
        /// Used by SetItem, where the writer is the owner, so the key is built from source: source
        /// "S1" and tag "x" land at "S1;x", and writing the same value again changes nothing and
        /// causes no write.
        /// </summary>
        private void SetTagInternal(string tag, string item, string source, string sourceName, DateTime lastWritten)
        {
            string key = GenKey(source, tag);
            ScriptDataItem sdi = m_dataList[key];
            if (sdi == null)
            {
                ScriptDataItem newItem = new ScriptDataItem(tag, item, source, sourceName, lastWritten);
                m_dataList.Add(key, newItem);
                m_bStore = true;
            }
            else
            {
                if (sdi.Item != item)
                {
                    sdi.Item = item;
                    sdi.Source = source;
                    sdi.SourceName = sourceName;
                    sdi.LastWritten = lastWritten;
                    m_bStore = true;
                }
            }
        }

        /// <summary>
        /// Stamps the change with local DateTime.Now and returns Write's result, which replaces the
        /// initial 1.
        /// </summary>
        public int SetItem(IEventProducer producer, string tag, string item, string source, string sourceName)
        {
            int nRet = 1;
            lock (m_monitor)
            {
                if (!m_bLoaded)
                    throw new ArgumentOutOfRangeException("Script Data Store not loaded");

                SetTagInternal(tag, item, source, sourceName, DateTime.Now);

                nRet = Write(producer);
            }
            return nRet;
        }

        /// <summary>
        /// Adds a Version attribute to parentNode and one Item element per entry. Shared is worked
        /// out from the tag's first character and LastWritten_Local is a readable copy for people;
        /// ReadXml reads neither.
        /// </summary>
        public void AddXml(XmlNode parentNode)
        {
            lock (m_monitor)
            {
                XmlHelper.AddAttributeAsLong("Version", DOC_VERSION, parentNode);

                foreach (KeyValuePair<string, ScriptDataItem> pair in m_dataList)
                {
                    XmlNode node = XmlHelper.AddElement(XML_ITEM, null, parentNode);

                    if (!string.IsNullOrEmpty(pair.Value.Originator))
                        XmlHelper.AddAttribute("Originator", pair.Value.Originator, node);
                    if (!string.IsNullOrEmpty(pair.Value.Originator))
                        XmlHelper.AddAttribute("OriginatorName", pair.Value.OriginatorName, node);
                    XmlHelper.AddAttributeAsBool("Shared", !string.IsNullOrEmpty(pair.Value.Tag) && pair.Value.Tag[0] == SHARED_STORAGE_CHAR, node);
                    XmlHelper.AddAttribute("Tag", pair.Value.Tag, node);
                    XmlHelper.AddAttribute("Value", pair.Value.Item, node);

                    if (!string.IsNullOrEmpty(pair.Value.Source))
                    {
                        XmlHelper.AddAttribute("Source", pair.Value.Source, node);
                        XmlHelper.AddAttribute("SourceName", pair.Value.SourceName, node);
                    }
                    XmlHelper.AddAttributeAsDate("LastWritten", pair.Value.LastWritten, node);

                    // Nice to have...
                    XmlHelper.AddAttribute("LastWritten_Local", pair.Value.LastWritten.ToLocalTime().ToString(), node);
                }
            }
        }

        /// <summary>
        /// Replaces the whole dictionary before parsing, so entries missing from xml are dropped,
        /// and with no List element the store ends up empty and success is returned. A missing
        /// Version counts as 1; any other version returns 577 and leaves the store empty.
        /// </summary>
        public int ReadXml(string xml)
        {
            lock (m_monitor)
            {
                m_dataList = NewDataList();

                bool found;
                using (XmlReader reader = XmlHelper.FindElement(xml, XML_LIST, out found))
                {
                    if (found)
                    {
                        if (XmlHelper.ReadAttributeAsLong(reader, "Version", 1) != DOC_VERSION)
                        {
                            return 577;
                        }

                        // Walks every element after List through its own subtree reader; closing
                        // that reader moves the outer one past the element, so elements other than
                        // Item are skipped together with their content.
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                using (XmlReader subReader = reader.ReadSubtree())
                                {
                                    subReader.Read();

                                    if (subReader.Name == XML_ITEM)
                                    {
                                        string originator = XmlHelper.ReadAttributeAsString(subReader, "Originator", null);
                                        string originatorName = XmlHelper.ReadAttributeAsString(subReader, "OriginatorName", null);
                                        string tag = XmlHelper.ReadAttributeAsString(subReader, "Tag", null);
                                        string value = XmlHelper.ReadAttributeAsString(subReader, "Value", string.Empty);

                                        string source = XmlHelper.ReadAttributeAsString(subReader, "Source", string.Empty);
                                        string sourceName = XmlHelper.ReadAttributeAsString(subReader, "SourceName", string.Empty);

                                        DateTime lastWrittem = XmlHelper.ReadAttributeAsDate(subReader, "LastWritten", DateTime.MinValue);

                                        // Goes through the originator-keyed setter so each item
                                        // keeps the key it was saved under; this also sets the
                                        // dirty flag, which Read clears afterwards.
                                        SetTagInternal(originator, originatorName, tag, value, source, sourceName, lastWrittem);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return ScriptError.SCRIPTERR_SUCCESS;
        }

        /// <summary>
        /// Saves only when writing is enabled and something changed, and otherwise returns SUCCESS
        /// without touching the file. Each save rewrites the whole dictionary.
        /// </summary>
        private int Write(IEventProducer producer)
        {
            int ret = ErrorCode.SUCCESS;
            if (WriteToStore && m_bStore)
            {
                using (ServiceStore store = new ServiceStore("Write Script Data Store", false, false))
                {
                    XmlDocument doc;
                    XmlNode parent;
                    // The List root matches XML_LIST, which ReadXml looks for when loading.
                    XmlHelper.CreateDocument(XML_LIST, out doc, out parent);                    
                    AddXml(parent);
                    m_bStore = false;
                    ret = store.WriteEncryptedFile(FileName, XmlHelper.FormatOutput(doc));
                    if (ret != ErrorCode.SUCCESS)
                        Service.Log.Write(LogSeverity.Error, LogCat.Script, "Wrote Script Data Store, err: 0x{0:x}", ret);
                    else
                        Service.Log.Write(LogSeverity.Debug, LogCat.Script, "Wrote Script Data Store, err: 0x{0:x}", ret);
                }
            }
            return ret;
        }

        /// <summary>
        /// Loads FileName and records the default producer. m_bLoaded is set before reading, so the
        /// store is usable even when the read fails. A result of 2 is logged as creating a new
        /// document and turned into success with the store unchanged, and other errors are logged
        /// and returned.
        /// </summary>
        public int Read(string description,IEventProducer defaultProducer)
        {
			int ret = ErrorCode.SUCCESS;
			using (ServiceStore store = new ServiceStore("Read Script Data Store - " + description, false, false))
			{
                lock (m_monitor)
                {
                    DefaultProducer = defaultProducer;
                    m_bLoaded = true;

                    string xml;
                    ret = store.ReadEncryptedFile(FileName, out xml);
                    if (ret == ErrorCode.SUCCESS)
                    {
                        // On success the decrypted XML itself is logged, marked Sensitive_2.
                        Service.Log.Write(LogSeverity.Info, LogCat.Script, eSensitivity.Sensitive_2, "Successful read of Script Data Store for {0} from store {1}", description, xml);
                        int readRet = ReadXml(xml);
                        if (readRet != ScriptError.SCRIPTERR_SUCCESS)
                        {
                            ret = readRet;
                            Service.Log.Write(LogSeverity.Error, LogCat.Script, "failed read of Script Data Store from store, 0x{0:x}, {1}", ret, description);
                        }
                        // Loading set the dirty flag through SetTagInternal; clearing it keeps the
                        // next Write from saving data that only came from the file.
                        m_bStore = false;
                    }
                    else if (ret == 2)
                    {
                        Service.Log.Write(LogSeverity.Info, LogCat.Script, "failed read of Script Data Store from store, creating new document, 0x{0:x}, {1}", ret, description);
                        ret = ErrorCode.SUCCESS;
                    }
                    else
                    {
                        Service.Log.Write(LogSeverity.Error, LogCat.Script, "failed read of Script Data Store from store, 0x{0:x}, {1}", ret, description);
                    }
                }
			}
            return ret;
        }
    }
}
