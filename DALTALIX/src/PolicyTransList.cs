/*
 * Tracks policy-apply transactions, each holding the caller's id, a server-assigned id, start and
 * end times, two flags and a list of policy names, and moves lists of transactions to and from
 * XML. Add keeps the policy list free of repeated Id and Version pairs, Remove deletes by the same
 * pair, and List hands out only a copy. AddXml writes one element per transaction with a nested
 * PolicyList, and ReadPolicyList scans a wrapper element for Transaction children and rebuilds
 * each through ReadXml. The name constants are therefore the contract between writer and reader.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace DALTALIX
{
    /// <summary>
    /// PolicyTransList contains a list of policies to be applied along with the caller transaction id. 
    /// 
    /// When the client starts a Apply Policy transaction it creates a list of Policies (PolicyName) to be processed
    /// as well as information related to that transaction. It sends it to the ZenServer/TRS where is gets 
    /// added to the m_policyProcessingList m_policyTranList. A PolicyTransList is created for each client
    /// request, in addtion to the list of policies included in the request  a policytransid is generated for 
    /// each Apply Policy transaction. This is passed to the client in the response and should be used by the
    /// client for all status requests related to the Apply Policy transaction.
    /// 
    /// In the response the ZenServer/TRS will pass the client the CurrentPolicyStatus. The list of policies
    /// the ZenServer/TRS is processing with the status for the callerstransid, policytransid. 
    /// </summary>
    public class PolicyTransList
    {
        #region XML

        /// <summary>
        /// AddXml, ReadXml and ReadPolicyList all use these names, so renaming one breaks reading
        /// XML written with the old name.
        /// </summary>
        public const string XML_CURRENT_POLICY_LIST = "CurrentPolicyList";
        public const string XML_TRANSACTION_LIST = "TransactionList";
        public const string XML_TRANSACTION = "Transaction";
        public const string XML_ATTR_UPDATE_IN_PROGRESS = "UpdateInProgress";
        public const string XML_ATTR_CALLER_TRANS_ID = "CallerTransId";
        public const string XML_ATTR_POLICY_TRANS_ID = "PolicyTransId";
        public const string XML_ATTR_START_TIME = "StartTime";
        public const string XML_ATTR_END_TIME = "EndTime";
        public const string XML_ATTR_KEEP_POLICY_ORDER_ON_APPLY = "KeepPolicyOrderOnApply";
        
        #endregion

        /// <summary>
        /// Contains the list of policies that should be applied as part of the transaction. 
        /// </summary>
        List<PolicyName> m_list = new List<PolicyName>();
        #region Properties
        /// <summary>
        /// StartTime and EndTime stay at default(DateTime), which equals DateTime.MinValue, so
        /// AddXml omits them; ReadPolicyList uses this constructor before ReadXml fills the fields.
        /// </summary>
        public PolicyTransList()
        {
            this.UpdateInProgress = false;
            this.CallerTransId = string.Empty;
            this.PolicyTransId = string.Empty;
        }
        /// <summary>
        /// The given policies are copied without the duplicate check that Add applies; a null list
        /// leaves the transaction empty, and KeepPolicyOrderOnApply starts false.
        /// </summary>
        public PolicyTransList(string callerTransId, string policyTransId, List<PolicyName> pnList)
        {
            this.UpdateInProgress = false;
             
            if (pnList != null)
                m_list.AddRange(pnList);
            this.CallerTransId = callerTransId;
            this.PolicyTransId = policyTransId;
            this.StartTime = DateTime.MinValue;
            this.EndTime = DateTime.MinValue;
        }

        /// <summary>
        /// True while the update of this transaction is in progress.
        /// </summary>
        public bool UpdateInProgress { get; set; }
        /// <summary>
        /// Contains the transaction id assigned by the caller
        /// </summary>
        public string CallerTransId { get; set; }
        /// <summary>
        /// Contains the transaction id assigned by the server to the initial request to apply policy
        /// </summary>
        public string PolicyTransId { get; set; }

        /// <summary>
        /// Start and end times for the latest transaction undertaken by the client
        /// </summary>
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        /// <summary>
        /// Returns a copy of the list.
        /// </summary>
        public List<PolicyName> List
        {
            get
            {
                // A shallow copy: callers cannot add or remove entries of m_list through it, but
                // the PolicyName objects themselves are shared.
                List<PolicyName> list = new List<PolicyName>();
                if (m_list != null)
                    list.AddRange(m_list);
                return list;
            }
        }
        /// <summary>
        /// Number of items in the list
        /// </summary>
        public int Count
        {
            get { return this.m_list.Count; }
        }

        public bool KeepPolicyOrderOnApply { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// Returns true if the policy including specified version is in the list
        /// </summary>
        /// <param name="id"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public bool InList(string id, string version, PolicyConflictResolution pcr)
        {
            // A match needs the same Id and Version, compared case-insensitively, and also the
            // same ConflictResolution; Add and Remove ignore ConflictResolution, so Add can refuse
            // a policy for which InList returns false.
            foreach(PolicyName pn in this.m_list)
            {
                if (string.Compare(pn.Id, id, true) == 0 &&
                    string.Compare(pn.Version, version, true) == 0 &&
                    pn.ConflictResolution == pcr)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// If the policy is not a duplicate of one in the list it is added
        /// </summary>
        /// <param name="pn"></param>
        /// <returns></returns>
        public bool Add(PolicyName pn)
        {
            // If the policy is already in the list we will not insert a duplicate
            foreach(PolicyName pname in m_list)
            {
                // Id and Version are compared case-insensitively: after "Pol1"/"1.0" is added,
                // "POL1"/"1.0" counts as a duplicate, returns false, and the first entry is kept.
                if (string.Compare(pname.Id, pn.Id, true) == 0 &&
                    string.Compare(pname.Version, pn.Version, true) == 0)
                {
                    return false;
                }
            }
            this.m_list.Add(pn);
            return true;
        }
        /// <summary>
        /// Add a list of policies to be deployed
        /// </summary>
        /// <param name="list"></param>
        public void Add(IList<PolicyName> pnList)
        {
            // Each Add result is discarded, so duplicates, including repeats within pnList itself,
            // are skipped silently; a null pnList throws on enumeration.
            foreach(PolicyName pn in pnList)
            {
                this.Add(pn);
            }
        }
        /// <summary>
        /// Remove the specified policy from the list.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="version"></param>
        /// <returns>removed entry if found; null if not found</returns>
        public PolicyName Remove(string id, string version)
        {
            PolicyName pnCur = null;
            // Only the first matching entry is removed.
            foreach(PolicyName pname in m_list)
            {
                if (String.Compare(pname.Id, id, true) == 0 &&
                    String.Compare(pname.Version, version, true) == 0)
                {
                    pnCur = pname;
                    break;
                }
            }
            if (pnCur != null)
            {
                this.m_list.Remove(pnCur);
                return pnCur;
            }
            return null;
        }
        public void Clear()
        {
            // Clearing swaps in a new list instead of emptying the old one; earlier copies from
            // List are unaffected either way.
            this.m_list = new List<PolicyName>();
        }
        #endregion

        #region XML

        /// <summary>
        /// Serialize the object
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="elemName"></param>
        public XmlNode AddXml(XmlNode parent, string elemName)
        {
            // The element is created under parent and its attributes hang on it; times equal to
            // DateTime.MinValue are skipped, matching ReadXml's default, and policies go into a
            // PolicyList child.
            XmlNode node = XmlHelper.AddElement(elemName, string.Empty, parent, null);
            XmlHelper.AddAttributeAsBool(XML_ATTR_UPDATE_IN_PROGRESS, UpdateInProgress, node);
            XmlHelper.AddAttribute(XML_ATTR_CALLER_TRANS_ID, this.CallerTransId, node);
            XmlHelper.AddAttribute(XML_ATTR_POLICY_TRANS_ID, this.PolicyTransId, node);
            if (this.StartTime != DateTime.MinValue)
                XmlHelper.AddAttributeAsDate(XML_ATTR_START_TIME, this.StartTime, node, false);
            if (this.EndTime != DateTime.MinValue)
                XmlHelper.AddAttributeAsDate(XML_ATTR_END_TIME, this.EndTime, node, false);
            XmlHelper.AddAttributeAsBool(XML_ATTR_KEEP_POLICY_ORDER_ON_APPLY, this.KeepPolicyOrderOnApply, node);
            PolicyName.AddPolicyListXml(node, "PolicyList", this.m_list);
            return node;
        }

        public void ReadXml(XmlReader reader)
        {
            // Attributes are read from the element the reader is on; every default matches what
            // AddXml omits or what the constructor sets.
            this.UpdateInProgress = XmlHelper.ReadAttributeAsBool(reader, XML_ATTR_UPDATE_IN_PROGRESS, false);
            this.CallerTransId = XmlHelper.ReadAttributeAsString(reader, XML_ATTR_CALLER_TRANS_ID, string.Empty);
            this.PolicyTransId = XmlHelper.ReadAttributeAsString(reader, XML_ATTR_POLICY_TRANS_ID, string.Empty);
            this.StartTime = XmlHelper.ReadAttributeAsDate(reader, XML_ATTR_START_TIME, DateTime.MinValue);
            this.EndTime = XmlHelper.ReadAttributeAsDate(reader, XML_ATTR_END_TIME, DateTime.MinValue);
            this.KeepPolicyOrderOnApply = XmlHelper.ReadAttributeAsBool(reader, XML_ATTR_KEEP_POLICY_ORDER_ON_APPLY, false);
            // The out argument replaces m_list outright, so any policies held before the call are
            // discarded.
            PolicyName.ReadPolicyList(reader, "PolicyList", out this.m_list);
        }


        /// <summary>
        /// Returns the first transaction whose CallerTransId matches case-insensitively, or null if
        /// none does; PolicyTransId is not consulted, and a null list throws.
        /// </summary>
        public static PolicyTransList Find(List<PolicyTransList> pntList, string callerTransId)
        {
            foreach (PolicyTransList pn in pntList)
            {
                if (String.Compare(callerTransId, pn.CallerTransId, true) == 0)
                {
                    return pn;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Deserialize an XML string to produce a list of sets of policies undergoing Apply Policy. 
        /// </summary>
        /// <param name="xml">policy transaction list xml</param>
        /// <param name="tag">an element name that encapsulates the</param>
        /// <param name="list"></param>
        /// <returns></returns>
        public static bool ReadTransactionList(string xml, string tag, out List<PolicyTransList> list)
        {
            // This only forwards to ReadPolicyList and has the same result and list.
            return PolicyTransList.ReadPolicyList(xml, tag, out list);
        }

        /// <summary>
        /// Read a list of policy transactions from XML
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="tag">Input: The name of the node that encapsulates the transaction list</param>
        /// <param name="list"></param>
        /// <returns></returns>
        public static bool ReadPolicyList(string xml, string tag, out List<PolicyTransList> list)
        {
            list = new List<PolicyTransList>();
            bool success;
            // When the tag is not found, success is false and the caller gets an empty list.
            using (XmlReader root = XmlHelper.FindElement(xml, tag, out success))
            {
                if (success)
                {
                    using (XmlReader reader = root.ReadSubtree())
                    {
                        reader.Read(); // top node is embedding node; must advance before next
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element
                                && reader.Name == PolicyTransList.XML_TRANSACTION)
                            {
                                // Disposing the subtree reader moves the outer reader to the end
                                // of this Transaction element, so its inner elements are not
                                // scanned again by the loop.
                                using (XmlReader transactionReader = reader.ReadSubtree())
                                {
                                    // This first Read puts the subtree reader on the Transaction
                                    // element itself, so ReadXml sees its attributes.
                                    transactionReader.Read();
                                    PolicyTransList ptl = new PolicyTransList();
                                    ptl.ReadXml(transactionReader);
                                    list.Add(ptl);
                                }
                            }
                        }
                    }
                }
            }
            return success;
        }
        public static void AdddPolicyListXml(XmlNode parentNode, string tag, List<PolicyTransList> list)
        {
            // A null or empty list writes no wrapper element at all, so a later ReadPolicyList on
            // this tag finds nothing to read.
            if (list != null && list.Count > 0)
            {
                XmlNode node = XmlHelper.AddElement(tag, null, parentNode, null);
                foreach (PolicyTransList pn in list)
                {
                    pn.AddXml(node, XML_TRANSACTION);
                }
            }
        } 
        #endregion XML
    }
}
