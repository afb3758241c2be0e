/*
 * Operation event that also carries a list of features the operation applies to. The list is kept
 * in memory by AddFeature, RemoveFeature and ContainsFeature. ToXml writes it as a FeatureList
 * child of the event node with one Feature element per entry, and FromXml rebuilds it from the
 * same shape, with the "Value" attribute holding each feature's tag. Adding the ZESM feature also
 * clears the static DALTALIXEventUninstallState.uninstallingComponent flag.
 */
using System.Collections.Generic;
using System.Xml;

using DALTALIX.Collections.Generic;
using DALTALIX.Log;

namespace DALTALIX.Event
{
    // this event defines an event that contain the operation and list of
    // features to apply the operation to.
    public class FeatureEvent : OpEvent
    {
        private List<DALTALIXFeature> m_featureList = new List<DALTALIXFeature>();

        /// <summary>
        /// Without a feature or operation, the event targets DALTALIXFeature.All with operation -1.
        /// </summary>
        public FeatureEvent(long eType, eSensitivity sLevel) : base(eType, sLevel, DALTALIXFeature.All, -1) { }

        public FeatureEvent(long eType, eSensitivity sLevel, DALTALIXFeature feature) : base(eType, sLevel, feature, -1) { }

        public FeatureEvent(long eType, eSensitivity sLevel, DALTALIXFeature feature, long operation) : base(eType, sLevel, feature, operation) { }

        public FeatureEvent(long eType, eSensitivity sLevel, DALTALIXFeature feature, long operation, string data) : base(eType, sLevel, feature, operation, data) { }

        public override string EventTypeName { get { return "FeatureEvent"; } }

        /// <summary>
        /// Duplicates are ignored, so adding the same feature twice keeps one entry. The ZESM check
        /// runs even when the feature was already in the list, and it clears a static flag, so the
        /// change is seen outside this event.
        /// </summary>
        public void AddFeature(DALTALIXFeature feature)
        {
            if (!m_featureList.Contains(feature))
                m_featureList.Add(feature);

            if (feature == DALTALIXFeature.ZESM)
            {
                Service.Log.Write(LogSeverity.Trace, LogCat.Uninstall, "AddFeature called for ZESM feature, so setting DALTALIXEventUninstallState.uninstalling componente to false");
                DALTALIXEventUninstallState.uninstallingComponent = false;
            }
        }

        public bool ContainsFeature(DALTALIXFeature feature) { return m_featureList.Contains(feature); }

        public void RemoveFeature(DALTALIXFeature feature) { m_featureList.Remove(feature); }

        /// <summary>
        /// Returns the live list, not a copy, so changes made by the caller show up in this event's
        /// XML and parameters.
        /// </summary>
        public List<DALTALIXFeature> FeatureList() { return m_featureList; }

        public override void FromXml(XmlReader reader)
        {
            // The base chain reads "Op" and "Data" from the current element first; the loop below
            // then moves forward into its children.
            base.FromXml(reader);

            while (reader.Read())
            {
                //Only want element type nodes
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.Name == "FeatureList")
                    {
                        using (XmlReader fList = reader.ReadSubtree())
                        {
                            fList.Read();
                            while (fList.Read())
                            {
                                if (fList.NodeType == XmlNodeType.Element)
                                {
                                    if (fList.Name == "Feature")
                                    {
                                        using (XmlReader fItem = fList.ReadSubtree())
                                        {
                                            fItem.Read();
                                            // Features read here are appended directly, bypassing
                                            // AddFeature, so duplicates in the XML are kept and
                                            // the ZESM flag is not touched. A missing Value
                                            // attribute gives feature 0.
                                            DALTALIXFeature feature = (DALTALIXFeature)XmlHelper.ReadAttributeAsTag(fItem, Helper.FeatureList, "Value", 0);
                                            m_featureList.Add(feature);
                                        }
                                    }
                                    else
                                    {
                                        using (XmlReader subTree = fList.ReadSubtree())
                                        {
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        using (XmlReader subTree = reader.ReadSubtree())
                        {
                        }
                    }
                }
            }
        }

        public override XmlNode ToXml(XmlNode parent)
        {
            XmlNode root = base.ToXml(parent);

            // The FeatureList element is written even when the list is empty.
            XmlNode fList = XmlHelper.AddElement("FeatureList", null, root);
            foreach (DALTALIXFeature f in m_featureList)
            {
                XmlNode item = XmlHelper.AddElement("Feature", null, fList);
                XmlHelper.AddAttributeAsTag(Helper.FeatureList, "Value", (int)f, item);
            }

            return root;
        }

        public override void ToParameters(NoThrowDictionary<string, string> parmList)
        {
            base.ToParameters(parmList);
            parmList.Add("Op", XmlConvert.ToString(this.Operation));
            foreach (DALTALIXFeature f in m_featureList)
            {
                // Each feature is added under the same "Feature" key, as its tag text from
                // Helper.FeatureList, in list order.
                parmList.Add("Feature", TagList.Find(Helper.FeatureList, (int)f));
            }
        }
    }
}
