/*
 * Keeps a file access rule that is tied to a process, adding to the DFACRule fields where the
 * process is loaded from (scope, device type, device name, path) and an optional process id. Rules
 * are written as the base rule element plus a "Process" child, and that child is read back through
 * the ReadSubNode override. Rules can also be built from a policy "ProcessList", where each
 * "Process" element gives access actions, load settings and an optional target path. A process
 * entry with no target is copied once for each rule in a protection list. ToFAC_ACL_File flattens
 * a rule into a new DFACProcess object.
 */
using System.Collections.Generic;
using DALTALIX.DriverIO.FileSystem;
using System.Xml;
namespace DALTALIX
{
    public class DFAC_Process_Rule : DFACRule
    {
        /// <summary>
        /// Starts with no process id filter (0) and empty device and path strings, which AddXml
        /// leaves out. ProcessLoadDeviceType starts at 0 and is written by AddXml, because AddXml
        /// skips only -1.
        /// </summary>
        public DFAC_Process_Rule()
            : base()
        {
            ProcessLoadType = (uint)FileProtectionPolicyScope.SingleDevice;
            ProcessId = 0;
            ProcessLoadDeviceType = 0;
            ProcessLoadDevice = string.Empty;
            ProcessLoadPath = string.Empty;
        }

        /// <summary>
        /// The base copy constructor copies the DFACRule fields, then the five process fields are
        /// copied here. Strings are immutable, so sharing the references still gives an independent
        /// copy.
        /// </summary>
        public DFAC_Process_Rule(DFAC_Process_Rule rule)
            : base(rule)
        {
            ProcessLoadType = rule.ProcessLoadType;
            ProcessId = rule.ProcessId;
            ProcessLoadDeviceType = rule.ProcessLoadDeviceType;
            ProcessLoadDevice = rule.ProcessLoadDevice;
            ProcessLoadPath = rule.ProcessLoadPath;
        }

        /// <summary>
        /// Returns a real DFAC_Process_Rule, so ReadProcessPolicyXml can cast the result back when
        /// it fans one rule out over the protection list.
        /// </summary>
        public override object Clone()
        {
            return new DFAC_Process_Rule(this);
        }

        /// <summary>
        /// Process load type, scope of the process when loaded. 
        /// 2) FPEntryTypePrefix, 3) FPEntryTypeSubnet, 4) FPEntryTypeGeneric/FPEntryTypeAll.
        /// </summary>
        public uint ProcessLoadType { get; set; }

        /// <summary>
        /// The process id of the process to be matched.
        /// To add a file protection rule to a specific process.
        /// 0 means no process id is specified. 
        /// </summary>
        public int ProcessId { get; set; }

        /// <summary>
        /// ReadSubNode and ReadProcessXml use -1 when the attribute is missing, and AddXml does not
        /// write -1.
        /// </summary>
        public int ProcessLoadDeviceType { get; set; }

        public string ProcessLoadDevice { get; set; }

        public string ProcessLoadPath { get; set; }

        /// <summary>
        /// Builds a new DFACProcess on every call, so later edits to this rule do not reach objects
        /// already returned. Context and Tag are cast to uint, and ProcessLoadType goes into the
        /// field named ProcessLoadPathType.
        /// </summary>
        public DFACProcess ToFAC_ACL_File()
        {
            DFACProcess acl = new DFACProcess();
            acl.DeviceName = DeviceName;
            acl.ClientContext = (uint)Context;
            acl.GroupTag = (uint)Tag;
            acl.EntryFlags = EntryFlags;
            acl.EntryType = EntryType;
            acl.ReportMask = ReportMask;
            acl.DeviceType = DeviceType;
            acl.Name = Name;
            acl.ReadAccessAction = ReadAccessAction;
            acl.WriteAccessAction = WriteAccessAction;
            acl.ExecuteAccessAction = ExecuteAccessAction;
            acl.OtherAccessAction = OtherAccessAction;

            acl.ProcessId = ProcessId;
            acl.ProcessLoadDeviceType = ProcessLoadDeviceType;
            acl.ProcessLoadDevice = ProcessLoadDevice;
            acl.ProcessLoadPathType = ProcessLoadType;
            acl.ProcessLoadPath = ProcessLoadPath;
            return acl;
        }

