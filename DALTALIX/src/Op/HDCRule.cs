/*
 * Describes device plug-and-play rules, writes them as Policy elements and reads them back,
 * compares single rules and whole lists, and sends a list out as an operation request event. A
 * transfer document keeps pending rules in an encrypted store: AddToTransferDoc reads it, appends
 * new rules and rewrites it under one static lock, and ClearStore deletes it. RuleMapItem holds
 * data keyed by a tag and a client context.
 */
using System;
using System.Collections.Generic;
using DALTALIX.Op;
using DALTALIX.Log;
using System.Xml;
using DALTALIX.Event;
using DALTALIX.Advanced;
using DALTALIX.Store;
using DALTALIX.UpgradeLog;

namespace DALTALIX.Op
{
    public class RuleMapItem
    {
        public object Data { get; set; }
        public int Tag { get; set; }
		public int ClientContext { get; set; }
		
        /// <summary>
        /// Joins tag and context with ';', so Key(5, 2) gives "5;2".
        /// </summary>
        public static string Key(int tag, int context)
        { 
            return string.Format("{0};{1}", tag, context); 
        }
	}

    /// <summary>
    /// One rule; Operation starts as noop and Feature as All until they are set.
    /// </summary>
    public class PnPRule : ICloneable
    {
        /// <summary>
        /// Name of the encrypted document that holds the pending transfer list; every transfer
        /// read, write and delete uses it.
        /// </summary>
        public const string TRANSFER_DOC = @"PNPTransfer.xml";

        public PnPRule()
        {
            Operation = RuleOperation.noop;
            Feature = DALTALIXFeature.All;
            osDeviceID = string.Empty;
            Description = string.Empty;
            FriendlyName = string.Empty;
            DisableMsgList = new List<string>();
            ReportId = string.Empty;
            ReferenceId = 0;
            RuleId = string.Empty;
            RuleName = string.Empty;
        }

        public PnPRule(string ruleId, string ruleName, string id, string reportId)
        {
            Operation = RuleOperation.noop;
            Feature = DALTALIXFeature.All;
            RuleId = ruleId;
            RuleName = ruleName;
            osDeviceID = id;
            Description = string.Empty;
            FriendlyName = string.Empty;
            DisableMsgList = new List<string>();
            ReportId = reportId;
            ReferenceId = 0;
        }

        /// <summary>
        /// Copies every property and gives the copy its own DisableMsgList, so changing one rule's
        /// list leaves the other's alone.
        /// </summary>
        public PnPRule(PnPRule source)
        {
            Operation = source.Operation;
            Feature = source.Feature; 
            RuleId = source.RuleId;
            RuleName = source.RuleName;
            osDeviceID = source.osDeviceID;
            Description = source.Description;
            FriendlyName = source.FriendlyName;
            DisableMsgList = new List<string>();
            foreach (string item in source.DisableMsgList)
                DisableMsgList.Add(item);
            ReportId = source.ReportId;
            ReferenceId = source.ReferenceId;
        }

        public object Clone()
        {
            return new PnPRule(this);
        }

        /// <summary>
        /// Rules match on device id and report id ignoring case, the message list through
        /// StringListHelper.Equals, the rule id through Helper.IdEqual, and the operation;
        /// Description, FriendlyName, Feature, RuleName and ReferenceId are not compared.
        /// </summary>
        public bool Same(PnPRule rule)
        {
            if ((string.Compare(osDeviceID, rule.osDeviceID, true) == 0) &&
                (StringListHelper.Equals(DisableMsgList, rule.DisableMsgList, true)) &&
                (string.Compare(ReportId, rule.ReportId, true) == 0) &&
                (Helper.IdEqual(RuleId, rule.RuleId)) && 
                Operation == rule.Operation)
            {
                return true;
            }
            return false;
        }

        public string ReportId { get; set; }
        public List<string> DisableMsgList { get; set; }
        public string osDeviceID { get; set; }
        public string Description { get; set; }
        public string FriendlyName { get; set; }
        public DALTALIXFeature Feature { get; set; }
        public RuleOperation Operation { get; set; }
        public string RuleId { get; set; }
        public string RuleName { get; set; }
        public long ReferenceId { get; set; }

