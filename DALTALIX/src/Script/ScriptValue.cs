/*
 * Base for a single setting that a script can enforce. Subclasses hold the enforced value, while
 * this class records which rule set it (ReferenceID), the script's name and when it changed.
 * Subclass Update methods call UpdateBase to stamp that source, and Reset returns the value to its
 * unset state and clears the source. AddXml and ReadXml handle the shared attributes and then call
 * the subclass hooks, so a value round-trips through ToXml and FromXml inside a ScriptValue
 * element.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace DALTALIX.Script {
    public abstract class ScriptValue {
        private string m_referenceID; // if set, contains id of script that last set the value 
        private DateTime m_lastUpdate;

        protected abstract void SetEnforcement(ScriptValue val);
        protected abstract void ResetEnforcement();

        protected abstract void AddEnforcementToXml(XmlNode parent);
        protected abstract void ReadEnforcementFromXml(XmlReader reader);

        /// <summary>
        /// Reset runs here, before any subclass constructor body, so ResetEnforcement overrides see
        /// their own fields still at their type defaults. Subclasses therefore set their starting
        /// value again in their own constructors.
        /// </summary>
        public ScriptValue() {
            Name = string.Empty;
            Reset();
        }

        public ScriptValue(string name) {
            Name = name;
            Reset();
        }

        /// <summary>
        /// Copies another value of the same subclass, including its source. If SetEnforcement
        /// resets because the source holds the unset value, the source's rule id, time and script
        /// name are still copied afterwards.
        /// </summary>
        public void Set(ScriptValue val) {
            SetEnforcement(val);
            m_referenceID = val.ReferenceID;
            m_lastUpdate = val.LastUpdate;
            ScriptName = val.ScriptName;
        }

        protected void UpdateBase(string referenceID, string scriptName) {
            m_referenceID = referenceID;
            ScriptName = scriptName;
            m_lastUpdate = DateTime.Now;
        }

        public string Name {
            get;
            set;
        }

        public string ReferenceID {
            get {
                return m_referenceID;
            }
        }

        public DateTime LastUpdate {
            get {
                return m_lastUpdate;
            }
        }

        public string ScriptName {
            get;
            private set;
        }

        public void Reset()
        {
            ResetEnforcement();
            m_referenceID = string.Empty;
            ScriptName = string.Empty;
            m_lastUpdate = DateTime.Now;
        }

        /// <summary>
        /// RuleID is always written, even when it is empty, while Name and Source are skipped when
        /// empty. LastUpdate is skipped only at DateTime.MinValue, which ReadXml leaves when the
        /// attribute is missing. LastUpdate_Local is written for display and is not read back.
        /// </summary>
        public void AddXml(XmlNode parent) 
        {
            if (!string.IsNullOrEmpty(Name))
                XmlHelper.AddAttribute("Name", Name, parent);
            XmlHelper.AddAttribute("RuleID", ReferenceID, parent);
            if (!string.IsNullOrEmpty(ScriptName))
                XmlHelper.AddAttribute("Source", ScriptName, parent);
            if (m_lastUpdate != DateTime.MinValue)
            {
                XmlHelper.AddAttributeAsDate("LastUpdate", LastUpdate, parent);
                XmlHelper.AddAttribute("LastUpdate_Local", LastUpdate.ToLocalTime().ToString(), parent);
            }

            AddEnforcementToXml(parent);
        }

        public string ToXml() 
        {
            XmlDocument xDoc;
            XmlNode node;
            XmlHelper.CreateDocument("ScriptValue", out xDoc, out node);
            AddXml(node);
            return xDoc.OuterXml;
        }

        /// <summary>
        /// A Name fixed at construction wins over the one in the XML; only an unnamed value takes
        /// its name from the attribute.
        /// </summary>
        public void ReadXml(XmlReader reader) 
        {
            if (string.IsNullOrEmpty(Name))
                Name = XmlHelper.ReadAttributeAsString(reader, "Name", string.Empty);
            m_referenceID = XmlHelper.ReadAttributeAsString(reader, "RuleID", string.Empty);
            ScriptName  = XmlHelper.ReadAttributeAsString(reader, "Source", string.Empty);
            m_lastUpdate = XmlHelper.ReadAttributeAsDate(reader, "LastUpdate", DateTime.MinValue);

            ReadEnforcementFromXml(reader);
        }

        /// <summary>
        /// If no ScriptValue element is found, the object is left unchanged.
        /// </summary>
        public void FromXml(string xml) 
        {
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, "ScriptValue", out found))
            {
                if (found)
                {
                    ReadXml(reader);
                }
            }
        }


        /// <summary>
        /// Resets every value whose ReferenceID matches id as judged by Helper.IdEqual, so all
        /// settings made under one rule id return to unset together.
        /// </summary>
        public static void ClearReferenceFromList(List<ScriptValue> vlist, string id)
        {
            foreach (ScriptValue val in vlist)
            {
                if (Helper.IdEqual(val.ReferenceID, id))
                {
                    val.Reset();
                }
            }
        }
    }
}
