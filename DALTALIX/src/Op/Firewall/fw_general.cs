/*
 * Defines the firewall's shared vocabulary and its per-setting access records. CONST holds the tag
 * tables that translate behavior, port type and message-control values to and from their XML
 * strings. It also has helpers that pick a winning behavior between two rules and turn a behavior
 * into a driver port state. FWSetting pairs a numeric setting name with an access value, and its
 * static helpers look up, insert or update entries in a list. They also write a list as a
 * SettingsList element and read it back, and an ascending sorter orders settings by policy order
 * and then array order.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Xml;
using DALTALIX.DataMarshal;
using DALTALIX.Log;
using DALTALIX.Msg;
using DALTALIX.DriverIO.Firewall;
using DALTALIX.Op.Firewall.PacketInspection;
using DALTALIX.Ops;
using DALTALIX.XPlatform;
using DALTALIX.Security.Cryptography;
using DALTALIX.Rights;

namespace DALTALIX.Op.Firewall {
	public class CONST {
		// Command line document
		public const string CLEAR_LOCAL_WSC_REGISTER = "CLS WSC Register";

		public const string AllOpenFWID = "877F6F2F849E4782B0E4A7C3473F2383";   
		public const string StatefulFWID = "53A1EB7FF6614046B9B7DB3301CAD0D7"; 
		public const string AllClosedFWID = "6693FA6F0FF647a085375019367FF34A";
		public const string DisableAdapterFWID = "9590CD834B454d3bA499B575B03AC193";
	
		// string attributes
		private const string BEHAVIOR_NONE = "None";
		private const string BEHAVIOR_INHERIT = "Inherit";
		private const string BEHAVIOR_CLOSED = "Closed";
		private const string BEHAVIOR_OPEN = "Open";
		private const string BEHAVIOR_STATEFUL = "Stateful";

		private const string TYPE_ETHER_TAG = "Ether";
		private const string TYPE_IP_TAG = "Ip";
		private const string TYPE_TCP_TAG = "TCP";
		private const string TYPE_UDP_TAG = "UDP";
		private const string TYPE_NONE_TAG = "None";

		/// <summary>
		/// Maps each FWBehavior value to the string used in XML State attributes; FWPort reads and
		/// writes through this table.
		/// </summary>
		public static TagList[] BehaviorTagList = new TagList[] {
			new TagList((int)FWBehavior.none, BEHAVIOR_NONE),
			new TagList((int)FWBehavior.inherit, BEHAVIOR_INHERIT),
			new TagList((int)FWBehavior.closed, BEHAVIOR_CLOSED),
			new TagList((int)FWBehavior.open, BEHAVIOR_OPEN),
			new TagList((int)FWBehavior.stateful, BEHAVIOR_STATEFUL)
		};

		/// <summary>
		/// Maps each FWPortType value to its PortType attribute string; FWPort.ToString also uses
		/// it.
		/// </summary>
		public static TagList[] PortTypeTagList = new TagList[] {
			new TagList((int)FWPortType.none, TYPE_NONE_TAG),
			new TagList((int)FWPortType.ether, TYPE_ETHER_TAG),
			new TagList((int)FWPortType.ip, TYPE_IP_TAG),
			new TagList((int)FWPortType.udp, TYPE_UDP_TAG),
			new TagList((int)FWPortType.tcp, TYPE_TCP_TAG)
		};

		public const int IN_RANGE = 0;
		public const int OVERLAPPED_RANGE = 1;
		public const int NOT_IN_RANGE = -1;

		public const string ATTR_ARP = "Arp";
		public const string ATTR_ICMP = "Icmp";
		public const string ATTR_ETHERNET_MULTICAST = "EthernetMulticast";
		public const string ATTR_IP_MULTICAST = "IpMulticast";
		public const string ATTR_IP_SUBNET_BRDCAST = "IpSubnetBroadcast";
		public const string ATTR_8021X = "Allow8021x";
		public const string ATTR_SNAP = "Snap";
		public const string ATTR_LLC = "Llc";

		/// <summary>
		/// Each value is a distinct single bit, so the table ties message-control attribute names
		/// to bit values; the entries are not listed in bit order.
		/// </summary>
		public static TagList[] MsgCtlList = new TagList[] {
			new TagList(1, ATTR_ARP),
			new TagList(2, ATTR_ICMP),
			new TagList(4, ATTR_ETHERNET_MULTICAST),
			new TagList(16, ATTR_IP_MULTICAST),
			new TagList(32, ATTR_IP_SUBNET_BRDCAST),
			new TagList(8, ATTR_8021X),
			new TagList(128, ATTR_SNAP),
			new TagList(256, ATTR_LLC)
		};

		public const int DRIVER_BUSY_WARNING_COUNT = 10;

		/// <summary>
		/// The first behavior wins unless it is inherit, in which case the second is returned as
		/// is, even if it is inherit too; e.g. (open, closed) gives open and (inherit, closed)
		/// gives closed.
		/// </summary>
		public static FWBehavior FWBehaviorWinner(FWBehavior behaviorA, FWBehavior behaviorB) {
			if (behaviorA == FWBehavior.inherit) {
				return behaviorB;
			} else {
				return behaviorA;
			}
		}

		public static FWBehavior FWBehaviorMostRestrictiveWinner(FWBehavior behaviorA, FWBehavior behaviorB) {
			// Closed from either side takes priority, then stateful, then open from either side.
			if (behaviorA == FWBehavior.closed || behaviorB == FWBehavior.closed) {
				return FWBehavior.closed;
			} else if (behaviorA == FWBehavior.stateful || behaviorB == FWBehavior.stateful) {
				return FWBehavior.stateful;
			} else if (behaviorA == FWBehavior.open || behaviorB == FWBehavior.open) {
				return FWBehavior.open;
			} else {
				return FWBehavior.closed;
			}
		}

		/// <summary>
		/// Closed maps to CLOSED with SEND_NOTIFY also set; open and every other value, including
		/// inherit and none, map to OPEN.
		/// </summary>
		public static PortState FWBehaviorToPortState(FWBehavior behavior) {
			if (behavior == FWBehavior.closed) {
				return (PortState.SEND_NOTIFY | PortState.CLOSED);
			} else if (behavior == FWBehavior.open) {
				return PortState.OPEN;
			} else if (behavior == FWBehavior.stateful) {
				return PortState.STATEFUL;
			} else {
				return PortState.OPEN;
			}
		}
	}

    /// <summary>
    /// Firewall setting
    /// </summary>
    public class FWSetting : Ordering, ICloneable {

        #region const string and value as follows

        /// <summary>
        /// Translates FWSettingAccess values to the Access attribute strings.
        /// </summary>
        public static TagList[] FWSettingAccessTags = new TagList[] {
            new TagList((int)FWSettingAccess.NotSet, "NotSet"),
            new TagList((int)FWSettingAccess.Inherit, "Inherit"),
            new TagList((int)FWSettingAccess.Allow, "Allow"),
            new TagList((int)FWSettingAccess.Block, "Block"),
            new TagList((int)FWSettingAccess.Ignore, "Ignore")
        };
		
		/// <summary>
		/// Pairs each SV_ number with its setting name; the Name property and the string overloads
		/// of FindAccess and Replace convert through this table.
		/// </summary>
		public static TagList[] FWSettingNameTags = new TagList[] {
		    new TagList(SV_UNKNOWN, SETTING_UNKNOWN),
            new TagList(SV_ACL_DHCP, SETTING_ACL_DHCP),
            new TagList(SV_ACL_DNS, SETTING_ACL_DNS),
			new TagList(SV_ACL_GATEWAY, SETTING_ACL_GATEWAY),
            new TagList(SV_ACL_ZENWORKS, SETTING_ACL_ZENWORKS),
			new TagList(SV_8021x, SETTING_8021x),
            new TagList(SV_ARP, SETTING_ARP),
            new TagList(SV_ICMP, SETTING_ICMP),
			new TagList(SV_MSG_BIT_ETHERNET_MULTICAST, SETTING_MSG_BIT_ETHERNET_MULTICAST),
            new TagList(SV_MSG_BIT_IP_MULTICAST, SETTING_MSG_BIT_IP_MULTICAST),
            new TagList(SV_MSG_BIT_IP_SUBNET_BROADCAST, SETTING_MSG_BIT_IP_SUBNET_BROADCAST),
			new TagList(SV_MSG_BIT_LLC, SETTING_MSG_BIT_LLC),
            new TagList(SV_MSG_BIT_SNAP, SETTING_MSG_BIT_SNAP),
			new TagList(SV_MSG_BIT_ARP, SETTING_MSG_BIT_ARP),
            new TagList(SV_MSG_BIT_ICMP, SETTING_MSG_BIT_ICMP),
			new TagList(SV_MSG_BIT_8021x, SETTING_MSG_BIT_8021x),
		};

        public const string XML_LIST = "SettingsList";
        public const string XML_VALUE = "Setting";

        public const string SETTING_UNKNOWN = "Unknown";

        // ACL
        public const string SETTING_ACL_DHCP = "DHCP";
        public const string SETTING_ACL_DNS = "DNS";
        public const string SETTING_ACL_GATEWAY = "Gateway";
        public const string SETTING_ACL_ZENWORKS = "ZENworks";

        // Authentication
        public const string SETTING_8021x = "802.1x";

        // MsgStop
        public const string SETTING_ARP = "ARP";
        public const string SETTING_ICMP = "ICMP";

        // MsgCtrl
        public const string SETTING_MSG_BIT_ETHERNET_MULTICAST = "EthernetMulticast";
        public const string SETTING_MSG_BIT_IP_MULTICAST = "IPMulticast";
        public const string SETTING_MSG_BIT_IP_SUBNET_BROADCAST = "IPSubnetBroadcast";
        public const string SETTING_MSG_BIT_LLC = "LLC";
        public const string SETTING_MSG_BIT_SNAP = "SNAP";
		/// <summary>
		/// The MsgBit names differ from the ARP, ICMP and 802.1x names above, so the two groups
		/// stay separate entries with their own SV_ numbers.
		/// </summary>
		public const string SETTING_MSG_BIT_ARP = "MsgBit ARP";
		public const string SETTING_MSG_BIT_ICMP = "MsgBit ICMP";
		public const string SETTING_MSG_BIT_8021x = "MsgBit 802.1x";

        public const int SV_UNKNOWN = 0;
        public const int SV_ACL_DHCP = 1;
        public const int SV_ACL_DNS = 2;
        public const int SV_ACL_GATEWAY = 3;
        public const int SV_ACL_ZENWORKS = 4;
        public const int SV_8021x = 5;
        public const int SV_ARP = 6;
        public const int SV_ICMP = 7;
 		public const int SV_MSG_BIT_ETHERNET_MULTICAST = 8;
        public const int SV_MSG_BIT_IP_MULTICAST = 9;
        public const int SV_MSG_BIT_IP_SUBNET_BROADCAST = 10;
        public const int SV_MSG_BIT_LLC = 11;
        public const int SV_MSG_BIT_SNAP = 12;      
		public const int SV_MSG_BIT_ARP = 13;
		public const int SV_MSG_BIT_ICMP = 14;
		public const int SV_MSG_BIT_8021x = 15;
        #endregion

        public FWSetting() {
        }

        /// <summary>
        /// The base constructor copies the ordering data; name and access are copied here.
        /// </summary>
        public FWSetting(FWSetting source) : base(source) {
            NameValue = source.NameValue;
            Access = source.Access;
        }

        public object Clone() {
            return new FWSetting(this);
        }

        public string Name {
			// Reads return the table string for NameValue; writes look the string up and pass 0,
			// SV_UNKNOWN, as the fallback for a name not in the table.
			get {return TagList.Find(FWSettingNameTags, NameValue);}
			set {NameValue = TagList.Find(FWSettingNameTags, value, 0);}
        }

        public int NameValue {
			get;set;
		}

		public FWSettingAccess Access {
			get;set;
		}


       
        public XmlNode AddXml(XmlNode parent) {
            // Writes one Setting element carrying the ordering data plus Name and Access as tag
            // strings, the form ReadXml parses.
            XmlNode node = XmlHelper.AddElement(XML_VALUE, null, parent, null);
			AddOrderXml(node);
            XmlHelper.AddAttributeAsTag(FWSettingNameTags, "Name", NameValue, node);
            XmlHelper.AddAttributeAsTag(FWSettingAccessTags, "Access", (int)Access, node);
            return node;
        }

        public void ReadXml(XmlReader reader) {
			// The current values serve as defaults, so a missing attribute leaves that field
			// unchanged.
			NameValue = XmlHelper.ReadAttributeAsTag(reader, FWSettingNameTags, "Name", NameValue);
            Access = (FWSettingAccess)XmlHelper.ReadAttributeAsTag(reader, FWSettingAccessTags, "Access", (int)Access);
			ReadOrderElement(reader);
        }

        public static FWSettingAccess FindAccess(List<FWSetting> settingList, string name, FWSettingAccess defaultValue) {
            // Converts the name through FWSettingNameTags, so an unknown name searches for 0,
            // SV_UNKNOWN.
            return FindAccess(settingList, TagList.Find(FWSettingNameTags, name, 0), defaultValue);
        }

		public static FWSettingAccess FindAccess(List<FWSetting> settingList, int nameValue, FWSettingAccess defaultValue) {
			// Linear search; the first setting with a matching number wins and later duplicates
			// are ignored.
			foreach (FWSetting n in settingList) {
				if (n.NameValue == nameValue) {
					return n.Access;
				}
			}
			return defaultValue;
		}

        public static void Replace(List<FWSetting> settingList, string name, FWSettingAccess access) {
			Replace(settingList, TagList.Find(FWSettingNameTags, name, 0), access);
		}

		public static void Replace(List<FWSetting> settingList, int nameValue, FWSettingAccess access) {
			// Updates the first match in place, otherwise appends a new setting with no ordering
			// data, so a list built only through Replace holds one entry per name.
			foreach (FWSetting n in settingList) {
				if (n.NameValue == nameValue) {
					n.Access = access;
					return;
				}
			}
			FWSetting setting = new FWSetting();
			setting.NameValue = nameValue;
			setting.Access = access;
			settingList.Add(setting);
		}

        public static XmlNode AddXmlList(List<FWSetting> settingList, XmlNode parent) {
            // An empty list writes no element and returns null.
            if (settingList.Count > 0) {
                XmlNode node = XmlHelper.AddElement(XML_LIST, null, parent, null);
                foreach (FWSetting setting in settingList) {
                    setting.AddXml(node);
                }
                return node;
            }
            return null;
        }

        public static void ReadXmlList(XmlReader reader, List<FWSetting> sList) {
            // ReadSubtree confines reading to the current list element; the first Read positions
            // on that root so the loop sees only its descendants.
            using (XmlReader subReader = reader.ReadSubtree()) {
                // set to root node
                subReader.Read();
                while (subReader.Read()) {
					if (subReader.NodeType == XmlNodeType.Element) {
						// Each Setting element becomes a new FWSetting appended to the caller's
						// list; entries already there are kept, so a non-empty list can end up
						// with duplicates.
						if (subReader.Name == XML_VALUE) {
							FWSetting s = new FWSetting();
							s.ReadXml(subReader);
							sList.Add(s);
						} else {
							// Any other element is skipped by opening a subtree reader on it and
							// disposing it, which moves the outer reader to that element's end.
							using (XmlReader readerJunk = subReader.ReadSubtree()) {
								// set to root node
								readerJunk.Read();
							}
						}
					}
                }
            }
        }

        /// <summary>
        /// Returns a new comparer on each call; suitable for List.Sort.
        /// </summary>
        public static IComparer<FWSetting> AscendingOrderSorter {
            get { return new AscendingOrder(); }
        }

		private class AscendingOrder : IComparer<FWSetting> {
            public int Compare(FWSetting oA, FWSetting oB) {
				// Nulls sort first, then settings without a policy name; the rest are ordered by
				// PN.Order through CompareOrder and, on a tie, by ArrayOrder.
				if (oA == null && oB == null) {
					return 0;
				} else if (oA == null) {
					return -1;
				} else if (oB == null) {
					return 1;
				}

				if (oA.PN == null && oB.PN == null) {
					return 0;
				} else if (oA.PN == null) {
					return -1;
				} else if (oB.PN == null) {
					return 1;
				}

				int ret = CompareOrder(oA.PN.Order, oB.PN.Order);
				if (ret != 0) {
					return ret;
				}

				return CompareArrayOrder(oA.ArrayOrder, oB.ArrayOrder);
            }
        }
    }
}