        /// <summary>
        /// Writes one Policy element: Op, RuleID and RuleName are always present, Feature is left
        /// out when zero, other strings when empty and MsgIdList when the list is empty.
        /// ReferenceId is not written, so a rule read back keeps whatever ReferenceId it already
        /// had.
        /// </summary>
        public XmlNode AddXml(XmlNode parentNode)
        {
            XmlNode node = XmlHelper.AddElement("Policy", null, parentNode);
            XmlHelper.AddAttributeAsTag(RuleCommon.OpTagList, "Op", (int)Operation, node);
            if ((int)Feature != 0)
                XmlHelper.AddAttributeAsTag(Helper.FeatureList, "Feature", (int)Feature, node);
            if (!string.IsNullOrEmpty(osDeviceID))
                XmlHelper.AddAttribute("Device", osDeviceID, node);
            if (!string.IsNullOrEmpty(Description))
                XmlHelper.AddAttribute("Description", Description, node);
            if (!string.IsNullOrEmpty(FriendlyName))
                XmlHelper.AddAttribute("FriendlyName", FriendlyName, node);
            if (!string.IsNullOrEmpty(ReportId))
                XmlHelper.AddAttribute("ReportId", ReportId, node);
            if (DisableMsgList.Count > 0)
                XmlHelper.AddIDRefList("MsgIdList", DisableMsgList, node);
            XmlHelper.AddAttribute("RuleID", RuleId, node);
            XmlHelper.AddAttribute("RuleName", RuleName, node);
            return node;
        }

        /// <summary>
        /// Expects reader on a Policy element; missing attributes fall back to 0 or empty. Child
        /// elements are then walked through a subtree reader, and only a MsgIdList child replaces
        /// DisableMsgList, so without one the list stays as it was.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            Operation = (RuleOperation)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.OpTagList, "Op", 0);

            Feature = (DALTALIXFeature)XmlHelper.ReadAttributeAsTag(reader, Helper.FeatureList, "Feature", 0);

            osDeviceID = XmlHelper.ReadAttributeAsString(reader, "Device", string.Empty);
            Description = XmlHelper.ReadAttributeAsString(reader, "Description", string.Empty);
            FriendlyName = XmlHelper.ReadAttributeAsString(reader, "FriendlyName", string.Empty);
            ReportId = XmlHelper.ReadAttributeAsString(reader, "ReportId", string.Empty);
            RuleId = XmlHelper.ReadAttributeAsString(reader, "RuleID", string.Empty);
            RuleName = XmlHelper.ReadAttributeAsString(reader, "RuleName", string.Empty);
            
