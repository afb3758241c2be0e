/*
 * Gives administrator scripts read-only answers about their own identity, interface versions,
 * effective policies, locations, trigger parameters, firewall, Wi-Fi, removable volumes, hardware
 * and devices. Most queries build a ScriptOpEvent for a feature and op code, tagged with the
 * running script's ReferenceId, and send it through m_inf.ThrowEvent. The returned string, usually
 * XML, is parsed into COM wrapper objects. Policy, version and trigger queries instead read the
 * session settings, static caches or the trigger XML parsed once in the constructor. Each
 * collection query has two forms: a container that is returned even when the service sends
 * nothing, and a SAFEARRAY of VARIANTs that is null when there are no items.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using COM = System.Runtime.InteropServices;

using DALTALIX.HDC;
using DALTALIX.Log;
using DALTALIX.Op;
using DALTALIX.Op.Firewall;
using DALTALIX.Triggers;
using DALTALIX.WiFi;

namespace DALTALIX.Script
{
	/// <summary>
	/// ComVisible(true) exposes the public members of this class to COM clients, so script engines
	/// can call them late-bound; the array-returning methods rely on this marshalling.
	/// </summary>
	[ComVisible(true)]
	public class ActiveScriptQuery
	{
        /// <summary>
        /// Maps the host's numeric script context to the name scripts see: 1 is "system" and 2 is
        /// "user".
        /// </summary>
        public static TagList[] QueryContextTags = new TagList[]
        {
            new TagList(1, "system"),
            new TagList(2, "user")
        };

        /// <summary>
        /// Pairs numeric script language codes with their script-visible names, with 0 as
        /// "unknown".
        /// </summary>
        public static TagList[] QueryLanguageTags = new TagList[]
        {
            new TagList(0, "unknown"),
            new TagList(1, "javascript"),
            new TagList(2, "vbscript"),
            new TagList(3, "vb.net"),
            new TagList(4, "c#")
        };

		/// <summary>
		/// Host of the running script: supplies its name, ReferenceId, version, context, trigger
		/// XML and traffic match groups.
		/// </summary>
		ActiveHostThread m_host;
        /// <summary>
        /// Channel to the client service; every ThrowEvent call sends one op event and returns the
        /// service's reply string, which may be null or empty.
        /// </summary>
        IScriptQuery m_inf;
        /// <summary>
        /// Trace sink shared with the COM wrappers created here, so their logging goes to the same
        /// script trace.
        /// </summary>
        IScriptTrace m_trace;
        /// <summary>
        /// Trigger parameters parsed from the host's reason XML; all TriggerParameter* members read
        /// this single snapshot.
        /// </summary>
        TriggerReasonXml triggerReason;

        public ActiveScriptQuery(ActiveHostThread host, IScriptQuery inf, IScriptTrace trace)
        {
            m_host = host;
            m_inf = inf;
            m_trace = trace;
            triggerReason = new TriggerReasonXml();
            // The parse happens once at construction, so later changes to m_host.XmlReason are not
            // seen by this query object.
            triggerReason.FromXml(m_host.XmlReason);
        }

        #region script represent

        public string UniqueID
        {
            // A fresh GUID on every read, formatted "N" as 32 hex digits without hyphens, so two
            // reads never return the same value.
            get { return System.Guid.NewGuid().ToString("N"); }
        }
        public string ScriptName
        {
            get { return m_host.Name; }
        }
        public string ScriptID
        {
            get { return m_host.ReferenceId; }
        }
        public string ScriptVersion
        {
            get { return m_host.Version; }
        }
        public string ScriptContext
        {
            // Looks the host's numeric context up in QueryContextTags, so a context of 2 is
            // reported as "user".
            get { return TagList.FindWithDefault(QueryContextTags, (int)m_host.ScriptInf.Context); }
        }

        /// <summary>
        /// Returns the service's script status entries as a SAFEARRAY of VARIANT, each a
        /// ScriptInfo_COM, or null when the reply is empty or lists no entries.
        /// </summary>
        [return: COM.MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = COM.VarEnum.VT_VARIANT)]
        public object[] ScriptArray()
        {
            m_trace.Trace(LogSeverity.Info, "Query: ScriptArray, request");
            // Script feature, op 1006, tagged with this script's ReferenceId; ScriptList sends the
            // identical event, so both forms see the same data.
            ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.Script, 1006, m_host.ReferenceId);
            string response = m_inf.ThrowEvent(opEvent);
            List<ScriptInfo_COM> info = new List<ScriptInfo_COM>();
            // A null or empty reply skips parsing and leaves info empty, which turns into a null
            // return below.
            if (!string.IsNullOrEmpty(response))
            {
                List<Status> loaded = new List<Status>();
                // Status.ListFromXml fills the list in reply order, and that order is kept in the
                // returned array.
                Status.ListFromXml(response, loaded);
                foreach (Status item in loaded)
                {
                    ScriptInfo_COM comValue = new ScriptInfo_COM(item);
                    info.Add(comValue);
                }
            }
            // Scripts get null rather than a zero-length array when nothing was found, so callers
            // must test for null before indexing.
            if (info.Count != 0)
            {
                object[] array = new object[info.Count];
                for (int index = 0; index < info.Count; ++index)
                {
                    array[index] = info[index];
                }
                return array;
            }
            return null;
        }

        /// <summary>
        /// Same request as ScriptArray, but wrapped in an ObjMatchList_COM that is returned even
        /// when the service sends nothing.
        /// </summary>
        public ObjMatchList_COM ScriptList
        {
            get
            {
                m_trace.Trace(LogSeverity.Info, "Query: ScriptList, request");
                ObjMatchList_COM info = new ObjMatchList_COM("Script List", m_trace);
                ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.Script, 1006, m_host.ReferenceId);
                string response = m_inf.ThrowEvent(opEvent);
                if (!string.IsNullOrEmpty(response))
                {
                    List<Status> loaded = new List<Status>();
                    Status.ListFromXml(response, loaded);
                    foreach (Status item in loaded)
                    {
                        ScriptInfo_COM comValue = new ScriptInfo_COM(item);
                        info.Add(comValue);
                    }
                }
                return info;
            }
        }

        #endregion
        #region framework versions

        /// <summary>
        /// Picks one of four version parts by a case-insensitive category name, e.g. "minor" with
        /// (11, 1, 0, 0) returns 1; any other category returns -1.
        /// </summary>
        public int VersionCat(string category, int major, int minor, int revision, int build)
        {
            // string.Compare with ignoreCase true uses the current culture, so "MAJOR", "Major"
            // and "major" all match here.
            if (0 == string.Compare(category, "Major", true))
            {
                return major;
            }
            if (0 == string.Compare(category, "Minor", true))
            {
                return minor;
            }
            if (0 == string.Compare(category, "Revision", true))
            {
                return revision;
            }
            if (0 == string.Compare(category, "Build", true))
            {
                return build;
            }
            // -1 marks an unknown category, because a valid version part is never negative in
            // these calls.
            return -1;
        }

        /// <summary>
        /// The client version is parsed once and kept in static fields shared by every
        /// ActiveScriptQuery instance.
        /// </summary>
        static System.Version g_clientVersion = null;
        static int g_clientRevision = -1;

        public int Version(string name, string category)
        {
            if (0 == string.Compare(name, "Query", true))
            {   //  edited when the interface is updated
                return VersionCat(category, 11, 1, 0, 0);
            }
            if (0 == string.Compare(name, "Action", true))
            {   //  edited when the interface is updated
                return VersionCat(category, 11, 1, 0, 0);
            }
            if (0 == string.Compare(name, "Storage", true))
            {
                return VersionCat(category, 11, 0, 0, 0);
            }
            if (0 == string.Compare(name, "Client", true))
            {
                // Lazy initialisation: if the System.Version constructor throws on a malformed
                // ClientVersion string, the cache stays null and the next call tries again.
                if (g_clientVersion == null)
                {
                    System.Version clientVersion = new System.Version(Service.Settings.ClientVersion);
                    // Rebuilds the 32-bit revision from its two 16-bit halves. For example, a
                    // revision of 65540 gives MajorRevision 1 and MinorRevision 4, and (1 << 16) +
                    // 4 gives back 65540.
                    g_clientRevision = (clientVersion.MajorRevision << 16) + clientVersion.MinorRevision;
                    System.Threading.Thread.MemoryBarrier();
                    g_clientVersion = clientVersion;
                }
                // The Client category "Revision" therefore returns the combined value, while
                // "Build" returns the third version component.
                return VersionCat(category, g_clientVersion.Major, g_clientVersion.Minor, g_clientRevision, g_clientVersion.Build);
            }
            // Any other interface name gives -1, the same sentinel that VersionCat uses for an
            // unknown category.
            return -1;
        }

        #endregion
        #region policy representation

        /// <summary>
        /// Each access builds a new comparer; it keeps no state, so sharing one instance would
        /// behave the same.
        /// </summary>
        static IComparer<PolicyName> PNOrderSorter
        {
            get { return new PNOrderComparer(); }
        }

        class PNOrderComparer : IComparer<PolicyName>
        {
            public int Compare(PolicyName x, PolicyName y)
            {
                // Orders policies by ascending Order: x.Order 3 and y.Order 1 give 2, so x sorts
                // after y.
                return x.Order - y.Order;
            }
        }

        /// <summary>
        /// Returns the effective non-resource policies as PolicyInfo_COM items in ascending Order,
        /// or null when none remain after filtering.
        /// </summary>
        [return: COM.MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = COM.VarEnum.VT_VARIANT)]
        public object[] EffectivePolicyArray()
        {
            List<PolicyInfo_COM> info = new List<PolicyInfo_COM>();
            List<PolicyName> list = Service.SessionSetting.EffectiveList();
            // List.Sort is not stable, so policies that share an Order value may come out in any
            // relative order.
            list.Sort(PNOrderSorter);
            int index = 0;
            foreach (PolicyName item in list)
            {
                // Resource policies are skipped without taking an index, so the indexes stay
                // contiguous. For example, orders 1, 2 and 3 with order 2 a resource policy become
                // indexes 0 and 1.
                if (!PolicyConst.IsResourcePolicy(item))
                {
                    PolicyInfo_COM comValue = new PolicyInfo_COM(item, index);
                    info.Add(comValue);
                    ++index;
                }
            }
            if (info.Count != 0)
            {
                object[] array = new object[info.Count];
                for (int index2 = 0; index2 < info.Count; ++index2)
                {
                    array[index2] = info[index2];
                }
                return array;
            }
            return null;
        }

        /// <summary>
        /// Same selection and numbering as EffectivePolicyArray, but the container is returned even
        /// when no policy qualifies.
        /// </summary>
        public ObjMatchList_COM EffectivePolicyList
        {
            get
            {
                ObjMatchList_COM info = new ObjMatchList_COM("Effective Policy List", m_trace);
                List<PolicyName> list = Service.SessionSetting.EffectiveList();
                list.Sort(PNOrderSorter);
                int index = 0;
                foreach (PolicyName item in list)
                {
                    if (!PolicyConst.IsResourcePolicy(item))
                    {
                        PolicyInfo_COM comValue = new PolicyInfo_COM(item, index);
                        info.Add(comValue);
                        ++index;
                    }
                }
                return info;
            }
        }

        #endregion
        #region LocationAware infrastructure queries

        /// <summary>
        /// Asks the LocationAware feature (op 2400) for the current security location and wraps the
        /// parsed assignment for COM.
        /// </summary>
        public LocationAssignment_COM SecurityLocation
        {
            get
            {
                m_trace.Trace(LogSeverity.Info, "Query: Security Location, request");
                ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.LocationAware, 2400, m_host.ReferenceId);
                // This request needs no arguments, so the event data is set to an empty string.
                opEvent.data = string.Empty;
                string response = m_inf.ThrowEvent(opEvent);
                LocationAssignment securityLocation = new LocationAssignment();
                // The reply goes to ReadXml unchecked, so an empty reply relies on
                // LocationAssignment.ReadXml to cope with it.
                securityLocation.ReadXml(response);
                m_trace.Trace(LogSeverity.Info, string.Format("Query: Security Location, response: {0}/{1}", securityLocation.Name, securityLocation.Id));
                return new LocationAssignment_COM(securityLocation);
            }
        }

        /// <summary>
        /// Op 2401 returns the reason for the last location change; LocationChange_COM.Read parses
        /// the reply directly.
        /// </summary>
        public LocationChange_COM LocationChangeReason
        {
            get
            {
                m_trace.Trace(LogSeverity.Info, "Query: Location Change Reason, request");
                ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.LocationAware, 2401, m_host.ReferenceId);
                opEvent.data = string.Empty;
                LocationChange_COM change = LocationChange_COM.Read(m_inf.ThrowEvent(opEvent));
                m_trace.Trace(LogSeverity.Info, string.Format("Query: Location Change Reason, response: {0}", change.Reason));
                return change;
            }
        }

        /// <summary>
        /// Op 2404 returns the location assigned for mobile use, in the same assignment format as
        /// SecurityLocation.
        /// </summary>
        public LocationAssignment_COM MobileLocation
        {
            get
            {
                m_trace.Trace(LogSeverity.Info, "Query: Mobile Assigned Location, request");
                ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.LocationAware, 2404, m_host.ReferenceId);
                opEvent.data = string.Empty;
                string response = m_inf.ThrowEvent(opEvent);
                LocationAssignment mobileLocation = new LocationAssignment();
                mobileLocation.ReadXml(response);
                m_trace.Trace(LogSeverity.Info, string.Format("Query: Mobile Assigned Location, response: {0}/{1}", mobileLocation.Name, mobileLocation.Id));
                return new LocationAssignment_COM(mobileLocation);
            }
        }

        /// <summary>
        /// Op 2402 returns the single assigned location; it uses the same parse-and-wrap steps as
        /// the other location getters.
        /// </summary>
        public LocationAssignment_COM AssignedLocation
        {
            get
            {
                m_trace.Trace(LogSeverity.Info, "Query: Assigned Location, request");
                ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.LocationAware, 2402, m_host.ReferenceId);
                opEvent.data = string.Empty;
                string response = m_inf.ThrowEvent(opEvent);
                LocationAssignment mobileLocation = new LocationAssignment();
                mobileLocation.ReadXml(response);
                m_trace.Trace(LogSeverity.Info, string.Format("Query: Assigned Location, response: {0}/{1}", mobileLocation.Name, mobileLocation.Id));
                return new LocationAssignment_COM(mobileLocation);
            }
        }

        /// <summary>
        /// Op 2403 returns every assigned location; LocationAssignment.Load parses the reply into a
        /// list that is then wrapped item by item.
        /// </summary>
        [return: COM.MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = COM.VarEnum.VT_VARIANT)]
        public object[] AssignedLocationArray()
        {
            m_trace.Trace(LogSeverity.Info, "Query: Assigned Location Array, request");
            ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.LocationAware, 2403, m_host.ReferenceId);
            opEvent.data = string.Empty;
            List<LocationAssignment> list;
            LocationAssignment.Load(m_inf.ThrowEvent(opEvent), out list);
            // An empty list gives null instead of a zero-length SAFEARRAY, matching the other
            // array forms.
            if (list.Count > 0)
            {
                object[] assigned = new object[list.Count];
                int index = 0;
                foreach (LocationAssignment item in list)
                {
                    LocationAssignment_COM obj = new LocationAssignment_COM(item);
                    assigned[index] = obj;
                    ++index;
                }
                m_trace.Trace(LogSeverity.Info, string.Format("Query: Assigned Location Array, response: {0}", assigned.Length));
                return assigned;
            }
            return null;
        }

        /// <summary>
        /// The container form of AssignedLocationArray, sending the same op 2403; it is returned
        /// even when no location is listed.
        /// </summary>
        public ObjMatchList_COM AssignedLocationList
        {
            get
            {
                m_trace.Trace(LogSeverity.Info, "Query: Assigned Location List, request");
                ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.LocationAware, 2403, m_host.ReferenceId);
                opEvent.data = string.Empty;
                List<LocationAssignment> list;
                LocationAssignment.Load(m_inf.ThrowEvent(opEvent), out list);
                ObjMatchList_COM info = new ObjMatchList_COM("Assigned Location List", m_trace);
                foreach (LocationAssignment item in list)
                {
                    LocationAssignment_COM obj = new LocationAssignment_COM(item);
                    info.Add(obj);
                }
                m_trace.Trace(LogSeverity.Info, string.Format("Query: Assigned Location List, response: {0}", info.Count));
                return info;
            }
        }

        /// <summary>
        /// Op 2405 returns the network location relation currently in effect, parsed by
        /// LocationRelation.ReadXml.
        /// </summary>
        public LocationNetwork_COM NetworkLocation
        {
            get
            {
                m_trace.Trace(LogSeverity.Info, "Query: Network Location, request");
                ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.LocationAware, 2405, m_host.ReferenceId);
                opEvent.data = string.Empty;
                string response = m_inf.ThrowEvent(opEvent);
                LocationRelation network = new LocationRelation();
                network.ReadXml(response);
                m_trace.Trace(LogSeverity.Info, string.Format("Query: Network Location, response: {0}/{1}", network.Name, network.Id));
                return new LocationNetwork_COM(network);
            }
        }

        /// <summary>
        /// Op 2406 returns all network location relations, each wrapped as LocationNetwork_COM in
        /// reply order.
        /// </summary>
        public ObjMatchList_COM NetworkLocationList
        {
            get
            {
                m_trace.Trace(LogSeverity.Info, "Query: Network Location List, request");
                ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.LocationAware, 2406, m_host.ReferenceId);
                opEvent.data = string.Empty;
                List<LocationRelation> list;
                LocationRelation.Load(m_inf.ThrowEvent(opEvent), out list);
                ObjMatchList_COM info = new ObjMatchList_COM("Network Location List", m_trace);
                foreach (LocationRelation item in list)
                {
                    LocationNetwork_COM obj = new LocationNetwork_COM(item);
                    info.Add(obj);
                }
                m_trace.Trace(LogSeverity.Info, string.Format("Query: Network Location List, response: {0}", info.Count));
                return info;
            }
        }

        /// <summary>
        /// The array form of NetworkLocationList: it sends the same op 2406 and returns null when
        /// the list is empty.
        /// </summary>
        [return: COM.MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = COM.VarEnum.VT_VARIANT)]
        public object[] NetworkLocationArray()
        {
            ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.LocationAware, 2406, m_host.ReferenceId);
            opEvent.data = string.Empty;
            List<LocationRelation> list;
            LocationRelation.Load(m_inf.ThrowEvent(opEvent), out list);
            if (list.Count > 0)
            {
                object[] array = new object[list.Count];
                int index = 0;
                foreach (LocationRelation item in list)
                {
                    LocationNetwork_COM obj = new LocationNetwork_COM(item);
                    array[index] = obj;
                    ++index;
                }
                m_trace.Trace(LogSeverity.Info, string.Format("Query: Network Location Array, response: {0}", array.Length));
                return array;
            }
            return null;
        }     

        #endregion
        #region Trigger context representation
        /// <summary>
        /// Looks up a trigger parameter in the reason XML parsed at construction, using the string
        /// the script passes.
        /// </summary>
        public string TriggerParameter(string index)
        {
            return triggerReason.ReadParameter(index);
        }
        /// <summary>
        /// Number of trigger parameters; use it as the upper bound for the index passed to
        /// TriggerParameterName and TriggerParameterValue.
        /// </summary>
        public int TriggerParameterCount
        {
            get { return triggerReason.ParameterCount(); }
        }
        /// <summary>
        /// ReadParameterByIdx returns both name and value, and this accessor keeps only the name.
        /// </summary>
        public string TriggerParameterName(int idx)
        {
            string name = string.Empty;
            string value = string.Empty;
            triggerReason.ReadParameterByIdx(idx, out name, out value);
            return name;
        }
        /// <summary>
        /// The same lookup as TriggerParameterName, keeping only the value, so one name/value pair
        /// costs two reads.
        /// </summary>
        public string TriggerParameterValue(int idx)
        {
            string name = string.Empty;
            string value = string.Empty;
            triggerReason.ReadParameterByIdx(idx, out name, out value);
            return value;
        }
        #endregion
        #region data encryption

        /// <summary>
        /// True when a non-resource "TCSESPolicy" is effective and the SESEnabled setting is on; a
        /// missing or resource policy gives false and a trace line.
        /// </summary>
        public bool HasDataEncryptionPolicy
        {
            get
            {
                // Find returns the first policy of that type, or null when there is none.
                PolicyName policy = Service.SessionSetting.EffectiveList().Find(pn => pn.PolicyType == "TCSESPolicy");
                if (policy == null || PolicyConst.IsResourcePolicy(policy))
                {
                    m_trace.Trace(LogSeverity.Info, "Query: HasDataEncryptionPolicy: No Data Encryption Policy has been assigned");
                    return false;
                }
                // With a policy assigned, the answer comes from Service.Settings.SESEnabled rather
                // than from the policy.
                return Service.Settings.SESEnabled;
            }
        }

        /// <summary>
        /// True whenever a non-resource "TCSESKeyPolicy" is effective; no other setting is checked.
        /// </summary>
        public bool HasDataEncryptionKeys
        {
            get
            {
                PolicyName policy = Service.SessionSetting.EffectiveList().Find(pn => pn.PolicyType == "TCSESKeyPolicy");
                if (policy == null || PolicyConst.IsResourcePolicy(policy))
                {
                    m_trace.Trace(LogSeverity.Info, "Query: HasDataEncryptionKeys: No Data Encryption Keys have been assigned");
                    return false;
                }
                return true;
            }
        }

        #endregion
        #region firewall queries

        /// <summary>
        /// Shared request path for firewall queries: it sends the op with the given data to the
        /// Firewall feature and turns a null or empty reply into string.Empty, so callers never get
        /// null.
        /// </summary>
        string GetFirewallRequestInternal(string functionName, long op, string data)
        {
            m_trace.Trace(LogSeverity.Info, string.Format("Query: {0}, request", functionName));
            ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.Firewall, op, m_host.ReferenceId);
            opEvent.data = data;
            string response = m_inf.ThrowEvent(opEvent);
            if (!string.IsNullOrEmpty(response))
            {
                m_trace.Trace(LogSeverity.Info, string.Format("Query: {0}, returned", functionName));
                // The full reply is traced only through the High-sensitivity overload, while the
                // plain "returned" line above carries no payload.
                m_trace.Trace(LogSeverity.Info, eSensitivity.High, string.Format("Query: {0}, return {1}", functionName, response));
                return response;
            }
            m_trace.Trace(LogSeverity.Info, string.Format("Query: {0}, response: not received, return empty", functionName));
            return string.Empty;
        }

        /// <summary>
        /// Convenience overload for ops that take no arguments; the event data is an empty string.
        /// </summary>
        string GetFirewallRequestInternal(string functionName, long op)
        {
            return GetFirewallRequestInternal(functionName, op, string.Empty);
        }

        /// <summary>
        /// Finds one firewall by Id or name in the op 2700 list and returns the first match, or
        /// null when none matches or the reply is empty.
        /// </summary>
        public Firewall_COM GetFirewall(string idOrName)
        {
            // A well-known firewall name from ActiveScriptAction's table is replaced by its tag,
            // so the later Id comparison sees the tag rather than the name.
            TaggedString wellKnown = TaggedString.FindByValue(ActiveScriptAction.wellKnowFirewallNames, idOrName);
            if (wellKnown != null)
            {
                idOrName = wellKnown.Tag;
            }
            Firewall_COM found = null;
            // There is no per-firewall op, so the whole list is fetched and searched here on the
            // client side.
            string response = GetFirewallRequestInternal("Get Firewall", 2700);
            if (!string.IsNullOrEmpty(response))
            {
                bool exists;
                using (XmlReader reader = XmlHelper.FindElement(response, "FirewallList", out exists))
                {
                    // When FindElement reports no FirewallList element, the reply is not searched
                    // and the method returns null.
                    if (exists)
                    {
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                // ReadSubtree confines parsing to one child element; disposing the
                                // subtree reader leaves the outer reader on that element's end, so
                                // the next Read moves to the next sibling.
                                using (XmlReader subReader = reader.ReadSubtree())
                                {
                                    // The first Read moves the subtree reader onto the child
                                    // element itself, which lets its name be checked.
                                    subReader.Read();
                                    if (subReader.Name == "Firewall")
                                    {
                                        Firewall_COM firewall = new Firewall_COM(m_trace, subReader);
                                        // A match is either an equal Id under Helper.IdEqual or a
                                        // name equal without regard to case; the first matching
                                        // entry wins.
                                        if (Helper.IdEqual(firewall.Id, idOrName) || string.Compare(firewall.Name, idOrName, true) == 0)
                                        {
                                            found = firewall;
                                        }
                                    }
                                }
                                // The loop breaks only after the subtree reader is disposed, so
                                // the outer reader is never left inside a child element.
                                if (found != null)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            if (found != null)
            {
                m_trace.Trace(LogSeverity.Info, string.Format("Query: Get Firewall, returned, {0}", idOrName));
            }
            else
            {
                m_trace.Trace(LogSeverity.Info, string.Format("Query: Get Firewall, returned, not found, {0}", idOrName));
            }
            // Scripts receive null when no firewall matched, and the trace line above records
            // which identifier was looked for.
            return found;
        }

        /// <summary>
        /// All firewalls from op 2700, parsed by Firewall_COM.ReadXmlList; the container comes back
        /// empty when the reply is empty.
        /// </summary>
        public ObjList_COM GetFirewallList
        {
            get
            {
                ObjList_COM info = new ObjList_COM("Get Firewall List", m_trace);
                string response = GetFirewallRequestInternal("Get Firewall List", 2700);
                if (!string.IsNullOrEmpty(response))
                {
                    foreach (Firewall_COM item in Firewall_COM.ReadXmlList(m_trace, response))
                    {
                        info.Add(item);
                    }
                }
                m_trace.Trace(LogSeverity.Info, "Query: Get Firewall List, returned");
                return info;
            }
        }

        /// <summary>
        /// Same op 2700 data as GetFirewallList, returned as a SAFEARRAY, or null when no firewall
        /// was parsed.
        /// </summary>
        [return: COM.MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = COM.VarEnum.VT_VARIANT)]
        public object[] GetFirewallArray()
        {
            List<Firewall_COM> info = new List<Firewall_COM>();
            string response = GetFirewallRequestInternal("Get Firewall Array", 2700);
            if (!string.IsNullOrEmpty(response))
            {
                foreach (Firewall_COM item in Firewall_COM.ReadXmlList(m_trace, response))
                {
                    info.Add(item);
                }
            }
            m_trace.Trace(LogSeverity.Info, "Query: Firewall Array, returned");
            if (info.Count != 0)
            {
                object[] array = new object[info.Count];
                for (int index = 0; index < info.Count; ++index)
                {
                    array[index] = info[index];
                }
                return array;
            }
            return null;
        }

        /// <summary>
        /// From the op 2702 sandbox list, returns the entry whose Id equals this script's
        /// ReferenceId, or null when there is none.
        /// </summary>
        public Firewall_COM GetFirewallSandbox
        {
            get
            {
                string response = GetFirewallRequestInternal("Get Firewall Sandbox List", 2702);
                if (!string.IsNullOrEmpty(response))
                {
                    foreach (Firewall_COM item in Firewall_COM.ReadXmlList(m_trace, response))
                    {
                        // Matching uses Helper.IdEqual against the host's ReferenceId, so each
                        // script sees only the sandbox tied to itself.
                        if (Helper.IdEqual(m_host.ReferenceId, item.Id))
                        {
                            m_trace.Trace(LogSeverity.Info, "Query: Get Firewall Sandobx, sandbox found");
                            return item;
                        }
                    }
                }
                m_trace.Trace(LogSeverity.Info, "Query: Get Firewall Sandobx, sandbox not found, returning null");
                return null;
            }
        }

        /// <summary>
        /// Every sandbox entry from op 2702, not just the one belonging to this script.
        /// </summary>
        public ObjList_COM GetFirewallSandboxList
        {
            get
            {
                ObjList_COM info = new ObjList_COM("Get Firewall Sandbox List", m_trace);
                string response = GetFirewallRequestInternal("Get Firewall Sandbox List", 2702);
                if (!string.IsNullOrEmpty(response))
                {
                    foreach (Firewall_COM item in Firewall_COM.ReadXmlList(m_trace, response))
                    {
                        info.Add(item);
                    }
                }
                m_trace.Trace(LogSeverity.Info, "Query: Get Firewall Sandobx List, returned");
                return info;
            }
        }

        /// <summary>
        /// Array form of the op 2702 sandbox list; it returns null when the list is empty.
        /// </summary>
        [return: COM.MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = COM.VarEnum.VT_VARIANT)]
        public object[] GetFirewallSandboxArray()
        {
            List<Firewall_COM> info = new List<Firewall_COM>();
            string response = GetFirewallRequestInternal("Get Firewall Sandbox Array", 2702);
            if (!string.IsNullOrEmpty(response))
            {
                foreach (Firewall_COM item in Firewall_COM.ReadXmlList(m_trace, response))
                {
                    info.Add(item);
                }
            }
            m_trace.Trace(LogSeverity.Info, "Query: Firewall Sandbox Array, returned");
            if (info.Count != 0)
            {
                object[] array = new object[info.Count];
                for (int index = 0; index < info.Count; ++index)
                {
                    array[index] = info[index];
                }
                return array;
            }
            return null;
        }

        /// <summary>
        /// Firewall adapters from op 2701, each wrapped as FWAdapter_COM in reply order.
        /// </summary>
        public ObjList_COM GetFWAdapterList
        {
            get
            {
                ObjList_COM info = new ObjList_COM("Get Firewall Adapter List", m_trace);
                string response = GetFirewallRequestInternal("Get Firewall Adapter List", 2701);
                if (!string.IsNullOrEmpty(response))
                {
                    foreach (FWAdapter_COM item in FWAdapter_COM.ReadXmlList(m_trace, response))
                    {
                        info.Add(item);
                    }
                }
                m_trace.Trace(LogSeverity.Info, "Query: Firewall Adapter List, returned");
                return info;
            }
        }

        /// <summary>
        /// Same op 2701 data as GetFWAdapterList, returned as a SAFEARRAY, or null when no adapter
        /// was parsed.
        /// </summary>
        [return: COM.MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = COM.VarEnum.VT_VARIANT)]
        public object[] GetFWAdaptersArray()
        {
            m_trace.Trace(LogSeverity.Info, "Query: Get Firewall Adapter Array, request");
            List<FWAdapter_COM> info = new List<FWAdapter_COM>();
            string response = GetFirewallRequestInternal("Get Firewall Adapter Array", 2701);
            if (!string.IsNullOrEmpty(response))
            {
                foreach (FWAdapter_COM item in FWAdapter_COM.ReadXmlList(m_trace, response))
                {
                    info.Add(item);
                }
            }
            m_trace.Trace(LogSeverity.Info, "Query: Firewall Adapter Array, returned");
            if (info.Count != 0)
            {
                object[] array = new object[info.Count];
                for (int index = 0; index < info.Count; ++index)
                {
                    array[index] = info[index];
                }
                return array;
            }
            return null;
        }

        /// <summary>
        /// Firewall relation rules from op 2703, wrapped as FWRelation_COM objects.
        /// </summary>
        public ObjList_COM GetFWRelationRuleList
        {
            get
            {
                ObjList_COM info = new ObjList_COM("Get Firewall Relation Rule List", m_trace);
                string response = GetFirewallRequestInternal("Get Firewall Relation Rule List", 2703);
                if (!string.IsNullOrEmpty(response))
                {
                    foreach (FWRelation_COM item in FWRelation_COM.ReadXmlList(m_trace, response))
                    {
                        info.Add(item);
                    }
                }
                m_trace.Trace(LogSeverity.Info, "Query: Firewall Relation Rule List, returned");
                return info;
            }
        }

        /// <summary>
        /// Array form of the op 2703 relation rules; it returns null when no rule was parsed.
        /// </summary>
        [return: COM.MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = COM.VarEnum.VT_VARIANT)]
        public object[] GetFWRelationRuleArray()
        {
            m_trace.Trace(LogSeverity.Info, "Query: Get Firewall Relation Rule Array, request");
            List<FWRelation_COM> info = new List<FWRelation_COM>();
            string response = GetFirewallRequestInternal("Get Firewall Relation Rule Array", 2703);
            if (!string.IsNullOrEmpty(response))
            {
                foreach (FWRelation_COM item in FWRelation_COM.ReadXmlList(m_trace, response))
                {
                    info.Add(item);
                }
            }
            m_trace.Trace(LogSeverity.Info, "Query: Firewall Relation Rule Array, returned");
            if (info.Count != 0)
            {
                object[] array = new object[info.Count];
                for (int index = 0; index < info.Count; ++index)
                {
                    array[index] = info[index];
                }
                return array;
            }
            return null;
        }

        /// <summary>
        /// These traffic monitor getters return the service's raw reply string, or string.Empty
        /// when the service sent nothing, without parsing it.
        /// </summary>
        public string GetTrafficMonitor
        {
            get { return GetFirewallRequestInternal("GetTrafficMonitor", 2706); }
        }
        public string GetTrafficMonitorScript
        {
            get { return GetFirewallRequestInternal("GetTrafficMonitorScript", 2704); }
        }
        public string GetTrafficMonitorSystem
        {
            get { return GetFirewallRequestInternal("GetTrafficMonitorSystem", 2705); }
        }
        public string GetTrafficMonitorTimeout
        {
            get { return GetFirewallRequestInternal("GetTrafficMonitorTimeout", 2709); }
        }
        public string GetTrafficMonitorTimeoutScript
        {
            get { return GetFirewallRequestInternal("GetTrafficMonitorTimeoutScript", 2707); }
        }
        public string GetTrafficMonitorTimeoutSystem
        {
            get { return GetFirewallRequestInternal("GetTrafficMonitorTimeoutSystem", 2708); }
        }

        /// <summary>
        /// Lists the traffic matches of a group held by the host, not the service, selected by Id
        /// without regard to case; an unknown group gives an empty container.
        /// </summary>
        public ObjList_COM GetTrafficMatchList(string groupId)
        {
            ObjList_COM info = new ObjList_COM("Get Traffic Match List", m_trace);
            m_trace.Trace(LogSeverity.Info, string.Format("Query: Get Traffic Match List for {0}", groupId));
            FWTrafficMatchGroup group = null;
            // A linear search that stops at the first group whose Id matches under an
            // invariant-culture, case-insensitive compare.
            foreach (FWTrafficMatchGroup item in m_host.TrafficMatchList)
            {
                if (string.Compare(groupId, item.Id, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    group = item;
                    break;
                }
            }
            if (group != null)
            {
                foreach (TrafficMatch match in group.MatchList)
                {
                    FWTrafficMatch_COM comValue = new FWTrafficMatch_COM(m_trace, match);
                    info.Add(comValue);
                }
                m_trace.Trace(LogSeverity.Info, string.Format("Query: Get Traffic Match List, returned, count: {0}", info.Count));
            }
            else
            {
                m_trace.Trace(LogSeverity.Info, string.Format("Query: Get Traffic Match List for {0}, not found", groupId));
            }
            // The container is returned in both branches, so an empty result can mean an unknown
            // group or a group with no matches.
            return info;
        }

        /// <summary>
        /// Array form of GetTrafficMatchList; it returns null both for an unknown group and for a
        /// group with no matches.
        /// </summary>
        [return: COM.MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = COM.VarEnum.VT_VARIANT)]
        public object[] GetTrafficMatchArray(string groupId)
        {
            m_trace.Trace(LogSeverity.Info, string.Format("Query: Get Traffic Match Array for {0}", groupId));
            FWTrafficMatchGroup group = null;
            foreach (FWTrafficMatchGroup item in m_host.TrafficMatchList)
            {
                if (string.Compare(groupId, item.Id, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    group = item;
                    break;
                }
            }
            if (group != null)
            {
                m_trace.Trace(LogSeverity.Info, string.Format("Query: Get Traffic Match Array {0}, returned, count: {1}", groupId, group.MatchList.Count));
                // An empty match list skips the array and falls through to the final null return.
                if (group.MatchList.Count != 0)
                {
                    object[] array = new object[group.MatchList.Count];
                    for (int index = 0; index < group.MatchList.Count; ++index)
                    {
                        array[index] = new FWTrafficMatch_COM(m_trace, group.MatchList[index]);
                    }
                    return array;
                }
                m_trace.Trace(LogSeverity.Info, string.Format("Query: Get Traffic Match Array for {0}, empty", groupId));
            }
            else
            {
                m_trace.Trace(LogSeverity.Info, string.Format("Query: Get Traffic Match Group Array for {0}, not found", groupId));
            }
            return null;
        }

        /// <summary>
        /// Sends a group's traffic matches to the service (op 2710) and wraps the reply as an
        /// FWPacket_COM; a missing group or an empty reply gives null.
        /// </summary>
        public FWPacket_COM FWMatchTraffic(string groupId)
        {
            m_trace.Trace(LogSeverity.Info, string.Format("Query: Get Traffic Match Array for {0}", groupId));
            FWTrafficMatchGroup group = null;
            foreach (FWTrafficMatchGroup item in m_host.TrafficMatchList)
            {
                if (string.Compare(groupId, item.Id, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    group = item;
                    break;
                }
            }
            if (group != null)
            {
                XmlDocument document;
                XmlNode root;
                // Builds an XML document with a "TrafficMatch" root, which TrafficMatch.AddList
                // fills with one entry per match in the group.
                XmlHelper.CreateDocument("TrafficMatch", out document, out root);
                TrafficMatch.AddList(root, group.MatchList);
                // The serialised document travels as the event data, so the service evaluates the
                // group's matches as this script currently holds them.
                string response = GetFirewallRequestInternal("Get FW Match Traffic", 2710, document.OuterXml);
                if (!string.IsNullOrEmpty(response))
                {
                    return new FWPacket_COM(m_trace, response);
                }
                m_trace.Trace(LogSeverity.Info, "Query: FW Match Traffic, not matching packets found, returning null");
                return null;
            }
            m_trace.Trace(LogSeverity.Info, "Query: FW Match Traffic, match group not found, returning null");
            return null;
        }

        #endregion
        #region WiFi queries

        /// <summary>
        /// Shared request path for Wi-Fi ops; it sends no event data and turns a null or empty
        /// reply into string.Empty.
        /// </summary>
        string GetWiFiOpInternal(string function, long op)
        {
            ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.WiFi, op, m_host.ReferenceId);
            string response = m_inf.ThrowEvent(opEvent);
            if (!string.IsNullOrEmpty(response))
            {
                // Unlike the firewall helper, this traces the full reply at the default
                // sensitivity.
                m_trace.Trace(LogSeverity.Info, string.Format("Query: {0}, return {1}", function, response));
                return response;
            }
            m_trace.Trace(LogSeverity.Info, string.Format("Query: {0}, response: not received, return empty", function));
            return string.Empty;
        }

        /// <summary>
        /// Current Wi-Fi connections from op 2215, parsed by BSSIDList.ReadListFromXml, returned as
        /// a SAFEARRAY or null when empty.
        /// </summary>
        [return: COM.MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = COM.VarEnum.VT_VARIANT)]
        public object[] WiFiConnectionArray(string function, long op)
        {
            m_trace.Trace(LogSeverity.Info, "Query: WiFi Connection List, request");
            string response = GetWiFiOpInternal("WiFiConnectionArray", 2215);
            List<BSSIDList_COM> info = new List<BSSIDList_COM>();
            if (!string.IsNullOrEmpty(response))
            {
                List<BSSIDList> loaded = new List<BSSIDList>();
                BSSIDList.ReadListFromXml(response, loaded);
                foreach (BSSIDList item in loaded)
                {
                    BSSIDList_COM comValue = new BSSIDList_COM(item, m_trace);
                    info.Add(comValue);
                }
            }
            m_trace.Trace(LogSeverity.Info, "Query: WiFi Connection Array, return");
            if (info.Count != 0)
            {
                object[] array = new object[info.Count];
                for (int index = 0; index < info.Count; ++index)
                {
                    array[index] = info[index];
                }
                return array;
            }
            return null;
        }

        /// <summary>
        /// Container form of the op 2215 connection list; it is returned even when the reply is
        /// empty.
        /// </summary>
        public ObjMatchList_COM WiFiConnectionList
        {
            get
            {
                ObjMatchList_COM info = new ObjMatchList_COM("WiFi Connection List", m_trace);
                m_trace.Trace(LogSeverity.Info, "Query: WiFi Filtered List, request");
                string response = GetWiFiOpInternal("WiFiConnectionList", 2215);
                if (!string.IsNullOrEmpty(response))
                {
                    List<BSSIDList> loaded = new List<BSSIDList>();
                    BSSIDList.ReadListFromXml(response, loaded);
                    foreach (BSSIDList item in loaded)
                    {
                        BSSIDList_COM comValue = new BSSIDList_COM(item, m_trace);
                        info.Add(comValue);
                    }
                }
                m_trace.Trace(LogSeverity.Info, "Query: WiFi Connection List, returned");
                return info;
            }
        }

        /// <summary>
        /// Unfiltered Wi-Fi list from op 2214, returned as a SAFEARRAY of BSSIDList_COM or null
        /// when nothing was parsed.
        /// </summary>
        [return: COM.MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = COM.VarEnum.VT_VARIANT)]
        public object[] WiFiUnfilteredArray(string function, long op)
        {
            m_trace.Trace(LogSeverity.Info, "Query: WiFi Unfiltered List, request");
            string response = GetWiFiOpInternal("WiFiUnfilteredArray", 2214);
            List<BSSIDList_COM> info = new List<BSSIDList_COM>();
            if (!string.IsNullOrEmpty(response))
            {
                List<BSSIDList> loaded = new List<BSSIDList>();
                BSSIDList.ReadListFromXml(response, loaded);
                foreach (BSSIDList item in loaded)
                {
                    BSSIDList_COM comValue = new BSSIDList_COM(item, m_trace);
                    info.Add(comValue);
                }
            }
            m_trace.Trace(LogSeverity.Info, "Query: WiFi Unfiltered Array, returned");
            if (info.Count != 0)
            {
                object[] array = new object[info.Count];
                for (int index = 0; index < info.Count; ++index)
                {
                    array[index] = info[index];
                }
                return array;
            }
            return null;
        }

        /// <summary>
        /// Container form of the op 2214 unfiltered list.
        /// </summary>
        public ObjMatchList_COM WiFiUnfilteredList
        {
            get
            {
                m_trace.Trace(LogSeverity.Info, "Query: WiFi Unfiltered List, request");
                string response = GetWiFiOpInternal("WiFiUnfilteredList", 2214);
                ObjMatchList_COM info = new ObjMatchList_COM("WiFi Unfiltered List", m_trace);
                if (!string.IsNullOrEmpty(response))
                {
                    List<BSSIDList> loaded = new List<BSSIDList>();
                    BSSIDList.ReadListFromXml(response, loaded);
                    foreach (BSSIDList item in loaded)
                    {
                        BSSIDList_COM comValue = new BSSIDList_COM(item, m_trace);
                        info.Add(comValue);
                    }
                }
                m_trace.Trace(LogSeverity.Info, "Query: WiFi Unfiltered List, returned");
                return info;
            }
        }

        /// <summary>
        /// Filtered Wi-Fi list from op 2213, returned as a SAFEARRAY of BSSIDList_COM or null when
        /// empty.
        /// </summary>
        [return: COM.MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = COM.VarEnum.VT_VARIANT)]
        public object[] WiFiFilteredArray(string function, long op)
        {
            m_trace.Trace(LogSeverity.Info, "Query: WiFi Filtered Array, request");
            string response = GetWiFiOpInternal("WiFiFilteredArray", 2213);
            List<BSSIDList_COM> info = new List<BSSIDList_COM>();
            if (!string.IsNullOrEmpty(response))
            {
                List<BSSIDList> loaded = new List<BSSIDList>();
                BSSIDList.ReadListFromXml(response, loaded);
                foreach (BSSIDList item in loaded)
                {
                    BSSIDList_COM comValue = new BSSIDList_COM(item, m_trace);
                    info.Add(comValue);
                }
            }
            m_trace.Trace(LogSeverity.Info, "Query: WiFi Filtered Array, returned");
            if (info.Count != 0)
            {
                object[] array = new object[info.Count];
                for (int index = 0; index < info.Count; ++index)
                {
                    array[index] = info[index];
                }
                return array;
            }
            return null;
        }

        /// <summary>
        /// Container form of the op 2213 filtered list.
        /// </summary>
        public ObjMatchList_COM WiFiFilteredList
        {
            get
            {
                m_trace.Trace(LogSeverity.Info, "Query: WiFi Filtered List, request");
                string response = GetWiFiOpInternal("WiFiFilteredList", 2213);
                ObjMatchList_COM info = new ObjMatchList_COM("WiFi Filtered List", m_trace);
                if (!string.IsNullOrEmpty(response))
                {
                    List<BSSIDList> loaded = new List<BSSIDList>();
                    BSSIDList.ReadListFromXml(response, loaded);
                    foreach (BSSIDList item in loaded)
                    {
                        BSSIDList_COM comValue = new BSSIDList_COM(item, m_trace);
                        info.Add(comValue);
                    }
                }
                m_trace.Trace(LogSeverity.Info, "Query: WiFi Filtered List, returned");
                return info;
            }
        }

        /// <summary>
        /// Each Wi-Fi setting has three getters on consecutive ops, in the order effective, script,
        /// policy; for example, ad hoc uses 2201, 2202 and 2203. Each returns the reply string
        /// unparsed.
        /// </summary>
        public string GetAdHoc
        {
            get { return GetWiFiOpInternal("GetAdHoc", 2201); }
        }
        public string GetAdHocScript
        {
            get { return GetWiFiOpInternal("GetAdHocScript", 2202); }
        }
        public string GetAdHocPolicy
        {
            get { return GetWiFiOpInternal("GetAdHocPolicy", 2203); }
        }
        public string GetBlockWiFiConnections
        {
            get { return GetWiFiOpInternal("GetBlockWiFiConnections", 2204); }
        }
        public string GetBlockWiFiConnectionsScript
        {
            get { return GetWiFiOpInternal("GetBlockWiFiConnectionsScript", 2205); }
        }
        public string GetBlockWiFiConnectionsPolicy
        {
            get { return GetWiFiOpInternal("GetBlockWiFiConnectionsPolicy", 2206); }
        }
        public string GetMinWiFiSecurityLevel
        {
            get { return GetWiFiOpInternal("GetMinWiFiSecurityLevel", 2207); }
        }
        public string GetMinWiFiSecurityLevelScript
        {
            get { return GetWiFiOpInternal("GetMinWiFiSecurityLevelScript", 2208); }
        }
        public string GetMinWiFiSecurityLevelPolicy
        {
            get { return GetWiFiOpInternal("GetMinWiFiSecurityLevelPolicy", 2209); }
        }
        public string GetMinWiFiSignalLevel
        {
            get { return GetWiFiOpInternal("GetMinWiFiSignalLevel", 2210); }
        }
        public string GetMinWiFiSignalLevelScript
        {
            get { return GetWiFiOpInternal("GetMinWiFiSignalLevelScript", 2211); }
        }
        public string GetMinWiFiSignalLevelPolicy
        {
            get { return GetWiFiOpInternal("GetMinWiFiSignalLevelPolicy", 2212); }
        }

        #endregion
        #region volume queries

        /// <summary>
        /// Maps a volume type name to its tag, sends the tag text as data to the Volume feature,
        /// and returns the access value as spelled in VolumeAccessTags, or string.Empty when no
        /// reply came.
        /// </summary>
        string GetVolumeEnforcementInternal(string functionName, string userTypeStr, long op)
        {
            int volumeType = TagList.Find(ScriptVolumeAccessValue.VolumeTypeTags, userTypeStr, 0);
            // A name missing from VolumeTypeTags gets the default 0 and is rejected, and so is
            // type 1; both throw ArgumentOutOfRangeException before any request is sent.
            if (volumeType == 0 || volumeType == 1)
            {
                throw new ArgumentOutOfRangeException("userTypeStr");
            }
            // The tag text is read back from the table, so the service receives the table's
            // spelling whatever spelling the script passed.
            string volumeTypeStr = TagList.Find(ScriptVolumeAccessValue.VolumeTypeTags, volumeType);
            m_trace.Trace(LogSeverity.Info, string.Format("Query: {0}, {1}, request", functionName, volumeTypeStr));
            ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.Volume, op, m_host.ReferenceId);
            opEvent.data = volumeTypeStr;
            string response = m_inf.ThrowEvent(opEvent);
            if (!string.IsNullOrEmpty(response))
            {
                // The reply is mapped to its numeric tag and back again, giving the table's
                // spelling; a reply the table does not know becomes -1 before the reverse lookup.
                VolumeAccess access = (VolumeAccess)TagList.Find(ScriptVolumeAccessValue.VolumeAccessTags, response, -1);
                m_trace.Trace(LogSeverity.Info, string.Format("Query: {0}, {1}, return {2}", functionName, volumeTypeStr, response));
                return TagList.Find(ScriptVolumeAccessValue.VolumeAccessTags, (int)access);
            }
            m_trace.Trace(LogSeverity.Info, string.Format("Query: {0}, {1}, response: not received, return empty", functionName, volumeTypeStr));
            return string.Empty;
        }

        /// <summary>
        /// These three share one helper and differ only in op: 2500 is effective, 2501 script and
        /// 2502 policy enforcement.
        /// </summary>
        public string GetVolumeEnforcement(string userTypeStr)
        {
            return GetVolumeEnforcementInternal("GetVolumeEnforcement", userTypeStr, 2500);
        }
        public string GetVolumeScriptEnforcement(string userTypeStr)
        {
            return GetVolumeEnforcementInternal("GetVolumeScriptEnforcement", userTypeStr, 2501);
        }
        public string GetVolumePolicyEnforcement(string userTypeStr)
        {
            return GetVolumeEnforcementInternal("GetVolumePolicyEnforcement", userTypeStr, 2502);
        }

        /// <summary>
        /// Sends a Volume op with no data and round-trips the reply through AutoPlayTags, with -1
        /// for an unknown reply, as GetVolumeEnforcementInternal does for access values.
        /// </summary>
        string GetVolumeRequestInternal(string functionName, long op)
        {
            ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.Volume, op, m_host.ReferenceId);
            string response = m_inf.ThrowEvent(opEvent);
            if (!string.IsNullOrEmpty(response))
            {
                AutoPlayAccess access = (AutoPlayAccess)TagList.Find(ScriptAutoPlayValue.AutoPlayTags, response, -1);
                m_trace.Trace(LogSeverity.Info, string.Format("Query: {0}, return {1}", functionName, response));
                return TagList.Find(ScriptAutoPlayValue.AutoPlayTags, (int)access);
            }
            m_trace.Trace(LogSeverity.Info, string.Format("Query: {0}, response: not received, return empty", functionName));
            return string.Empty;
        }

        /// <summary>
        /// AutoPlay enforcement uses ops 2503 to 2505, in the order effective, script, policy.
        /// </summary>
        public string GetAutoPlayEnforcement
        {
            get { return GetVolumeRequestInternal("GetAutoPlayEnforcement", 2503); }
        }
        public string GetAutoPlayScriptEnforcement
        {
            get { return GetVolumeRequestInternal("GetAutoPlayScriptEnforcement", 2504); }
        }
        public string GetAutoPlayPolicyEnforcement
        {
            get { return GetVolumeRequestInternal("GetAutoPlayPolicyEnforcement", 2505); }
        }
        /// <summary>
        /// The USB/CD pairing getters use ops 2506 to 2508 with the same three-way split and the
        /// same AutoPlayTags round trip.
        /// </summary>
        public string GetPairUSBCDEnforcement
        {
            get { return GetVolumeRequestInternal("GetPairUSBCDEnforcement", 2506); }
        }
        public string GetPairUSBCDScriptEnforcement
        {
            get { return GetVolumeRequestInternal("GetPairUSBCDScriptEnforcement", 2507); }
        }
        public string GetPairUSBCDPolicyEnforcement
        {
            get { return GetVolumeRequestInternal("GetPairUSBCDPolicyEnforcement", 2508); }
        }

        /// <summary>
        /// Volumes from op 2509, parsed by Volume_COM.ReadXmlList, which unlike the firewall
        /// readers takes no trace.
        /// </summary>
        public ObjList_COM GetVolumeList
        {
            get
            {
                ObjList_COM info = new ObjList_COM("Get Volume List", m_trace);
                m_trace.Trace(LogSeverity.Info, "Query: Get Volume List, request");
                ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.Volume, 2509, m_host.ReferenceId);
                string response = m_inf.ThrowEvent(opEvent);
                if (!string.IsNullOrEmpty(response))
                {
                    foreach (Volume_COM item in Volume_COM.ReadXmlList(response))
                    {
                        info.Add(item);
                    }
                }
                m_trace.Trace(LogSeverity.Info, "Query: Volume List, returned");
                return info;
            }
        }

        /// <summary>
        /// Array form of the op 2509 volume list; it returns null when no volume was parsed.
        /// </summary>
        [return: COM.MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = COM.VarEnum.VT_VARIANT)]
        public object[] GetVolumeArray()
        {
            m_trace.Trace(LogSeverity.Info, "Query: Get Volume Array, request");
            List<Volume_COM> info = new List<Volume_COM>();
            ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.Volume, 2509, m_host.ReferenceId);
            string response = m_inf.ThrowEvent(opEvent);
            if (!string.IsNullOrEmpty(response))
            {
                foreach (Volume_COM item in Volume_COM.ReadXmlList(response))
                {
                    info.Add(item);
                }
            }
            m_trace.Trace(LogSeverity.Info, "Query: Volume Array, returned");
            if (info.Count != 0)
            {
                object[] array = new object[info.Count];
                for (int index = 0; index < info.Count; ++index)
                {
                    array[index] = info[index];
                }
                return array;
            }
            return null;
        }

        /// <summary>
        /// Volume plug-and-play rules from op 2510, each VolumePnPRule wrapped as
        /// VolumePNPPolicy_COM.
        /// </summary>
        public ObjList_COM GetVolumePNPPolicyList
        {
            get
            {
                ObjList_COM info = new ObjList_COM("Get Volume PNP Policy List", m_trace);
                m_trace.Trace(LogSeverity.Info, "Query: Get Volume PNP Policy List, request");
                ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.Volume, 2510, m_host.ReferenceId);
                string response = m_inf.ThrowEvent(opEvent);
                if (!string.IsNullOrEmpty(response))
                {
                    List<VolumePnPRule> loaded = new List<VolumePnPRule>();
                    VolumePnPRule.ReadXml(response, loaded);
                    foreach (VolumePnPRule item in loaded)
                    {
                        VolumePNPPolicy_COM comValue = new VolumePNPPolicy_COM(item);
                        info.Add(comValue);
                    }
                }
                m_trace.Trace(LogSeverity.Info, "Query: Get Volume PNP Policy List, returned");
                return info;
            }
        }

        /// <summary>
        /// Array form of the op 2510 rules; it returns null when none were parsed.
        /// </summary>
        [return: COM.MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = COM.VarEnum.VT_VARIANT)]
        public object[] GetVolumePNPPolicyArray()
        {
            m_trace.Trace(LogSeverity.Info, "Query: Get Volume PNP Policy Array, request");
            List<VolumePNPPolicy_COM> info = new List<VolumePNPPolicy_COM>();
            ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.Volume, 2510, m_host.ReferenceId);
            string response = m_inf.ThrowEvent(opEvent);
            if (!string.IsNullOrEmpty(response))
            {
                List<VolumePnPRule> loaded = new List<VolumePnPRule>();
                VolumePnPRule.ReadXml(response, loaded);
                foreach (VolumePnPRule item in loaded)
                {
                    VolumePNPPolicy_COM comValue = new VolumePNPPolicy_COM(item);
                    info.Add(comValue);
                }
            }
            m_trace.Trace(LogSeverity.Info, "Query: Volume PNP Policy Array, returned");
            if (info.Count != 0)
            {
                object[] array = new object[info.Count];
                for (int index = 0; index < info.Count; ++index)
                {
                    array[index] = info[index];
                }
                return array;
            }
            return null;
        }

        #endregion
        #region adapter and hardware queries

        /// <summary>
        /// Asks the Adapter feature (op 2000) whether an adapter of the named type is connected;
        /// the type goes as its HardwareTypeTags text.
        /// </summary>
        public bool IsAdapterTypeConnected(string lAdapterType)
        {
            HardwareType adapterType = (HardwareType)TagList.Find(HDCPolicy.HardwareTypeTags, lAdapterType, 0);
            // Only wired, modem, wireless and any are accepted. An unknown name maps to 0, which
            // fails this test, and the method throws before sending.
            if (adapterType != HardwareType.wired && adapterType != HardwareType.modem && adapterType != HardwareType.wireless && adapterType != HardwareType.any)
            {
                throw new ArgumentOutOfRangeException("lAdapterType");
            }
            string adapterTypeStr = TagList.Find(HDCPolicy.HardwareTypeTags, (int)adapterType);
            m_trace.Trace(LogSeverity.Info, string.Format("Query: IsAdapterTypeConnected, {0}, request", adapterTypeStr));
            ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.Adapter, 2000, m_host.ReferenceId);
            opEvent.data = adapterTypeStr;
            string response = m_inf.ThrowEvent(opEvent);
            bool connected;
            // bool.TryParse accepts "true" or "false" in any case; any other reply, or none, gives
            // false, which cannot be told apart from "not connected".
            if (!string.IsNullOrEmpty(response) && bool.TryParse(response, out connected))
            {
                m_trace.Trace(LogSeverity.Info, string.Format("Query: IsAdapterTypeConnected, {0}, return {1}", adapterTypeStr, connected));
                return connected;
            }
            m_trace.Trace(LogSeverity.Info, string.Format("Query: IsAdapterTypeConnected, {0}, response: not received, return false", adapterTypeStr));
            return false;
        }

        /// <summary>
        /// Reports whether a hardware type is disabled. Network adapter types go to the Adapter
        /// feature (op 2001) and everything else to the Hardware feature (op 2100).
        /// </summary>
        public bool IsHardwareDisabled(string hTypeStr)
        {
            m_trace.Trace(LogSeverity.Info, string.Format("Query: IsHardwareDisabled {0}, request", hTypeStr));
            long op;
            DALTALIXFeature feature;
            HardwareType hardwareType = (HardwareType)TagList.Find(HDCPolicy.HardwareTypeTags, hTypeStr, 0);
            // A name missing from HDCPolicy.HardwareTypeTags maps to 0 and is rejected with
            // ArgumentOutOfRangeException.
            if ((int)hardwareType == 0)
            {
                throw new ArgumentOutOfRangeException("hTypeStr");
            }
            // Wired, wireless, modem and bridge count as adapters here, which is the same split
            // GetHardwareEnforcementInternal uses.
            if (hardwareType == HardwareType.wired || hardwareType == HardwareType.wireless || hardwareType == HardwareType.modem || hardwareType == HardwareType.bridge)
            {
                feature = DALTALIXFeature.Adapter;
                op = 2001;
            }
            else
            {
                feature = DALTALIXFeature.Hardware;
                op = 2100;
            }
            string hardwareTypeStr = TagList.Find(HDCPolicy.HardwareTypeTags, (int)hardwareType);
            m_trace.Trace(LogSeverity.Info, string.Format("Query: IsHardwareDisabled, {0}, request", hardwareTypeStr));
            ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, feature, op, m_host.ReferenceId);
            opEvent.data = hardwareTypeStr;
            string response = m_inf.ThrowEvent(opEvent);
            bool disabled;
            // As in IsAdapterTypeConnected, an unparseable or missing reply is reported as false,
            // that is, not disabled.
            if (!string.IsNullOrEmpty(response) && bool.TryParse(response, out disabled))
            {
                m_trace.Trace(LogSeverity.Info, string.Format("Query: IsHardwareDisabled {0}, return {1}", hardwareTypeStr, disabled));
                return disabled;
            }
            m_trace.Trace(LogSeverity.Info, string.Format("Query: IsHardwareDisabled {0}, response: not received, return false", hardwareTypeStr));
            return false;
        }

        /// <summary>
        /// Returns an access value for a hardware type. It picks the adapter or hardware op by the
        /// same split as IsHardwareDisabled and returns the reply as spelled in HardwareAccessTags,
        /// or string.Empty when no reply came.
        /// </summary>
        string GetHardwareEnforcementInternal(string functionName, string userTypeStr, long adapterOp, long hardwareOp)
        {
            DALTALIXFeature feature;
            long op;
            // Type names are resolved through ScriptHardwareAccessValue.HardwareTypeTags, not
            // HDCPolicy's table, so the accepted spellings follow that table.
            HardwareType hardwareType = (HardwareType)TagList.Find(ScriptHardwareAccessValue.HardwareTypeTags, userTypeStr, 0);
            if ((int)hardwareType == 0)
            {
                throw new ArgumentOutOfRangeException("userTypeStr");
            }
            // adapterOp and hardwareOp come from the caller, so each public variant supplies one
            // op pair and this branch picks the right one.
            if (hardwareType == HardwareType.wired || hardwareType == HardwareType.wireless || hardwareType == HardwareType.modem || hardwareType == HardwareType.bridge)
            {
                feature = DALTALIXFeature.Adapter;
                op = adapterOp;
            }
            else
            {
                feature = DALTALIXFeature.Hardware;
                op = hardwareOp;
            }
            string hardwareTypeStr = TagList.Find(ScriptHardwareAccessValue.HardwareTypeTags, (int)hardwareType);
            m_trace.Trace(LogSeverity.Info, string.Format("Query: {0}, {1}, request", functionName, hardwareTypeStr));
            ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, feature, op, m_host.ReferenceId);
            opEvent.data = hardwareTypeStr;
            string response = m_inf.ThrowEvent(opEvent);
            if (!string.IsNullOrEmpty(response))
            {
                // An unrecognised reply maps to 0 here, where the volume helpers use -1, and 0 is
                // then looked up for its tag text.
                HardwareAccess access = (HardwareAccess)TagList.Find(ScriptHardwareAccessValue.HardwareAccessTags, response, 0);
                m_trace.Trace(LogSeverity.Info, string.Format("Query: {0}, {1}, return {2}", functionName, hardwareTypeStr, response));
                return TagList.Find(ScriptHardwareAccessValue.HardwareAccessTags, (int)access);
            }
            m_trace.Trace(LogSeverity.Info, string.Format("Query: {0}, {1}, response: not received, return empty", functionName, hardwareTypeStr));
            return string.Empty;
        }

        /// <summary>
        /// The op pairs are effective (2002/2101), script (2003/2102) and policy (2004/2103), with
        /// the adapter op first and the hardware op second.
        /// </summary>
        public string GetHardwareEnforcement(string userTypeStr)
        {
            return GetHardwareEnforcementInternal("GetHardwareEnforcement", userTypeStr, 2002, 2101);
        }
        public string GetHardwareScriptEnforcement(string userTypeStr)
        {
            return GetHardwareEnforcementInternal("GetHardwareScriptEnforcement", userTypeStr, 2003, 2102);
        }
        public string GetHardwarePolicyEnforcement(string userTypeStr)
        {
            return GetHardwareEnforcementInternal("GetHardwarePolicyEnforcement", userTypeStr, 2004, 2103);
        }

        #endregion
        #region device queries

        /// <summary>
        /// Device classes from the Framework feature (op 2603), each HDC.DevClass.Info wrapped as
        /// DeviceClass_COM.
        /// </summary>
        public ObjList_COM GetDeviceClassList
        {
            get
            {
                ObjList_COM info = new ObjList_COM("Get Device Class List", m_trace);
                m_trace.Trace(LogSeverity.Info, "Query: Get Device Class List, request");
                ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.Framework, 2603, m_host.ReferenceId);
                string response = m_inf.ThrowEvent(opEvent);
                if (!string.IsNullOrEmpty(response))
                {
                    List<HDC.DevClass.Info> loaded = new List<HDC.DevClass.Info>();
                    HDC.DevClass.Info.ReadXml(response, loaded);
                    foreach (HDC.DevClass.Info item in loaded)
                    {
                        DeviceClass_COM comValue = new DeviceClass_COM(item);
                        info.Add(comValue);
                    }
                }
                m_trace.Trace(LogSeverity.Info, "Query: Device Class List, returned");
                return info;
            }
        }

        /// <summary>
        /// Array form of the op 2603 class list; it returns null when no class was parsed.
        /// </summary>
        [return: COM.MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = COM.VarEnum.VT_VARIANT)]
        public object[] GetDeviceClassArray()
        {
            m_trace.Trace(LogSeverity.Info, "Query: Get Device Class Array, request");
            List<DeviceClass_COM> info = new List<DeviceClass_COM>();
            ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.Framework, 2603, m_host.ReferenceId);
            string response = m_inf.ThrowEvent(opEvent);
            if (!string.IsNullOrEmpty(response))
            {
                List<HDC.DevClass.Info> loaded = new List<HDC.DevClass.Info>();
                HDC.DevClass.Info.ReadXml(response, loaded);
                foreach (HDC.DevClass.Info item in loaded)
                {
                    DeviceClass_COM comValue = new DeviceClass_COM(item);
                    info.Add(comValue);
                }
            }
            m_trace.Trace(LogSeverity.Info, "Query: Device Class Array, returned");
            if (info.Count != 0)
            {
                object[] array = new object[info.Count];
                for (int index = 0; index < info.Count; ++index)
                {
                    array[index] = info[index];
                }
                return array;
            }
            return null;
        }

        /// <summary>
        /// Devices from op 2602, with className passed as the event data, each HDC.Devices.Device
        /// wrapped as Device_COM.
        /// </summary>
        public ObjList_COM GetDeviceList(string className)
        {
            ObjList_COM info = new ObjList_COM("Get Device List", m_trace);
            m_trace.Trace(LogSeverity.Info, "Query: Get Device List, request");
            ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.Framework, 2602, m_host.ReferenceId);
            opEvent.data = className;
            string response = m_inf.ThrowEvent(opEvent);
            if (!string.IsNullOrEmpty(response))
            {
                List<HDC.Devices.Device> loaded = new List<HDC.Devices.Device>();
                HDC.Devices.Device.ReadXml(response, loaded);
                foreach (HDC.Devices.Device item in loaded)
                {
                    Device_COM comValue = new Device_COM(item);
                    info.Add(comValue);
                }
            }
            m_trace.Trace(LogSeverity.Info, "Query: Device List, returned");
            return info;
        }

        /// <summary>
        /// Sends op 2602 without setting any event data, then wraps the parsed devices; it returns
        /// null when none were parsed.
        /// </summary>
        [return: COM.MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = COM.VarEnum.VT_VARIANT)]
        public object[] GetDeviceArray()
        {
            m_trace.Trace(LogSeverity.Info, "Query: Get Device Array, request");
            List<Device_COM> info = new List<Device_COM>();
            ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.Framework, 2602, m_host.ReferenceId);
            string response = m_inf.ThrowEvent(opEvent);
            if (!string.IsNullOrEmpty(response))
            {
                List<HDC.Devices.Device> loaded = new List<HDC.Devices.Device>();
                HDC.Devices.Device.ReadXml(response, loaded);
                foreach (HDC.Devices.Device item in loaded)
                {
                    Device_COM comValue = new Device_COM(item);
                    info.Add(comValue);
                }
            }
            m_trace.Trace(LogSeverity.Info, "Query: Device Array, returned");
            if (info.Count != 0)
            {
                object[] array = new object[info.Count];
                for (int index = 0; index < info.Count; ++index)
                {
                    array[index] = info[index];
                }
                return array;
            }
            return null;
        }

        /// <summary>
        /// Rules that disable whole device classes, from op 2605, each DeviceClassRule wrapped as
        /// DisableDeviceClassRule_COM.
        /// </summary>
        public ObjList_COM GetDisableDeviceClassRuleList
        {
            get
            {
                ObjList_COM info = new ObjList_COM("Get Disable Device Class Rule List", m_trace);
                m_trace.Trace(LogSeverity.Info, "Query: Get Disable Device Class Rule List, request");
                ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.Framework, 2605, m_host.ReferenceId);
                string response = m_inf.ThrowEvent(opEvent);
                if (!string.IsNullOrEmpty(response))
                {
                    List<DeviceClassRule> loaded = new List<DeviceClassRule>();
                    DeviceClassRule.ReadXml(response, loaded);
                    foreach (DeviceClassRule item in loaded)
                    {
                        DisableDeviceClassRule_COM comValue = new DisableDeviceClassRule_COM(item);
                        info.Add(comValue);
                    }
                }
                m_trace.Trace(LogSeverity.Info, "Query:Disable Device Class Rule List, returned");
                return info;
            }
        }

        /// <summary>
        /// Array form of the op 2605 class rules; it returns null when none were parsed.
        /// </summary>
        [return: COM.MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = COM.VarEnum.VT_VARIANT)]
        public object[] GetDisableDeviceClassRuleArray()
        {
            m_trace.Trace(LogSeverity.Info, "Query: Disable Device Class Rule Array, request");
            List<DisableDeviceClassRule_COM> info = new List<DisableDeviceClassRule_COM>();
            ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.Framework, 2605, m_host.ReferenceId);
            string response = m_inf.ThrowEvent(opEvent);
            if (!string.IsNullOrEmpty(response))
            {
                List<DeviceClassRule> loaded = new List<DeviceClassRule>();
                DeviceClassRule.ReadXml(response, loaded);
                foreach (DeviceClassRule item in loaded)
                {
                    DisableDeviceClassRule_COM comValue = new DisableDeviceClassRule_COM(item);
                    info.Add(comValue);
                }
            }
            m_trace.Trace(LogSeverity.Info, "Query: Disable Device Class Rule Array, returned");
            if (info.Count != 0)
            {
                object[] array = new object[info.Count];
                for (int index = 0; index < info.Count; ++index)
                {
                    array[index] = info[index];
                }
                return array;
            }
            return null;
        }

        /// <summary>
        /// Rules that disable individual devices, from op 2604, each PnPRule wrapped as
        /// DisableDeviceRule_COM.
        /// </summary>
        public ObjList_COM GetDisableDeviceRuleList
        {
            get
            {
                ObjList_COM info = new ObjList_COM("Get Disable Device Rule List", m_trace);
                m_trace.Trace(LogSeverity.Info, "Query: Get Disable Device Rule List, request");
                ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.Framework, 2604, m_host.ReferenceId);
                string response = m_inf.ThrowEvent(opEvent);
                if (!string.IsNullOrEmpty(response))
                {
                    List<PnPRule> loaded = new List<PnPRule>();
                    PnPRule.ReadXml(response, loaded);
                    foreach (PnPRule item in loaded)
                    {
                        DisableDeviceRule_COM comValue = new DisableDeviceRule_COM(item);
                        info.Add(comValue);
                    }
                }
                m_trace.Trace(LogSeverity.Info, "Query:Disable Device Rule List, returned");
                return info;
            }
        }

        /// <summary>
        /// Array form of the op 2604 device rules; it returns null when none were parsed, as every
        /// array form here does.
        /// </summary>
        [return: COM.MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = COM.VarEnum.VT_VARIANT)]
        public object[] GetDisableDeviceRuleArray()
        {
            m_trace.Trace(LogSeverity.Info, "Query: Disable Device Rule Array, request");
            List<DisableDeviceRule_COM> info = new List<DisableDeviceRule_COM>();
            ScriptOpEvent opEvent = new ScriptOpEvent(0x0C, eSensitivity.Low, DALTALIXFeature.Framework, 2604, m_host.ReferenceId);
            string response = m_inf.ThrowEvent(opEvent);
            if (!string.IsNullOrEmpty(response))
            {
                List<PnPRule> loaded = new List<PnPRule>();
                PnPRule.ReadXml(response, loaded);
                foreach (PnPRule item in loaded)
                {
                    DisableDeviceRule_COM comValue = new DisableDeviceRule_COM(item);
                    info.Add(comValue);
                }
            }
            m_trace.Trace(LogSeverity.Info, "Query: Disable Device Rule Array, returned");
            if (info.Count != 0)
            {
                object[] array = new object[info.Count];
                for (int index = 0; index < info.Count; ++index)
                {
                    array[index] = info[index];
                }
                return array;
            }
            return null;
        }

        #endregion
    }
}
