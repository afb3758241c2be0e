/*
 * Carries a script operation request or reply as a string event: a numeric operation code from
 * OpType plus an optional rule id, added to the base event's type, sensitivity, feature and data.
 * ThrowRequest builds the event from these values and hands it to Service.Event.PostEvent,
 * optionally delayed or suppressed. The operation and rule id are written to and read from XML as
 * the Op and RuleID attributes, and are copied the same way into a parameter dictionary, so both
 * forms carry the same pair. BaseDataDoc gives callers an empty document with an Operation root in
 * which to build request data.
 */
using System;
using System.Xml;

using DALTALIX.Collections.Generic;
using DALTALIX.Event;

namespace DALTALIX.Script
{
    /// <summary>
    /// Operation holds one of the OpType codes, and RuleID names the rule the request concerns;
    /// both travel with the event in XML and in parameter lists.
    /// </summary>
    public class ScriptOpEvent : StringEvent
    {
        /// <summary>
        /// Used when the operation is not known yet. Operation starts at -1 and RuleID at empty, so
        /// ToXml writes Op -1 and leaves RuleID out.
        /// </summary>
        public ScriptOpEvent(long eType, eSensitivity sLevel)
            : base(eType, sLevel)
        {
            Operation = -1;
            RuleID = string.Empty;
        }

        /// <summary>
        /// Takes the operation and rule id as given. A null or empty ruleID is later left out of
        /// both the XML and the parameter list.
        /// </summary>
        public ScriptOpEvent(long eType, eSensitivity sLevel, DALTALIXFeature feature, long operation, string ruleID)
            : base(eType, sLevel, feature)
        {
            Operation = operation;
            RuleID = ruleID;
        }
        /// <summary>
        /// Same as the constructor above, but also hands data to the base event; ToString shows
        /// that data only at a level ShowLevel accepts.
        /// </summary>
        public ScriptOpEvent(long eType, eSensitivity sLevel, DALTALIXFeature feature, long operation, string ruleID, string data)
            : base(eType, sLevel, feature, data)
        {
            Operation = operation;
            RuleID = ruleID;
        }

        #region Event Methods

        public override string EventTypeName
        {
            get
            {
                // A fixed string whatever the Operation, so every script operation shares one
                // event type name.
                return "ScriptOpEvent";
            }
        }

        public long Operation
        {
            get;
            set;
        }

        public string RuleID
        {
            get;
            set;
        }

        /// <summary>
        /// The data text is appended only when ShowLevel accepts the requested level. Otherwise the
        /// string stops after the op code, for example "&lt;base info&gt;, op: 1000".
        /// </summary>
        protected override String ToString(eSensitivity level)
        {
            if (ShowLevel(level))
            {
                return string.Format("{0}, op: {1}, data: {2}", baseInfo(), Operation, data);
            }
            else
            {
                return string.Format("{0}, op: {1}", baseInfo(), Operation);
            }
        }

        public override void FromXml(XmlReader reader)
        {
            // Own attributes are read before the base class handles the reader. A missing RuleID
            // gives empty and a missing Op gives 0 (OpType.None), not the -1 that the short
            // constructor uses.
            RuleID = XmlHelper.ReadAttributeAsString(reader, "RuleID", string.Empty);
            Operation = XmlHelper.ReadAttributeAsLong(reader, "Op", 0);
            base.FromXml(reader);
        }

        public override XmlNode ToXml(XmlNode parent)
        {
            // The base writes its node first. Op is then always added, and RuleID only when it is
            // non-empty, the same rule ToParameters follows.
            XmlNode node = base.ToXml(parent);
            
            XmlHelper.AddAttributeAsLong("Op", Operation, node);
            if (!string.IsNullOrEmpty(RuleID))
            {
                XmlHelper.AddAttribute("RuleID", RuleID, node);
            }
            
            return node;
        }

