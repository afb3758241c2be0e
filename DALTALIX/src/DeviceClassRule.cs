/*
 * Describes a device class rule and carries lists of such rules through XML. A rule holds an
 * interface GUID, a class GUID, a class name and a StartsWith string, along with a report ID, a
 * list of message ID strings, and the owning rule's ID and name. It uses the same PolicyList and
 * Policy layout as the volume rules. AddXml writes only the values that are set, and ReadXml
 * restores them with empty defaults and picks up the MsgIdList child element. ThrowRuleList sends
 * a list as an operation request to the Framework feature.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Interface;
using DALTALIX.Event;

namespace DALTALIX
{
    public class DeviceClassRule : ICloneable
    {
        // Xml nodes
        private const string XML_STARTS_WITH = "StartsWith";

        public DeviceClassRule()
        {
            Operation = RuleOperation.noop;
            osDeviceInterface = Guid.Empty;
            osDeviceClass = Guid.Empty;
            osDeviceClassName = String.Empty;
            StartsWith = String.Empty;
            DisableMsgList = new List<string>();
            ReportId = String.Empty;
            ReferenceId = 0;
            RuleId = String.Empty;
            RuleName = String.Empty;
        }
 

        /// <summary>
        /// ReferenceId starts at 0, and neither AddXml nor ReadXml touches it. It is carried only
        /// through the copy constructor and Clone.
        /// </summary>
        public DeviceClassRule(string ruleId, string ruleName, string reportId )
        {
            Operation = RuleOperation.noop;
            osDeviceInterface = Guid.Empty;
            osDeviceClass = Guid.Empty;
            osDeviceClassName = String.Empty;
            StartsWith = String.Empty;
            DisableMsgList = new List<string>();
            ReportId = reportId;
            ReferenceId = 0;
            RuleId = ruleId;
            RuleName = ruleName;
        }

        /// <summary>
        /// DisableMsgList gets a new list holding the same strings, so adding to or removing from
        /// the clone's list leaves the source's list unchanged. The GUIDs are value types and are
        /// copied by assignment.
        /// </summary>
        public DeviceClassRule( DeviceClassRule source )
        {
            Operation = source.Operation;
            osDeviceInterface = source.osDeviceInterface;
            osDeviceClass = source.osDeviceClass;
            osDeviceClassName = source.osDeviceClassName;
            StartsWith = source.StartsWith;
            DisableMsgList = new List<string>();
            foreach (var id in source.DisableMsgList)
            {
                DisableMsgList.Add(id);
            }
            ReportId = source.ReportId;
            ReferenceId = source.ReferenceId;
            RuleId = source.RuleId;
            RuleName = source.RuleName;
        }

        public object Clone()
        {
            return new DeviceClassRule(this);
        }

        public string RuleName { get; set; }
        public string RuleId { get; set; }

        public string ReportId { get; set; }
        public List<string> DisableMsgList { get; set; }
        public Guid osDeviceInterface { get; set; }
        public Guid osDeviceClass { get; set; }
        public string osDeviceClassName { get; set; }
        public string StartsWith { get; set; }
        public RuleOperation Operation { get; set; }
        public long ReferenceId { get; set; }

        /// <summary>
        /// Each GUID is written in "B" format (32 hex digits with hyphens, inside braces) and only
        /// when it is not Guid.Empty. RuleID and RuleName are always written, even when they are
        /// empty.
        /// </summary>
        public XmlNode AddXml(XmlNode parentNode)
        {
            XmlNode in_node = XmlHelper.AddElement(RuleCommon.XML_POLICY, null, parentNode, null);
            XmlHelper.AddAttributeAsTag(RuleCommon.OpTagList, "Op", (int)Operation, in_node);
            if (osDeviceInterface.CompareTo(Guid.Empty) != 0)
            {
                XmlHelper.AddAttribute("DeviceInterface", osDeviceInterface.ToString("B"), in_node);
            }
            if (osDeviceClass.CompareTo(Guid.Empty) != 0)
            {
                XmlHelper.AddAttribute("DeviceClass", osDeviceClass.ToString("B"), in_node);
            }
            if (!String.IsNullOrEmpty(osDeviceClassName))
            {
                XmlHelper.AddAttribute("DeviceClassName", osDeviceClassName, in_node);
            }
            if (!String.IsNullOrEmpty(StartsWith))
            {
                XmlHelper.AddAttribute(DeviceClassRule.XML_STARTS_WITH, StartsWith, in_node);
            }
            if (!String.IsNullOrEmpty(ReportId))
            {
                XmlHelper.AddAttribute("ReportId", ReportId, in_node);
            }
            // The MsgIdList child is written only when the list has items. ReadXml keeps the empty
            // list from the constructor when the child is absent, so an empty list survives a
            // write and read.
            if (DisableMsgList.Count > 0)
            {
                XmlHelper.AddIDRefList("MsgIdList", DisableMsgList, in_node);
            }
            XmlHelper.AddAttribute("RuleID", RuleId, in_node);
            XmlHelper.AddAttribute("RuleName", RuleName, in_node);

            return (in_node);
        }

        /// <summary>
        /// A missing or empty GUID attribute gives Guid.Empty. The Guid constructor accepts the
        /// braced "B" form that AddXml writes, and it throws FormatException on text that is not a
        /// GUID.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // attributes are optional. give them default values for missing info
            Operation = (RuleOperation)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.OpTagList, "Op", (int)RuleOperation.noop);

            string read_guid = XmlHelper.ReadAttributeAsString(reader, "DeviceInterface", String.Empty);
            if (!String.IsNullOrEmpty(read_guid))
            {
                osDeviceInterface = new Guid(read_guid);
            }
            else
            {
                osDeviceInterface = Guid.Empty;
            }

            read_guid = XmlHelper.ReadAttributeAsString(reader, "DeviceClass", String.Empty);
            if (!String.IsNullOrEmpty(read_guid))
            {
                osDeviceClass = new Guid(read_guid);          
            }
            else
            {
                osDeviceClass = Guid.Empty;
            }

            osDeviceClassName  = XmlHelper.ReadAttributeAsString(reader, "DeviceClassName", String.Empty);
            StartsWith = XmlHelper.ReadAttributeAsString(reader, DeviceClassRule.XML_STARTS_WITH, String.Empty);
            ReportId = XmlHelper.ReadAttributeAsString(reader, "ReportId", String.Empty);
            RuleId = XmlHelper.ReadAttributeAsString(reader, "RuleID", String.Empty);
            RuleName = XmlHelper.ReadAttributeAsString(reader, "RuleName", String.Empty);

            // Reads only the Policy element's own subtree, so the scan cannot run past that
            // element's end tag. The first Read lands on the Policy element itself. Each later
            // element named MsgIdList replaces DisableMsgList with the IDs read from it.
            using (XmlReader subRdr = reader.ReadSubtree())
            {
                subRdr.Read();  // Super tag
                while (subRdr.Read())
                {
                    if (subRdr.NodeType == XmlNodeType.Element)
                    {
                        if (subRdr.Name == "MsgIdList")
                        {
                            DisableMsgList = XmlHelper.ReadIDRefList(subRdr);
                        }
                        else
                        {
                            using (XmlReader subRdr2 = reader.ReadSubtree())
                            {
                                subRdr2.Read();
                            }
                        }
                    }
                }
            }        
        }

        public static void AddXml(List<DeviceClassRule> list, XmlNode parent)
        {
            XmlNode child = XmlHelper.AddElement(RuleCommon.XML_POLICY_LIST, null, parent, null);
            foreach (DeviceClassRule rule in list)
            {
                rule.AddXml(child);
            }
        }

        /// <summary>
        /// Uses the same append-only walk as the volume rules: each Policy child of the PolicyList
        /// element becomes a new rule added to the caller's list, which is left unchanged when
        /// nothing is found.
        /// </summary>
        public static void ReadXml(string xml, List<DeviceClassRule> list)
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
                            DeviceClassRule rule = new DeviceClassRule();
                            rule.ReadXml(reader);
                            list.Add(rule);

                        } while (reader.ReadToNextSibling(RuleCommon.XML_POLICY));
                    }
                }
            }
        }

        /// <summary>
        /// Builds the document the same way as the volume version but sends it to the Framework
        /// feature with code 2008.
        /// </summary>
        public static void ThrowRuleList(IEventProducer producer, List<DeviceClassRule> list)
        {
            XmlDocument xdoc = OpEvent.BaseXmlDoc();
            AddXml(list, xdoc.LastChild);

            DataEvents.ThrowOperationRequest(
                producer,
                eSensitivity.info,
                DALTALIXFeature.Framework,
                2008L,
                xdoc.OuterXml,
                0,
                EventSuppression.none);
        }


    }
}
