/*
 * Holds one aggregated firewall packet report: the first report seen for a flow, the most recent
 * one, a hit count and first and last hit times. MakeKey builds a time-free key from the first
 * report, so repeated reports of the same flow fall under one string; MakeTimeKey puts a sortable
 * timestamp from the last report in front. IncCount counts every hit, including the first, because
 * the constructors start the count at zero. AddXml and ReadXml write and read the same attribute
 * names, so the aggregate can be stored and rebuilt. The two Match overloads test the first report
 * against filter criteria in which -1, empty strings and PhysicalAddress.None act as wildcards.
 */
using System;
using System.Xml;
using System.Net;
using System.Net.NetworkInformation;
using DALTALIX.DriverIO.Firewall;

namespace DALTALIX.Firewall
{
    public class Packet : ICloneable
    {
        private FWPacketReport          m_packet;                   // raw packet report, full instance of the first packet
        private FWPacketReport          m_lastReport;               // hold on to the last one
        private int                     m_count;                    // how many we stuffed into here


        /// <summary>
        /// m_packet stays null here, so GetKey, Equals and Match need ReadXml to run first.
        /// </summary>
        public Packet()
        {
            RuleName = String.Empty;
            RuleId = String.Empty;
            Id = String.Empty;
            AdapterId = String.Empty;
            m_packet = null;
            m_lastReport = null;
            m_count = 0;
            FirstTime = DateTime.MinValue;
            LastTime = DateTime.MinValue;

        }

        /// <summary>
        /// FirstTime and LastTime are left at their default, DateTime.MinValue, until the first
        /// IncCount call.
        /// </summary>
        public Packet(string adapterId, FWPacketReport packet) // only adapter & packet
        {
            RuleName = String.Empty;
            RuleId = String.Empty;
            Id = String.Empty;
            AdapterId = adapterId;
            m_packet = packet;
            m_lastReport = packet;
            m_count = 0;
        }

        /// <summary>
        /// The report references are assigned, not rebuilt, so copies share the same report objects
        /// that the source holds.
        /// </summary>
        public Packet(Packet source) // copy constructor
        {
            RuleName = source.RuleName;
            RuleId = source.RuleId;
            Id = source.Id;
            AdapterId = source.AdapterId;
            m_packet = source.m_packet; // same packet
            m_lastReport = source.m_lastReport;
            m_count = source.m_count;  // copy
            FirstTime = source.FirstTime;
            LastTime = source.LastTime;
        }

        public object Clone()
        {
            return new Packet(this); // invoke copy
        }

        public string AdapterId { get; private set; }      // user supplied supplementary data other than packet
        public DateTime FirstTime { get; private set; }    // date-time of the first packet
        public DateTime LastTime { get; private set; }     // date-time of the last packet

        public string GetKey
        {
            // Built from the first report, so the key stays the same however many later reports
            // are counted.
            get { return Packet.MakeKey(AdapterId, m_packet); }
        }

        public string GetTimeKey
        {
            // Built from the last report, so the key changes each time IncCount stores a newer
            // report.
            get { return Packet.MakeTimeKey(AdapterId, m_lastReport); }
        }

        public static string MakeKey(string id, FWPacketReport packet)
        {
            return String.Format("{0}{1}{2}{3:x04}{4:x02}-{5}-{6}-{7}:{8}-{9}:{10}",
                packet.BlockedPacketReason,     //0 see reasons
                id,                             //1 the adapter ID
                packet.bIsThisReceive ? 1 : 0,  //2 send/receive
                packet.Ethertype,               //3 
                packet.IPProtocol,              //4 
                packet.SrcMACAddress.ToString(),    //5
                packet.DestMACAddress.ToString(),   //6
                (packet.SourceIPAddress == null ? "" : packet.SourceIPAddress.ToString()),      //7
                (packet.SourceIPAddress == null ? "" : packet.SrcPort.ToString()),              //8
                (packet.DestIPAddress == null ? "" : packet.DestIPAddress.ToString()),          //9
                (packet.DestIPAddress == null ? "" : packet.DestPort.ToString()));              //10
        }

