/*
 * Exposes one adapter-to-firewall binding to scripts as read-only properties, parsed from a
 * Relation element into an FWAdapterRelation. ReadXmlList scans an AdapterRelationList document
 * and builds one wrapper per Relation element, with each constructor reading only its own subtree.
 * The adapter type is translated to a script name, and the firewall name prefers a well-known
 * display name over the stored one.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Xml;
using System.Runtime.InteropServices;

using DALTALIX.Firewall;
using DALTALIX.Op.Firewall;
using DALTALIXTray_COM;

namespace DALTALIX.Script
{
    [ComVisible(true)]
    public class FWAdapter_COM
    {
        /// <summary>
        /// Parsed binding that every property reads from; none of them change it.
        /// </summary>
        FWAdapterRelation m_rel;
        IScriptTrace m_trace;

        /// <summary>
        /// Expects the reader on a Relation element, which ReadXml consumes.
        /// </summary>
        internal FWAdapter_COM(IScriptTrace trace, XmlReader reader)
        {
            m_trace = trace;

            m_rel = new FWAdapterRelation();
            m_rel.ReadXml(reader);
        }

        #region Construct

        public string Id
        {
            get { return m_rel.AdapterId; }
        }

        public string Name
        {
            get { return m_rel.AdapterName; }
        }

        public string Device
        {
            get { return m_rel.AdapterDevice; }
        }

        public string FriendlyName
        {
            get { return m_rel.AdapterFriendly; }
        }

        /// <summary>
        /// Translates the enum through CONST.AdapterTypeTags, passing AdapterTypeValue.local to
        /// FindWithDefault as the fallback value.
        /// </summary>
        public string AdapterType
        {
            get { return TagList.FindWithDefault(CONST.AdapterTypeTags, (int)m_rel.AdapterType, (int)AdapterTypeValue.local); }
        }

        public string CurrentMac
        {
            get { return m_rel.CurrentMacString; }
        }

        public string PermanentMac
        {
            get { return m_rel.PermanentMacString; }
        }

        public string FirewallId
        {
            get { return m_rel.FirewallId; }
        }

        /// <summary>
        /// The first wellKnowFirewallNames entry tagged with FirewallId wins; without one, the
        /// stored FirewallName is returned.
        /// </summary>
        public string FirewallName
        {
            get
            {
                IList<TaggedString> found = TaggedString.FindByTag(ActiveScriptAction.wellKnowFirewallNames, m_rel.FirewallId);
                if (found.Count > 0)
                    return found[0].Value;

                return m_rel.FirewallName;
            }
        }

        public string RelationTag
        {
            get { return m_rel.RelationTag; }
        }

        public string RuleId
        {
            get { return m_rel.RuleId; }
        }

        public string RuleName
        {
            get { return m_rel.RuleName; }
        }

        public int RuleLevel
        {
            get { return m_rel.RuleLevel; }
        }
        #endregion

        #region Xml Helper

        /// <summary>
        /// Returns an empty list when AdapterRelationList is absent. Child elements not named
        /// Relation are skipped along with their content, and disposing each subtree leaves the
        /// outer reader after that element.
        /// </summary>
        static internal List<FWAdapter_COM> ReadXmlList(IScriptTrace trace, string xml)
        {
            List<FWAdapter_COM> list = new List<FWAdapter_COM>();

            bool found = false;
            using (XmlReader xreader = XmlHelper.FindElement(xml, "AdapterRelationList", out found))
            {
                if (found)
                {
                    while (xreader.Read())
                    {
                        if (xreader.NodeType == XmlNodeType.Element)
                        {
                            using (XmlReader subtree = xreader.ReadSubtree())
                            {
                                // One Read moves the new subtree reader onto its root element so
                                // its name can be tested.
                                subtree.Read();
                                if (subtree.Name == "Relation")
                                {
                                    FWAdapter_COM fw = new FWAdapter_COM(trace, subtree);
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
