/*
 * Holds a set of password override flags, one bool slot per feature index, and converts it to and
 * from a FeatureList XML fragment. The slot at the All index acts as a wildcard: once it is set,
 * FeatureOverride answers true for every feature, and AddXml writes only that one entry. LoadEvent
 * resets every slot before reading the XML text of an XmlEvent, so the result reflects only the
 * features enabled there.
 */
using System.Xml;

namespace DALTALIX.Event
{

    public class PasswordOverride
    {
        private const int FeatureCount = 35;

        /// <summary>
        /// Indexed by the integer value of each feature, so valid values run from 0 to FeatureCount
        /// - 1.
        /// </summary>
        private bool[] m_feature = new bool[FeatureCount];

        public PasswordOverride()
        {
            ClearOverride(DALTALIXFeature.All);
        }

        public bool FeatureOverride(DALTALIXFeature feature)
        {
            // there is an all override
            if (m_feature[(int)DALTALIXFeature.All] == true)
            {
                return true;
            }

            return m_feature[(int)feature];
        }

        public void SetOverride(DALTALIXFeature feature)
        {
            m_feature[(int)feature] = true;
        }

        public void ClearOverride(DALTALIXFeature feature)
        {
            // A feature whose integer value is 0 clears every slot; any other value clears only
            // its own slot.
            if ((int)feature != 0)
            {
                m_feature[(int)feature] = false;
                return;
            }

            for (int i = 0; i < m_feature.Length; i++)
            {
                m_feature[i] = false;
            }
        }

        public void AddXml(XmlNode parent)
        {
            // new list
            XmlNode FeatureListNode = XmlHelper.AddElement("FeatureList", null, parent);

            //Search for "All"
            if (m_feature[(int)DALTALIXFeature.All] == true)
            {
                XmlNode FeatureNode = XmlHelper.AddElement("Feature", null, FeatureListNode);
                XmlHelper.AddAttributeAsTag(Helper.FeatureList, "Type", (int)DALTALIXFeature.All, FeatureNode);
                XmlHelper.AddAttributeAsBool("Enable", true, FeatureNode);
            }
            else
            {
                for (int i = 0; i < m_feature.Length; i++)
                {
                    if (m_feature[i] == true)
                    {
                        XmlNode FeatureNode = XmlHelper.AddElement("Feature", null, FeatureListNode);
                        XmlHelper.AddAttributeAsTag(Helper.FeatureList, "Type", i, FeatureNode);
                        XmlHelper.AddAttributeAsBool("Enable", true, FeatureNode);
                    }
                }
            }
        }

        public void LoadEvent(XmlEvent pwEvent)
        {
            ClearOverride(DALTALIXFeature.All);
            
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(pwEvent.xml, "FeatureList", out found))
            {
                if (found == true)
                {
                    while (reader.Read())
                    {
                        //Only want element type nodes
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == "Feature")
                            {
                                string TypeString = XmlHelper.ReadAttributeAsString(reader, "Type", null);
                                // Only Feature entries that have a Type and Enable true set a
                                // slot; Enable false or missing leaves the slot cleared from the
                                // reset above.
                                bool m_op = XmlHelper.ReadAttributeAsBool(reader, "Enable", false);

                                if (TypeString != null)
                                { 
                                    DALTALIXFeature feature = (DALTALIXFeature)TagList.Find(Helper.FeatureList, TypeString, FeatureCount);

                                    if (m_op == true)
                                    {
                                        SetOverride(feature);
                                    }
                                }
                                
                            }
                            else
                            {
                                // Disposing the subtree reader moves the outer reader past the
                                // whole non-Feature element, so its children are not inspected.
                                using (XmlReader subTree = reader.ReadSubtree())
                                {
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
