/*
 * Manages the foreign keys that tag reports: a list of id/value pairs plus a reference id that
 * names that set. Keys are serialized to a ForeignKeys XML element, written to and read back from
 * an encrypted store, and cached in two static snapshots, a base set and an effective-policy set.
 * RequestFKRefresh only counts requests. The next AddCommonKeysToList rebuilds both sets from
 * current settings, issues a new reference id for any set whose contents changed, and hands out
 * the snapshot with its id. Load replaces a snapshot with the stored copy, and AddForeignKeyToList
 * adds or replaces a single key in any list.
 */
using System.Xml;
using System.Collections.Generic;
using DALTALIX.Store;
using System.Collections.ObjectModel;
using DALTALIX.Log;

namespace DALTALIX.Reporting
{
    public static class ForeignKeys
    {
        public const string XML_FOREIGN_KEYS = "ForeignKeys";
        public const string XML_FOREIGN_KEY_ELEM = "Fk";

        public const string FK_BOOT_ID = "BootId";
        public const string FK_LOAD_ID = "LoadId";
        public const string FK_USER_NAME = "User";
        public const string FK_USER_DOMAIN = "UserDomain";
        public const string FK_MACHINE_NAME = "Machine";
        public const string FK_MACHINE_DOMAIN = "MachineDomain";
        public const string FK_ZEN_ID = "ZENId";
        public const string FK_ZEN_NAME = "ZENName";
        public const string FK_DEVICE_ID = "DeviceId";
        public const string FK_ZONE_ID = "ZoneId";
        public const string FK_SECURITY_LOC = "SecurityLoc";
        public const string FK_EFFECTIVE_POL = "EffectivePolicy";

        /// <summary>
        /// Writes the ReferenceID attribute on listNode and one Fk child per pair, holding the tag
        /// in ID and the value in Value; ReadKeysFromXml reads this layout back.
        /// </summary>
        public static void AddKeyListToXml(string refId, IList<TaggedString> newFKList, XmlNode listNode)
        {
            XmlHelper.AddAttribute("ReferenceID", refId, listNode);

            foreach (var pair in newFKList)
            {
                XmlNode fkNode = XmlHelper.AddElement(XML_FOREIGN_KEY_ELEM, string.Empty, listNode);
                XmlHelper.AddAttribute("ID", pair.Tag, fkNode);
                XmlHelper.AddAttribute("Value", pair.Value, fkNode);
            }
        }

