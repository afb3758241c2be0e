/*
 * Read-only COM-visible views of drives and drive rules for scripts. Volume_COM objects are built
 * only from XML: ReadXmlList walks a DeviceList element and makes one object per Device element,
 * and each object reads its fields from that element's attributes. VolumePNPPolicy_COM wraps a
 * VolumePnPRule and names its access level with the table used by the volume setting.
 */
using System;
using System.Collections.Generic;

using DALTALIX.Script;
using DALTALIX.HDC;
using System.Runtime.InteropServices;
using System.Xml;

namespace DALTALIX.Script {
    [ComVisible(true)]
    public class Volume_COM {
        internal Volume_COM(XmlReader reader) {
            ReadXml(reader);
        }

        /// <summary>
        /// Missing attributes leave strings empty and flags false. The Type attribute fills
        /// DriveType and VolumeName fills Name.
        /// </summary>
        internal void ReadXml(XmlReader reader) {
            PnPId = XmlHelper.ReadAttributeAsString(reader, "PnPId", string.Empty);
            Caption = XmlHelper.ReadAttributeAsString(reader, "Caption", String.Empty);

            Paired = XmlHelper.ReadAttributeAsBool(reader, "Paired", false);
            System = XmlHelper.ReadAttributeAsBool(reader, "System", false);
            DriveType = XmlHelper.ReadAttributeAsString(reader, "Type", string.Empty);
            SerialNumber = XmlHelper.ReadAttributeAsString(reader, "SerialNumber", string.Empty);
            Access = XmlHelper.ReadAttributeAsString(reader, "Access", string.Empty);
            Name = XmlHelper.ReadAttributeAsString(reader, "VolumeName", string.Empty);
            MountPoint = XmlHelper.ReadAttributeAsString(reader, "MountPoint", string.Empty);
        }

        public string PnPId {
            get;
            private set;
        }

        public string Caption {
            get;
            private set;
        }

        public string DriveType {
            get;
            private set;
        }

        public string SerialNumber {
            get;
            private set;
        }

        public string Access {
            get;
            private set;
        }

        public string Name {
            get;
            private set;
        }

        public string MountPoint {
            get;
            private set;
        }

        public bool Paired {
            get;
            private set;
        }

        public bool System {
            get;
            private set;
        }

        /// <summary>
        /// Returns an empty list when no DeviceList element is found.
        /// </summary>
        internal static List<Volume_COM> ReadXmlList(string xml) {
            List<Volume_COM> vList = new List<Volume_COM>();

            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, "DeviceList", out found)) {
                if (found) {
                    while (reader.Read()) {
                        if (reader.NodeType == XmlNodeType.Element)
                            using (XmlReader sub = reader.ReadSubtree()) {
                                // The first Read puts the subtree reader on the element itself, so
                                // its name can be checked and its attributes read; elements with
                                // any other name are skipped.
                                sub.Read();
                                if (sub.Name == "Device") {
                                    Volume_COM v = new Volume_COM(sub);
                                    vList.Add(v);
                                }
                            }
                    }
                }
            }

            return vList;
        }
    }


    [ComVisible(true)]
    public class VolumePNPPolicy_COM {
        VolumePnPRule m_rule;
        internal VolumePNPPolicy_COM(VolumePnPRule rule) {
            m_rule = rule;
        }

        public string RuleId {
            get {
                return m_rule.RuleId;
            }
        }

        public string RuleName {
            get {
                return m_rule.RuleName;
            }
        }

        public string PnPId {
            get {
                return m_rule.osDeviceID;
            }
        }

        /// <summary>
        /// Names the rule's access using VolumeAccessTags, the same names the volume setting writes
        /// to XML.
        /// </summary>
        public string Access {
            get {
                return TagList.Find(ScriptVolumeAccessValue.VolumeAccessTags, (int)m_rule.Access);
            }
        }
    }
}