        public static string MakeTimeKey(string id, FWPacketReport packet)
        {
            // Twelve digits from year to second come first, so an ordinal sort of these keys
            // follows packet time within one century.
            string timeField = packet.packetTime.ToString("yyMMddHHmmss");
            return String.Format("{0}{1}{2}{3}{4:x04}{5:x02}-{6}-{7}-{8}:{9}-{10}:{11}", 
                timeField,                      //0 sorted
                packet.BlockedPacketReason,     //1 see reasons
                id,                             //2 the adapter ID
                packet.bIsThisReceive ? 1 : 0,  //3 send/receive
                packet.Ethertype,               //4 
                packet.IPProtocol,              //5 
                packet.SrcMACAddress.ToString(),    //6
                packet.DestMACAddress.ToString(),   //7
                (packet.SourceIPAddress == null ? "" : packet.SourceIPAddress.ToString()),      //8
                (packet.SourceIPAddress == null ? "" : packet.SrcPort.ToString()),              //9
                (packet.DestIPAddress == null ? "" : packet.DestIPAddress.ToString()),          //10
                (packet.DestIPAddress == null ? "" : packet.DestPort.ToString()));              //11
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Compares only the first reports, ignoring the reason, the direction, the counts and the
        /// times. For each side, either both addresses are null (and the ports are not checked) or
        /// both match by address and port; if only one is null, the result is false.
        /// </summary>
        public override bool Equals(Object obj)
        {
            Packet pkt = (Packet)obj;
            // String.Compare with no options is case-sensitive, unlike the case-insensitive
            // adapter check in Match.
            if (String.Compare(AdapterId, pkt.AdapterId) != 0)
                return false;                       // adapter ID no match
            if (pkt.m_packet.Ethertype != m_packet.Ethertype || pkt.m_packet.IPProtocol != m_packet.IPProtocol)
                return false;                       // ethertype or protocol field no match
            if (!Object.Equals(pkt.m_packet.DestMACAddress, m_packet.DestMACAddress) || !Object.Equals(pkt.m_packet.SrcMACAddress, m_packet.SrcMACAddress))
                return false;                       // mac address no match
            if (pkt.m_packet.SourceIPAddress != null && m_packet.SourceIPAddress != null)
            {   // both sources can have an IP address
                if (!Object.Equals(pkt.m_packet.SourceIPAddress, m_packet.SourceIPAddress) || pkt.m_packet.SrcPort != m_packet.SrcPort)
                    return false;                   // ip source address or port no match
            }
                else if (pkt.m_packet.SourceIPAddress != null || m_packet.SourceIPAddress != null)
                        return false;               // cannot be the same, one has an ip address the other does not
            if (pkt.m_packet.DestIPAddress != null && m_packet.DestIPAddress != null)
            {   // both dests can have an IP address
                if (!Object.Equals(pkt.m_packet.DestIPAddress, m_packet.DestIPAddress) || pkt.m_packet.DestPort != m_packet.DestPort)
                    return false;                   // ip dest address or port no match
            }
                else if (pkt.m_packet.DestIPAddress != null || m_packet.DestIPAddress != null)
                        return false;               // cannot be the same, one has an ip address the other does not

            return true;
        }

        public int Count
        {
            get { return m_count; }
        }

        /// <summary>
        /// Times come from the local clock at the call, not from the report's packetTime. Example:
        /// three calls give a Count of 3, FirstTime from the first call, and LastTime and
        /// m_lastReport from the third.
        /// </summary>
        public void IncCount(FWPacketReport rpt)
        {
            m_count++;                              // another packet
            // The first timestamp is set only on the 0 to 1 step, which is why the constructors
            // start m_count at zero.
            if (m_count == 1)
                FirstTime = DateTime.Now;           // first one time stamp
            LastTime = DateTime.Now;                // last one 
            m_lastReport = rpt;
        }

        public FWPacketReport PacketReport
        {
            get { return m_packet; }
        }

        public string RuleName { get; set; }
        public string RuleId { get; set; }
        public string Id { get; set; }

        // ------ XML Methods -------

        public XmlNode AddXml(XmlNode rootNode, String ruleName, String ruleId, String id)
        {
            FWPacketReport pkt = PacketReport;
            XmlNode node = XmlHelper.AddElement("Report", null, rootNode);

            if (!String.IsNullOrEmpty(ruleName))
                XmlHelper.AddAttribute("RuleName", ruleName, node);
            if (!String.IsNullOrEmpty(ruleId))
                XmlHelper.AddAttribute("RuleID", ruleId, node);
            if (!String.IsNullOrEmpty(id))
                XmlHelper.AddAttribute("ID", id, node);

            XmlHelper.AddAttribute("AdapterID", this.AdapterId, node);
            XmlHelper.AddAttribute("Device", pkt.DeviceName, node);
            XmlHelper.AddAttribute("FirstDate", FirstTime.ToLocalTime().ToString(), node);
            XmlHelper.AddAttribute("LastDate", LastTime.ToLocalTime().ToString(), node);
            XmlHelper.AddAttributeAsDate("FirstDateUTC", FirstTime.ToUniversalTime(), node, false);
            XmlHelper.AddAttributeAsDate("LastDateUTC", LastTime.ToUniversalTime(), node, false);

            XmlHelper.AddAttribute("PacketTime", XmlHelper.XmlDateTimeWithFraction(pkt.packetTime), node);
            if (pkt.DestIPAddress != null) { XmlHelper.AddAttribute("d_ip",pkt.DestIPAddress.ToString(), node); } else { XmlHelper.AddAttribute("d_ip", "0.0.0.0", node); }
            XmlHelper.AddAttribute("d_mac", pkt.DestMACAddress.ToString(), node);
            XmlHelper.AddAttributeAsInt("d_port", pkt.DestPort, node);

            if (pkt.SourceIPAddress != null) { XmlHelper.AddAttribute("s_ip",pkt.SourceIPAddress.ToString(), node); } else { XmlHelper.AddAttribute("s_ip", "0.0.0.0", node); }
            XmlHelper.AddAttribute("s_mac", pkt.SrcMACAddress.ToString(), node);
            XmlHelper.AddAttributeAsInt("s_port", pkt.SrcPort, node);

            XmlHelper.AddAttributeAsBool("receive", pkt.bIsThisReceive, node);
            XmlHelper.AddAttributeAsInt("count", Count, node);

            XmlHelper.AddAttributeAsInt("prot", pkt.Ethertype, node);
            // The hex and name attributes are for readers only; ReadXml uses just the numeric
            // ones.
            XmlHelper.AddAttribute("prot_hex", pkt.Ethertype.ToString("x04"), node);
            XmlHelper.AddAttribute("protName", CONST.FillInEtherType(pkt.Ethertype), node);
            XmlHelper.AddAttributeAsInt("ip_prot", pkt.IPProtocol, node);
            XmlHelper.AddAttribute("ip_protName", CONST.FillInIPProtocol(pkt.IPProtocol), node);
            XmlHelper.AddAttribute("ip_prot_hex", pkt.IPProtocol.ToString("x02"), node);
            XmlHelper.AddAttributeAsInt("reason", (int)pkt.BlockedPacketReason, node);
            XmlHelper.AddAttribute("reason_hex", pkt.BlockedPacketReason.ToString("x"), node);
            XmlHelper.AddAttribute("reasonString", CONST.FillInReason((int)pkt.BlockedPacketReason), node);
            
            return node;
        }

        public XmlNode AddXml(XmlNode rootNode)
        {
            // Empty arguments leave out all three rule attributes.
            return AddXml(rootNode, String.Empty, String.Empty, String.Empty);
        }

        /// <summary>
        /// Rebuilds a single report from attributes that mirror AddXml; the times come from the UTC
        /// attributes, and files without them fall back to MinValue. A missing IP becomes
        /// IPAddress.None and a missing MAC becomes PhysicalAddress.None. IPAddress.Parse throws on
        /// malformed text.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            FWPacketReport rpt = new FWPacketReport();

            RuleName = XmlHelper.ReadAttributeAsString(reader, "RuleName", String.Empty);
            RuleId = XmlHelper.ReadAttributeAsString(reader, "RuleID", String.Empty);
            Id = XmlHelper.ReadAttributeAsString(reader, "ID", String.Empty);
            AdapterId = XmlHelper.ReadAttributeAsString(reader, "AdapterID", String.Empty);
            rpt.DeviceName = XmlHelper.ReadAttributeAsString(reader, "Device", String.Empty);
            FirstTime = XmlHelper.ReadAttributeAsDate(reader, "FirstDateUTC", DateTime.MinValue/*old style*/);
            LastTime = XmlHelper.ReadAttributeAsDate(reader, "LastDateUTC", DateTime.MinValue/*old style*/);

            rpt.packetTime = XmlHelper.ReadAttributeAsDate(reader, "PacketTime", DateTime.MinValue);
            string s = XmlHelper.ReadAttributeAsString(reader, "d_ip", String.Empty);
            if (!String.IsNullOrEmpty(s))
                rpt.DestIPAddress = IPAddress.Parse(s);
            else
                rpt.DestIPAddress = IPAddress.None;
            s = XmlHelper.ReadAttributeAsString(reader, "d_mac", String.Empty);
            if (!String.IsNullOrEmpty(s))
                rpt.DestMACAddress = Helper.ConvertMacAddress(s);
            else
                rpt.DestMACAddress = PhysicalAddress.None;
            // Narrowing casts keep only the low bits, so an out-of-range attribute wraps instead
            // of failing.
            rpt.DestPort = (ushort)XmlHelper.ReadAttributeAsInt(reader, "d_port", 0);

            s = XmlHelper.ReadAttributeAsString(reader, "s_ip", String.Empty);
            if (!String.IsNullOrEmpty(s))
                rpt.SourceIPAddress = IPAddress.Parse(s);
            else
                rpt.SourceIPAddress = IPAddress.None;
            s = XmlHelper.ReadAttributeAsString(reader, "s_mac", String.Empty);
            if (!String.IsNullOrEmpty(s))
                rpt.SrcMACAddress = Helper.ConvertMacAddress(s);
            else
                rpt.SrcMACAddress = PhysicalAddress.None;
            rpt.SrcPort = (ushort)XmlHelper.ReadAttributeAsInt(reader, "s_port", 0);

            rpt.bIsThisReceive = XmlHelper.ReadAttributeAsBool(reader, "receive", false);
            m_count = XmlHelper.ReadAttributeAsInt(reader, "count", 0);

            rpt.Ethertype           = (ushort)XmlHelper.ReadAttributeAsInt(reader, "prot", 0);
            rpt.IPProtocol          = (byte)XmlHelper.ReadAttributeAsInt(reader, "ip_prot", 0);
            rpt.BlockedPacketReason = (uint)XmlHelper.ReadAttributeAsInt(reader, "reason", 0);

            // The first and last report are the same object after a read, so GetKey and GetTimeKey
            // describe the same packet.
            m_packet = rpt;
            m_lastReport = rpt;
        }

