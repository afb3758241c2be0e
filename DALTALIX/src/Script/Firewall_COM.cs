/*
 * Wraps one firewall policy parsed from XML into a FirewallDef and exposes it to COM scripts as
 * strings and wrapper objects. ReadXmlList is the entry point: it turns a FirewallList document
 * into instances, and each constructor reads one Firewall element. The standard-setting getters
 * walk a fixed translation table, look each entry up in the definition and turn its access into
 * one of the constant strings. The port and ACL getters wrap the definition's own collections in
 * FWPort_COM and FWAcl_COM. Each of these comes as a property returning an ObjList_COM, which is
 * empty when nothing qualifies, and as a method returning a VARIANT SAFEARRAY, which is null
 * instead.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Collections;
using System.Xml;
using System.ServiceModel;

using ICSharpCode.SharpZipLib.Zip;
using DALTALIX.Op.Firewall;
using DALTALIX.Firewall;


namespace DALTALIX.Script
{
	[ComVisible(true)]
	public class Firewall_COM
	{
        #region Generated Constants

        /// <summary>
        /// Maps FWBehavior values to the lowercase names scripts see; FWPort_COM also uses it for
        /// each port's behavior.
        /// </summary>
        public static TagList[] BehaviorTagList = new TagList[] 
        {
            new TagList((int)FWBehavior.none, "none"),
            new TagList((int)FWBehavior.inherit, "inherit"),
            new TagList((int)FWBehavior.closed, "closed"),
            new TagList((int)FWBehavior.open, "open"),
            new TagList((int)FWBehavior.stateful, "stateful"),
        };
        /// <summary>
        /// Standard controls reported by the control getters; an entry's ValueTag selects the
        /// setting in the definition, and its Tag2 becomes the name handed to scripts.
        /// </summary>
        public static StringTranslation[] ControlTranslation = new StringTranslation[]
        {
	        new StringTranslation(0,	"Unknown",			"unknown"),
	        new StringTranslation(8,	"EthernetMulticast","multicast"),
	        new StringTranslation(9,	"IPMulticast",		"ip_multicast"),
	        new StringTranslation(10,	"IPSubnetBroadcast","ip_subnet"),
	        new StringTranslation(11,	"LLC",				"llc"),
	        new StringTranslation(12,	"SNAP",				"snap"),
	        new StringTranslation(13,	"MsgBit ARP",		"arp"),
	        new StringTranslation(14,	"MsgBit ICMP",		"icmp"),
	        new StringTranslation(15,	"MsgBit 802.1x",	"802.1x"),
        };

        #endregion
        #region Constants

        /// <summary>
        /// Strings handed to scripts as setting values: controls use enabled and disabled, standard
        /// port rules use open and closed, and standard ACLs use trusted and not_trusted. The
        /// not_set strings never come out of the getters here, because unset settings are skipped.
        /// </summary>
        public const string Control_Enabled                         = "enabled";
        public const string Control_Disabled                        = "disabled";
        public const string Standard_Port_Open                      = "open";
        public const string Standard_Port_Closed                    = "closed";
        public const string Standard_Port_Not_Set                   = "not_set";
        public const string Standard_Acl_Trusted                    = "trusted";
        public const string Standard_Acl_Not_Trusted                = "not_trusted";
        public const string Standard_Acl_Not_Set                    = "not_set";

        /// <summary>
        /// Access-to-string table for controls; the control getters below compute their values
        /// directly and do not read it.
        /// </summary>
        public static TagList[] ControlTags = new TagList[]
        {
            new TagList((int)FWSettingAccess.allow, Control_Enabled),
            new TagList((int)FWSettingAccess.notset, Control_Disabled),
        };

        /// <summary>
        /// Standard port rules, the settings reported as open or closed by the standard port rule
        /// getters.
        /// </summary>
        public static StringTranslation[] StandardPortRulesTranslation = new StringTranslation[]
        {
	        new StringTranslation(5,	"802.1x",			"802.1x"),
	        new StringTranslation(6,	"ARP",				"arp"),
	        new StringTranslation(7,	"ICMP",				"icmp"),
        };
        public static TagList[] StandardPortRuleAccess = new TagList[]
        {
            new TagList((int)FWSettingAccess.allow, Standard_Port_Open),
            new TagList((int)FWSettingAccess.block, Standard_Port_Closed),
            new TagList((int)FWSettingAccess.notset, Standard_Port_Not_Set)
        };

        /// <summary>
        /// Standard trusted-address settings, reported as trusted or not_trusted by the standard
        /// ACL getters.
        /// </summary>
        public static StringTranslation[] StandardAclTranslation = new StringTranslation[]
        {
	        new StringTranslation(1,	"DHCP",				"dhcp"),
	        new StringTranslation(2,	"DNS",				"dns"),
	        new StringTranslation(3,	"Gateway",			"gateway"),
	        new StringTranslation(4,	"ZENworks",			"zenworks"),
        };
        public static TagList[] StandardACLAccess = new TagList[]
        {
            new TagList((int)FWSettingAccess.allow, Standard_Acl_Trusted),
            new TagList((int)FWSettingAccess.block, Standard_Acl_Not_Trusted),
            new TagList((int)FWSettingAccess.notset, Standard_Acl_Not_Set),
        };

        #endregion

		/// <summary>
		/// Parsed policy that every property and getter reads from; nothing in this class changes
		/// it after construction.
		/// </summary>
		FirewallDef m_def;
		/// <summary>
		/// Trace passed on to every list and wrapper object this instance creates.
		/// </summary>
		IScriptTrace m_trace;

        /// <summary>
        /// Leaves the definition empty and Behavior null, because only the XML constructor assigns
        /// Behavior.
        /// </summary>
        internal Firewall_COM(IScriptTrace trace)
		{
            m_def = new FirewallDef();
            m_trace = trace;
        }

		/// <summary>
		/// Expects the reader on a Firewall element. ReadXML consumes that element before Behavior
		/// is translated, so Behavior reflects the parsed value; for example, FWBehavior.stateful
		/// becomes stateful.
		/// </summary>
		internal Firewall_COM(IScriptTrace trace, XmlReader reader)
		{
			m_trace = trace;

			m_def = new FirewallDef();
			m_def.ReadXML(reader);

			this.Behavior = TagList.Find(BehaviorTagList, (int)m_def.Behavior);
		}

		#region Construct

		public string Id
		{
			get { return m_def.Id; }
		}

        /// <summary>
        /// Takes the first wellKnowFirewallNames entry whose tag equals the policy Id and returns
        /// its value; when there is none, returns the name stored in the definition.
        /// </summary>
        public string Name
        {
            get
            {
                IList<TaggedString> found = TaggedString.FindByTag(ActiveScriptAction.wellKnowFirewallNames, m_def.Id);
                if (found.Count > 0)
                    return found[0].Value;

                return m_def.Name;
            }
        }

		/// <summary>
		/// Script name of the policy's default behavior, fixed at construction.
		/// </summary>
		public string Behavior { get; protected set; }

		public string RuleId
		{
			get { return m_def.RuleId; }
		}

		public string RuleName
		{
			get { return m_def.RuleName; }
		}

		#endregion

        #region Control

        /// <summary>
        /// Walks ControlTranslation in table order. Settings that are missing, notset or ignore are
        /// left out; allow becomes enabled, and any other access, such as block or inherit, becomes
        /// disabled. If the definition holds allow for one control and block for another, the list
        /// has two items, enabled and disabled, and every other control is absent.
        /// </summary>
        public ObjList_COM GetStandardControlList
        {
            get
            {
                ObjList_COM list = new ObjList_COM("Get Firewall Setting List", m_trace);
                foreach (var trans in ControlTranslation)
                {
                    FWSetting setting = m_def.GetSetting(trans.ValueTag);
                    if (setting == null || setting.Access == FWSettingAccess.notset || setting.Access == FWSettingAccess.ignore)
                        continue;

                    string value = (setting.Access == FWSettingAccess.allow) ? Firewall_COM.Control_Enabled : Firewall_COM.Control_Disabled;

                    FWSetting_COM s_setting = new FWSetting_COM(m_trace, trans.Tag2, value);
                    list.Add(s_setting);
                }
                return list;
            }
        }

        /// <summary>
        /// Applies the same filtering and translation as GetStandardControlList, then copies the
        /// result into an object array so COM marshals a SAFEARRAY of VARIANTs. Returns null rather
        /// than an empty array when no control qualifies, so scripts must test for null.
        /// </summary>
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)]
        public object[] GetStandardControlArray()
        {
            List<FWSetting_COM> list = new List<FWSetting_COM>();

            foreach (var trans in ControlTranslation)
            {
                FWSetting setting = m_def.GetSetting(trans.ValueTag);
                if (setting == null || setting.Access == FWSettingAccess.notset || setting.Access == FWSettingAccess.ignore)
                    continue;

                string value = (setting.Access == FWSettingAccess.allow) ? Firewall_COM.Control_Enabled : Firewall_COM.Control_Disabled;

                FWSetting_COM s_setting = new FWSetting_COM(m_trace, trans.Tag2, value);
                list.Add(s_setting);
            }

            if (list.Count == 0)
                return null;

            // Copying element by element widens each typed wrapper to object, which the VT_VARIANT
            // marshalling needs.
            object[] array = new object[list.Count];
            for (int i = 0; i < list.Count; ++i)
            {
                array[i] = list[i];
            }
            return array;
        }

        #endregion

        #region Port Rules

        /// <summary>
        /// Reports standard port rules: allow becomes open, and any other set access becomes
        /// closed. Notset and ignore entries are skipped, so not_set is never produced.
        /// </summary>
        public ObjList_COM GetStandardPortRuleList
        {
            get
            {
                ObjList_COM list = new ObjList_COM("Get Firewall Standard Port Rule List", m_trace);
                foreach (var trans in StandardPortRulesTranslation)
                {
                    FWSetting setting = m_def.GetSetting(trans.ValueTag);
                    if (setting == null || setting.Access == FWSettingAccess.notset || setting.Access == FWSettingAccess.ignore)
                        continue;

                    string value = (setting.Access == FWSettingAccess.allow) ? Firewall_COM.Standard_Port_Open : Firewall_COM.Standard_Port_Closed;

                    FWSetting_COM s_setting = new FWSetting_COM(m_trace, trans.Tag2, value);
                    list.Add(s_setting);

                }
                return list;
            }
        }

        /// <summary>
        /// Array form of GetStandardPortRuleList; returns null when no standard port rule is set.
        /// </summary>
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)]
        public object[] GetStandardPortRuleArray()
        {
            List<FWSetting_COM> list = new List<FWSetting_COM>();
            foreach (var trans in StandardPortRulesTranslation)
            {
                FWSetting setting = m_def.GetSetting(trans.ValueTag);
                if (setting == null || setting.Access == FWSettingAccess.notset || setting.Access == FWSettingAccess.ignore)
                    continue;

                string value = (setting.Access == FWSettingAccess.allow) ? Firewall_COM.Standard_Port_Open : Firewall_COM.Standard_Port_Closed;

                FWSetting_COM s_setting = new FWSetting_COM(m_trace, trans.Tag2, value);
                list.Add(s_setting);
            }

            if (list.Count == 0)
                return null;

            object[] array = new object[list.Count];
            for (int i = 0; i < list.Count; ++i)
            {
                array[i] = list[i];
            }
            return array;
        }
        /// <summary>
        /// Lists only ports that differ from the policy: ports that inherit, or whose behavior
        /// equals the policy behavior, are skipped. With a closed policy, a closed port is dropped
        /// while an open port is listed. Each wrapper also receives the policy behavior.
        /// </summary>
        public ObjList_COM GetPortRuleList
        {
            get
            {
                ObjList_COM list = new ObjList_COM("Get Firewall Port List", m_trace);
                foreach (FWPort port in m_def.GetPorts)
                {
                    if (port.Behavior == FWBehavior.inherit || port.Behavior == m_def.Behavior)
                        continue;

                    FWPort_COM fwport = new FWPort_COM(m_trace, port, m_def.Behavior);
                    list.Add(fwport);
                }
                return list;
            }
        }

        /// <summary>
        /// Unlike GetPortRuleList, wraps every port of the definition, including inherited ports
        /// and those matching the policy behavior; returns null when the definition has no ports.
        /// </summary>
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)]
        public object[] GetPortRuleArray()
        {
            List<FWPort_COM> list = new List<FWPort_COM>();
            foreach (FWPort port in m_def.GetPorts)
            {
                FWPort_COM fwport = new FWPort_COM(m_trace, port, m_def.Behavior);
                list.Add(fwport);
            }

            if (list.Count == 0)
                return null;

            object[] array = new object[list.Count];
            for (int i = 0; i < list.Count; ++i)
            {
                array[i] = list[i];
            }
            return array;
        }

        #endregion

        #region Acl

        /// <summary>
        /// Reports standard trusted-address settings: allow becomes trusted, any other set access
        /// becomes not_trusted, and notset or ignore entries are omitted.
        /// </summary>
        public ObjList_COM GetStandardAclList
        {
            get
            {
                ObjList_COM list = new ObjList_COM("Get Firewall Setting List", m_trace);
                foreach (var trans in StandardAclTranslation)
                {
                    FWSetting setting = m_def.GetSetting(trans.ValueTag);
                    if (setting == null || setting.Access == FWSettingAccess.notset || setting.Access == FWSettingAccess.ignore)
                        continue;

                    string value = (setting.Access == FWSettingAccess.allow) ? Firewall_COM.Standard_Acl_Trusted : Firewall_COM.Standard_Acl_Not_Trusted;

                    FWSetting_COM s_setting = new FWSetting_COM(m_trace, trans.Tag2, value);
                    list.Add(s_setting);
                }
                return list;
            }
        }

        /// <summary>
        /// Array form of GetStandardAclList; returns null when none of the standard ACL settings is
        /// set.
        /// </summary>
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)]
        public object[] GetStandardAclArray()
        {
            List<FWSetting_COM> list = new List<FWSetting_COM>();


            foreach (var trans in StandardAclTranslation)
            {
                FWSetting setting = m_def.GetSetting(trans.ValueTag);
                if (setting == null || setting.Access == FWSettingAccess.notset || setting.Access == FWSettingAccess.ignore)
                    continue;

                string value = (setting.Access == FWSettingAccess.allow) ? Firewall_COM.Standard_Acl_Trusted : Firewall_COM.Standard_Acl_Not_Trusted;

                FWSetting_COM s_setting = new FWSetting_COM(m_trace, trans.Tag2, value);
                list.Add(s_setting);
            }

            if (list.Count == 0)
                return null;

            object[] array = new object[list.Count];
            for (int i = 0; i < list.Count; ++i)
            {
                array[i] = list[i];
            }
            return array;
        }

        /// <summary>
        /// Wraps every ACL of the definition in order, without filtering by behavior.
        /// </summary>
        public ObjList_COM GetAclList
        {
            get
            {
                ObjList_COM list = new ObjList_COM("Get Firewall Acl List", m_trace);
                foreach (FWAcl acl in m_def.Acls)
                {
                    FWAcl_COM fwacl = new FWAcl_COM(m_trace, acl);
                    list.Add(fwacl);
                }
                return list;
            }
        }

        /// <summary>
        /// Array form of GetAclList; returns null when the definition has no ACLs.
        /// </summary>
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)]
        public object[] GetAclArray()
        {
            List<FWAcl_COM> list = new List<FWAcl_COM>();
            foreach (FWAcl acl in m_def.Acls)
            {
                FWAcl_COM fwacl = new FWAcl_COM(m_trace, acl);
                list.Add(fwacl);
            }

            if (list.Count == 0)
                return null;

            object[] array = new object[list.Count];
            for (int i = 0; i < list.Count; ++i)
            {
                array[i] = list[i];
            }
            return array;
        }

        #endregion

		#region Helpers

        /// <summary>
        /// Builds one instance per Firewall element found under FirewallList; if that element is
        /// absent, the result is an empty list, never null.
        /// </summary>
        static internal List<Firewall_COM> ReadXmlList(IScriptTrace trace, string xml)
        {
            List<Firewall_COM> list = new List<Firewall_COM>();

            bool found = false;
            using (XmlReader xreader = XmlHelper.FindElement(xml, "FirewallList", out found))
            {
                if (found)
                {
                    // Acts only on element nodes; text, whitespace and end tags are passed over.
                    while (xreader.Read())
                    {
                        if (xreader.NodeType == XmlNodeType.Element)
                        {
                            // Reading through a subtree keeps the constructor within one element.
                            // Disposing the subtree leaves the outer reader on that element's end
                            // tag, so this loop does not revisit nested elements.
                            using (XmlReader subtree = xreader.ReadSubtree())
                            {
                                // A fresh subtree reader starts before its root, so one Read moves
                                // it onto the element whose name is tested.
                                subtree.Read();
                                // Elements with other names are skipped along with their content.
                                if (subtree.Name == "Firewall")
                                {
                                    Firewall_COM fw = new Firewall_COM(trace, subtree);
                                    list.Add(fw);
                                }
                            }
                        }
                    }
                }
            }
            return list;
        }

		#endregion
	}
}
