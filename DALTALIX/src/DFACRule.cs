/*
 * Holds one file-system access rule and converts it among three forms: application-control
 * settings, the rule XML used for storage, and the DFACFile entry handed to the filter driver.
 * Rules are built in one of four ways: with defaults, as a copy, from an AppControl, or by reading
 * XML. Rule XML is read with ReadXml/ReadAttributes/ReadSubNode, and policy XML with
 * ReadPolicyXml. AddXml writes a rule out, and ToFACFile produces the driver entry. The two XML
 * forms use different attribute names and different defaults, so a rule read from policy XML is
 * saved back in the rule form, not the policy form. Same compares two rules by content, and the
 * static tag tables turn numeric tags, scopes and device types into the names used in XML.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using DALTALIX.DriverIO.FileSystem;
using DALTALIX.Volumes;

namespace DALTALIX
{
    /// <summary>
    /// Ordering supplies the order data that AddOrderXml, ReadOrderAttributes and ReadOrderSubNode
    /// write and read, and every XML path handles it before the rule's own fields.
    /// </summary>
    public class DFACRule : Ordering, ICloneable
    {
        /// <summary>
        /// Only ReadPolicyXml uses this; rule XML stores the path under "Name" instead.
        /// </summary>
        public const string XML_PATH_NAME = "Path";

        public const string XML_DEVICE_NAME = "Device";

        /// <summary>
        /// These four action attributes are written and read through DFACActionTags, so XML holds
        /// the tag names rather than the raw numbers.
        /// </summary>
        public const string XML_READ_ACCESS_ACTION = "Read";
        public const string XML_WRITE_ACCESS_ACTION = "Write";
        public const string XML_EXECUTE_ACCESS_ACTION = "Execute";
        public const string XML_OTHER_ACCESS_ACTION = "Other";
        public const string XML_REPORT_MASK = "ReportMask";
        public const string XML_ENTRY_TYPE = "EntryType";
        public const string XML_ENTRY_FLAGS = "EntryFlags";
        public const string XML_DEVICE_TYPE = "DeviceType";

        /// <summary>
        /// AddXml derives Group from Tag through DFACRangeNames, but ReadAttributes never reads it
        /// back; only the "Tag" attribute restores the value.
        /// </summary>
        public const string XML_ATTR_TAG_GROUP = "Group"; // Tag group
        /// <summary>
        /// LockDirectory is stored under this name in rule XML, but ReadPolicyXml fills it from
        /// BlockRenames, where it defaults to true instead of false.
        /// </summary>
        public const string XML_ATTR_LOCK_DIRECTORY = "LockDirectory";
        public const string XML_ATTR_BLOCK_RENAME = "BlockRenames";

        // POLICY Tag
        public const int DFAC_POLICY_RULE = 0x200;
        /// <summary>
        /// Each tag family fills one 0x100 block, from the base constant to its _MAX; the _MAX
        /// values are the bounds used in SelfDefenseTagGroups and DFACRangeNames.
        /// </summary>
        public const int DFAC_POLICY_RULE_MAX = 0x2FF;
        // User mode DFAC rule (Internal)
        public const int DFAC_CSD_RULE = 0x300;
        public const int DFAC_AUTOPLAY_RULE = 0x301;
        public const int DFAC_CSD_SES_RULE = 0x302;
        public const int DFAC_CSD_FSFD_RULE = 0x303;
        public const int DFAC_CSD_DAC_RULE = 0x304;
        public const int DFAC_CSD_FW_RULE = 0x305;
        public const int DFAC_CSD_WIFI_RULE = 0x306;
        public const int DFAC_CSD_TDI_RULE = 0x307;
        public const int DFAC_VOLUME_RPT_RULE = 0x308;
        
        /// <summary>
        /// Store sub-bands sit at offsets 0x10, 0x20 and 0x30 inside a family, and the ZID,
        /// tool-unpack, user, command and ZESMAN families repeat this layout.
        /// </summary>
        public const int DFAC_SERVICE_STORE_RULE = 0x310;
        public const int DFAC_INTERFACE_STORE_RULE = 0x320;
        public const int DFAC_COMMON_STORE_RULE = 0x330;
        public const int DFAC_INTERNAL_RULE_MAX = 0x3FF;

        public const int DFAC_ZID_RULE = 0x400;   
        public const int DFAC_ZID_SERVICE_STORE_RULE = 0x410;
        public const int DFAC_ZID_INTERFACE_STORE_RULE = 0x420;
        public const int DFAC_ZID_RULE_MAX = 0x4FF;

        public const int DFAC_TOOL_RULE = 0x500;
        public const int DFAC_TOOL_FDE_PREREQ = 0x503;
        public const int DFAC_TOOL_CLEANUP = 0x504;
        public const int DFAC_TOOL_UNPACK_SERVICE_STORE = 0x510;
        public const int DFAC_TOOL_UNPACK_INTERFACE_STORE = 0x520;
        public const int DFAC_TOOL_UNPACK_COMMON_STORE = 0x530;
        public const int DFAC_TOOL_RULE_MAX = 0x5FF;

        public const int DFAC_USER_RULE = 0x600;
        public const int DFAC_USER_SERVICE_STORE_RULE = 0x610;
        public const int DFAC_USER_INTERFACE_STORE_RULE = 0x620;
        public const int DFAC_USER_COMMON_STORE_RULE = 0x630;
        public const int DFAC_USER_RULE_MAX = 0x6FF;

        public const int DFAC_COMMAND_RULE = 0x700;
        public const int DFAC_COMMAND_SERVICE_STORE_RULE = 0x710;
        public const int DFAC_COMMAND_INTERFACE_STORE_RULE = 0x720;
        public const int DFAC_COMMAND_COMMON_STORE_RULE = 0x730;
        public const int DFAC_COMMAND_RULE_MAX = 0x7FF;

        public const int DFAC_ZESMAN_RULE = 0x800;
        public const int DFAC_ZESMAN_SERVICE_STORE_RULE = 0x810;
        public const int DFAC_ZESMAN_INTERFACE_STORE_RULE = 0x820;
        public const int DFAC_ZESMAN_COMMON_STORE_RULE = 0x830;
        public const int DFAC_ZESMAN_RULE_MAX = 0x8FF;

        public const int DFAC_FILE_PROTECTION_RULE = 0x900;
        public const int DFAC_FILE_PROTECTION_RULE_MAX = 0x9FF;

        public const int DFAC_INSTALL_RULE = 0xA00;
        public const int DFAC_INSTALL_UPGRADE_RULE = 0xA01;
        public const int DFAC_INSTALL_RULE_MAX = 0xAFF;
        

        /// <summary>
        /// The defaults matter: MsgIdList must not be null, because AddXml reads Count and the copy
        /// constructor copies the list. Note that DeviceType starts at 0, not -1, so AddXml always
        /// writes a DeviceType for rules built here.
        /// </summary>
        public DFACRule()
        {
            this.Operation = RuleOperation.noop;

            DeviceName = null;
            Name = null;
            LockDirectory = false;

            ReadAccessAction = 1u;
            WriteAccessAction = 1u;
            ExecuteAccessAction = 1u;
            OtherAccessAction = 1u;
            
            Tag = 0;
            RuleId = string.Empty;
            RuleName = string.Empty;

            Context = 0;
            ReportMask = 0;
            EntryType = 0;
            EntryFlags = 0;
            
            DeviceType = 0;

            MsgIdList = new List<string>();
        }

        /// <summary>
        /// The copy lets base(rule) copy the order data first. MsgIdList gets a new list, so adding
        /// IDs to a clone leaves the source unchanged; the strings are shared, which works because
        /// strings cannot be changed.
        /// </summary>
        public DFACRule(DFACRule rule) : base(rule)
        {
            this.Operation = rule.Operation;

            DeviceName = rule.DeviceName;
            Name = rule.Name;
            ReadAccessAction = rule.ReadAccessAction;
            WriteAccessAction = rule.WriteAccessAction;
            ExecuteAccessAction = rule.ExecuteAccessAction;
            OtherAccessAction = rule.OtherAccessAction;
            Tag = rule.Tag;
            RuleId = rule.RuleId;
            RuleName = rule.RuleName;

            Context = rule.Context;
            ReportMask = rule.ReportMask;
            EntryFlags = rule.EntryFlags;
            EntryType = rule.EntryType;

            DeviceType = rule.DeviceType;

            MsgIdList = new List<string>(rule.MsgIdList);

            LockDirectory = rule.LockDirectory;
        }

        /// <summary>
        /// Turns an application-control entry into an app-control rule: add operation, ZESMAN tag,
        /// and a fixed RuleId and RuleName.
        /// </summary>
        public DFACRule(AppControl control)
            : base(control)
        {
            this.Operation = RuleOperation.add;

            bool containsWildCard;

            DeviceName = String.Empty;
            // Only a path with a colon gets a volume lookup; LoadVolumeInformation must run before
            // DosDeviceName is read. A path with no colon keeps DeviceName empty.
            if (control.Application.Contains(":"))
            {
                Volume vol = Volume.GetVolumeFromPath(control.Application);

                vol.LoadVolumeInformation();

                DeviceName = vol.DosDeviceName;
            }

            Name = control.Application;
            if (Name.Contains(":"))
            {
                // Everything up to and including the first colon is removed. For example,
                // "C:\Apps\x.exe" becomes Name "\Apps\x.exe", and the drive is carried only
                // through DeviceName.
                int colonPos = Name.IndexOf(":");
                Name = Name.Substring(colonPos + 1);
            }

            containsWildCard = false;
            // Any backslash left in the stripped name sets containsWildCard, so "\Apps\x.exe" sets
            // it but a bare "x.exe" does not. For ignoreWildCardFolderTree the check is skipped,
            // because that behavior gets EntryType 4 further down.
            if (control.Behavior != AppBehavior.ignoreWildCardFolderTree)
            {
                if (Name.Contains("\\"))
                {
                    containsWildCard = true;
                }
            }

            // Only AppBehavior.deny gives 2 for all four actions; every other behavior, including
            // ignoreWildCardFolderTree, gives 1.
            if (control.Behavior == AppBehavior.deny)
            {
                ReadAccessAction = 2u;
                WriteAccessAction = 2u;
                ExecuteAccessAction = 2u;
                OtherAccessAction = 2u;
            }
            else
            {
                ReadAccessAction = 1u;
                WriteAccessAction = 1u;
                ExecuteAccessAction = 1u;
                OtherAccessAction = 1u;
            }

            // Every rule built from AppControl shares this tag, RuleId and RuleName. Same does not
            // compare RuleId or RuleName, so two such rules are told apart only by their content
            // fields.
            Tag = DFAC_ZESMAN_RULE;
            RuleId = "1A803EDF4888403F8BF0756B1BCE9775";
            RuleName = "Application Control";
            Context = 0;
            ReportMask = 0;
            LockDirectory = false;
            EntryFlags = 1u;
            
            // The checks run in this order: ignoreWildCardFolderTree gives 4; otherwise a
            // backslash in the name gives 2; otherwise 1. For example, "C:\Apps\x.exe" with allow
            // behavior gives 2, and "x.exe" gives 1. FPPolicyScopeTags names these values subtree,
            // path and file.
            if (control.Behavior == AppBehavior.ignoreWildCardFolderTree)
            {
                EntryType = 4u; 
            }
            else if (containsWildCard)
            {
                EntryType = 2u;
            }
            else
            {
                EntryType = 1u;            
            }

            DeviceType = 0;

            MsgIdList = new List<string>(control.MsgIdList);
        }

        /// <summary>
        /// Clone goes through the copy constructor, so it inherits that constructor's list copying.
        /// It is virtual so a derived rule can return its own type.
        /// </summary>
        public virtual object Clone()
        {
            return new DFACRule(this);
        }

        /// <summary>
        /// DeviceName and Name are compared ignoring case, and MsgIdList through StringListHelper
        /// with the flag true. Operation, RuleId, RuleName, Context and the Ordering data are not
        /// compared, so an add and a noop for the same path count as the same rule.
        /// </summary>
        public bool Same(DFACRule rule)
        {
            // Context is not compared

            if (rule.Tag == this.Tag
                && rule.EntryFlags == this.EntryFlags
                && rule.EntryType == this.EntryType
                && rule.ReportMask == this.ReportMask
                && rule.ReadAccessAction == this.ReadAccessAction
                && rule.WriteAccessAction == this.WriteAccessAction
                && rule.ExecuteAccessAction == this.ExecuteAccessAction
                && rule.OtherAccessAction == this.OtherAccessAction
                && rule.LockDirectory == this.LockDirectory
                && rule.DeviceType == this.DeviceType
                && String.Compare(rule.DeviceName, this.DeviceName, true) == 0                 
                && String.Compare(rule.Name, this.Name, true) == 0
                && StringListHelper.Equals(rule.MsgIdList, this.MsgIdList, true))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Written and read as the "Op" attribute through RuleCommon.OpTagList; ReadAttributes
        /// falls back to 0 when it is missing.
        /// </summary>
        public RuleOperation Operation
        {
            get;
            set;
        }

        /// <summary>
        /// DOS Device Name
        /// </summary>
        public string DeviceName
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public bool LockDirectory
        {
            get;
            set;
        }

        public uint ReadAccessAction
        {
            get;
            set;
        }

        public uint WriteAccessAction
        {
            get;
            set;
        }

        public uint ExecuteAccessAction
        {
            get;
            set;
        }

        public uint OtherAccessAction
        {
            get;
            set;
        }

        public uint ReportMask
        {
            get;
            set;
        }

        public uint EntryType
        {
            get;
            set;
        }

        public uint EntryFlags
        {
            get;
            set;
        }

        /// <summary>
        /// The constructors set 0, while both XML readers default to -1 when the attribute is
        /// missing. AddXml writes the value unless it is -1, and in policy XML -1 is named "any".
        /// </summary>
        public int DeviceType
        {
            get;
            set;
        }

        public List<string> MsgIdList
        {
            get;
            set;
        }

        /// <summary>
        /// Context is left out of Same and written to XML only when it is nonzero. ToFACFile passes
        /// it on as ClientContext.
        /// </summary>
        public int Context
        {
            get;
            set;
        }

        /// <summary>
        /// The numeric tag lies in one of the family ranges above. AddXml writes it twice: as a raw
        /// int, and as a Group name taken from DFACRangeNames.
        /// </summary>
        public int Tag
        {
            get;
            set;
        }

        public string RuleName
        {
            get;
            set;
        }

        public string RuleId
        {
            get;
            set;
        }
     
        /// <summary>
        /// Copies only the fields the driver entry carries. Operation, LockDirectory, RuleId,
        /// RuleName and MsgIdList are dropped. Context and Tag are cast from int to uint, so a
        /// negative value would wrap, for example -1 to 0xFFFFFFFF.
        /// </summary>
        public DFACFile ToFACFile()
        {
            DFACFile entry = new DFACFile();

            entry.DeviceName = DeviceName;
 
            entry.ClientContext = (uint)Context;
            entry.GroupTag = (uint)Tag;
            entry.EntryFlags = EntryFlags;
            entry.EntryType = EntryType;
            entry.ReportMask = ReportMask;

            entry.DeviceType = DeviceType;

            entry.Name = Name;
            entry.ReadAccessAction = ReadAccessAction;
            entry.WriteAccessAction = WriteAccessAction;
            entry.ExecuteAccessAction = ExecuteAccessAction;
            entry.OtherAccessAction = OtherAccessAction;
            
            return entry;
        }

        /// <summary>
        /// Writes a "Rule" element with the order data first, then the rule's attributes. Optional
        /// attributes are left out when they equal the defaults ReadAttributes would use anyway
        /// (Context, ReportMask, EntryFlags and EntryType at 0, DeviceType at -1, DeviceName
        /// empty), so reading the rule back gives the same values. A null DeviceName is left out
        /// too and comes back as an empty string.
        /// </summary>
        public virtual XmlNode AddXml(XmlNode parentNode)
        {
            XmlNode node = XmlHelper.AddElement("Rule", null, parentNode, null);

            AddOrderXml(node);
            
            XmlHelper.AddAttributeAsTag(RuleCommon.OpTagList, "Op", (int)this.Operation, node);
            XmlHelper.AddAttribute<string>("Name", Name, node);

            if (!String.IsNullOrEmpty(DeviceName))
            {
                XmlHelper.AddAttribute<string>(XML_DEVICE_NAME, DeviceName, node);
            }

            XmlHelper.AddAttributeAsInt("Tag", Tag, node);
            XmlHelper.AddAttribute<string>("RuleID", RuleId, node);
            XmlHelper.AddAttribute<string>("RuleName", RuleName, node);

            // Group is derived only for reading by eye; changing it in XML has no effect on load.
            XmlHelper.AddAttributeAsRangeTag(DFACRangeNames, XML_ATTR_TAG_GROUP, Tag, node);
            
            XmlHelper.AddAttributeAsBool(XML_ATTR_LOCK_DIRECTORY, LockDirectory, node);
            XmlHelper.AddAttributeAsTag(DriverIO.FileSystem.CONST.DFACActionTags, XML_READ_ACCESS_ACTION, (int)ReadAccessAction, node);
            XmlHelper.AddAttributeAsTag(DriverIO.FileSystem.CONST.DFACActionTags, XML_WRITE_ACCESS_ACTION, (int)WriteAccessAction, node);
            XmlHelper.AddAttributeAsTag(DriverIO.FileSystem.CONST.DFACActionTags, XML_EXECUTE_ACCESS_ACTION, (int)ExecuteAccessAction, node);
            XmlHelper.AddAttributeAsTag(DriverIO.FileSystem.CONST.DFACActionTags, XML_OTHER_ACCESS_ACTION, (int)OtherAccessAction, node);
            
            if (Context != 0)
            {
                XmlHelper.AddAttributeAsInt("Context", Context, node);
            }

            if (ReportMask != 0)
            {
                XmlHelper.AddAttributeAsInt(XML_REPORT_MASK, (int)ReportMask, node);
            }

            if (EntryFlags != 0)
            {
                XmlHelper.AddAttributeAsInt(XML_ENTRY_FLAGS, (int)EntryFlags, node);
            }

            if (EntryType != 0)
            {
                XmlHelper.AddAttributeAsTag(DriverIO.FileSystem.CONST.DFACEntryTypeTags, XML_ENTRY_TYPE, (int)EntryType, node);
            }

            // Only -1 is skipped, so the default 0 from the constructors is still written through
            // DeviceTypeTags.
            if (DeviceType != -1)
            {
                XmlHelper.AddAttributeAsTag(DriverIO.FileSystem.CONST.DeviceTypeTags, XML_DEVICE_TYPE, DeviceType, node);
            }

            // Written only when the list is non-empty; when MsgIdList is missing on read, the list
            // from the constructor stays empty.
            if (MsgIdList.Count > 0)
            {
                XmlHelper.AddIDRefList("MsgIdList", MsgIdList, node);
            }
            return node;
        }

        /// <summary>
        /// The attributes must be read first, while the reader still sits on the Rule start
        /// element; once the subtree is walked, they can no longer be reached. Each child element
        /// goes to ReadSubNode, and any element it does not claim is skipped by opening and
        /// disposing a subtree over it.
        /// </summary>
        public virtual void ReadXml(XmlReader reader)
        {
            ReadOrderAttributes(reader);
            ReadAttributes(reader);
            using (XmlReader innerReader = reader.ReadSubtree())
            {
                innerReader.Read(); // Skip the start node itself

                while (innerReader.Read())
                {
                    if (innerReader.NodeType == XmlNodeType.Element)
                    {
                        // Skipping through a disposed subtree moves past all of that element's
                        // descendants, so their nested elements are not offered to ReadSubNode as
                        // if they were top-level children.
                        if (!ReadSubNode(innerReader))
                        {
                            using (XmlReader builtinReader = innerReader.ReadSubtree())
                            {
                                builtinReader.Read();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The Ordering child elements are tried first, then MsgIdList. Returning false tells
        /// ReadXml to skip the element, and a derived class can override this to claim its own
        /// children.
        /// </summary>
        protected virtual bool ReadSubNode(XmlReader innerReader)
        {
            if (base.ReadOrderSubNode(innerReader))
            {
                return true;
            }

            if (innerReader.Name == "MsgIdList")
            {
                MsgIdList = XmlHelper.ReadIDRefList(innerReader);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each missing attribute falls back to the default shown: actions 1, Tag and Context 0,
        /// DeviceType -1. These match what AddXml leaves out, except the actions, which AddXml
        /// always writes.
        /// </summary>
        protected virtual void ReadAttributes(XmlReader reader)
        {
            this.Operation = (RuleOperation)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.OpTagList, "Op", 0);
            Name = XmlHelper.ReadAttributeAsString(reader, "Name", String.Empty);

            DeviceName = XmlHelper.ReadAttributeAsString(reader, XML_DEVICE_NAME, String.Empty);

            LockDirectory = XmlHelper.ReadAttributeAsBool(reader, XML_ATTR_LOCK_DIRECTORY, false);

            ReadAccessAction = (uint)XmlHelper.ReadAttributeAsTag(reader, DriverIO.FileSystem.CONST.DFACActionTags, XML_READ_ACCESS_ACTION, 1);
            WriteAccessAction = (uint)XmlHelper.ReadAttributeAsTag(reader, DriverIO.FileSystem.CONST.DFACActionTags, XML_WRITE_ACCESS_ACTION, 1);
            ExecuteAccessAction = (uint)XmlHelper.ReadAttributeAsTag(reader, DriverIO.FileSystem.CONST.DFACActionTags, XML_EXECUTE_ACCESS_ACTION, 1);
            OtherAccessAction = (uint)XmlHelper.ReadAttributeAsTag(reader, DriverIO.FileSystem.CONST.DFACActionTags, XML_OTHER_ACCESS_ACTION, 1);

            
            Tag = XmlHelper.ReadAttributeAsInt(reader, "Tag", 0);
            RuleId = XmlHelper.ReadAttributeAsString(reader, "RuleID", String.Empty); 

            RuleName = XmlHelper.ReadAttributeAsString(reader, "RuleName", String.Empty);         
            Context = XmlHelper.ReadAttributeAsInt(reader, "Context", 0);
            ReportMask = (uint)XmlHelper.ReadAttributeAsInt(reader, XML_REPORT_MASK, 0);
            EntryFlags = (uint)XmlHelper.ReadAttributeAsInt(reader, XML_ENTRY_FLAGS, 0);
            EntryType = (uint)XmlHelper.ReadAttributeAsTag(reader, DriverIO.FileSystem.CONST.DFACEntryTypeTags, XML_ENTRY_TYPE, 0);
            DeviceType = XmlHelper.ReadAttributeAsTag(reader, DriverIO.FileSystem.CONST.DeviceTypeTags, XML_DEVICE_TYPE, -1);
        }


        /// <summary>
        /// Writes one wrapper element named elemName and adds each rule beneath it in list order;
        /// an empty list gives an empty wrapper.
        /// </summary>
        public static XmlNode AddXml(List<DFACRule> list, string elemName, XmlNode parentNode)
        {
            XmlNode rulesNode = XmlHelper.AddElement(elemName, null, parentNode, null);
            foreach (DFACRule rule in list)
            {
                rule.AddXml(rulesNode);
            }
            return rulesNode;
        }

        /// <summary>
        /// Appends the rules read from each "Rule" child to the list, without clearing anything the
        /// list already holds. Other child elements are skipped.
        /// </summary>
        public static void ReadXml(XmlReader reader, List<DFACRule> list)
        {
            using (XmlReader listReader = reader.ReadSubtree())
            {
                listReader.Read(); // skip the start node itself
                while (listReader.Read())
                {
                    if (listReader.NodeType == XmlNodeType.Element)
                    {
                        if (listReader.Name == "Rule")
                        {
                            using (XmlReader ruleReader = reader.ReadSubtree())
                            {
                                ruleReader.Read();

                                DFACRule rule = new DFACRule();
                                rule.ReadXml(listReader);
                                list.Add(rule);
                            }
                        }
                        else
                        {
                            using (XmlReader tmpReader = reader.ReadSubtree())
                            {
                                tmpReader.Read();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When FindElement does not find elemName, the list is left unchanged and no error is
        /// raised.
        /// </summary>
        public static void ReadXml(string xml, string elemName, List<DFACRule> list)
        {
            bool elemFound;
            using (XmlReader coreReader = XmlHelper.FindElement(xml, elemName, out elemFound))
            {
                if (elemFound)
                {
                    ReadXml(coreReader, list);
                }
            }
        }
        
        /// <summary>
        /// Fills a rule from one policy "Protect" element. Its defaults differ from ReadAttributes:
        /// the actions default to 2, LockDirectory to true, and the scope to 4. Tag, RuleId,
        /// RuleName and Context are not read, so they keep their constructor values.
        /// </summary>
        public void ReadPolicyXml(XmlReader reader, PolicyName pn, List<EnvironmentMacro> macroList)
        {
            this.Operation = RuleOperation.add;
            this.PN = pn;

            LockDirectory = XmlHelper.ReadAttributeAsBool(reader, XML_ATTR_BLOCK_RENAME, true);
            ReadAccessAction = (uint)XmlHelper.ReadAttributeAsTag(reader, DriverIO.FileSystem.CONST.DFACActionTags, XML_READ_ACCESS_ACTION, 2);
            WriteAccessAction = (uint)XmlHelper.ReadAttributeAsTag(reader, DriverIO.FileSystem.CONST.DFACActionTags, XML_WRITE_ACCESS_ACTION, 2);
            ExecuteAccessAction = (uint)XmlHelper.ReadAttributeAsTag(reader, DriverIO.FileSystem.CONST.DFACActionTags, XML_EXECUTE_ACCESS_ACTION, 2);
            OtherAccessAction = (uint)XmlHelper.ReadAttributeAsTag(reader, DriverIO.FileSystem.CONST.DFACActionTags, XML_OTHER_ACCESS_ACTION, 2);

            // Scope is parsed with FPPolicyScopeTags. For example, "directory" gives 3, and a
            // missing Scope gives 4 (subtree).
            EntryType = (uint)XmlHelper.ReadAttributeAsTag(reader, FPPolicyScopeTags, "Scope", 4);
            // A missing or true "Presist" sets EntryFlags to 1; false leaves it at the constructor
            // value 0.
            if (XmlHelper.ReadAttributeAsBool(reader, "Presist", true))
                EntryFlags = 1u;

            string devicePath = XmlHelper.ReadAttributeAsString(reader, XML_PATH_NAME, String.Empty);
            // Macros are expanded for every scope except 1 (file). For example, a path with
            // Scope="file" is stored exactly as written, while the same path with Scope="subtree"
            // goes through EnvironmentMacro.ExpandMacro.
            if (EntryType != 1u)
            {
                Name = EnvironmentMacro.ExpandMacro(devicePath, macroList, true);
            }
            else
            {
                Name = devicePath;
            }

            // Uses the policy device-type names, not DeviceTypeTags, so "any" or a missing
            // attribute gives -1.
            DeviceType = XmlHelper.ReadAttributeAsTag(reader, FPPolicyDeviceTypeTags, XML_DEVICE_TYPE, -1);
        }

        /// <summary>
        /// Reads from the reader's current position to the end. Each element is opened as a
        /// subtree, and disposing it moves the outer reader past that element. Only elements named
        /// "Protect" become rules; all others are passed over.
        /// </summary>
        public static void ReadPolicyXml(XmlReader reader, PolicyName pn, List<EnvironmentMacro> macroList, List<DFACRule> list)
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    using (XmlReader innerReader = reader.ReadSubtree())
                    {
                        innerReader.Read();
                        if (innerReader.Name == "Protect")
                        {
                            DFACRule rule = new DFACRule();
                            rule.ReadPolicyXml(innerReader, pn, macroList);
                            list.Add(rule);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds "ProtectionList" in the policy text and appends one rule for each Protect element.
        /// When the element is absent, the list is left unchanged.
        /// </summary>
        public static void ReadPolicy(string xml, PolicyName pn, List<EnvironmentMacro> macroList, List<DFACRule> list)
        {
            bool elemFound;
            using (XmlReader reader = XmlHelper.FindElement(xml, "ProtectionList", out elemFound))
            {
                if (elemFound)
                {
                    ReadPolicyXml(reader, pn, macroList, list);
                }
            }
        }

        /// <summary>
        /// Pairs each family's upper bound with a display name, except File Protection and Install,
        /// which are paired with their base constants.
        /// </summary>
        public static TagList[] SelfDefenseTagGroups = 
        { 
            new TagList(DFAC_INTERNAL_RULE_MAX, "Agent"),
            new TagList(DFAC_ZID_RULE_MAX, "Interface"),
            new TagList(DFAC_TOOL_RULE_MAX, "Tools"),
            new TagList(DFAC_USER_RULE_MAX, "User Process"),
            new TagList(DFAC_COMMAND_RULE_MAX, "Command Process"),
            new TagList(DFAC_ZESMAN_RULE_MAX, "DALTALIXMan"),
            new TagList(DFAC_FILE_PROTECTION_RULE, "File Protection"),
            new TagList(DFAC_INSTALL_RULE, "Install")
        };

        /// <summary>
        /// Maps a low and high tag bound to a display name; AddXml uses it to fill the Group
        /// attribute from Tag. For example, an app-control rule's Tag 0x800 falls in the range that
        /// starts at DFAC_ZESMAN_RULE.
        /// </summary>
        public static TagRangeList[] DFACRangeNames = 
        {
            new TagRangeList(0x000, 0x0FF, "Driver"),
            new TagRangeList(0x100, 0x1FF, "Driver Test"),
            new TagRangeList(DFAC_POLICY_RULE, DFAC_POLICY_RULE_MAX, "Policy"),
            
            new TagRangeList(DFAC_CSD_RULE, DFAC_CSD_RULE, "CSD"),
            new TagRangeList(DFAC_AUTOPLAY_RULE, DFAC_AUTOPLAY_RULE, "AutoPlay"),
            new TagRangeList(0x302, 0x307, "CSD (Driver)"),
            new TagRangeList(DFAC_VOLUME_RPT_RULE, DFAC_VOLUME_RPT_RULE, "Volume Report"),
            new TagRangeList(0x309, 0x30F, "Internal"),
            new TagRangeList(DFAC_SERVICE_STORE_RULE, 0x31F, "Service Store"),
            new TagRangeList(DFAC_INTERFACE_STORE_RULE, 0x32F, "ZID Store"),
            new TagRangeList(DFAC_COMMON_STORE_RULE, 0x33F, "Common Store"),
            new TagRangeList(0x340, DFAC_INTERNAL_RULE_MAX, "Internal"),

            new TagRangeList(DFAC_ZID_RULE, 0x40F, "ZID Internal"),
            new TagRangeList(0x410, 0x41F, "ZID Interface Store"),
            new TagRangeList(0x420, 0x42F, "ZID Interface Store"),
            new TagRangeList(0x430, DFAC_ZID_RULE_MAX, "ZID Internal"),
            
            new TagRangeList(DFAC_TOOL_RULE, 0x502, "ZESM Tools"),
            new TagRangeList(0x503, 0x503, "FDE Pre-req Checker"),
            new TagRangeList(0x504, 0x504, "Cleanup Tool"),
            new TagRangeList(0x505, 0x50F, "Unpack"),
            new TagRangeList(DFAC_TOOL_UNPACK_SERVICE_STORE, 0x51F, "Unpack Service Store"),
            new TagRangeList(DFAC_TOOL_UNPACK_INTERFACE_STORE, 0x52F, "Unpack Interface Store"),
            new TagRangeList(DFAC_TOOL_UNPACK_COMMON_STORE, 0x53F, "Unpack Common Store"),
            new TagRangeList(0x531, DFAC_TOOL_RULE_MAX, "ZESM Tools"),

            new TagRangeList(DFAC_USER_RULE, 0x60F, "User Process"),
            new TagRangeList(DFAC_USER_SERVICE_STORE_RULE, 0x61F, "User Service Store"),
            new TagRangeList(DFAC_USER_INTERFACE_STORE_RULE, 0x62F, "User Interface Store"),
            new TagRangeList(DFAC_USER_COMMON_STORE_RULE, 0x63F, "User Common Store"),
            new TagRangeList(0x640, 0x6FF, "User Process"),

            new TagRangeList(DFAC_COMMAND_RULE, 0x70F, "Command Process"),
            new TagRangeList(DFAC_COMMAND_SERVICE_STORE_RULE, 0x71F, "Command Service Store"),
            new TagRangeList(DFAC_COMMAND_INTERFACE_STORE_RULE, 0x72F, "Command Interface Store"),
            new TagRangeList(DFAC_COMMAND_COMMON_STORE_RULE, 0x73F, "Command Common Store"),
            new TagRangeList(0x740, DFAC_COMMAND_RULE_MAX, "Command Process"),

            new TagRangeList(DFAC_ZESMAN_RULE, 0x80F, "ZESMAN Service Store"),
            new TagRangeList(0x810, 0x81F, "ZESMAN Service Store"),
            new TagRangeList(DFAC_ZESMAN_INTERFACE_STORE_RULE, 0x82F, "ZESMAN Interface Store"),
            new TagRangeList(0x830, 0x83F, "DALTALIXMan Common Store"),
            new TagRangeList(0x840, DFAC_ZESMAN_RULE_MAX, "ZESM Tools"),
            
            new TagRangeList(0x900, 0x9FF, "File Protection"),

            new TagRangeList(DFAC_INSTALL_RULE, DFAC_INSTALL_RULE, "Install"),
            new TagRangeList(DFAC_INSTALL_UPGRADE_RULE, DFAC_INSTALL_UPGRADE_RULE, "Upgrade"),
            new TagRangeList(0xA02, 0xAFF, "Install")
        };

        /// <summary>
        /// Scope names for policy XML, read into EntryType. Value 1 ("file") is the one scope that
        /// skips macro expansion, and 4 ("subtree") is the value used when Scope is missing.
        /// </summary>
        public static TagList[] FPPolicyScopeTags = 
        {
            new TagList(0, "Invalid"),
            new TagList(1, "file"),
            new TagList(2, "path"),
            new TagList(3, "directory"),
            new TagList(4, "subtree")
        };

        /// <summary>
        /// Device-type names used only in policy XML. -1 ("any") is the default, and the entries
        /// are not in numeric order.
        /// </summary>
        public static TagList[] FPPolicyDeviceTypeTags = 
        {
            new TagList(-1, "any"),
            new TagList(2, "optical"),
            new TagList(1, "fixed"),
            new TagList(3, "removable"),
            new TagList(4, "floppy")
        };
    }
}