        /// <summary>
        /// The base writes the rule element, and the "Process" child is added under the node it
        /// returns. An attribute is written only when it differs from the default ReadSubNode uses
        /// for a missing one (0 for scope and PID, -1 for device type, empty for strings). Reading
        /// the element back with those defaults therefore gives the same values.
        /// </summary>
        public override XmlNode AddXml(XmlNode parentNode)
        {
            XmlNode node = base.AddXml(parentNode);

            XmlNode process = XmlHelper.AddElement("Process", null, node, null);

            if (ProcessLoadType != 0)
            {
                // The scope is written through the DFACEntryTypeTags table, the same table
                // ReadSubNode reads it with.
                XmlHelper.AddAttributeAsTag(DALTALIX.DriverIO.FileSystem.CONST.DFACEntryTypeTags, XML_ENTRY_TYPE, (int)ProcessLoadType, process);
            }
            if (ProcessId != 0)
            {
                XmlHelper.AddAttributeAsInt("PID", ProcessId, process);
            }
            if (ProcessLoadDeviceType != -1)
            {
                XmlHelper.AddAttributeAsTag(DALTALIX.DriverIO.FileSystem.CONST.DeviceTypeTags, XML_DEVICE_TYPE, ProcessLoadDeviceType, process);
            }
            if (!string.IsNullOrEmpty(ProcessLoadDevice))
            {
                XmlHelper.AddAttribute(XML_DEVICE_NAME, ProcessLoadDevice, process);
            }
            if (!string.IsNullOrEmpty(ProcessLoadPath))
            {
                XmlHelper.AddAttribute(XML_PATH_NAME, ProcessLoadPath, process);
            }
            return node;
        }

        /// <summary>
        /// Only the base attributes are read here, because the process settings live on the child
        /// "Process" element and not on the rule element.
        /// </summary>
        protected override void ReadAttributes(XmlReader reader)
        {
            base.ReadAttributes(reader);
        }
        /// <summary>
        /// Called for child elements of a rule, and the base gets the first chance to claim the
        /// element. A "Process" element sets all five process fields, so an attribute missing from
        /// it resets that field to its default.
        /// </summary>
        protected override bool ReadSubNode(XmlReader reader)
        {
            if (base.ReadSubNode(reader) == true)
            {
                return true;
            }
            else if (reader.Name == "Process")
            {
                ProcessLoadType = (uint)(XmlHelper.ReadAttributeAsTag(reader, DALTALIX.DriverIO.FileSystem.CONST.DFACEntryTypeTags, XML_ENTRY_TYPE, 0));
                ProcessId = XmlHelper.ReadAttributeAsInt(reader, "PID", 0);
                ProcessLoadDeviceType = XmlHelper.ReadAttributeAsTag(reader, DALTALIX.DriverIO.FileSystem.CONST.DeviceTypeTags, XML_DEVICE_TYPE, -1);
                ProcessLoadDevice = XmlHelper.ReadAttributeAsString(reader, XML_DEVICE_NAME, string.Empty);
                ProcessLoadPath = XmlHelper.ReadAttributeAsString(reader, XML_PATH_NAME, string.Empty);

                // Opening and disposing a subtree reader over the "Process" element moves the
                // outer reader to the end of that element, so nothing nested inside it is read as
                // a rule child.
                using (XmlReader reader2 = reader.ReadSubtree())
                {
                    reader2.Read(); // skip begin element
                }
            }
            return false;
        }

        /// <summary>
        /// Writes an elemName wrapper with one rule element per item, in list order. An empty list
        /// gives an empty wrapper.
        /// </summary>
        public static XmlNode AddXml(List<DFAC_Process_Rule> list, string elemName, XmlNode parentNode)
        {
            XmlNode node = XmlHelper.AddElement(elemName, null, parentNode, null);

            foreach (DFAC_Process_Rule rule in list)
            {
                rule.AddXml(node);
            }
            return node;
        }

