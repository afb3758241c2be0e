/*
 * Presents one trusted-address entry of a firewall policy to scripts: its behavior and address
 * type as lowercase names, its address or range as text, and its port rules wrapped in FWPort_COM.
 * Macro addresses are translated through MacroMap, so a bracketed macro tag becomes a short name.
 * The port getters come in list and SAFEARRAY form, and both derive the same default behavior from
 * the entry's trust setting before wrapping each port.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using DALTALIX.Op.Firewall;
using DALTALIX.Firewall;

namespace DALTALIX.Script
{
    [ComVisible(true)]
    public class FWAcl_COM
    {
        #region Generated Constants

        /// <summary>
        /// Script names for FWAclBehavior values, used by Behavior.
        /// </summary>
        public static TagList[] FWAclBehaviorTagList = new TagList[] 
        {
	        new TagList((int)FWAclBehavior.notset, "not_set"),
	        new TagList((int)FWAclBehavior.trusted, "trusted"),
	        new TagList((int)FWAclBehavior.nottrusted, "not_trusted"),
	        new TagList((int)FWAclBehavior.portdefined, "port_defined"),
        };
        /// <summary>
        /// Script names for FWAddressType values, used by Type.
        /// </summary>
        public static TagList[] FWAddressTypeTagList = new TagList[] 
        {
	        new TagList((int)FWAddressType.notset, "not_set"),
	        new TagList((int)FWAddressType.ip, "ip"),
	        new TagList((int)FWAddressType.mac, "mac"),
	        new TagList((int)FWAddressType.macro, "macro"),
	        new TagList((int)FWAddressType.dns, "dns"),
        };

        /// <summary>
        /// Pairs each macro tag that can appear in an ACL value with the name reported to scripts;
        /// Value looks entries up by tag.
        /// </summary>
        public static List<TaggedString> MacroMap = new List<TaggedString>
        {
	        new TaggedString("[Gateway]",                 "gateway"),
	        new TaggedString("[GatewayAll]",              "gateway_all"),
	        new TaggedString("[Wins]",                    "wins"),
	        new TaggedString("[WinsAll]",                 "wins_all"),
	        new TaggedString("[Dns]",                     "dns"),
	        new TaggedString("[DnsAll]",                  "dns_all"),
	        new TaggedString("[Dhcp]",                    "dhcp"),
	        new TaggedString("[DhcpAll]",                 "dhcp_all"),
	        new TaggedString("[Preferred]",               "zenworks"),
	        new TaggedString("[PreferredPorts]",          "zenworks_ports"),
        };
        #endregion

        /// <summary>
        /// Wrapped entry; it is also enumerated as the source of its FWPort items.
        /// </summary>
        FWAcl m_acl;
        IScriptTrace m_trace;

        public FWAcl_COM(IScriptTrace trace, FWAcl acl)
        {
            m_trace = trace;
            m_acl = acl;
        }

        public string Behavior
        {
            get { return TagList.Find(FWAclBehaviorTagList, (int)m_acl.Behavior); }
        }

        public string Type
        {
            get { return TagList.Find(FWAddressTypeTagList, (int)m_acl.AddrType); }
        }

        public string Value
        {
            get 
            {
                if (m_acl.AddrType == FWAddressType.macro)
                {
                    // A macro tag not in the map falls through to the range and plain-value steps,
                    // so it is returned as written.
                    IList<TaggedString> found = TaggedString.FindByTag(MacroMap, m_acl.Value);
                    if (found.Count > 0)
                        return found[0].Value;
                }

                if (!string.IsNullOrEmpty(m_acl.ValueEnd))
                    return m_acl.Value + "-" + m_acl.ValueEnd;

                return (string.IsNullOrEmpty(m_acl.Value)) ? string.Empty : m_acl.Value;
            }
        }
        
        /// <summary>
        /// Never null: a missing MAC is reported as an empty string.
        /// </summary>
        public string MacAddress
        {
            get { return (string.IsNullOrEmpty(m_acl.Mac)) ? string.Empty : m_acl.Mac; }
        }

        #region FWPort List

        /// <summary>
        /// Get port rules as a ObjList
        /// </summary>
        public ObjList_COM GetPortList
        {
            // Sets the default behavior for the wrapped ports: nottrusted gives closed, and every
            // other ACL behavior, including trusted, not_set and port_defined, gives open.
            get
            {
                FWBehavior behavior = FWBehavior.open;
                if (m_acl.Behavior == FWAclBehavior.trusted)
                    behavior = FWBehavior.open;
                else if (m_acl.Behavior == FWAclBehavior.nottrusted)
                    behavior = FWBehavior.closed;

                ObjList_COM list = new ObjList_COM("Get Firewall Port List", m_trace);
                // Enumerating the ACL itself yields its ports in the ACL's own order.
                foreach (FWPort port in m_acl)
                {
                    FWPort_COM fwport = new FWPort_COM(m_trace, port, behavior);
                    list.Add(fwport);
                }
                return list;

            }
        }

        /// <summary>
        /// Get port rules as an array
        /// </summary>
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)]
        public object[] GetPortArray()
        {
            // Array form of GetPortList with the same default behavior; returns null instead of an
            // empty array when the entry has no ports.
            List<FWPort_COM> list = new List<FWPort_COM>();

            FWBehavior behavior = FWBehavior.open;
            if (m_acl.Behavior == FWAclBehavior.trusted)
                behavior = FWBehavior.open;
            else if (m_acl.Behavior == FWAclBehavior.nottrusted)
                behavior = FWBehavior.closed;

            foreach (FWPort port in m_acl)
            {
                FWPort_COM fwport = new FWPort_COM(m_trace, port, behavior);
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
    }
}