        /// <summary>
        /// A loose filter: the adapter compare ignores case, a MAC may match either end, and a port
        /// may match either the source or the destination. Example: port 80 matches a packet whose
        /// SrcPort or DestPort is 80.
        /// </summary>
        public bool Match(DALTALIX.Op.Firewall.TrafficMatch pm)
        {
            if (!String.IsNullOrEmpty(pm.AdapterId) &&
                0 != String.Compare(pm.AdapterId, this.AdapterId, true))
                return false;

            if (pm.ethertype != -1 && pm.ethertype != m_packet.Ethertype)
                return false;

            if (pm.macAddress != PhysicalAddress.None &&
                0 != Helper.PhysicalAddressCompare(pm.macAddress, m_packet.DestMACAddress) &&
                0 != Helper.PhysicalAddressCompare(pm.macAddress, m_packet.SrcMACAddress))
                return false;

            // IP criteria apply only to IPv4 and IPv6 frames; for any other Ethertype, any IP,
            // address or port criterion rejects the packet.
            if (m_packet.Ethertype == CONST.FW_TPROTOCOL_IPV6 || m_packet.Ethertype == CONST.FW_TPROTOCOL_IPV4)
            {
                if (pm.ipProtocol != -1 && pm.ipProtocol != m_packet.IPProtocol)
                    return false;

                if (!String.IsNullOrEmpty(pm.ipAddress))
                    if (!Helper.IsInSubnet(m_packet.SourceIPAddress, pm.ipAddress) &&
                        !Helper.IsInSubnet(m_packet.DestIPAddress, pm.ipAddress))
                        return false;

                if (pm.port != -1 && pm.port != m_packet.DestPort && pm.port != m_packet.SrcPort)
                    return false;
            }
            else if (pm.ipProtocol != -1 || !String.IsNullOrEmpty(pm.ipAddress) || pm.port != -1)
                return false;
            return true;
        }