        public override void ToParameters(NoThrowDictionary<string, string> parmList)
        {
            base.ToParameters(parmList);

            // XmlConvert gives the culture-independent text of the long, so the value reads back
            // the same in any locale.
            parmList.Add("Op", XmlConvert.ToString(Operation));
            if (!string.IsNullOrEmpty(RuleID))
            {
                parmList.Add("RuleID", RuleID);
            }
        }

        #endregion

        /// <summary>
        /// Operation codes grouped by range: under 1000 are general script actions, the 1000s are
        /// script load and status requests and replies, and the 2000s are queries, most with an
        /// effective, a script and a policy variant. The 4000s are execution and triggers, the
        /// 5000s are setters that mirror the 2000s queries, and 6000 is storage. None (0) is the
        /// code ThrowRequest refuses to post.
        /// </summary>
        public class OpType
        {
            public const long None = 0;
            public const long ScriptClear = 1;
            public const long ScriptSettingReset = 2;
            public const long ScriptRemoveSetting = 3;
            public const long FirewallActivity = 4;

            // script request response
            public const long ScriptLoad = 1000;
            public const long ScriptEngineTerminate = 1001;
            public const long ScriptEngineTrigger = 1002;
            public const long ScriptUnload = 1003;
            public const long ScriptRequestPolicy = 1004;
            public const long ScriptPolicyStatus = 1005;
            public const long ScriptStatusList = 1006;
            public const long ScriptTerminate = 1007;
            public const long ScriptTrigger = 1008;
            public const long ScriptWatchSet = 1100;
            public const long ScriptWatchClear = 1101;
            public const long ScriptWatchClearAll = 1102;

            public const long ScriptUserStatus = 1200;

            // adapter
            public const long IsAdapterTypeConnected = 2000;
            public const long IsAdapterDisabled = 2001;
            public const long GetAdapterTypeEnforcement = 2002;
            public const long GetAdapterTypeScriptEnforcement = 2003;
            public const long GetAdapterTypePolicyEnforcement = 2004;

            // hardware
            public const long IsHardwareDisabled = 2100;
            public const long GetHardwareEnforcement = 2101;
            public const long GetHardwareScriptEnforcement = 2102;
            public const long GetHardwarePolicyEnforcement = 2103;

            // wifi
            public const long GetAdHoc = 2201;
            public const long GetAdHocScript = 2202;
            public const long GetAdHocPolicy = 2203;
            public const long GetBlockWiFiConnections = 2204;
            public const long GetBlockWiFiConnectionsScript = 2205;
            public const long GetBlockWiFiConnectionsPolicy = 2206;
            public const long GetMinWiFiSecurityLevel = 2207;
            public const long GetMinWiFiSecurityLevelScript = 2208;
            public const long GetMinWiFiSecurityLevelPolicy = 2209;
            public const long GetMinWiFiSignalLevel = 2210;
            public const long GetMinWiFiSignalLevelScript = 2211;
            public const long GetMinWiFiSignalLevelPolicy = 2212;
            public const long WiFiAPFilteredList = 2213;
            public const long WiFiAPUnFilteredList = 2214;
            public const long WiFiConnectionList = 2215;

            // Security location
            public const long SecurityLocation = 2400;
            public const long LocationChangeReason = 2401;
            public const long AssignedLocation = 2402;
            public const long AssignedLocationList = 2403;
            public const long MobileLocation = 2404;
            public const long NetworkLocation = 2405;
            public const long NetworkLocationList = 2406;

            // Volume 
            public const long GetVolumeEnforcement = 2500;
            public const long GetVolumeScriptEnforcement = 2501;
            public const long GetVolumePolicyEnforcement = 2502;
            public const long GetAutoPlay = 2503;
            public const long GetAutoPlayScript = 2504;
            public const long GetAutoPlayPolicy = 2505;
            public const long GetPairUSBCD = 2506;
            public const long GetPairUSBCDScript = 2507;
            public const long GetPairUSBCDPolicy = 2508;
            public const long VolumeList = 2509;
            public const long GetVolumePnPPolicy = 2510;

