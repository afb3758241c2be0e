/*
 * Presents one packet report to scripts: the device, how many times the packet was seen, the first
 * and last times, and the source and destination addresses, ports and protocol. The constructor
 * looks for a Report element in the XML and, when one is present, lets the Packet read it. Every
 * property then reads from that Packet or its PacketReport, with addresses formatted as strings.
 */
using System;
using System.Runtime.InteropServices;

using DALTALIX.Firewall;

namespace DALTALIX.Script
{
    [ComVisible(true)]
    public class FWPacket_COM
    {
        IScriptTrace m_trace;
        /// <summary>
        /// Created up front so the wrapper always holds a Packet, even when the XML has no Report
        /// element and nothing is read into it.
        /// </summary>
        Packet m_packet = new Packet();

        internal FWPacket_COM(IScriptTrace trace, string xml)
        {
            m_trace = trace;

            bool found = false;
            // Only a Report element that was found is parsed; the reader is disposed either way.
            using (System.Xml.XmlReader reader = XmlHelper.FindElement(xml, "Report", out found))
            {
                if (found)
                    m_packet.ReadXml(reader);
            }
        }

        #region Construct

        public string DeviceId
        {
            get { return m_packet.AdapterId; }
        }

        public string DeviceName
        {
            get { return m_packet.PacketReport.DeviceName; }
        }

        public int Count
        {
            get { return m_packet.Count; }
        }

        public DateTime FirstSeen
        {
            get { return m_packet.FirstTime; }
        }

        public DateTime LastSeen
        {
            get { return m_packet.LastTime; }
        }

        public string DestMacAddress
        {
            get { return Helper.PhysicalAddressToString(m_packet.PacketReport.DestMACAddress); }
        }

        /// <summary>
        /// Formats the IP address with its own ToString.
        /// </summary>
        public string DestIPAddress
        {
            get { return m_packet.PacketReport.DestIPAddress.ToString(); }
        }
        
        public int DestPort
        {
            get { return m_packet.PacketReport.DestPort; }
        }
        
        public string SourceMacAddress
        {
            get { return Helper.PhysicalAddressToString(m_packet.PacketReport.SrcMACAddress); }
        }
                          
        public string SourceIPAddress
        {
            get { return m_packet.PacketReport.SourceIPAddress.ToString(); }
        }
        
        public int SourcePort
        {
            get { return m_packet.PacketReport.SrcPort; }
        }
                          
        /// <summary>
        /// True for a received packet, read from bIsThisReceive.
        /// </summary>
        public bool Received
        {
            get { return m_packet.PacketReport.bIsThisReceive; }
        }
        
        public int EtherType
        {
            get { return m_packet.PacketReport.Ethertype; }
        }
        
        public int IPProtocol
        {
            get { return m_packet.PacketReport.IPProtocol; }
        }

        #endregion
    }
}