        /// <summary>
        /// A direction-aware filter with separate source and destination fields and no adapter
        /// check. For tsReceive: tsTrue passes only received packets and tsFalse only sent ones,
        /// while inherit skips the test.
        /// </summary>
        public bool Match(DALTALIX.Op.Firewall.FullTrafficMatch pm)
        {
            if (pm.tsReceive != TriStateBool.inherit)
            {
                // Trace: tsTrue with a sent packet gives true and true, so it is rejected; tsFalse
                // with a sent packet makes the second clause false, so it passes.
                if (!(pm.tsReceive == TriStateBool.tsTrue && m_packet.bIsThisReceive) &&
                     (pm.tsReceive != TriStateBool.tsFalse || m_packet.bIsThisReceive))
                    return false; // does not match
            }

            if (pm.Ethertype != -1 && pm.Ethertype != m_packet.Ethertype)
                return false;

            if (pm.DestMACAddress != PhysicalAddress.None &&
                 0 != Helper.PhysicalAddressCompare(pm.DestMACAddress, m_packet.DestMACAddress))
                return false; // does not match

            if (pm.SrcMACAddress != PhysicalAddress.None &&
                0/*equal*/ != Helper.PhysicalAddressCompare(pm.SrcMACAddress, m_packet.SrcMACAddress))
                return false;

            if (m_packet.Ethertype == CONST.FW_TPROTOCOL_IPV6 || m_packet.Ethertype == CONST.FW_TPROTOCOL_IPV4)
            {
                if (pm.IPProtocol != -1 && pm.IPProtocol != m_packet.IPProtocol)
                    return false;
                // Each address is tested only against its own side, unlike the either-end test in
                // the looser overload.
                if (!String.IsNullOrEmpty(pm.SourceIPAddress) && !Helper.IsInSubnet(m_packet.SourceIPAddress, pm.SourceIPAddress))
                    return false;
                if (!String.IsNullOrEmpty(pm.DestIPAddress) && !Helper.IsInSubnet(m_packet.DestIPAddress, pm.DestIPAddress))
                    return false;
                if (pm.DestPort != -1 && pm.DestPort != m_packet.DestPort)
                    return false;
                if (pm.SrcPort != -1 && pm.SrcPort != m_packet.SrcPort)
                    return false;
            }
            else if (pm.IPProtocol != -1 || !String.IsNullOrEmpty(pm.SourceIPAddress) || !String.IsNullOrEmpty(pm.DestIPAddress) || pm.SrcPort != -1 || pm.DestPort != -1)
                return false;
            return true;            // a match!
        }
    }
}
