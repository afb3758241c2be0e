/*
 * Holds two case-insensitive dictionaries of owner/tag entries, one per source (interface and
 * service), keyed by GenKey's "owner;tag" string and guarded by one reader/writer lock. Read must
 * run first: it loads both encrypted files, and until it succeeds or the public ReadXml runs,
 * every getter and setter that checks the loaded flag throws. Each setter takes the write lock,
 * changes an entry, records it in that source's change list and counter, then downgrades to a read
 * lock and calls Write. Write saves only the sources whose change lists are non-empty and posts
 * one StringListUpdated event per changed entry. Clearing never deletes an entry; it marks it not
 * present with the clear time and caller, so the entry is still saved, and lookups check the
 * interface dictionary before the service one.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using DALTALIX.Collections.Generic;
using DALTALIX.Event;
using DALTALIX.Log;
using DALTALIX.Store;

namespace DALTALIX
{
    /// <summary>
    /// Implements a Tagged Data store that is used to store and query information about other modules and zone parameters.
    /// </summary>
    public sealed class TaggedDataStore : ILogSource
    {
        /// <summary>
        /// Owner used to store information from Report Uploader
        /// </summary>
        public const string REPORT_UPLOADER_OWNER = "ReportUploaderOwner";
        /// <summary>
        /// Owner used to store information from Server Error Service
        /// </summary>
        public const string SES_OWNER = "SES";
        /// <summary>
        /// Owner used to store information from EPM
        /// </summary>
        public const string ZESM_OWNER = "ZESM";
        /// <summary>
        /// Owner used to store information from EPM
        /// </summary>
        public const string ZID_OWNER = "ZID";
        /// <summary>
        /// Owner used to store information from Full Disk Encryption (Command Line)
        /// </summary>
        public const string FDE_OWNER = "ZFDE";
        /// <summary>
        /// Owner used to store information about Active Session Directory
        /// </summary>
        public const string ASD_OWNER = "ASD";
        /// <summary>
        /// Owner used to store information about Location
        /// </summary>
        public const string LOCATION_OWNER = "Location";

        /// <summary>
        /// The version for the complete document. Used by WriteEncrypted and Read calls.
        /// </summary>
        public const string DOC_VERSION_TAG = "DocumentVersion";
        /// <summary>
        /// This version should be incremented when the schema for the document changes.
        /// Specific fields usage can be modified as long as the owner-tag combination isn't duplicated.
        /// </summary>
        public const long TAGGED_DOC_VERSION = 3;
        /// <summary>
        /// File that the tagged data store is written to/read from
        /// </summary>
        public const string ORIG_TAGGED_DATA_STORE_DOC = "TaggedDataStore";
        /// <summary>
        /// File that the service tagged data store is written to/read from.
        /// </summary>
        public const string SERVICE_TAGGED_DATA_STORE_DOC = "Service_TaggedDataStore";
        /// <summary>
        /// File that the interface tagged data store is written to/read from
        /// </summary>
        public const string INTERFACE_TAGGED_DATA_STORE_DOC = "Interface_TaggedDataStore";

        /// <summary>
        /// Tag to store when TaggedDataStore was created
        /// </summary>
        public const string TAGGED_DATA_STORE_DATE = "Tagged Data Store Creation";

        //
        // Zone/Device owner/tag pairs and some common values
        //

        /// <summary>
        /// Embedded KMK Owner (ZESM TDS only)
        /// </summary>
        public const string KMKOwner = "LocationManager";

        /// <summary>
        /// Embedded KMK Tag (ZESM TDS only)
        /// </summary>
        public const string KMKTag = "ZoneKMK";

        /// <summary>
        /// Zone ID Owner (Interface TDS only)
        /// </summary>
        public const string ZONE_ID_OWNER = "LocationManager";

        /// <summary>
        /// Zone ID Tag (Interface TDS only)
        /// </summary>
        public const string ZONE_ID_TAG = "ZoneID";

        /// <summary>
        /// Token used when Zone ID fails to be read from the file.
        /// </summary>
        public const string ZONE_ID_BAD = "BadZoneId";

        /// <summary>
        /// Device ID Owner (Service TDS only)
        /// </summary>
        public const string DEVICE_ID_OWNER = "LocationManager";

        /// <summary>
        /// Device ID Tag (Service TDS only)
        /// </summary>
        public const string DEVICE_ID_TAG = "DeviceID";

        /// <summary>
        /// Tag to use to communicate precheck failures forward to the policy fetch to send back to server
        /// </summary>
        public const string INSTALL_PRECHECK_OWNER = "InstallPreCheckFailure";

        /// <summary>
        /// ZID's important user heartbeat information
        /// </summary>
        public const string POLICIES_ACCEPTED = "Policies Accepted";

        /// <summary>
        /// ZID's important user heartbeat information
        /// </summary>
        public const string POLICIES_ENFORCED = "Policies Enforced";

        /// <summary>
        /// ZID's important user heartbeat information
        /// </summary>
        public const string POLICIES_STATE = "Policies State";

        /// <summary>
        /// Owner for policy handler status information
        /// </summary>
        public const string ZESM_HANDLER_OWNER = "ZESMPolicyHandlerStatus";

        /// <summary>
        /// Tag for installation of policy handler status information
        /// </summary>
        public const string ZESM_HANDLER_INSTALL_TAG = "ZESMPHInstalled";

        /// <summary>
        /// Owner for FDE policy handler status information
        /// </summary>
        public const string FDE_HANDLER_OWNER = "FDEPolicyHandlerStatus";

        /// <summary>
        /// Tag for installation of policy handler status information
        /// </summary>
        public const string FDE_HANDLER_INSTALLED_TAG = "FDEPHInstalled";

        /// <summary>
        /// Tag to track if ZID's PrepInstall has been called. Must be cleared if we are to get the GetPrepInstallPolicies
        /// choice point.
        /// </summary>
        public const string INSTALL_PREP_CALLED_TAG = "InstallPrepCalled";

        /// <summary>
        /// One stored entry. The value lives in m_item: reading Item stamps LastRead, and setting
        /// it stamps LastSet only when the text changes. Compare orders entries by owner, then by
        /// tag ignoring case, and Clone goes through the copy constructor.
        /// </summary>
        public class TaggedDataItem : IComparer<TaggedDataItem>, ICloneable
        {
            /// <summary>
            /// Starting state for an entry about to be filled by ReadXml: service source, empty
            /// strings, present, no operation, and MinValue for the set and cleared times.
            /// </summary>
            public TaggedDataItem()
            {
                Source = TaggedDataSource.Service;
                Owner = string.Empty;
                Tag = string.Empty;
                m_item = string.Empty;
                Op = RuleOperation.noop;
                LastSet = DateTime.MinValue;
                SetCaller = string.Empty;
                Present = true;
                LastCleared = DateTime.MinValue;
                ClearedCaller = string.Empty;
            }

            /// <summary>
            /// Version stores the number as decimal text (5 becomes "5"). ResetState then receives
            /// that text back through Item, which also stamps LastRead, and it overwrites LastSet
            /// with the given time.
            /// </summary>
            public TaggedDataItem(TaggedDataSource source, string owner, string tag, long ver, DateTime modified)
            {
                Source = source;
                Owner = owner;
                Tag = tag;
                Version = ver;
                ResetState(Item, "", modified);
            }

            /// <summary>
            /// ResetState leaves the entry present with no operation, an empty set caller and
            /// LastSet equal to the given time, not to the moment of construction.
            /// </summary>
            public TaggedDataItem(TaggedDataSource source, string owner, string tag, string item, DateTime modified)
            {
                Source = source;
                Owner = owner;
                Tag = tag;
                ResetState(item, "", modified);
            }

            /// <summary>
            /// Used by Clone so that callers of the TaggedDataItem overload of Item get a copy
            /// whose changes do not reach the store.
            /// </summary>
            public TaggedDataItem(TaggedDataItem source)
            {
                Source = source.Source;
                Owner = source.Owner;
                Tag = source.Tag;
                // Reading source.Item stamps the source's LastRead. Assigning it sets LastSet to
                // now whenever the text is non-empty, but the next line overwrites that with the
                // source's LastSet. LastRead is not copied, so the copy's LastRead stays MinValue.
                Item = source.Item;
                Op = source.Op;
                LastSet = source.LastSet;
                SetCaller = source.SetCaller;
                Present = source.Present;
                LastCleared = source.LastCleared;
                ClearedCaller = source.ClearedCaller;
            }

            public object Clone()
            {
                return new TaggedDataItem(this);
            }

            /// <summary>
            /// Time the value last changed. The Item setter and ResetState move it, and Update
            /// compares it to decide whether an entry changed.
            /// </summary>
            public DateTime LastSet
            {
                get;
                set;
            }

            public string SetCaller
            {
                get;
                set;
            }

            public DateTime LastCleared
            {
                get;
                set;
            }

            public string ClearedCaller
            {
                get;
                set;
            }

            /// <summary>
            /// False marks a cleared entry. Lookups then report NotFound, but the entry stays in
            /// its dictionary and is still written to XML.
            /// </summary>
            public bool Present
            {
                get;
                set;
            }

            /// <summary>
            /// Only the Item getter and ReadXml move this, so saving and reloading keep the last
            /// read time.
            /// </summary>
            public DateTime LastRead
            {
                get;
                private set;
            }

            public TaggedDataSource Source
            {
                get;
                private set;
            }

            /// <summary>
            /// ReadXml uses this to force an entry read from a file onto the source that file
            /// belongs to.
            /// </summary>
            public void ChangeSource(TaggedDataSource source)
            {
                Source = source;
            }

            /// <summary>
            /// Owner and Tag are set only by the constructors and ReadXml, so an entry's dictionary
            /// key cannot drift from its own fields after it is stored.
            /// </summary>
            public string Owner
            {
                get;
                private set;
            }

            public string Tag
            {
                get;
                private set;
            }

            /// <summary>
            /// Reading the value updates last read
            /// </summary>
            public string Item
            {
                get
                {
                    // Every read of the value, including the internal reads in Version, the copy
                    // constructor and Update's comparisons, moves LastRead.
                    LastRead = DateTime.Now;
                    return m_item;
                }

                set
                {
                    // This is an ordinal string comparison, so assigning the same text leaves
                    // LastSet unchanged. SetVersionInternal relies on this and stamps LastSet
                    // itself.
                    if (m_item != value)
                    {
                        m_item = value;
                        LastSet = DateTime.Now;
                    }
                }
            }

            public RuleOperation Op
            {
                get;
                set;
            }

            public long Version
            {
                get
                {
                    // Parsed with Convert.ToInt64, so it only works on entries whose value is
                    // whole-number text. For example "3" gives 3, while text such as "yes" throws
                    // FormatException.
                    return Convert.ToInt64(Item);
                }

                set
                {
                    Item = string.Format("{0}", value);
                }
            }

            public XmlNode AddXml(XmlNode parentNode)
            {
                // Writes a single TaggedItem element. Optional attributes are left out when they
                // hold their default, and ReadXml falls back to those same defaults when an
                // attribute is missing.
                XmlNode nodeinfo = XmlHelper.AddElement(XML_TAGGED_ITEM, null, parentNode);
                if (Op != RuleOperation.noop)
                {
                    // The operation is stored as its tag name from RuleCommon.OpTagList, and only
                    // entries with a real add or remove operation carry it.
                    XmlHelper.AddAttributeAsTag(RuleCommon.OpTagList, "Op", (int)Op, nodeinfo);
                }
                // The source is written as the text "Service" or "Interface" through SourceTags,
                // so the file does not depend on the enum's numeric values.
                XmlHelper.AddAttributeAsTag(TaggedDataStore.SourceTags, "Source", (int)Source, nodeinfo);
                XmlHelper.AddAttribute("Owner", Owner, nodeinfo);
                XmlHelper.AddAttribute("Tag", Tag, nodeinfo);
                // m_item is used directly so that saving an entry does not count as a read and
                // move LastRead.
                XmlHelper.AddAttribute("Value", m_item, nodeinfo);
                if (!string.IsNullOrEmpty(SetCaller))
                {
                    XmlHelper.AddAttribute("SetCaller", SetCaller, nodeinfo);
                }
                if (LastSet != DateTime.MinValue)
                {
                    XmlHelper.AddAttributeAsDate("DateModified", LastSet, nodeinfo);
                }

                if (LastRead != DateTime.MinValue)
                {
                    XmlHelper.AddAttributeAsDate("LastRead", LastRead, nodeinfo);
                }

                if (LastCleared != DateTime.MinValue)
                {
                    XmlHelper.AddAttributeAsDate("LastCleared", LastCleared, nodeinfo);
                }

                if (!string.IsNullOrEmpty(ClearedCaller))
                {
                    XmlHelper.AddAttribute("ClearCaller", ClearedCaller, nodeinfo);
                }
                // Present is always written, so a cleared entry stays cleared in the saved file.
                XmlHelper.AddAttributeAsBool("Present", Present, nodeinfo);
                return nodeinfo;
            }

            /// <summary>
            /// Reads the attributes of the TaggedItem the reader is positioned on. The source
            /// passed in is used only when the element has no Source attribute.
            /// </summary>
            public void ReadXml(TaggedDataSource source, XmlReader reader)
            {
                Op = (RuleOperation)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.OpTagList, "Op", (int)RuleOperation.noop);
                Source = (TaggedDataSource)XmlHelper.ReadAttributeAsTag(reader, SourceTags, "Source", (int)source);
                // A missing Owner falls back to ZESM_OWNER and a missing Tag to null. GenKey then
                // turns a null tag into an empty tag, giving a key such as "ZESM;".
                Owner = XmlHelper.ReadAttributeAsString(reader, "Owner", ZESM_OWNER);
                Tag = XmlHelper.ReadAttributeAsString(reader, "Tag", null);
                // The value goes straight into m_item, so LastSet comes only from DateModified and
                // is not reset to now by the Item setter.
                m_item = XmlHelper.ReadAttributeAsString(reader, "Value", string.Empty);
                LastSet = XmlHelper.ReadAttributeAsDate(reader, "DateModified", DateTime.MinValue);
                SetCaller = XmlHelper.ReadAttributeAsString(reader, "SetCaller", string.Empty);
                LastRead = XmlHelper.ReadAttributeAsDate(reader, "LastRead", DateTime.MinValue);
                Present = XmlHelper.ReadAttributeAsBool(reader, "Present", true);
                LastCleared = XmlHelper.ReadAttributeAsDate(reader, "LastCleared", DateTime.MinValue);
                ClearedCaller = XmlHelper.ReadAttributeAsString(reader, "ClearCaller", string.Empty);
            }

            /// <summary>
            /// The owner comparison is case-sensitive and the tag comparison is not. For example
            /// ("ZID","a") and ("ZID","A") compare equal, but ("zid","a") and ("ZID","a") do not,
            /// even though the dictionaries treat both pairs as the same key.
            /// </summary>
            public int Compare(TaggedDataItem x, TaggedDataItem y)
            {
                int ret = string.Compare(x.Owner, y.Owner);
                if (ret == 0)
                {
                    ret = string.Compare(x.Tag, y.Tag, true);
                }
                return ret;
            }

            /// <summary>
            /// Brings an entry back to a present, operation-free state and clears its clear
            /// details, whatever it held before. Assigning m_item directly means LastSet becomes
            /// the given time even when the value is unchanged.
            /// </summary>
            internal void ResetState(string item, string caller, DateTime lastSet)
            {
                Op = RuleOperation.noop;
                Present = true;
                SetCaller = caller;
                LastCleared = DateTime.MinValue;
                ClearedCaller = string.Empty;
                m_item = item;
                LastSet = lastSet;
            }

            private string m_item = string.Empty;
        }
        /// <summary>
        /// Guards both dictionaries, both change lists, both counters and the loaded flag. Mutators
        /// hold it for writing while they change entries, then downgrade to reading before Write so
        /// that other readers can continue during the save while no other writer can start.
        /// </summary>
        private ReaderWriterLockSlim mLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Entries changed since the last Write, one list per source. Write replaces a list with an
        /// empty one once it has handled it, and the entries are the same objects that are stored
        /// in the dictionaries.
        /// </summary>
        private List<TaggedDataItem> m_interfaceChangedList = new List<TaggedDataItem>();
        private List<TaggedDataItem> m_serviceChangedList = new List<TaggedDataItem>();
        private void CheckLoaded()
        {
            // Set only by Read on success and by the public ReadXml. Callers run this inside the
            // lock so that the flag and the data are seen together.
            if (!mLoaded)
            {
                throw new System.InvalidOperationException("Tagged Data Store not loaded");
            }
        }

        private void AddToChangeList(TaggedDataItem item, List<TaggedDataItem> changeList)
        {
            // The counter follows the entry's own Source, not the list it is added to. An
            // interface write that hides a service entry therefore adds to the service counter
            // while the entry is recorded in the interface list.
            switch (item.Source)
            {
                default:
                case TaggedDataSource.Service:
                    m_serviceChangeCount++;
                    break;

                case TaggedDataSource.Interface:
                    m_interfaceChangeCount++;
                    break;
            }

            //
            // Add this if it isn't already there
            //
            if (!changeList.Contains(item))
            {
                changeList.Add(item);
            }
        }

        private List<TaggedDataItem> GetChangeList(TaggedDataSource source)
        {
            // Sources other than Interface fall through to Service, the same way GetTDList and
            // ChangeCount do.
            switch (source)
            {
                case TaggedDataSource.Interface:
                    return m_interfaceChangedList;

                default:
                case TaggedDataSource.Service:
                    return m_serviceChangedList;
            }
        }

        public static TaggedDataStore Instance
        {
            // Every caller shares the one instance supplied by Singleton; the constructor below
            // has no access modifier, so it is private.
            get { return Singleton<TaggedDataStore>.Instance; }
        }

        TaggedDataStore()
        {
            // Field initializers run before this body, so the change lists already exist when the
            // seeded version entries are recorded in them. Each dictionary starts with a
            // DocumentVersion entry of 0 under the owner that ReadXml also uses for that source.
            m_interfaceTDList = NewTaggedDataList();
            SetVersionInternal(m_interfaceTDList, "Setup", TaggedDataSource.Interface, ZID_OWNER, DOC_VERSION_TAG, 0);

            m_serviceTDList = NewTaggedDataList();
            SetVersionInternal(m_serviceTDList, "Setup", TaggedDataSource.Service, ZESM_OWNER, DOC_VERSION_TAG, 0);

            // Until Read succeeds, every checked getter and setter throws
            // InvalidOperationException.
            mLoaded = false;
            DefaultProducer = null;
        }

        /// <summary>
        /// Maps each source to the text used in the Source XML attribute, in log lines and as the
        /// third string of each update event.
        /// </summary>
        public static TagList[] SourceTags =
        {
            new TagList((int)TaggedDataSource.Service, "Service"),
            new TagList((int)TaggedDataSource.Interface, "Interface")
        };

        /*
         * ILogSource implementation
         */
        #region Implementation of ILogSource

        public string ObjectName
        {
            get
            {
                return "Tagged Data Store";
            }
        }

        public LogCat LCat
        {
            get
            {
                // Log lines from this class default to low sensitivity; the calls that log raw XML
                // pass MediumSensitive explicitly.
                return LogCat.File;
            }
        }

        public LogCat LCat2
        {
            get
            {
                return LogCat.None;
            }
        }

        public eSensitivity Sensitivity
        {
            get
            {
                return eSensitivity.LowSensitive;
            }
        }
        #endregion

        private NoThrowDictionary<String, TaggedDataItem> NewTaggedDataList()
        {
            // Keys ignore case under invariant rules, so "ZID;DeviceID" and "zid;deviceid" are the
            // same entry. The code here treats a null from the indexer as a missing key.
            return new NoThrowDictionary<string, TaggedDataItem>(StringComparer.InvariantCultureIgnoreCase);
        }

        public static String GenKey(string owner, string tag)
        {
            // For example GenKey("LocationManager", "ZoneID") gives "LocationManager;ZoneID". The
            // separator is not escaped, so owner "a;b" with tag "c" and owner "a" with tag "b;c"
            // both give "a;b;c".
            return string.Format("{0};{1}", owner, tag);
        }

        /// <summary>
        /// Looks only in the dictionary given, with no interface-first rule. ReadFile uses it on a
        /// freshly loaded dictionary before it is installed.
        /// </summary>
        private int ItemFromList(NoThrowDictionary<String, TaggedDataItem> list, string owner, string tag, out string item)
        {
            item = "";
            string key = GenKey(owner, tag);

            TaggedDataItem value = list[key];
            if (value == null || !value.Present)
            {
                return DALTALIXEnum.NotFound;
            }

            item = value.Item;
            return DALTALIXEnum.Success;
        }

        private NoThrowDictionary<String, TaggedDataItem> GetTDList(TaggedDataSource source)
        {
            switch (source)
            {
                case TaggedDataSource.Interface:
                    return m_interfaceTDList;

                default:
                case TaggedDataSource.Service:
                    return m_serviceTDList;
            }
        }

        /// <summary>
        /// A soft delete: the entry stays in the dictionary with Present false, the current time
        /// and the producer's name. A missing key changes nothing and records no change, so the
        /// Write that follows has nothing to save for it.
        /// </summary>
        private void RemoveTDItemFromList(NoThrowDictionary<String, TaggedDataItem> list, string producer, string key)
        {
            TaggedDataItem value = list[key];
            if (value != null)
            {
                // An entry that is already cleared is cleared again, with a new time and caller,
                // and is recorded as changed again.
                value.Present = false;
                value.LastCleared = DateTime.Now;
                value.ClearedCaller = producer;

                AddToChangeList(value, GetChangeList(value.Source));
            }
        }

        /// <summary>
        /// GetTDItem - Get TagData item from Interface or Service Tag List (Interface first to give it preference)
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        private TaggedDataItem GetTDItem(string owner, string tag)
        {
            // The key is built the same way for both dictionaries, so one key serves both lookups.
            string key = GenKey(owner, tag);
            return GetTDItem(key);
        }

        private TaggedDataItem GetTDItem(string key)
        {
            // The fallback to the service dictionary happens only when the interface entry is
            // absent. A cleared interface entry is still returned, which hides a present service
            // entry with the same key, and callers then report NotFound.
            return m_interfaceTDList[key] ?? m_serviceTDList[key];
        }

        private void RemoveTDItem(TaggedDataSource source, string caller, String key)
        {
            // Clears only in the named source, so an entry with the same key in the other source
            // stays visible.
            NoThrowDictionary<String, TaggedDataItem> list = GetTDList(source);
            RemoveTDItemFromList(list, caller, key);
        }

        /// <summary>
        /// Total count of operations that have changed
        /// </summary>
        /// <returns></returns>
        public long ChangeCount(TaggedDataSource source)
        {
            // The counts are saved as the Count attribute of each file and restored from it by
            // Read, Update and LoadFile.
            switch (source)
            {
                case TaggedDataSource.Interface:
                    return m_interfaceChangeCount;

                default:
                case TaggedDataSource.Service:
                    return m_serviceChangeCount;
            }
        }

        /// <summary>
        /// Producer to use for events
        /// </summary>
        public IEventProducer DefaultProducer
        {
            // Write posts events through this when the caller passes no producer. Read sets it,
            // and if it is still null, files are saved but no events are posted.
            get;
            set;
        }

        /// <summary>
        /// TaggedVersion - get the version number stored, or 0 if missing
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        public long TaggedVersion(string owner, string tag)
        {
            // Returns 0 both for a missing entry and for a cleared one, so callers cannot tell
            // these apart from a stored version of 0.
            using (new ReadLock(mLock))
            {
                CheckLoaded();
                return TaggedVersionInternal(owner, tag);
            }
        }
        private long TaggedVersionInternal(string owner, string tag)
        {
            // Uses the interface-first lookup, so an interface version hides a service version
            // with the same owner and tag.
            TaggedDataItem ver = GetTDItem(owner, tag);
            if (ver == null || !ver.Present)
            {
                return 0;
            }

            return ver.Version;
        }

        public int Item(string owner, string tag, out string item)
        {
            using (new ReadLock(mLock))
            {
                CheckLoaded();
                // On NotFound the output is an empty string; on success it is the stored string,
                // and reading it moves the entry's LastRead.
                return ItemInternal(owner, tag, out item);
            }
        }

        private int ItemInternal(string owner, string tag, out string item)
        {
            item = string.Empty;
            TaggedDataItem value = GetTDItem(owner, tag);
            if (value == null || !value.Present)
            {
                return DALTALIXEnum.NotFound;
            }

            item = value.Item;
            return DALTALIXEnum.Success;
        }

        public int Item(string owner, string tag, out TaggedDataItem item)
        {
            using (new ReadLock(mLock))
            {
                CheckLoaded();
                return ItemInternal(owner, tag, out item);
            }
        }

        private int ItemInternal(string owner, string tag, out TaggedDataItem item)
        {
            item = null;
            TaggedDataItem value = GetTDItem(owner, tag);
            if (value == null || !value.Present)
            {
                return DALTALIXEnum.NotFound;
            }

            // A copy is returned so that callers can change it without altering the stored entry
            // or bypassing the lock and change tracking.
            item = (TaggedDataItem)value.Clone();
            return DALTALIXEnum.Success;
        }

        public int ClearItem(string caller, TaggedDataSource source, string owner, string tag)
        {
            using (var write = new WriteLock(mLock))
            {
                // With the write lock held, the entry is cleared and recorded, and the downgrade
                // keeps writers out until Write has saved the files and posted events.
                CheckLoaded();

                string key = GenKey(owner, tag);
                RemoveTDItem(source, caller, key);

                write.DowngradeToReadLock();
                // Write handles both sources, so changes still pending in the other source are
                // saved and announced here as well. The first error, if any, is returned.
                return Write(null);
            }
        }

        public int ClearItem(IEventProducer producer, TaggedDataSource source, string owner, string tag)
        {
            using (var write = new WriteLock(mLock))
            {
                CheckLoaded();

                string key = GenKey(owner, tag);
                // The producer must not be null here, because its ObjectName is recorded as the
                // clearing caller and the producer is passed on to Write.
                RemoveTDItem(source, producer.ObjectName, key);

                write.DowngradeToReadLock();
                return Write(producer);
            }
        }

        /// <summary>
        /// Creates the entry when it is missing. Otherwise it changes the entry only when the
        /// version differs or the entry was cleared. For example, with "2" stored and present,
        /// setting 2 does nothing, so no change is recorded, while setting 3 stores "3" and stamps
        /// the time.
        /// </summary>
        private void SetVersionInternal(NoThrowDictionary<string, TaggedDataItem> list, string caller, TaggedDataSource source, string owner, string tag, long ver, bool addToChange = true)
        {
            string key = GenKey(owner, tag);
            TaggedDataItem version = list[key];
            if (version == null)
            {
                TaggedDataItem newver = new TaggedDataItem(source, owner, tag, ver, DateTime.Now);
                list.Add(key, newver);
                newver.Present = true;
                newver.SetCaller = caller;
                if (addToChange)
                {
                    AddToChangeList(newver, GetChangeList(source));
                }
            }
            else
            {
                // Reading version.Version parses the stored text, so this throws when an entry
                // under this owner and tag holds non-numeric text.
                if (version.Version != ver || !version.Present)
                {
                    version.Version = ver;
                    version.Present = true;
                    version.SetCaller = caller;

                    // Set explicitly because the Item setter stamps LastSet only when the text
                    // changes. Reviving a cleared entry with the same version would otherwise keep
                    // its old time.
                    version.LastSet = DateTime.Now;
                    if (addToChange)
                    {
                        AddToChangeList(version, GetChangeList(source));
                    }
                }
            }
        }

        /// <summary>
        /// SetLocalVersion - set a version number stored for this device only
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        public int SetLocalVersion(string caller, TaggedDataSource source, string owner, string tag, long ver)
        {
            // Passes false for change tracking, so neither the change list nor the counter moves.
            // Write then saves nothing and posts no event unless other changes are pending, and
            // the new version reaches disk with the next save of this source.
            using (var write = new WriteLock(mLock))
            {
                CheckLoaded();

                var list = GetTDList(source);
                SetVersionInternal(list, caller, source, owner, tag, ver, false);

                write.DowngradeToReadLock();
                return Write(null);
            }
        }

        /// <summary>
        /// SetVersion - set a version number stored
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        public int SetVersion(string caller, TaggedDataSource source, string owner, string tag, long ver)
        {
            // Unlike SetLocalVersion, a real change is recorded, so Write saves the file and
            // announces the entry through DefaultProducer.
            using (var write = new WriteLock(mLock))
            {
                CheckLoaded();

                var list = GetTDList(source);
                SetVersionInternal(list, caller, source, owner, tag, ver);

                write.DowngradeToReadLock();
                return Write(null);
            }
        }

        public int SetVersion(IEventProducer producer, TaggedDataSource source, string owner, string tag, long ver)
        {
            using (var write = new WriteLock(mLock))
            {
                CheckLoaded();

                var list = GetTDList(source);
                // The producer must not be null; its name becomes the set caller and it is used
                // for the events.
                SetVersionInternal(list, producer.ObjectName, source, owner, tag, ver);

                write.DowngradeToReadLock();
                return Write(producer);
            }
        }

        /// <summary>
        /// Set a new tag value, or update an old one
        /// </summary>
        /// <param name="item"></param>
        private void SetTagInternal(NoThrowDictionary<String, TaggedDataItem> list, List<TaggedDataItem> changeList, string caller, TaggedDataItem item)
        {
            // When the key exists, the stored object is kept and updated, so its Source does not
            // change. Otherwise the incoming object itself becomes the stored entry, which is why
            // ApplyOps' op items end up held by the store.
            string key = GenKey(item.Owner, item.Tag);
            TaggedDataItem tagInfo = list[key] ?? item;
            list[key] = tagInfo;
            // The entry always becomes present again, with its operation and clear details reset,
            // whatever the incoming item carried; only its value and LastSet are taken from it.
            tagInfo.ResetState(item.Item, caller, item.LastSet);

            // ReadXml passes no change list, so entries loaded from XML are not recorded as
            // changes and post no events.
            if (changeList != null)
            {
                AddToChangeList(tagInfo, changeList);
            }

            //
            // If this is in the interface list, and exists in the service list,
            // mark it as not present in the service list
            //
            if (item.Source == TaggedDataSource.Interface && changeList != null)
            {
                TaggedDataItem existingValue = m_serviceTDList[key];
                if (existingValue != null)
                {
                    existingValue.Present = false;
                    existingValue.LastCleared = DateTime.Now;
                    existingValue.ClearedCaller = caller;
                    if (changeList != null)
                    {
                        // The cleared service entry goes into the list that was passed in, which
                        // is the interface list here, while AddToChangeList adds to the service
                        // counter.
                        AddToChangeList(existingValue, changeList);
                    }
                }
            }
        }

        /// <summary>
        /// Set a new tag value, or update an old one
        /// </summary>
        /// <param name="list"></param>
        /// <param name="caller"></param>
        /// <param name="item"></param>
        private void SetTagInternal(NoThrowDictionary<String, TaggedDataItem> list, 
                                    string caller, 
                                    TaggedDataSource source, 
                                    string owner, 
                                    string tag, 
                                    string item)
        {
            // The new item is stamped with the current time, and the change list is the one for
            // its own source.
            TaggedDataItem newItem = new TaggedDataItem(source, owner, tag, item, DateTime.Now);
            List<TaggedDataItem> changeList = GetChangeList(source);
            SetTagInternal(list, changeList, caller, newItem);
        }

        /// <summary>
        /// Set a new tag value, or update an old one
        /// </summary>
        /// <param name="list"></param>
        /// <param name="caller"></param>
        /// <param name="item"></param>
        private void SetTagInternal(NoThrowDictionary<String, TaggedDataItem> list, 
                                    List<TaggedDataItem> changeList,
                                    string caller, 
                                    TaggedDataSource source, 
                                    string owner, 
                                    string tag, 
                                    string item)
        {
            // Lets callers choose the change list. ReadFile uses this to record the creation date
            // in the list it is building.
            TaggedDataItem newItem = new TaggedDataItem(source, owner, tag, item, DateTime.Now);
            SetTagInternal(list, changeList, caller, newItem);
        }

        public int SetItem(string caller, TaggedDataSource source, string owner, string tag, string item)
        {
            // Unlike SetVersion, setting the same value again still records a change, so Write
            // saves the file and posts an event every time.
            using (var write = new WriteLock(mLock))
            {
                CheckLoaded();

                var list = GetTDList(source);
                SetTagInternal(list, caller, source, owner, tag, item);

                write.DowngradeToReadLock();
                return Write(null);
            }
        }

        public int SetItem(IEventProducer producer, TaggedDataSource source, string owner, string tag, string item)
        {
            using (var write = new WriteLock(mLock))
            {
                CheckLoaded();

                var list = GetTDList(source);
                // The producer must not be null; its name is recorded as the set caller.
                SetTagInternal(list, producer.ObjectName, source, owner, tag, item);

                write.DowngradeToReadLock();
                return Write(producer);
            }
        }

        public void Update(IEventProducer producer, string xml)
        {
            // Parsing happens without the lock. ApplyOps then takes the write lock and requires a
            // loaded store, and items with no Op attribute are ignored there.
            List<TaggedDataItem> opList = new List<TaggedDataItem>();
            ReadXmlOps(xml, opList);
            ApplyOps(producer, opList);
        }

        /// <summary>
        /// Replaces one source's whole dictionary with the entries in the XML, records the
        /// differences as changes, and saves. This does not check the loaded flag.
        /// </summary>
        public void Update(IEventProducer producer, TaggedDataSource source, string xml)
        {
            try
            {
                NoThrowDictionary<string, TaggedDataItem> tempList;
                List<TaggedDataItem> changedList;

                // Fetch updated list from xml.
                long tempCount;
                // Parsed outside the lock, with every item forced onto this source. A parse
                // failure jumps to the catch below and leaves the store untouched.
                ReadXml(xml, "Update", source, true, out tempCount, out tempList);

                using (var write = new WriteLock(mLock))
                {
                    NoThrowDictionary<string, TaggedDataItem> curList;

                    if (source == TaggedDataSource.Interface)
                    {
                        curList = m_interfaceTDList;
                        changedList = m_interfaceChangedList;
                    }
                    else
                    {
                        curList = m_serviceTDList;
                        changedList = m_serviceChangedList;
                    }

                    // Check if each existing item has changed.
                    foreach (KeyValuePair<string, TaggedDataItem> item in curList)
                    {
                        string itemKey = GenKey(item.Value.Owner, item.Value.Tag);
                        TaggedDataItem newItem = tempList[itemKey];

                        if (newItem == null)
                        {
                            AddToChangeList(item.Value, changedList);
                        }
                        else if (!Helper.DateEqual(newItem.LastSet, item.Value.LastSet) ||
                                 String.Compare(newItem.Item, item.Value.Item) != 0)
                        {
                            AddToChangeList(newItem, changedList);
                        }
                    }

                    // Check if there are new items.
                    foreach (KeyValuePair<string, TaggedDataItem> item in tempList)
                    {
                        string itemKey = GenKey(item.Value.Owner, item.Value.Tag);
                        TaggedDataItem oldItem = curList[itemKey];

                        if (oldItem == null)
                        {
                            AddToChangeList(item.Value, changedList);
                        }
                        else if (!Helper.DateEqual(oldItem.LastSet, item.Value.LastSet) ||
                                 String.Compare(oldItem.Item, item.Value.Item) != 0)
                        {
                            AddToChangeList(item.Value, changedList);
                        }
                    }

                    // The counters are replaced by the Count attribute from the XML, so the
                    // increments made by the two passes above do not survive.
                    if (source == TaggedDataSource.Interface)
                    {
                        m_interfaceTDList = tempList;
                        m_interfaceChangeCount = tempCount;
                    }
                    else
                    {
                        m_serviceTDList = tempList;
                        m_serviceChangeCount = tempCount;
                    }

                    write.DowngradeToReadLock();
                    // The result is not checked here; Write logs any failure to save.
                    Write(producer);
                }
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, this, e, "Failed to read xml provided, source: {0}", TagList.Find(SourceTags, (int)source));
                // The raw XML is logged at medium sensitivity because it may carry entry values.
                Service.Log.Write(LogSeverity.Error, this, eSensitivity.MediumSensitive, "Xml provided: {0}", xml);
            }
        }

        /// <summary>
        /// Builds an ESMPolicyGroup document holding one TaggedList element. The element's Version
        /// attribute is always TAGGED_DOC_VERSION (3), and the stored DocumentVersion entry is also
        /// written as an ordinary TaggedItem.
        /// </summary>
        private void XmlDoc(NoThrowDictionary<String, TaggedDataItem> list, long count, out XmlDocument doc)
        {
            XmlNode top;
            XmlHelper.CreateDocument("ESMPolicyGroup", out doc, out top);

            XmlNode listnode = XmlHelper.AddElement(XML_TAGGED_LIST, null, top);
            XmlHelper.AddAttributeAsLong("Version", TAGGED_DOC_VERSION, listnode);
            XmlHelper.AddAttributeAsLong("Count", count, listnode);

            AddXml(list, listnode);
        }

        public void XmlDoc(TaggedDataSource source, out XmlDocument doc)
        {
            // No loaded check is made, so before Read this returns the constructor's seeded
            // document.
            using (new ReadLock(mLock))
            {
                switch (source)
                {
                    case TaggedDataSource.Interface:
                        XmlDoc(m_interfaceTDList, m_interfaceChangeCount, out doc);
                        break;

                    default:
                    case TaggedDataSource.Service:
                        XmlDoc(m_serviceTDList, m_serviceChangeCount, out doc);
                        break;
                }
            }
        }

        /// <summary>
        /// Writes both sources into one TaggedList, interface first, with no Count attribute.
        /// Document creation runs outside the lock; only enumerating the entries is locked.
        /// </summary>
        public void XmlDocAsOne(out XmlDocument doc)
        {
            XmlNode top;
            XmlHelper.CreateDocument("ESMPolicyGroup", out doc, out top);

            XmlNode listnode = XmlHelper.AddElement(XML_TAGGED_LIST, null, top);
            XmlHelper.AddAttributeAsLong("Version", TAGGED_DOC_VERSION, listnode);

            using (new ReadLock(mLock))
            {
                AddXml(m_interfaceTDList, listnode);
                AddXml(m_serviceTDList, listnode);
            }
        }

        private void AddXml(NoThrowDictionary<String, TaggedDataItem> list, XmlNode parentNode)
        {
            // Cleared entries are included, and items come out in dictionary enumeration order.
            foreach (var de in list)
            {
                de.Value.AddXml(parentNode);
            }
        }

        /// <summary>
        /// Replaces one source's dictionary and marks the store loaded. It touches neither the
        /// change lists nor the counters, discards the Count attribute, and does not save anything.
        /// </summary>
        public void ReadXml(string xml, string caller, TaggedDataSource source)
        {
            long count;
            NoThrowDictionary<string, TaggedDataItem> tempList;
            ReadXml(xml, caller, source, true, out count, out tempList);

            using (new WriteLock(mLock))
            {
                switch (source)
                {
                    case TaggedDataSource.Interface:
                        m_interfaceTDList = tempList;
                        break;

                    default:
                    case TaggedDataSource.Service:
                        m_serviceTDList = tempList;
                        break;
                }

                mLoaded = true;
            }
        }

        private void ReadXml(string xml, string caller, TaggedDataSource source, bool changeSource, out long count, out NoThrowDictionary<string, TaggedDataItem> list)
        {
            count = 0;
            // If the XML has no TaggedList element, the result is an empty dictionary with count 0
            // and no DocumentVersion entry.
            list = NewTaggedDataList();
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, XML_TAGGED_LIST, out found))
            {
                if (found)
                {
                    // Uses the same owner per source as the constructor, so this seeded entry and
                    // the saved DocumentVersion item share one key.
                    string owner = source == TaggedDataSource.Interface ? ZID_OWNER : ZESM_OWNER;

                    // Need to set the source when reading from provided
                    long Version = XmlHelper.ReadAttributeAsLong(reader, "Version", TAGGED_DOC_VERSION);
                    // Seeded from the Version attribute, with 3 as the default. A DocumentVersion
                    // TaggedItem read later in the loop overwrites it through SetTagInternal, so
                    // the item's value wins.
                    SetVersionInternal(list, caller, source, owner, DOC_VERSION_TAG, Version, false);

                    count = XmlHelper.ReadAttributeAsLong(reader, "Count", 0);

                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        // Each element the reader reaches is read as its own subtree, and only
                        // TaggedItem elements are used; others are skipped.
                        using (XmlReader subtree = reader.ReadSubtree())
                        {
                            // Start the document
                            subtree.Read();

                            // <TaggedItem>
                            if (subtree.Name == XML_TAGGED_ITEM)
                            {
                                TaggedDataItem ver = new TaggedDataItem();
                                ver.ReadXml(source, subtree);

                                if (changeSource && ver.Source != source)
                                {
                                    // A mismatch is logged and corrected so that the entry's
                                    // source always matches the dictionary it lands in.
                                    Service.Log.Write(LogSeverity.Report, this, "ReadXml: Source of {0}/{1} does not match: {2} -> {3}, changing to match",
                                        ver.Owner, ver.Tag, TagList.Find(SourceTags, (int)ver.Source), TagList.Find(SourceTags, (int)source));
                                    ver.ChangeSource(source);
                                }

                                // The set caller is kept from the file when it is present, so
                                // reloading does not replace it with the loader's name. SetTagInternal
                                // gets a copy, as it makes the entry present again; Present and the
                                // clear details are then put back as the file has them.
                                SetTagInternal(list, null, string.IsNullOrEmpty(ver.SetCaller) ? caller : ver.SetCaller, (TaggedDataItem)ver.Clone());
                                TaggedDataItem loaded = list[GenKey(ver.Owner, ver.Tag)];
                                loaded.Present = ver.Present;
                                loaded.LastCleared = ver.LastCleared;
                                loaded.ClearedCaller = ver.ClearedCaller;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects the items without touching the store or the lock. Items with no Source
        /// attribute default to Service, and the Op attribute decides what ApplyOps does with each
        /// item.
        /// </summary>
        public void ReadXmlOps(string xml, List<TaggedDataItem> opList)
        {
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, XML_TAGGED_LIST, out found))
            {
                if (found)
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }

                        using (XmlReader subtree = reader.ReadSubtree())
                        {
                            // Start the document
                            subtree.Read();

                            // <TaggedItem>
                            if (subtree.Name == XML_TAGGED_ITEM)
                            {
                                TaggedDataItem ver = new TaggedDataItem();
                                ver.ReadXml(TaggedDataSource.Service, subtree);
                                opList.Add(ver);
                            }
                        }
                    }
                }
            }
        }

        public int ApplyOps(IEventProducer producer, List<TaggedDataItem> opList)
        {
            using (var write = new WriteLock(mLock))
            {
                CheckLoaded();

                // The whole batch runs under one write lock and ends in a single Write, so
                // listeners see the results only after every operation has been applied.
                foreach (var i in opList)
                {
                    List<TaggedDataItem> changeList = GetChangeList(i.Source);

                    switch (i.Op)
                    {
                        case RuleOperation.add:
                            NoThrowDictionary<String, TaggedDataItem> list = GetTDList(i.Source);
                            // An add sets or revives the entry; when the key is new, the op object
                            // itself becomes the stored entry.
                            SetTagInternal(list, changeList, producer.ObjectName, i);
                            break;

                        case RuleOperation.remove:
                            string key = GenKey(i.Owner, i.Tag);
                            // A remove soft-clears the entry in the item's own source only.
                            // Operations other than add and remove fall through the switch and are
                            // ignored.
                            RemoveTDItem(i.Source, producer.ObjectName, key);
                            break;
                    }
                }

                write.DowngradeToReadLock();
                // The producer must not be null, because its name is recorded as the caller above
                // and it is used for the events.
                return Write(producer);
            }
        }

        public int Write(EncStore store, string fileName, NoThrowDictionary<string, TaggedDataItem> itemList, long count)
        {
            // Write to xml
            XmlDocument doc;
            // Serializes the whole dictionary, cleared entries included, with no check of the
            // change list.
            XmlDoc(itemList, count, out doc);

            // Write out new definition.
            string outName = fileName + ".xml";
            // The file name gets ".xml" appended, and the store's error code is returned
            // unchanged.
            int Error = store.WriteEncryptedFile(outName, XmlHelper.FormatOutput(doc));
            if (Error != DALTALIXEnum.Success)
            {
                Service.Log.Write(LogSeverity.Error, this, "error {0} writing {1}", Error, outName);
            }
            else
            {
                Service.Log.Write(LogSeverity.Info, this, "successful writing {0}", outName);
            }
            return Error;
        }

        /// <summary>
        /// Write out the Tagged Data Store in the specified interface/service format, and post an event
        /// that the List was updated
        /// </summary>
        /// <param name="producer"></param>
        /// <param name="store"></param>
        /// <param name="fileName"></param>
        /// <param name="itemList"></param>
        /// <param name="count"></param>
        /// <param name="changedList"></param>
        internal int Write(IEventProducer producer, EncStore store, string fileName, NoThrowDictionary<string, TaggedDataItem> itemList, long count, ref List<TaggedDataItem> changedList)
        {
            int Error = DALTALIXEnum.Success;

            // Nothing is saved and no events are posted when no entry of this source has changed
            // since the last Write.
            if (changedList.Count > 0)
            {
                Error = Write(store, fileName, itemList, count);
                
                // A null producer falls back to DefaultProducer. If both are null, the file is
                // still saved but no events are posted.
                if (producer == null)
                {
                    producer = DefaultProducer;
                }

                if (producer != null)
                {
                    // Events are posted whether or not the save succeeded. For example, setting
                    // owner "ZID" and tag "Policies State" in the interface source posts the
                    // strings "ZID", "Policies State" and "Interface".
                    foreach (var item in changedList)
                    {
                        //
                        // For each element changed - the owner, tag and changeList
                        //
                        List<string> list = new List<string>();
                        list.Add(item.Owner);
                        list.Add(item.Tag);
                        list.Add(TagList.Find(SourceTags, (int)item.Source));

                        StringListEvent ev = new StringListEvent(DALTALIXEvent.StringListUpdated, eSensitivity.LowSensitive, DALTALIXFeature.All, list);
                        Service.Event.PostEvent(producer, ev);
                    }
                }

                // Through the ref parameter this replaces the caller's list field with an empty
                // one, whatever the save result. A failed save is therefore repeated only when a
                // later change reaches this source.
                changedList = new List<TaggedDataItem>();
            }

            return Error;
        }

        private int Write(IEventProducer producer)
        {
            // The interface source is written before the service source. Each is saved only if its
            // own change list has entries.
            int Error1 = Write(producer, m_store, INTERFACE_TAGGED_DATA_STORE_DOC, m_interfaceTDList, m_interfaceChangeCount, ref m_interfaceChangedList);
            int Error2 = Write(producer, m_store, SERVICE_TAGGED_DATA_STORE_DOC, m_serviceTDList, m_serviceChangeCount, ref m_serviceChangedList);

            //
            // Return the not-success one (of two in case they *both* fail)
            //
            if (Error1 != DALTALIXEnum.Success)
            {
                return Error1;
            }
            else
            {
                return Error2;
            }
        }

        /// <summary>
        /// LoadFile - read policy def from encrypted file
        /// </summary>
        public int LoadFile(EncStore store, string fileName, TaggedDataSource source, out long count, out NoThrowDictionary<String, TaggedDataItem> list)
        {
            int Error = DALTALIXEnum.Fail;
            // Out parameters are passed by reference, so ReadXml fills this list and count
            // directly. If parsing throws partway through, they keep whatever was read so far.
            list = NewTaggedDataList();
            count = 0;
            
            try
            {
                fileName += ".xml";
                string xml;
                // On a store error, that code is returned with an empty list; a thrown exception
                // is turned into LoadFailed instead.
                Error = store.ReadEncryptedFile(fileName, out xml);
                if (Error != DALTALIXEnum.Success)
                {
                    Service.Log.Write(LogSeverity.Error, this, "error {0} reading {1}", Error, fileName);
                }
                else
                {
                    // The decrypted XML is logged at medium sensitivity.
                    Service.Log.Write(LogSeverity.Info, this, eSensitivity.MediumSensitive, "Successful reading {0}: {1}", fileName, xml);
                    ReadXml(xml, "Read: " + store.StoreName, source, true, out count, out list);
                }
            }
            catch (Exception ex)
            {
                Service.Log.Write(LogSeverity.Error, this, ex, "exception reading {0}", fileName);
                Error = DALTALIXEnum.LoadFailed;
            }

            return Error;
        }

        private int ReadFile(string description, EncStore store, string fileName, string owner, TaggedDataSource source, ref List<TaggedDataItem> changeList, out long count, out NoThrowDictionary<String, TaggedDataItem> list)
        {
            // Any pending changes for this source are dropped, because the loaded file replaces
            // the source's current state.
            changeList = new List<TaggedDataItem>();
            int Error = LoadFile(store, fileName, source, out count, out list);
            if (Error == DALTALIXEnum.Success)
            {
                string existing;
                // When no creation-date entry is found under the given owner, one is added with the
                // current time, in XML date form, under that owner. Because it is recorded as
                // a change, Read's following Write saves the file.
                if (ItemFromList(list, owner, TAGGED_DATA_STORE_DATE, out existing) != DALTALIXEnum.Success)
                {
                    SetTagInternal(list, changeList, "Read", source, owner, TAGGED_DATA_STORE_DATE, XmlHelper.XmlDateTime(DateTime.Now));
                }
            }
            else if (Error == DALTALIXEnum.FileNotFound)
            {
                Service.Log.Write(LogSeverity.Info, this, "file not found: {0}, creating new document, {1}", fileName, description);
                // A missing file counts as a fresh, empty store: the dictionary has no entries,
                // not even DocumentVersion, and the change list is empty.
                Error = 0;
            }
            else
            {
                Service.Log.Write(LogSeverity.Report, this, "error {0} reading {1}, {2}", Error, fileName, description);
            }

            return Error;
        }

        /// <summary>
        /// Read the files that are used to store tagged data
        /// </summary>
        /// <param name="callerStore"></param>
        /// <param name="description"></param>
        /// <param name="defaultProducer"></param>
        /// <returns></returns>
        public int Read(EncStore callerStore, string description, IEventProducer defaultProducer)
        {
            // The whole load holds the write lock, so no reader sees one source loaded and the
            // other not.
            using (var wlock = new WriteLock(mLock))
            {
                //
                // Clone the store, so that if the caller sets it or deletes it
                //  we don't mess up with the other thread
                //
                m_store = (EncStore)callerStore.Clone();

                DefaultProducer = defaultProducer;

                // The fields are passed as out parameters, so they are replaced even when a load
                // fails; only the loaded flag depends on both succeeding.
                int Error1 = ReadFile(description + ": Interface Load", m_store, INTERFACE_TAGGED_DATA_STORE_DOC, ZID_OWNER,
                                        TaggedDataSource.Interface, ref m_interfaceChangedList, out m_interfaceChangeCount, out m_interfaceTDList);

                int Error2 = ReadFile(description + ": Service Load", m_store, SERVICE_TAGGED_DATA_STORE_DOC, ZESM_OWNER,
                                        TaggedDataSource.Service, ref m_serviceChangedList, out m_serviceChangeCount, out m_serviceTDList);

                // On failure the first error is returned and the loaded flag is left as it was, so
                // on a first call the store stays unusable.
                if (Error1 != DALTALIXEnum.Success)
                {
                    return Error1;
                }
                else if (Error2 != DALTALIXEnum.Success)
                {
                    return Error2;
                }
                else
                {
                    mLoaded = true;

                    //
                    // Write out as encrypted on success
                    //
                    wlock.DowngradeToReadLock();
                    // Saves only sources with changes, such as a newly added creation date; the
                    // result is not checked.
                    Write(null);

                    return DALTALIXEnum.Success;
                }
            }
        }

        public void RegisterDiagFiles()
        {
            // Registers the same file names that Write uses, with ".xml" appended.
            Service.Component.RegisterDiagFile(INTERFACE_TAGGED_DATA_STORE_DOC + ".xml");
            Service.Component.RegisterDiagFile(SERVICE_TAGGED_DATA_STORE_DOC + ".xml");
        }

        /// <summary>
        /// The <TaggedList> element
        /// </summary>
        public const string XML_TAGGED_LIST = "TaggedList";

        /// <summary>
        /// The <TaggedItem> element
        /// </summary>
        public const string XML_TAGGED_ITEM = "TaggedItem";

        /// <summary>
        /// Set only by Read, as a clone of the caller's store, and used by every save.
        /// </summary>
        private EncStore m_store;

        private bool mLoaded;

        /// <summary>
        /// Counts of recorded change operations per source, written as each file's Count attribute
        /// and restored from it.
        /// </summary>
        private long m_interfaceChangeCount;
        private long m_serviceChangeCount;

        /// <summary>
        /// Read, the public ReadXml and Update replace these dictionaries as whole objects, so no
        /// reference to them should be kept across calls.
        /// </summary>
        private NoThrowDictionary<String, TaggedDataItem> m_serviceTDList;

        private NoThrowDictionary<String, TaggedDataItem> m_interfaceTDList;
    }
}
