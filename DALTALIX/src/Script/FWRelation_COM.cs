/*
 * Exposes one firewall relation record to scripts, parsed from a Relation element into a
 * FirewallRelation: the adapter it concerns, the firewall and rule chosen, who produced it and
 * when. ReadXmlList turns a RelationList document into wrappers, one per Relation element. The
 * properties translate enums and addresses into strings, substitute well-known firewall names and
 * convert the timestamp to local time.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;

using DALTALIXTray_COM;
using DALTALIX.Firewall;
using DALTALIX.Op.Firewall;

namespace DALTALIX.Script
{
    [ComVisible(true)]
    public class FWRelation_COM
    {
        /// <summary>
        /// Parsed record that every property reads from.
        /// </summary>
        FirewallRelation m_rel;
        IScriptTrace m_trace;

        internal FWRelation_COM(IScriptTrace trace, XmlReader reader)
        {
            m_trace = trace;

            m_rel = new FirewallRelation();
            m_rel.ReadXml(reader);
        }

        #region Construct

        public string Tag
        {
            get { return m_rel.Tag; }
        }

        public string AdapterType
        {
            get { return TagList.FindWithDefault(CONST.AdapterTypeTags, (int)m_rel.AdapterType, (int)AdapterTypeValue.local); }
        }

        public string FriendlyName
        {
            get { return m_rel.FriendlyName; }
        }

        public string AdapterId
        {
            get { return m_rel.AdapterId; }
        }

        public string MacAddress
        {
            get 
            {
                // PhysicalAddress.None yields an empty string; any other address is formatted by
                // Helper.PhysicalAddressToString.
                return m_rel.MacAddress == PhysicalAddress.None ? string.Empty : Helper.PhysicalAddressToString(m_rel.MacAddress);
            }
        }

        public string FirewallId
        {
            get { return m_rel.FirewallId; }
        }

        /// <summary>
        /// Returns the first wellKnowFirewallNames entry tagged with FirewallId, or the stored name
        /// when there is none.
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

        public string Comment
        {
            get { return m_rel.Comment; }
        }

        public string ProducerName
        {
            get { return m_rel.ProducerName; }
        }

        /// <summary>
        /// Looks the feature up in Helper.FeatureList and lowercases the result.
        /// </summary>
        public string ProducerFeature
        {
            get { return TagList.Find(Helper.FeatureList, (int)m_rel.ProducerFeature).ToLower(); }
        }

        public string RuleId
        {
            get { return m_rel.RuleId; }
        }

        public string RuleName
        {
            get { return m_rel.RuleName; }
        }
        
        /// <summary>
        /// ToLocalTime treats a UTC or Unspecified value as UTC and shifts it to the machine's
        /// zone; a value already marked Local is returned unchanged.
        /// </summary>
        public DateTime Established
        {
            get { return m_rel.Established.ToLocalTime(); }
        }

        public int RuleLevel
        {
            get { return m_rel.RuleLevel; }
        }
        #endregion

        #region Xml Helper

        /// <summary>
        /// Returns an empty list when RelationList is missing. Only Relation children are wrapped,
        /// each read through its own subtree, so the outer loop resumes after that element.
        /// </summary>
        static internal List<FWRelation_COM> ReadXmlList(IScriptTrace trace, string xml)
        {
            List<FWRelation_COM> list = new List<FWRelation_COM>();

            bool found = false;
            using (XmlReader xreader = XmlHelper.FindElement(xml, "RelationList", out found))
            {
                if (found)
                {
                    while (xreader.Read())
                    {
                        if (xreader.NodeType == XmlNodeType.Element)
                        {
                            using (XmlReader subtree = xreader.ReadSubtree())
                            {
                                subtree.Read();
                                if (subtree.Name == "Relation")
                                {
                                    FWRelation_COM fw = new FWRelation_COM(trace, subtree);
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