        /// <summary>
        /// Appends to fkList rather than clearing it, and leaves refId empty when elemName is
        /// absent.
        /// </summary>
        public static void ReadKeysFromXml(string xml, string elemName, out string refId, List<TaggedString> fkList)
        {
            refId = string.Empty;
            bool readOk;
            bool reportOk;
            string reportType = string.Empty;

            // A first pass over the XML finds the Report element's ReportType, which decides which
            // attribute holds the key name.
            using (XmlReader reader = XmlHelper.FindElement(xml, "Report", out reportOk))
            {
                if (reportOk)
                {
                    reportType = XmlHelper.ReadAttributeAsString(reader, "ReportType", string.Empty);
                }
            }
            using (XmlReader reader = XmlHelper.FindElement(xml, elemName, out readOk))
            {
                if (readOk)
            {
                refId = XmlHelper.ReadAttributeAsString(reader, "ReferenceID", string.Empty);
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == XML_FOREIGN_KEY_ELEM)
                            {
                                string id;
                                // ZIDLocationConfig reports keep the key name in Tag; all other
                                // reports use ID.
                                if (reportType == "ZIDLocationConfig")
                                {
                                    id = XmlHelper.ReadAttributeAsString(reader, "Tag", string.Empty);
                                }
                                else
                                {
                                    id = XmlHelper.ReadAttributeAsString(reader, "ID", string.Empty);
                                }
                                string value = XmlHelper.ReadAttributeAsString(reader, "Value", string.Empty);
                                // Pairs with an empty name or an empty value are dropped.
                                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(value))
                                {
                                    fkList.Add(new TaggedString(id, value));
                                }
                            }
                            else
                            {
                                // Disposing the subtree reader moves past the whole element, so Fk
                                // elements nested inside other elements are not collected.
                                using (reader.ReadSubtree()) { }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Serializes newFKList under a ForeignKeys root, writes it encrypted to fileName, logs the
        /// outcome and returns the store's code unchanged.
        /// </summary>
        public static int StoreKeys(EncStore store, ILogSource ilog, string refId, ReadOnlyCollection<TaggedString> newFKList,
            string fileName)
        {
			int reason;

			XmlDocument indoc = null;
			XmlNode root = null;

			XmlHelper.CreateDocument(
				XML_FOREIGN_KEYS,
				out indoc,
				out root);

            AddKeyListToXml(refId, newFKList, root);
			reason = store.WriteEncryptedFile(
				fileName,
				XmlHelper.FormatOutput(indoc));
			if (reason != IErrorCode.ERROR_SUCCESS)
			{
				Service.Log.Write(LogSeverity.Error,
					ilog,
					"Updating foreign keys file: {0}, failed 0x{1:x}",
					new object[] { fileName, reason });
			}
			else
			{
				Service.Log.Write(LogSeverity.Info,
					ilog,
					"Updated foreign key file: {0}",
					new object[] { fileName });
            }
            return reason;
        }
        /// <summary>
        /// roList is always set, holding an empty list when reading fails. Only on success does the
        /// stored set replace the cached effective or base snapshot and its reference id. If a
        /// later refresh builds the same keys, this stored reference id is kept.
        /// </summary>
        public static int Load(EncStore store, ILogSource ilog, string fileName, out string refId, out ReadOnlyCollection<TaggedString> roList, bool effectivePolicy)
        {
            List<TaggedString> newFKList;
            int reason = ReadKeysFromStore(store, ilog, fileName, out refId, out newFKList);
            roList = new ReadOnlyCollection<TaggedString>(newFKList);
            if (reason == IErrorCode.ERROR_SUCCESS)
            {
                lock (g_fkUpdateMonitor)
                {
                    if (effectivePolicy)
                    {
                        g_FKEffectiveList = newFKList;
                        g_FKRefIDEffective = refId;
                    }
                    else
                    {
                        g_FKBaseList = newFKList;
                        g_FKRefIDBase = refId;
                    }                 
                }
            }
            return reason;
        }
        /// <summary>
        /// Returns the store's code when the file is missing (logged as Info) or unreadable (logged
        /// as Warning), 11 when the content is empty, and success otherwise; fkList and refId stay
        /// empty on every failure.
        /// </summary>
        public static int ReadKeysFromStore(EncStore store, ILogSource ilog, string fileName, out string refId, out List<TaggedString> fkList)
        {
            fkList = new List<TaggedString>();
            refId = string.Empty;

            int reason;
            string xml;
            reason = store.ReadEncryptedFile(fileName, out xml);
            if (reason == IErrorCode.ERROR_FILE_NOT_FOUND)
            {
                Service.Log.Write(LogSeverity.Info, ilog,
                    "No stored Forgein Key file found: {0}",
                    new object[] { fileName });
                return reason;
            }
            else if (reason != IErrorCode.ERROR_SUCCESS)
            {
                Service.Log.Write(LogSeverity.Warning,
                    ilog,
                    "Attempting to read Forgein Key file: {0}, failed,: 0x{1:x}",
                    new object[] { fileName, reason });
                return reason;
            }

            if (string.IsNullOrEmpty(xml))
            {
                reason = 11;
                Service.Log.Write(LogSeverity.Info, ilog,
                    "No stored Forgein Key file: {0}, was empty",
                    new object[] { fileName });
                return reason;
            }
            // The stored document's root is the ForeignKeys element itself, as written by
            // StoreKeys.
            ReadKeysFromXml(xml, XML_FOREIGN_KEYS, out refId, fkList);
            return IErrorCode.ERROR_SUCCESS;
        }

        #region Foreign Key Update 
        /// <summary>
        /// Guards the four snapshot fields below, so a reference id is always read together with
        /// the list it names.
        /// </summary>
        static object g_fkUpdateMonitor = new object();

        static string g_FKRefIDEffective = string.Empty;
        static List<TaggedString> g_FKEffectiveList = new List<TaggedString>();

        static string g_FKRefIDBase = string.Empty;
        static List<TaggedString> g_FKBaseList = new List<TaggedString>();

        /// <summary>
        /// Pending refresh requests are kept under their own lock, so requesters never wait on a
        /// rebuild.
        /// </summary>
        static int g_requestFKRefreshCount = 0;
        static object g_requestRefreshMonitor = new object();

        static public void RequestFKRefresh()
        {
            lock(g_requestRefreshMonitor)
            {
                g_requestFKRefreshCount++;
                Service.Log.Write(LogSeverity.Detail, LogCat.Unknown, "Request Foreign Keys update, {0}", 
                    new object[]{g_requestFKRefreshCount});
            }
        }

        /// <summary>
        /// Takes and zeroes the request count, so any number of requests since the last call
        /// collapse into one rebuild; with no requests, the snapshots stay as they are.
        /// </summary>
        private static void UpdateForeignKeys(string description)
        {
            int refreshRequestCount;
            lock (g_requestRefreshMonitor)
            {
                refreshRequestCount = g_requestFKRefreshCount;
                g_requestFKRefreshCount = 0;
            }


            if (refreshRequestCount > 0)
            {
                lock (g_fkUpdateMonitor)
                {
                    Service.Log.Write(LogSeverity.Detail, LogCat.Unknown, "Update Foreign Keys, start, {0}, {1}", 
                        new object[]{refreshRequestCount, description});

                    // Fresh lists are built rather than editing the cached ones, so read-only
                    // views handed out earlier keep showing the set they were given with.
                    List<TaggedString> baseFKList = new List<TaggedString>();
                    List<TaggedString> effectivePolicyFKList = new List<TaggedString>();
                    baseFKList.Add(new TaggedString(FK_BOOT_ID, Service.Settings.BootId));
                    baseFKList.Add(new TaggedString(FK_LOAD_ID, Service.Settings.LoadId));
                    baseFKList.Add(new TaggedString(FK_DEVICE_ID, Service.Settings.DeviceId));
                    baseFKList.Add(new TaggedString(FK_ZONE_ID, Service.Settings.ZoneId));

                    // Domain keys are added only alongside their name keys: no user name means no
                    // user domain, and the same holds for the machine keys and the ZEN id and
                    // name.
                    if (!string.IsNullOrEmpty(Service.Settings.UserName))
                    {
                        baseFKList.Add(new TaggedString(FK_USER_NAME, Service.Settings.UserName));
                        if (!string.IsNullOrEmpty(Service.Settings.UserDomain))
                        {
                            baseFKList.Add(new TaggedString(FK_USER_DOMAIN, Service.Settings.UserDomain));
                        }
                    }

                    if (!string.IsNullOrEmpty(Service.Settings.ComputerName))
                    {
                        baseFKList.Add(new TaggedString(FK_MACHINE_NAME, Service.Settings.ComputerName));
                        if (!string.IsNullOrEmpty(Service.Settings.ComputerDomain))
                        {
                            baseFKList.Add(new TaggedString(FK_MACHINE_DOMAIN, Service.Settings.ComputerDomain));
                        }
                    }

                    if (Service.SessionSetting != null)
                    {
                        if (!string.IsNullOrEmpty(Service.SessionSetting.ZENID))
                        {
                            baseFKList.Add(new TaggedString(FK_ZEN_ID, Service.SessionSetting.ZENID));
                            if (!string.IsNullOrEmpty(Service.SessionSetting.ZENName))
                            {
                                baseFKList.Add(new TaggedString(FK_ZEN_NAME, Service.SessionSetting.ZENName));
                            }
                        }
                        // The effective set is the effective reference id (when session settings
                        // exist) and the security location, followed by every base key.
                        effectivePolicyFKList.Add(new TaggedString(FK_EFFECTIVE_POL, Service.SessionSetting.EffectiveReferenceID));
                    }

                    effectivePolicyFKList.Add(new TaggedString(FK_SECURITY_LOC, Service.Settings.SecurityLocation.LocationId));
                    effectivePolicyFKList.AddRange(baseFKList);

                    // A new 32-digit hex reference id (GUID "N" format) is issued only when the
                    // contents differ, so an unchanged set keeps its id, including one restored by
                    // Load.
                    if (!TaggedString.Same(effectivePolicyFKList, g_FKEffectiveList, true))
                    {
                        g_FKEffectiveList = effectivePolicyFKList;
                        g_FKRefIDEffective = System.Guid.NewGuid().ToString("N");
                    }

                    if (!TaggedString.Same(baseFKList, g_FKBaseList, true))
                    {
                        g_FKBaseList = baseFKList;
                        g_FKRefIDBase = System.Guid.NewGuid().ToString("N");
                    }

                    Service.Log.Write(LogSeverity.Detail, LogCat.Unknown, "Update Foreign Keys, exit, {0}",
                       new object[]{description});
                }
            }
        }

        /// <summary>
        /// Applies any pending refresh, then returns the chosen snapshot with its reference id,
        /// both taken under one lock so the pair matches.
        /// </summary>
        static public void AddCommonKeysToList(string description, out string refId, out ReadOnlyCollection<TaggedString> list, bool addEffectivePol)
        {
            UpdateForeignKeys(description);

            lock (g_fkUpdateMonitor)
            {
                if (addEffectivePol)
                {
                    list = g_FKEffectiveList.AsReadOnly();
                    refId = g_FKRefIDEffective;
                }
                else
                {
                    list = g_FKBaseList.AsReadOnly();
                    refId = g_FKRefIDBase;
                }
            }
        }

        /// <summary>
        /// Returns true when the list changed. With no key of this tag, the pair is appended. With
        /// several, all are removed and one is appended, even if the values matched. With one, it
        /// is replaced only if the value differs ignoring case; for example, existing User=bob with
        /// value BOB is left alone and false is returned. A replaced key moves to the end of the
        /// list.
        /// </summary>
        public static bool AddForeignKeyToList(List<TaggedString> list, string id, string value)
        {
            bool keysAdded = false;
            IList<TaggedString> items = TaggedString.FindByTag(list, id);
            if (items.Count > 0)
            {
                if (items.Count > 1)
                {
                    keysAdded = true;

                    foreach (TaggedString existing in items)
                    {
                        list.Remove(existing);
                    }
                    list.Add(new TaggedString(id, value));
                }
                else
                {
                    if (string.Compare(items[0].Value, value, true) != 0)
                    {
                        keysAdded = true;
                        list.Remove(items[0]);
                        list.Add(new TaggedString(id, value));
                    }
                }
            }
            else
            {
                keysAdded = true;
                list.Add(new TaggedString(id, value));
            }
            return keysAdded;
        }
        #endregion
    }
}
