/*
 * Describes one volume access rule and moves lists of such rules to and from XML. A rule holds a
 * device ID string, a VolumeAccess level, a RuleOperation, and the ID and name of its owning rule.
 * The static AddXml writes a PolicyList element with one Policy element per rule, and the static
 * ReadXml walks the same layout back into new instances. ThrowRuleList serializes a list into a
 * base operation document and sends it as an operation request to the Volume feature.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Interface;
using DALTALIX.Event;

namespace DALTALIX
{
    public class VolumePnPRule : ICloneable
    {
        public VolumePnPRule()
        {
            Operation = RuleOperation.noop;
            osDeviceID = String.Empty;
            Access = VolumeAccess.Inherit;
            RuleId = String.Empty;
            RuleName = String.Empty;
        }

        public VolumePnPRule( string ruleId, string ruleName, RuleOperation op, string id, VolumeAccess access )
        {
            Operation = op;
            osDeviceID = id;
            Access = access;
            RuleId = ruleId;
            RuleName = ruleName;
        }
        /// <summary>
        /// Every member is a string or an enum, so copying the values gives a rule that is
        /// independent of the source. Clone relies on this constructor.
        /// </summary>
        public VolumePnPRule(VolumePnPRule source)
        {
            Operation = source.Operation;
            osDeviceID = source.osDeviceID;
            Access = source.Access;
            RuleId = source.RuleId;
            RuleName = source.RuleName;
        }

        public object Clone()
        {
            return new VolumePnPRule(this);
        }


        public string RuleId { get; set; }
        public string RuleName { get; set; }
        public string osDeviceID { get; set; }
        public RuleOperation Operation { get; set; }
        public VolumeAccess Access { get; set; }

        /// <summary>
        /// Compares the access level, the device ID ignoring case, and the rule ID through
        /// Helper.IdEqual. Operation and RuleName are not compared, so an add and a remove for the
        /// same device, access and rule ID count as the same rule.
        /// </summary>
        public bool Same(VolumePnPRule match)
        {
            if ((Access != match.Access) ||
                (String.Compare(osDeviceID, match.osDeviceID, true) != 0) ||
                (Helper.IdEqual(RuleId, match.RuleId) == false)
               )
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Op and Access are always written, using strings from the tag tables. Device is skipped
        /// when it is empty. RuleName is written only together with a non-empty RuleId, so a name
        /// without an ID does not appear in the XML.
        /// </summary>
        public XmlNode AddXml(XmlNode parentNode)
        {
            XmlNode in_node = XmlHelper.AddElement(RuleCommon.XML_POLICY, null, parentNode, null);
            XmlHelper.AddAttributeAsTag(RuleCommon.OpTagList, "Op", (int)Operation, in_node);
            if (!String.IsNullOrEmpty(osDeviceID))
            {
                XmlHelper.AddAttribute("Device", osDeviceID, in_node);
            }
            XmlHelper.AddAttributeAsTag(RuleCommon.VolumePolicyAccessTag, "Access", (int)Access, in_node);
            if (!String.IsNullOrEmpty(RuleId))
            {
                XmlHelper.AddAttribute("RuleID", RuleId, in_node);
                XmlHelper.AddAttribute("RuleName", RuleName, in_node);
            }

            return (in_node);
        }
        /// <summary>
        /// Each attribute falls back to the value the parameterless constructor sets, so a bare
        /// Policy element reads as a noop rule with Inherit access and empty strings.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // attributes are optional. give them default values for missing info
            Operation = (RuleOperation)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.OpTagList, "Op", (int)RuleOperation.noop);
            osDeviceID = XmlHelper.ReadAttributeAsString(reader, "Device", String.Empty);
            Access = (VolumeAccess)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.VolumePolicyAccessTag, "Access", (int)VolumeAccess.Inherit);
            RuleName = XmlHelper.ReadAttributeAsString(reader, "RuleName", String.Empty);
            RuleId = XmlHelper.ReadAttributeAsString(reader, "RuleID", String.Empty);
        }

        public static void AddXml(List<VolumePnPRule> list, XmlNode parent)
        {
            XmlNode child = XmlHelper.AddElement(RuleCommon.XML_POLICY_LIST, null, parent, null);
            foreach (VolumePnPRule rule in list)
            {
                rule.AddXml(child);
            }
        }
        /// <summary>
        /// Appends to the caller's list rather than replacing it. When the XML has no PolicyList
        /// element, or that element has no Policy child, the list is left unchanged.
        /// </summary>
        public static void ReadXml(string xml, List<VolumePnPRule> list )
        {
            bool found;

            using (XmlReader reader = XmlHelper.FindElement(xml, RuleCommon.XML_POLICY_LIST, out found))
            {
                if (found)
                {
                    if (reader.ReadToDescendant(RuleCommon.XML_POLICY))
                    {
                        do
                        {
                            VolumePnPRule rule = new VolumePnPRule();
                            rule.ReadXml(reader);
                            list.Add(rule);

                        } while (reader.ReadToNextSibling(RuleCommon.XML_POLICY));
                    }
                }
            }
        }
        /// <summary>
        /// Adds the PolicyList element under the last child node of the base document, then sends
        /// the whole document as text with code 3003 to the Volume feature.
        /// </summary>
        public static void ThrowRuleList(IEventProducer producer, List<VolumePnPRule> list)
        {
            XmlDocument xdoc = OpEvent.BaseXmlDoc();
            AddXml(list, xdoc.LastChild);

            DataEvents.ThrowOperationRequest(
                producer,
                eSensitivity.info,
                DALTALIXFeature.Volume,
                3003L,
                xdoc.OuterXml,
                0,
                EventSuppression.none);
        }

    }
}