            using (XmlReader refreader = reader.ReadSubtree())
            {
                refreader.Read();
                while (refreader.Read())
                {
                    if (refreader.NodeType == XmlNodeType.Element)
                    {
                        if (refreader.Name == "MsgIdList")
                            DisableMsgList = XmlHelper.ReadIDRefList(refreader);
                        else
                        {
                            using (XmlReader unkreader = reader.ReadSubtree())
                            {
                                unkreader.Read();
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Builds a report element under other names than AddXml uses (PnPRule, OSDeviceId,
        /// RuleId), which ReadXml in this class does not read.
        /// </summary>
        public XmlNode ReportXml(XmlNode parent)
        {
            XmlNode node = XmlHelper.AddElement("PnPRule", null, parent);
            if (!string.IsNullOrEmpty(osDeviceID))
                XmlHelper.AddAttribute("OSDeviceId",osDeviceID, node);
            if (!string.IsNullOrEmpty(Description))
                XmlHelper.AddAttribute("Description", Description, node);
            if (!string.IsNullOrEmpty(FriendlyName))
                XmlHelper.AddAttribute("FriendlyName", FriendlyName, node);
            XmlHelper.AddAttribute("RuleId", RuleId, node);
            XmlHelper.AddAttribute("RuleName", RuleName, node);
            return node;
        }

        /// <summary>
        /// Sets every rule's Feature to the given feature before writing it, so the caller's rule
        /// objects are changed too.
        /// </summary>
        public static XmlNode AddXml(List<PnPRule> list, DALTALIXFeature feature, XmlNode parent)
        {
            XmlNode node =  XmlHelper.AddElement("PolicyList", null, parent);
            foreach (PnPRule rule in list)
            {
                rule.Feature = feature;
                rule.AddXml(node);
            }
            return node;
        }

        /// <summary>
        /// Appends the rules found in the first PolicyList to list without clearing it; with no
        /// PolicyList or no Policy child nothing is added.
        /// </summary>
        public static void ReadXml(string xml, List<PnPRule> list)
        {
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, "PolicyList", out found))
            {
                if (found)
                {
                    if (reader.ReadToDescendant("Policy"))
                    {
                        do
                        {
                            PnPRule rule = new PnPRule();
                            rule.ReadXml(reader);
                            list.Add(rule);
                        }
                        while (reader.ReadToNextSibling("Policy"));
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the policy list in the base operation document and sends it as a Framework
        /// operation request marked sensitive; like AddXml it overwrites each rule's Feature.
        /// </summary>
        public static void ThrowRuleList(IEventProducer producer, DALTALIXFeature feature, List<PnPRule> list)
        {
            XmlDocument doc = OpEvent.BaseXmlDoc();
            AddXml(list, feature, doc.LastChild);         
            
            DataEvents.ThrowOperationRequest(producer, eSensitivity.Sensitive, 
                DALTALIXFeature.Framework, 2005L, 
                doc.OuterXml, ErrorCode.SUCCESS, EventSuppression.none );
        }

        /// <summary>
        /// True when both lists have the same count and every rule in listA has a Same match in
        /// listB. Matches are not used up, so lists [r, r] and [r, s] compare equal even when s
        /// differs from r.
        /// </summary>
        public static bool SameList(List<PnPRule> listA, List<PnPRule> listB)
        {
            if (listA.Count != listB.Count)
                return false;
            foreach (PnPRule ruleA in listA)
            {
                bool match = false;
                foreach (PnPRule ruleB in listB)
                {
                    if (ruleA.Same(ruleB))
                    {
                        match = true;
                        break;
                    }
                }
                if (!match)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Serialises the read, append and rewrite of the transfer document within this process.
        /// </summary>
        private static object g_transferLock = new object();

        /// <summary>
        /// An empty list does nothing and returns SUCCESS. Otherwise the stored rules are read, the
        /// new ones appended and the whole document rewritten, and since Write goes through AddXml
        /// every rule, old or new, takes the given feature. A failed read returns its code and
        /// leaves the stored document as it was.
        /// </summary>
        public static int AddToTransferDoc(List<PnPRule> list, DALTALIXFeature feature)
		{
			int ret = ErrorCode.SUCCESS;
			if (list.Count > 0)
			{
                lock (g_transferLock)
				{
                    List<PnPRule> temporyList = new List<PnPRule>();
                    ret = ReadTransferList(temporyList);
                    if (ret != ErrorCode.SUCCESS)
                        return ret;
                    temporyList.AddRange(list);
                    ret = Write(temporyList, feature);
				}
			}
            return ret;
		}

        /// <summary>
        /// Writes xml to docName in the encrypted store and returns the store's code, logging a
        /// failure as an error.
        /// </summary>
        private static int WriteStore(string xml, string docName)
        {
            int ret;
            using (EncStore store = new ServiceStore("Transfer PNP Rule", false, false))
            {
                ret = store.WriteEncryptedFile(docName, xml);
                if (ret != ErrorCode.SUCCESS)
                {
                    Service.Log.Write(LogSeverity.Error, LogCat.PolicyEngine, "Wrote Transfer PNP Rule to store, err: 0x{0:x}", ret);
                    return ret;
                }
                Service.Log.Write(LogSeverity.Info, LogCat.PolicyEngine, "Wrote Transfer PNP Rule");
            }
            return ret;
        }

        /// <summary>
        /// Builds a PnpTransfer document holding one PolicyList and saves it as TRANSFER_DOC,
        /// replacing what was there.
        /// </summary>
        private static int Write(List<PnPRule> list, DALTALIXFeature feature)
        {
            string docName = TRANSFER_DOC;

            XmlDocument doc;
            XmlNode parent;
            XmlHelper.CreateDocument("PnpTransfer", out doc, out parent);            
            AddXml(list, feature, parent);
            return WriteStore(XmlHelper.FormatOutput(doc), docName);
        }

        public static int ReadTransferList(List<PnPRule> list)
        {
            string docName = TRANSFER_DOC;
            return ReadStore(list, docName);
        }

        /// <summary>
        /// Fills list from storeName. A result of 2 is logged as creating a new document and
        /// returned as success with nothing added; other failures are logged and returned.
        /// </summary>
        private static int ReadStore(List<PnPRule> list, string storeName)
        {
            int ret = ErrorCode.SUCCESS;
            using (EncStore store = new ServiceStore("Transger PNP Rule - Read", false, false))
            {                
                string xml;
                ret = store.ReadEncryptedFile(storeName, out xml);
                if (ret == ErrorCode.SUCCESS)
                {
                    Service.Log.Write(LogSeverity.Info, LogCat.PolicyEngine, eSensitivity.Sensitive_2, "Successful read Managed HDC Store {0} from store {1}", storeName, xml);
                    ReadXml(xml, list);
                }
                else if (ret == 2)
                {
                    Service.Log.Write(LogSeverity.Info, LogCat.PolicyEngine, "failed read of Managed HDC Store from store, creating new document, 0x{0:x}, {1}", ret, storeName);
                    ret = ErrorCode.SUCCESS;
                }
                else
                {
                    Service.Log.Write(LogSeverity.Error, LogCat.PolicyEngine, "failed read of Managed HDC Store from store, 0x{0:x}, {1}", ret, storeName);
                }
            }
            return ret;
        }

        /// <summary>
        /// Deletes the transfer document and returns nothing, so callers do not learn the store's
        /// result.
        /// </summary>
        public static void ClearStore()
        {
            string docName = TRANSFER_DOC;

            using (EncStore store = new ServiceStore("Transger PNP Rule - Read", false, false))
            {
                store.DeleteEncyrptedFile(docName);
            }
        }
    }
}
