/*
 * Wraps a TrafficMatch, either parsed from XML or supplied already built, and exposes its adapter,
 * address, protocol and port fields to scripts. FWTrafficMatchGroup collects TrafficMatch objects
 * under a single Id.
 */
using System.Runtime.InteropServices;

using DALTALIX.Firewall;
using DALTALIX.Op.Firewall;

namespace DALTALIX.Script
{
    [ComVisible(true)]
    public class FWTrafficMatch_COM
    {
        TrafficMatch m_match;
        IScriptTrace m_trace;

        /// <summary>
        /// Parses the match from the element the reader is on.
        /// </summary>
        internal FWTrafficMatch_COM(IScriptTrace trace, System.Xml.XmlReader reader)
        {
            m_trace = trace;
            m_match = new TrafficMatch();
            m_match.ReadXml(reader);
        }
        /// <summary>
        /// Wraps an already built match, such as one taken from a FWTrafficMatchGroup, without
        /// parsing.
        /// </summary>
        internal FWTrafficMatch_COM(IScriptTrace trace, TrafficMatch match)
        {
            m_trace = trace;
            m_match = match;
        }
        #region Construct

        /// <summary>
        /// Passes AdapterTypeValue.local to FindWithDefault as the fallback, as the other wrappers
        /// do.
        /// </summary>
        public string AdapterType
        {
            get { return TagList.FindWithDefault(CONST.AdapterTypeTags, (int)m_match.AdapterType, (int)AdapterTypeValue.local); }
        }
        public string AdapterId
        {
            get { return m_match.AdapterId; }
        }

        public string MacAddress
        {
            get { return Helper.PhysicalAddressToString(m_match.macAddress); }
        }

        public int Ethertype
        {
            get { return m_match.ethertype; }
        }

        public string IPAddress
        {
            get { return m_match.ipAddress; }
        }
        public int IPProtocol
        {
            get { return m_match.ipProtocol; }
        }

        public int Port
        {
            get { return m_match.port; }
        }

        public int Within
        {
            get { return m_match.within; }
        }
        #endregion
    }

    /// <summary>
    /// Carries no ComVisible attribute; it groups matches under an Id. MatchList starts empty, but
    /// its public setter can replace it.
    /// </summary>
    public class FWTrafficMatchGroup
    {
        public FWTrafficMatchGroup(string id)
        {
            this.Id = id;
            this.MatchList = new System.Collections.Generic.List<TrafficMatch>();
        }
        public System.Collections.Generic.List<TrafficMatch> MatchList { get; set; }
        public string Id { get; set; }
    }
}