            // Device
            public const long DevicePNPPolicy = 2600;
            public const long DeviceClassPolicy = 2601;
            public const long DeviceList = 2602;
            public const long DeviceClassList = 2603;
            public const long DeviceRuleList = 2604;
            public const long DeviceClassRuleList = 2605;

            // Firewall
            public const long FWList = 2700;
            public const long FWAdapterList = 2701;
            public const long FWListSandboxes = 2702;
            public const long FWRelationList = 2703;
            public const long FWGetTrafficMonitorScript = 2704;
            public const long FWGetTrafficMonitorSystem = 2705;
            public const long FWGetTrafficMonitor = 2706;
            public const long FWGetTrafficTimeoutScript = 2707;
            public const long FWGetTrafficTimeoutSystem = 2708;
            public const long FWGetTrafficTimeout = 2709;
            public const long FWMatchTraffic = 2710;

            // script execute
            public const long ExecuteRequest = 4000;

            // trigger
            public const long TriggerAdd = 4100;
            public const long TriggerClear = 4101;

            // adapter
            public const long SetAdapterTypeEnforcement = 5000;

            // hardware
            public const long SetHardwareEnforcement = 5100;

            // wifi
            public const long SetWiFiAdHoc = 5200;
            public const long SetWiFiBlockConnections = 5201;
            public const long SetWiFiMinSecurityLevel = 5203;
            public const long SetWiFiMinSignalLevel = 5204;

            // volume
            public const long SetVolumeEnforcement = 5300;
            public const long SetAutoPlay = 5301;
            public const long SetPairUSBCD = 5302;

            // firewall
            public const long FWCreateSandbox = 5400;
            public const long CloneFWToSandbox = 5401;
            public const long FWAddPort = 5402;
            public const long FWAddSetting = 5403;
            public const long FWAddAcl = 5404;
            public const long FWPublishSanbox = 5405;
            public const long FWAddRelationRule = 5406;
            public const long FWUnpublish = 5407;
            public const long FWRemoveRelationRule = 5408;
            public const long FWSetTrafficMonitor = 5409;
            public const long FWSetTrafficTimeout = 5410;

            // storage
            public const long StorageOp = 6000;
        }


        /// <summary>
        /// The root node is discarded, so callers get only the document and reach the Operation
        /// root through DocumentElement.
        /// </summary>
        public static XmlDocument BaseDataDoc()
        {
            XmlDocument doc;
            XmlNode node;
            XmlHelper.CreateDocument("Operation", out doc, out node);
            return doc;
        }



        /// <summary>
        /// Posts nothing for OpType.None, so callers can pass an unset operation without checking
        /// it first. Any other code is wrapped in an event with the fixed event type 12 and the
        /// given feature, operation, rule and data, then posted through Service.Event.PostEvent
        /// with the given delay and suppression.
        /// </summary>
        public static void ThrowRequest(IEventProducer producer, eSensitivity sLevel, DALTALIXFeature opFeature, 
            long operation, string ruleId, string data, int delayInSeconds, EventSuppression suppress)
        {
            if (operation != ScriptOpEvent.OpType.None)
            {
                ScriptOpEvent req = new ScriptOpEvent(12, sLevel, opFeature,
                    operation, ruleId, data);
                Service.Event.PostEvent(producer, req, delayInSeconds, suppress);
            }
        }

        /// <summary>
        /// Short form that posts at once (delay 0) with no suppression; the None check still
        /// applies.
        /// </summary>
        public static void ThrowRequest(IEventProducer producer, eSensitivity sLevel, DALTALIXFeature opFeature,
            long operation, string ruleId, string data)
        {
            ScriptOpEvent.ThrowRequest(producer, sLevel, opFeature, operation, ruleId, data, 0, EventSuppression.none);
        }

    }
}
