/*
 * Collects the policy set a provider receives in pieces: StartPolicyUpdate opens it,
 * UpdatePolicy adds the policy names of the policy types the provider asked for, and
 * EndPolicyUpdate closes it. The attributes of the root element of the start and end events
 * (when they carry XML) are kept as metadata, read with GetMDAsBool and GetMDAsDate.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Event;
using DALTALIX.Log;

namespace DALTALIX
{
    public class PolicySetMgr
    {
        private List<PolicyName> m_policies = new List<PolicyName>();
        private Dictionary<string, string> m_metaData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public PolicySetMgr(string objName, DALTALIXFeature feature, LogCat lcat)
        {
            ObjectName = objName;
            Feature = feature;
            LCat = lcat;
        }

        public string ObjectName { get; private set; }
        public DALTALIXFeature Feature { get; private set; }
        public LogCat LCat { get; private set; }

        /// <summary>
        /// Policy types taken into the set; null or empty takes every type.
        /// </summary>
        public string[] PolicyFilter { get; set; }

        /// <summary>
        /// True between StartPolicyUpdate and EndPolicyUpdate.
        /// </summary>
        public bool Updating { get; private set; }

        public void StartPolicyUpdate(IEvent eventArg)
        {
            m_policies.Clear();
            m_metaData.Clear();
            ReadMetaData(eventArg);
            Updating = true;
        }

        public void UpdatePolicy(PolicyEvent pe)
        {
            if (pe == null || pe.PN == null)
                return;
            if (PolicyFilter != null && PolicyFilter.Length > 0 &&
                Array.FindIndex(PolicyFilter, f => string.Compare(f, pe.PN.PolicyType, true) == 0) < 0)
            {
                Service.Log.Write(LogSeverity.Debug, LCat, "{0}: policy {1} of type {2} filtered out", ObjectName, pe.PN.Name, pe.PN.PolicyType);
                return;
            }
            m_policies.Add(pe.PN);
        }

        public void EndPolicyUpdate(IEvent eventArg)
        {
            ReadMetaData(eventArg);
            Updating = false;
        }

        /// <summary>
        /// Hands out a copy of the policy names of the set.
        /// </summary>
        public void PolicyNameSet(out List<PolicyName> list)
        {
            list = new List<PolicyName>(m_policies);
        }

        public bool GetMDAsBool(string name, bool defaultValue)
        {
            string value;
            if (!m_metaData.TryGetValue(name, out value) || string.IsNullOrEmpty(value))
                return defaultValue;
            try
            {
                return XmlConvert.ToBoolean(value.Trim().ToLowerInvariant());
            }
            catch (FormatException)
            {
                return defaultValue;
            }
        }

        public DateTime GetMDAsDate(string name, DateTime defaultValue)
        {
            string value;
            if (!m_metaData.TryGetValue(name, out value) || string.IsNullOrEmpty(value))
                return defaultValue;
            try
            {
                return XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.RoundtripKind);
            }
            catch (FormatException)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Two sets are the same when their policy name lists match under sameDel.
        /// </summary>
        public static bool Same(PolicySetMgr setA, PolicySetMgr setB, PolicyName.SameDelegate sameDel)
        {
            if (setA == null || setB == null)
                return setA == setB;
            return PolicyName.Same(setA.m_policies, setB.m_policies, sameDel);
        }

        private void ReadMetaData(IEvent eventArg)
        {
            XmlEvent xe = eventArg as XmlEvent;
            if (xe == null || string.IsNullOrEmpty(xe.xml))
                return;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xe.xml);
                foreach (XmlAttribute attr in doc.DocumentElement.Attributes)
                {
                    m_metaData[attr.LocalName] = attr.Value;
                }
            }
            catch (XmlException ex)
            {
                Service.Log.Write(LogSeverity.Debug, LCat, ex, "{0}: policy set metadata unreadable", ObjectName);
            }
        }

        /// <summary>
        /// Reads the stored copy of a policy (the script host asks for its data-encryption policy).
        /// Providers get their policies only in policy events and this library keeps no policy
        /// store, so no stored copy is found: xml is null and the result Error.NotFound, on
        /// which the caller builds the policy's default document.
        /// </summary>
        public static int FetchStorePolicy(IEventProducer producer, PolicyName pn, out string xml)
        {
            xml = null;
            Service.Log.Write(LogSeverity.Debug, producer, "Policy store: {0}/{1} is not stored", pn.Name, pn.Id);
            return Error.NotFound;
        }
    }
}
