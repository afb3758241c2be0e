/*
 * Holds script variables that come from policy XML and round-trips them through XML. A variable is
 * written with AddXml and read back with ReadXml or ReadXmlList. Variables that come from a policy
 * are read instead by LoadFromPolicy110, which takes their identity from the PolicyName and their
 * name, value and type from each Variable element. Variables whose type cannot be resolved are
 * logged and dropped. FindVarList then picks out the variables that belong to one policy id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Xml;

using DALTALIX.Log;

namespace DALTALIX.Script
{
    /// <summary>
    /// Each variable belongs to one policy, by Id and Version, and to a session. The base Ordering
    /// class carries its position among the variables of that policy.
    /// </summary>
    public class ScriptVariable : Ordering
    {
        public ScriptVariable()
        {
            Tag = 0;
            SessionId = String.Empty;
            Id = String.Empty;
            Name = String.Empty;
            Value = String.Empty;
            ValueIDName = String.Empty;
            // A new variable defaults to the String type, but reading XML that has no ValueType
            // falls back to Unknown instead.
            vType = ScriptVariableType.String;
        }

        /// <summary>
        /// Member-wise copy: the base constructor copies the ordering data and every field here is
        /// copied by reference, which for these immutable strings gives an independent variable.
        /// </summary>
        public ScriptVariable(ScriptVariable source) : base(source)
        {
            Tag = source.Tag;
            SessionId = source.SessionId;
            Id = source.Id;
            Version = source.Version;
            Name = source.Name;
            Value = source.Value;
            ValueIDName = source.ValueIDName;
            vType = source.vType;
        }

        public uint Tag { get; set; }
        public string SessionId { get; set; }
        public string Id { get; set; }
        public string Version { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string ValueIDName { get; set; }
        public ScriptVariableType vType { get; set; }

        /// <summary>
        /// The same table both writes and reads the ValueType attribute, so its names must stay in
        /// step with stored XML.
        /// </summary>
        public static TagList[] VariableTypeTags = new TagList[]
        {
            new TagList((int)ScriptVariableType.Unknown,   "Unknown"),
            new TagList((int)ScriptVariableType.String,    "String")
        };

        /// <summary>
        /// Tag, SessionID, Version and ValueIDName are left out when zero or empty, while ID, Name,
        /// Value and ValueType are always written. ReadXml reads a missing attribute back as 0 or
        /// empty, so the round trip keeps the same values.
        /// </summary>
        public XmlNode AddXml(XmlNode parent)
        {
            XmlNode node = XmlHelper.AddElement("Variable", null, parent, null);
            AddOrderXml(node);
            if (Tag != 0)
                XmlHelper.AddAttributeAsTag(RuleCommon.RuleTagList, "Tag", (int)Tag, node);
            if (!String.IsNullOrEmpty(SessionId))
                XmlHelper.AddAttribute<string>("SessionID", SessionId, node);
            XmlHelper.AddAttribute<string>("ID", Id, node);
            if (!String.IsNullOrEmpty(Version))
                XmlHelper.AddAttribute<string>("Version", Version, node);
            XmlHelper.AddAttribute<string>("Name", Name, node);
            XmlHelper.AddAttribute<string>("Value", Value, node);
            XmlHelper.AddAttributeAsTag(VariableTypeTags, "ValueType", (int)vType, node);
            if (!String.IsNullOrEmpty(ValueIDName))
                XmlHelper.AddAttribute<string>("ValueIDName", ValueIDName, node);
            return node;
        }

        /// <summary>
        /// Expects the reader on a Variable element. The attributes are read first, while the
        /// reader is on that element, and then the ordering data is read.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            Tag       = (UInt32)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.RuleTagList, "Tag", 0);
            SessionId = XmlHelper.ReadAttributeAsString(reader, "SessionID", String.Empty);
            Id        = XmlHelper.ReadAttributeAsString(reader, "ID", String.Empty);
            Version   = XmlHelper.ReadAttributeAsString(reader, "Version", String.Empty);
            Name      = XmlHelper.ReadAttributeAsString(reader, "Name", String.Empty);
            Value     = XmlHelper.ReadAttributeAsString(reader, "Value", String.Empty);
            vType     = (ScriptVariableType)XmlHelper.ReadAttributeAsTag(reader, VariableTypeTags, "ValueType", (int)ScriptVariableType.Unknown);
            ValueIDName = XmlHelper.ReadAttributeAsString(reader, "ValueIDName", String.Empty);
            ReadOrderElement(reader);
        }

        /// <summary>
        /// Appends a variable for each Variable element under the element the reader is on.
        /// Elements with other names are skipped.
        /// </summary>
        public static void ReadXmlList(XmlReader reader, List<ScriptVariable> varList)
        {
            using (XmlReader subReader = reader.ReadSubtree())
            {
                // The first Read lands on the container element itself, so the loop starts at its
                // children.
                subReader.Read();
                while (subReader.Read())
                {
                    // look for table entries
                    if (subReader.NodeType == XmlNodeType.Element)
                    {
                        if (subReader.Name == "Variable")
                        {
                            ScriptVariable var = new ScriptVariable();
                            var.ReadXml(subReader);
                            varList.Add(var);
                        }
                        else
                        {
                            // Reading and then disposing a subtree reader moves past the whole
                            // unknown element, so its children are never visited.
                            using (XmlReader skipReader = subReader.ReadSubtree())
                            {
                                skipReader.Read();
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reads only Name, Value, type and ValueIDName. The caller sets Tag, session and policy
        /// identity first. An Unknown type is logged with the raw ValueType text so that the caller
        /// can drop the variable.
        /// </summary>
        public void ReadPolicy110(ILogSource ilog, PolicyName pn, XmlReader reader)
        {
            Name = XmlHelper.ReadAttributeAsString(reader, "Name", String.Empty);
            Value = XmlHelper.ReadAttributeAsString(reader, "Value", String.Empty);
            vType = (ScriptVariableType)XmlHelper.ReadAttributeAsTag(reader, VariableTypeTags, "ValueType", (int)ScriptVariableType.Unknown);
            ValueIDName = XmlHelper.ReadAttributeAsString(reader, "ValueIDName", String.Empty);
            if (vType == ScriptVariableType.Unknown)
            {
                String valName = XmlHelper.ReadAttributeAsString(reader, "ValueType", String.Empty);
                Service.Log.Write(LogSeverity.Info, ilog, "Variable - {0} - dropped, unknown type - {1}, {2}: {3}/{4}",
                    Name, valName, pn.Name, pn.Id, pn.Version);
            }
        }
        /// <summary>
        /// Looks for the Variables element in the policy XML and appends each usable Variable to
        /// vList. If the element is absent, vList is left unchanged.
        /// </summary>
        public static void LoadFromPolicy110(ILogSource ilog, String sessionId, String xml, PolicyName pn, List<ScriptVariable> vList)
        {
            int iLastOrder = 0;
            bool bFound;
            using (XmlReader prefReader = XmlHelper.FindElement(xml, "Variables", out bFound))
            {
                if (bFound)
                {
                    // enumerate thru list of entries
                    using (XmlReader subReader = prefReader.ReadSubtree())
                    {
                        subReader.Read();
                        while (subReader.Read())
                        {
                            // look for table entries
                            if (subReader.NodeType == XmlNodeType.Element)
                            {
                                if (subReader.Name == "Variable")
                                {
                                    using (XmlReader prefTableReader = subReader.ReadSubtree())
                                    {
                                        // read first element
                                        prefTableReader.Read();
                                        ScriptVariable var = new ScriptVariable();
                                        // iLastOrder is passed by reference, so successive
                                        // variables of this policy are ordered from one running
                                        // counter.
                                        var.SetArrayOrder(pn, ref iLastOrder);
                                        // Tag, session and identity are fixed here from the caller
                                        // and the PolicyName, not read from the XML.
                                        var.Tag = 5120u;
                                        var.SessionId = sessionId;
                                        var.Id = pn.Id;
                                        var.Version = pn.Version;
                                        var.ReadPolicy110(ilog, pn, prefTableReader);
                                        // Only variables of a known type are kept. The rest were
                                        // already logged by ReadPolicy110.
                                        if (var.vType != ScriptVariableType.Unknown)
                                            vList.Add(var);
                                    }
                                }
                                else
                                {
                                    using (XmlReader skipReader = subReader.ReadSubtree())
                                    {
                                        skipReader.Read();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Always returns a new list, which is empty when nothing matches. It holds the same
        /// ScriptVariable objects as vList, in the same order, and compares ids with
        /// Helper.IdEqual.
        /// </summary>
        public static List<ScriptVariable> FindVarList(List<ScriptVariable> vList, string id)
        {
            List<ScriptVariable> vVarList = new List<ScriptVariable>();
            foreach (ScriptVariable var in vList)
            {
                if (Helper.IdEqual(var.Id, id))
                    vVarList.Add(var);
            }
            return vVarList;
        }
    };
}