        /// <summary>
        /// Expects the reader to be on the wrapper element. A rule is built from each "Rule" child
        /// and added to the end of the list, so existing entries stay.
        /// </summary>
        public static void ReadXml(XmlReader reader, List<DFAC_Process_Rule> list)
        {
            using (XmlReader subReader = reader.ReadSubtree())
            {
                subReader.Read(); //skip parent element
                while (subReader.Read())
                {
                    if (subReader.NodeType == XmlNodeType.Element)
                    {
                        if (subReader.Name == "Rule")
                        {
                            using (XmlReader subReader2 = subReader.ReadSubtree())
                            {
                                subReader2.Read(); //skip element
                                DFAC_Process_Rule rule = new DFAC_Process_Rule();
                                rule.ReadXml(subReader);
                                list.Add(rule);
                            }
                        }
                        else
                        {
                            // An element that is not a rule is consumed as a whole subtree, so its
                            // children are never mistaken for rules.
                            using (XmlReader subReader2 = subReader.ReadSubtree())
                            {
                                subReader2.Read(); //skip element
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// If elemName is not in the XML, the list is left unchanged.
        /// </summary>
        public static void ReadXml(string xml, string elemName, List<DFAC_Process_Rule> list)
        {
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, elemName, out found))
            {
                if (found == true)
                {
                    ReadXml(reader, list);
                }
            }
        }

        /// <summary>
        /// Fills this rule from one policy "Process" element and marks it as an add. Each missing
        /// access action defaults to Deny. Paths are macro-expanded unless their scope is
        /// SingleDevice, where the path is kept literally.
        /// </summary>
        public void ReadProcessXml(XmlReader reader, PolicyName pn, List<EnvironmentMacro> macroList)
        {
            this.Operation = RuleOperation.add;
            PN = pn;
            ReadAccessAction = (uint)reader.ReadAttributeAsTag(DALTALIX.DriverIO.FileSystem.CONST.DFACActionTags, DFACRule.XML_READ_ACCESS_ACTION, (int)FileProtectionAction.Deny);
            WriteAccessAction = (uint)reader.ReadAttributeAsTag(DALTALIX.DriverIO.FileSystem.CONST.DFACActionTags, DFACRule.XML_WRITE_ACCESS_ACTION, (int)FileProtectionAction.Deny);
            ExecuteAccessAction = (uint)reader.ReadAttributeAsTag(DALTALIX.DriverIO.FileSystem.CONST.DFACActionTags, DFACRule.XML_EXECUTE_ACCESS_ACTION, (int)FileProtectionAction.Deny);
            OtherAccessAction = (uint)reader.ReadAttributeAsTag(DALTALIX.DriverIO.FileSystem.CONST.DFACActionTags, DFACRule.XML_OTHER_ACCESS_ACTION, (int)FileProtectionAction.Deny);

            // "Presist" defaults to true. When it is true, EntryFlags is replaced by the persist
            // flag rather than combined with it. When it is false, EntryFlags keeps its
            // constructed value.
            if (reader.ReadAttributeAsBool("Presist", true) == true)
            {
                EntryFlags = (uint)DFACEntryFlags.FLAG_FPEntryPersist;
            }

            // A missing LoadScope falls back to the raw value 4, and that value takes the
            // macro-expansion branch below.
            ProcessLoadType = (uint)reader.ReadAttributeAsTag(FPPolicyScopeTags, "LoadScope", 4);

            string path = reader.ReadAttributeAsString("LoadPath", string.Empty);
            if (ProcessLoadType != (uint)FileProtectionPolicyScope.SingleDevice)
            {
                ProcessLoadPath = EnvironmentMacro.ExpandMacro(path, macroList, true);
            }
            else
            {
                ProcessLoadPath = path;
            }
            ProcessLoadDeviceType = reader.ReadAttributeAsTag(FPPolicyDeviceTypeTags, "LoadDeviceType", -1);

            // When the path attribute is missing, Name and DeviceType are not set here.
            // ReadProcessPolicyXml then fans the rule out if Name is null or empty.
            EntryType = (uint)reader.ReadAttributeAsTag(FPPolicyScopeTags, "Scope", 4);
            path = reader.ReadAttributeAsString(XML_PATH_NAME, string.Empty);
            if (!string.IsNullOrEmpty(path))
            {
                if (EntryType != (uint)FileProtectionPolicyScope.SingleDevice)
                {
                    Name = EnvironmentMacro.ExpandMacro(path, macroList, true);
                }
                else
                {
                    Name = path;
                }
                DeviceType = reader.ReadAttributeAsTag(FPPolicyDeviceTypeTags, XML_DEVICE_TYPE, -1);
            }
        }

        /// <summary>
        /// Reads elements until the reader ends, and only "Process" elements become rules. For
        /// example, a "Process" element with no path and a protection list of 3 rules adds 3
        /// copies, each taking Name, EntryType and DeviceType from one protection rule. With an
        /// empty protection list, it adds none.
        /// </summary>
        public static void ReadProcessPolicyXml(XmlReader reader, PolicyName pn, List<EnvironmentMacro> macroList, List<DFACRule> protectionList, List<DFAC_Process_Rule> list)
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    using (XmlReader reader2 = reader.ReadSubtree())
                    {
                        reader2.Read();
                        string name = reader2.Name;
                        if (name == "Process")
                        {
                            DFAC_Process_Rule rule = new DFAC_Process_Rule();
                            rule.ReadProcessXml(reader2, pn, macroList);

                            if (string.IsNullOrEmpty(rule.Name))
                            {
                                foreach (DFACRule protect in protectionList)
                                {
                                    // A clone is made per entry so that each added rule can have
                                    // its own target without changing the others.
                                    DFAC_Process_Rule newRule = (DFAC_Process_Rule)rule.Clone();
                                    newRule.Name = protect.Name;
                                    newRule.EntryType = protect.EntryType;
                                    newRule.DeviceType = protect.DeviceType;
                                    list.Add(newRule);
                                }
                            }
                            else
                            {
                                list.Add(rule);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds "ProcessList" in the XML. If it is absent, the list is unchanged. Otherwise new
        /// rules are added to the end of it.
        /// </summary>
        public static void ReadProcessPolicy(string xml, PolicyName pn, List<EnvironmentMacro> macroList, List<DFACRule> protectionList, List<DFAC_Process_Rule> list)
        {
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, "ProcessList", out found))
            {
                if (found == true)
                {
                    ReadProcessPolicyXml(reader, pn, macroList, protectionList, list);
                }
            }
        }
    }
}
