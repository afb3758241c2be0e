/*
 * Wraps a PolicyName in an XmlEvent so that a policy change can travel as an event, with an
 * optional TransactionId. Every constructor creates a fresh PN with conflict resolution any,
 * DefaultPolicy false and ORDER_NOT_SET. The xml constructors read only ConflictResolution from
 * the first Policy element and leave the other PN fields at PolicyName's defaults. ToString and
 * ToParameters expose PN's fields for logs and parameter lists. The static SameId, SameOrder and
 * SameLocation match an event against a PolicyName by id and version, each adding more fields than
 * the last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using DALTALIX;
using DALTALIX.Collections.Generic;
using DALTALIX.Core;
using DALTALIX.Event;
using DALTALIX.Group;
using DALTALIX.Log;
using DALTALIX.Message;
using DALTALIX.Security;

namespace DALTALIX
{
    public class PolicyEvent : XmlEvent
    {
        public PolicyEvent(long eType, eSensitivity sLevel)
            : base(eType, sLevel)
        {
            PN = new PolicyName();
            PN.ConflictResolution = PolicyConflictResolution.any;
            PN.DefaultPolicy = false;
            PN.Order = SessionConst.ORDER_NOT_SET;
            TransactionId = string.Empty;
        }

        /// <summary>
        /// Only the ConflictResolution attribute of the first Policy element in xml goes into PN;
        /// when no Policy element exists, it stays any. Name, id, version, type and locations are
        /// not parsed here.
        /// </summary>
        public PolicyEvent(long eType, eSensitivity sLevel, string xml)
            : base(eType, sLevel, xml)
        {
            PN = new PolicyName();
            PN.ConflictResolution = PolicyConflictResolution.any;
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, "Policy", out found))
            {
                if (found)
                {
                    PN.ConflictResolution = (PolicyConflictResolution)DALTALIX.XmlHelper.ReadAttributeAsTag(reader, PolicyConst.PCRTags, "ConflictResolution", 0);
                    if (PolicyConst.IsDeviceOnly(PN.PolicyType))
                    {
                        // the DeviceOnly is definitely device level CR
                        PN.ConflictResolution = PolicyConflictResolution.deviceOnly;
                    }
                }
            }
            // Set after the parsing block, so these fields end up the same whether or not a Policy
            // element was found.
            PN.DefaultPolicy = false;
            PN.Order = SessionConst.ORDER_NOT_SET;
            TransactionId = string.Empty;
        }
        public PolicyEvent(long eType, eSensitivity sLevel, DALTALIXFeature feature)
            : base(eType, sLevel, feature)
        {
            PN = new PolicyName();
            PN.ConflictResolution = PolicyConflictResolution.any;
            PN.DefaultPolicy = false;
            PN.Order = SessionConst.ORDER_NOT_SET;
            TransactionId = string.Empty;
        }

        /// <summary>
        /// Same parsing as the xml-only constructor, with feature passed on to the base event.
        /// </summary>
        public PolicyEvent(long eType, eSensitivity sLevel, DALTALIXFeature feature, string xml)
            : base(eType, sLevel, feature, xml)
        {
            PN = new PolicyName();
            PN.ConflictResolution = PolicyConflictResolution.any;
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, "Policy", out found))
            {
                if (found)
                {
                    PN.ConflictResolution = (PolicyConflictResolution)DALTALIX.XmlHelper.ReadAttributeAsTag(reader, PolicyConst.PCRTags, "ConflictResolution", 0);
                    if (PolicyConst.IsDeviceOnly(PN.PolicyType))
                    {
                        // the DeviceOnly is definitely device level CR
                        PN.ConflictResolution = PolicyConflictResolution.deviceOnly;
                    }
                }
            }
            PN.DefaultPolicy = false;
            PN.Order = SessionConst.ORDER_NOT_SET;
            TransactionId = string.Empty;
        }

        //======================================================================================
        public override string EventTypeName
        {
            get { return "PolicyEvent"; }
        }

        //======================================================================================
        public PolicyName PN { get; set; }

        /// <summary>
        /// Empty by default, and ToParameters publishes it only when non-empty.
        /// </summary>
        public string TransactionId { get; set; }

        //======================================================================================
        protected override string ToString(eSensitivity level)
        {
            // The raw xml is appended only when ShowLevel allows it for the requested sensitivity;
            // the summary fields are always included.
            bool showXml = ShowLevel(level);

            string data = string.Format("{0}, format: {1}, type: {2}, default: {3}, inherit: {4}, version: {5}-{6}, cr: {7}, order: {8}",
                                    baseInfo(), PN.Format, PN.PolicyType, PN.DefaultPolicy, PN.Inherit, PN.Id, PN.Version,
                                    TagList.Find(PolicyConst.PCRTags, (int)PN.ConflictResolution), PN.Order);

            if (showXml)
            {
                data = string.Format("{0}, xml: {1}", data, xml);
            }
            return data;
        }

        /// <summary>
        /// Adds the base parameters first, then PN's fields under PolicyName_ keys. DefaultPolicy
        /// is published as PolicyName_global, and the conflict resolution is published as its tag
        /// text from PolicyConst.PCRTags rather than as a number.
        /// </summary>
        public override void ToParameters(NoThrowDictionary<string, string> parmList)
        {
            base.ToParameters(parmList);
            parmList.Add("PolicyName_id", PN.Id);
            parmList.Add("PolicyName_name", PN.Name);
            parmList.Add("PolicyName_version", PN.Version);
            parmList.Add("PolicyName_session", PN.SessionTag);
            parmList.Add("PolicyName_type", PN.PolicyType);
            // XmlConvert formats with invariant culture, so an order of 12 is always "12" and the
            // booleans below are always lowercase "true" or "false".
            parmList.Add("PolicyName_order", System.Xml.XmlConvert.ToString(PN.Order));
            parmList.Add("PolicyName_global", System.Xml.XmlConvert.ToString(PN.DefaultPolicy));
            parmList.Add("PolicyName_inherit", System.Xml.XmlConvert.ToString(PN.Inherit));
            parmList.Add("PolicyName_conflict_resolution", TagList.Find(PolicyConst.PCRTags, (int)PN.ConflictResolution));
            if (!string.IsNullOrEmpty(TransactionId))
            {
                parmList.Add("TransactionId", TransactionId);
            }
        }

        public delegate bool SameDelegate(PolicyEvent pe, PolicyName pn);

        /// <summary>
        /// Unlike PolicyName.SameId, this ignores conflict resolution and session context: an id
        /// matching by Helper.IdEqual and a version matching ignoring case are enough.
        /// </summary>
        public static bool SameId(PolicyEvent pe, PolicyName pn)
        {
            if (Helper.IdEqual(pn.Id, pe.PN.Id) &&
              string.Compare(pn.Version, pe.PN.Version, true) == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds an exact Order match to the id and version test; session tag is not compared,
        /// unlike PolicyName.SameOrder.
        /// </summary>
        public static bool SameOrder(PolicyEvent pe, PolicyName pn)
        {
            if (Helper.IdEqual(pn.Id, pe.PN.Id) &&
              string.Compare(pn.Version, pe.PN.Version, true) == 0 &&
              pn.Order == pe.PN.Order)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Strictest event match: id, version, Order and equal location lists as judged by
        /// StringListHelper.Equals.
        /// </summary>
        public static bool SameLocation(PolicyEvent pe, PolicyName pn)
        {
            if (Helper.IdEqual(pn.Id, pe.PN.Id) &&
              string.Compare(pn.Version, pe.PN.Version, true) == 0 &&
              pn.Order == pe.PN.Order &&
              StringListHelper.Equals(pe.PN.LocationList, pn.LocationList, true))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a new comparer instance on every read.
        /// </summary>
        public static IComparer<PolicyEvent> AscendingOrderSorter
        {
            get
            {
                return new AscendingOrder();
            }
        }

        sealed class AscendingOrder : IComparer<PolicyEvent>
        {
            public int Compare(PolicyEvent peA, PolicyEvent peB)
            {
                if (peA == null && peB == null)
                {
                    return 0;
                }

                if (peA == null)
                {
                    return -1;
                }

                if (peB == null)
                {
                    return 1;
                }

                // Nulls sort first. Each Order is widened to long before subtracting, so the
                // difference cannot overflow, and Math.Sign reduces it to -1, 0 or 1; orders 3 and
                // 7 give -4, then -1.
                return Math.Sign((long)peA.PN.Order - (long)peB.PN.Order);
            }
        }
    }
}
