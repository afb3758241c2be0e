/*
 * Converts a data-encryption policy between a JScript-facing object and its policy XML. ReadXml
 * keeps the XML string and fills every property tagged with XmlAttribute by reflection. Scalar
 * properties come from attributes of the policy element, and list properties come from named child
 * list elements. ToXml walks the same properties the other way, writing onto the kept document so
 * untagged content survives, and cleans list properties as it goes. GetDefaultPolicyXml fills a
 * template so a new policy can go through ReadXml before it is edited and written back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.JScript;
using DALTALIX;

namespace DALTALIX.Script
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public class DEPolicy: PolicyInfo_COM
    {
        /// <summary>
        /// Put in front of the id in the template; ReadXml strips it again to set RealID.
        /// </summary>
        public const string IDPrefix = "Data Encryption Script ID: ";

        /// <summary>
        /// Put in front of the name in both the Name attribute and the Description text of the
        /// template.
        /// </summary>
        public const string NamePrefix = "Data Encryption Script Policy: ";
        
        public DEPolicy(PolicyName pn):base(pn, pn.Order)
        {
            // Both lists start as empty JScript arrays, so AdminDecryptionPassword returns null
            // until a password is stored, and ToXml writes empty list elements.
            Source = DEPolicySource.None;
            SafeHarbors = (ArrayObject)Microsoft.JScript.GlobalObject.Array.ConstructArray(new string[0]);
            Passwords = (ArrayObject)Microsoft.JScript.GlobalObject.Array.ConstructArray(new string[0]);
            ConflictResolution = PolicyConflictResolution.deviceOnly;
        }

        /// <summary>
        /// The %%...%% placeholders are filled only by GetDefaultPolicyXml, and the values go
        /// inside single-quoted attributes.
        /// </summary>
        private static string _defaultPolicy = "<ESMPolicyGroup xmlns='http://www.novell.com/XSD/DALTALIX' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>" +
"    <ESMPolicy" +
"        xsi:type='TCSESPolicy'" +
"        ID='" + IDPrefix + "%%ID%%'" +
"        Version='%%VERSION%%'" +
"        Name='" + NamePrefix + "%%NAME%%'" +
"        ApplyAsDefaultPolicy='true'" +
"        EnableEncryption='true'" +
"        DateCreated='%%DateCreated%%'" +
"        DateModified='%%DateModified%%'" +
"        >" +
"        <Description>" + NamePrefix + "%%NAME%%</Description>" +
"        <SESSafeHarborList>" +
"        </SESSafeHarborList>" +
"        <SESPolicyPasswordList>" +
"        </SESPolicyPasswordList>" +
"        <RSDEncryptedFolderList>" +
"        </RSDEncryptedFolderList>" +
"        <USBEncryptFilterList>" +
"        </USBEncryptFilterList>" +
"    </ESMPolicy>" +
"</ESMPolicyGroup>" +
"";
        /// <summary>
        /// Real ID property.  ID without the prefix is accessible here.
        /// </summary>
        public string RealID { get; set; }

        /// <summary>
        /// Real version property.  Due to a COM interface bug, the ESMPolicy version appears to the Administrator as ESMPolicyGroups version during import.  So we override it.
        /// </summary>
        public string RealVersion { get; set; }

        public DEPolicySource Source { get; set; }

        [XmlAttribute("EnableEncryption")]
        public bool EnableEncryption { get; set; }

        /// <summary>
        /// Stored as the first entry of Passwords rather than in its own field, so it is written as
        /// the first PolicyPassword item.
        /// </summary>
        public string AdminDecryptionPassword
        {
            get
            {
                if (System.Convert.ToInt32(Passwords.length) <= 0)
                    return null;

                // An entry may be a nested object array, so the first element of that array is
                // used, as ToXml also does.
                if (Passwords[0] is object[])
                    return (string)(((object[])Passwords[0])[0]);
                
                return (string)Passwords[0];
            }
            set
            {
                Passwords[0] = value;
            }
        }

        [XmlAttribute("EnablePolicyPassword")]
        public bool EnablePolicyPassword { get; set; }

        [XmlAttribute("UserDefinedSecondaryPassword")]
        public bool AllowUserDefinedPassword { get; set; }

        [XmlAttribute("RequireStrongUserDefinedSecondaryPassword")]
        public bool RequireStrongUserDefinedPassword { get; set; }

        [XmlAttribute("EnableSafeHarbor")]
        public bool EnableSafeHarbor { get; set; }

        /// <summary>
        /// For lists, the XmlAttribute name is the container element, the XmlElement name is each
        /// item element, and DataType is the item attribute holding the value. For example,
        /// SafeHarbors becomes SESSafeHarborList holding SafeHarbor elements with an SESSafeHarbor
        /// attribute.
        /// </summary>
        [XmlAttribute("SESSafeHarborList")]
        [XmlElement("SafeHarbor", DataType = "SESSafeHarbor", Type = typeof(string))]
        public ArrayObject SafeHarbors { get; set; }

        [XmlAttribute("SESPolicyPasswordList")]
        [XmlElement("PolicyPassword", DataType = "SESPolicyPassword", Type = typeof(string))]
        internal ArrayObject Passwords { get; set; }

        [XmlAttribute("AllowSafeHarborUserFolders")]
        public bool AllowUserDefinedSafeHarbors { get; set; }

        [XmlAttribute("EnableExplorerIntegration")]
        public bool EnableExplorerIntegration { get; set; }

        /// <summary>
        /// Has no setter, so ReadXml never changes it, while ToXml always writes "true".
        /// </summary>
        [XmlAttribute("DecryptToolToRSD")]
        public bool DecryptToolToRSD { get { return true; } }


        public override string ToString()
        {
            return ToXml();
        }
        /// <summary>
        /// Has side effects: list properties may be replaced with cleaned arrays, so even ToString
        /// can change SafeHarbors or Passwords.
        /// </summary>
        internal string ToXml()
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            // Without an earlier ReadXml, the output is a bare DEPolicy element with the values
            // written straight onto it.
            doc.LoadXml(mPolicyXml ?? "<DEPolicy/>");
            // PreserveWhitespace is false by default, so for the template FirstChild is the
            // ESMPolicy element rather than indentation text.
            XmlNode elem = doc.DocumentElement.FirstChild ?? doc.DocumentElement;

            foreach (PropertyInfo p in this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy))
            {
                string attribName;
                var attrib = (XmlAttributeAttribute)p.GetCustomAttributes(typeof(XmlAttributeAttribute), false).FirstOrDefault();
                if (attrib != null)
                {
                    attribName = attrib.AttributeName;

                    object pval = p.GetGetMethod(true).Invoke(this, null);

                    TypeCode tc = Type.GetTypeCode(p.PropertyType);
                    // TypeCode.Boolean and above covers bools, numbers, enums (through their
                    // underlying type), DateTime and string. ArrayObject reports TypeCode.Object
                    // and falls through to the list branch.
                    if (tc >= TypeCode.Boolean)
                    {
                        XmlAttribute x = doc.CreateAttribute(attribName);
                        if (tc == TypeCode.DateTime)
                        {
                            // "s" gives the sortable local time without an offset, and "zzzz"
                            // appends the UTC offset, matching the format GetDefaultPolicyXml
                            // uses.
                            x.Value = ((DateTime)pval).ToString("s") + ((DateTime)pval).ToString("zzzz");
                        }
                        else
                        {
                            x.Value = (pval ?? "").ToString();
                        }

                        if (p.PropertyType == typeof(bool))
                        {
                            // bool.ToString gives "True", and lowering it gives "true", the form
                            // the template uses.
                            x.Value = x.Value.ToLower();
                        }

                        elem.Attributes.SetNamedItem(x);
                    }
                    else
                    {
                        // The old list element is found before the new one is built, so
                        // ReplaceChild can put the rebuilt list in its original position.
                        XmlNode existing = elem.ChildNodes.OfType<XmlElement>().Where(el => el.Name == attribName).FirstOrDefault();
                        XmlElement node = doc.CreateElement(attribName, doc.DocumentElement.NamespaceURI);

                        var elAttrib = (XmlElementAttribute)p.GetCustomAttributes(typeof(XmlElementAttribute), false).FirstOrDefault();

                        if (elAttrib == null)
                        {
                            // Properties without an XmlElement get Item elements whose value is
                            // held in a Value attribute, and ReadXml uses the same default.
                            elAttrib = new XmlElementAttribute("Item") { DataType = "Value", Type = typeof(string) };
                        }

                        string elName = elAttrib.ElementName;
                        string elDType = elAttrib.DataType;

                        var plist = pval as IEnumerable;
                        if (plist != null)
                        {
                            ArrayObject jarray = plist as ArrayObject;
                            if (jarray != null)
                            {
                                List<string> @new = new List<string>();

                                for (int i = 0; i < System.Convert.ToInt32(jarray.length); i++)
                                {
                                    object val = jarray[i];

                                    // Nested arrays are reduced to their first element, and
                                    // anything that is not a non-empty string is dropped.
                                    if (val is object[] && ((object[])val).Length > 0)
                                        val = ((object[])val)[0];

                                    if (val is string && ((string)val).Length > 0)
                                        @new.Add(val.ToString());
                                }

                                // Union of the list with itself removes duplicates and keeps
                                // first-seen order. For example, ["a","","a"] becomes ["a"].
                                plist = @new = @new.Union(@new).ToList();

                                // some empty ones got removed
                                if (@new.Count != System.Convert.ToInt32(jarray.length))
                                {
                                    if (p.GetSetMethod(true) != null)
                                        p.GetSetMethod(true).Invoke(this, new[] { GlobalObject.Array.CreateInstance(@new.ToArray()) });
                                }
                            }

                            // For JScript arrays this loops over the cleaned list; other
                            // enumerables are written as they are.
                            foreach (var val in plist)
                            {
                                XmlElement item = doc.CreateElement(elName, doc.DocumentElement.NamespaceURI);
                                XmlAttribute attr = doc.CreateAttribute(elDType);
                                attr.Value = (val ?? "").ToString();
                                item.Attributes.SetNamedItem(attr);
                                
                                node.AppendChild(item);
                            }
                        }

                        if (existing != null)
                            elem.ReplaceChild(node, existing);
                        else
                            elem.AppendChild(node);
                    }
                }
            }

            return doc.OuterXml;
        }

        internal static string GetDefaultPolicyXml(string name, string version, string id)
        {
            // DateCreated and DateModified get the same timestamp. The "now" string is built from
            // two separate clock reads.
            string now = DateTime.Now.ToString("s") + DateTime.Now.ToString("zzzz");
            // Ampersands, less-than signs and apostrophes are escaped because each value goes into a
            // single-quoted attribute. The entities are also valid in the Description text that holds
            // the name. A null argument throws a NullReferenceException at its Replace call.
            return _defaultPolicy.Replace("%%ID%%", id.Replace("&", "&amp;").Replace("<", "&lt;").Replace("'", "&apos;")).Replace("%%DateCreated%%", now).Replace("%%DateModified%%", now).Replace("%%NAME%%", name.Replace("&", "&amp;").Replace("<", "&lt;").Replace("'", "&apos;")).Replace("%%VERSION%%", version.Replace("&", "&amp;").Replace("<", "&lt;").Replace("'", "&apos;"));
        }

        /// <summary>
        /// Set by ReadXml and used by ToXml as the base document, so content that no property maps
        /// to is kept on output.
        /// </summary>
        private string mPolicyXml;
        internal void ReadXml(string policyXml)
        {
            // Kept only after parsing succeeds, so a parse failure on LoadXml leaves the previous
            // base for ToXml.
            var props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(policyXml);
            mPolicyXml = policyXml;

            XmlNode elem = doc.DocumentElement.FirstChild ?? doc.DocumentElement;

            foreach (PropertyInfo p in props)
            {
                string attribName;
                var attrib = (XmlAttributeAttribute)p.GetCustomAttributes(typeof(XmlAttributeAttribute), false).FirstOrDefault();
                if (attrib != null)
                {
                    attribName = attrib.AttributeName;
                    if (Type.GetTypeCode(p.PropertyType) >= TypeCode.Boolean)
                    {
                        XmlAttribute x = elem.Attributes[attribName];
                        // A missing attribute leaves the property at its current value, so
                        // constructor defaults remain.
                        if (x != null)
                        {
                            object val;
                            if (p.PropertyType.IsEnum)
                            {
                                try
                                {
                                    // Parsing ignores case. A value that is not a member name or
                                    // number falls back to the first value Enum.GetValues returns.
                                    val = Enum.Parse(p.PropertyType, x.Value, true);
                                }
                                catch (Exception ex)
                                {
                                    ex.DoNothing();
                                    val = Enum.GetValues(p.PropertyType).GetValue(0);
                                }
                            }
                            else
                                val = System.Convert.ChangeType(x.Value, p.PropertyType);
                            
                            
                            // Read-only properties such as DecryptToolToRSD are skipped here.
                            if (p.GetSetMethod(true) != null)
                                p.GetSetMethod(true).Invoke(this, new[] { val });
                        }
                    }
                    else
                    {
                        XmlNode node = elem.ChildNodes.OfType<XmlElement>().Where(el => el.Name == attribName).FirstOrDefault();
                        if (node != null)
                        {
                            var elAttrib = (XmlElementAttribute)p.GetCustomAttributes(typeof(XmlElementAttribute), false).FirstOrDefault();

                            if (elAttrib == null)
                            {
                                elAttrib = new XmlElementAttribute("Item") { DataType = "Value", Type = typeof(string) };
                            }

                            string elName = elAttrib.ElementName;
                            string elDType = elAttrib.DataType;

                            // Every child node is treated as an item element. Each item must carry
                            // the DataType-named attribute, or reading x.Value throws.
                            Array array = Array.CreateInstance(elAttrib.Type, node.ChildNodes.Count);
                            for (int i = 0; i < node.ChildNodes.Count; i++)
                            {
                                XmlAttribute x = ((XmlElement)node.ChildNodes[i]).Attributes[elDType];
                                object val = System.Convert.ChangeType(x.Value, elAttrib.Type);
                                array.SetValue(val, i);
                            }

                            object value = null;
                            if (p.PropertyType == typeof(ArrayObject))
                            {
                                // JScript array properties are rebuilt from the parsed strings.
                                // Other property types must have a constructor taking the array.
                                value = GlobalObject.Array.CreateInstance(array.Cast<string>().ToArray());
                            }
                            else
                            {
                                value = Activator.CreateInstance(p.PropertyType, new object[] { array });
                            }


                            if (p.GetSetMethod(true) != null)
                                p.GetSetMethod(true).Invoke(this, new[] { value });
                        }
                    }
                }
            }

            // Id comes from the base class and keeps the prefix. RealID is that value with every
            // occurrence of IDPrefix removed.
            this.RealID = this.Id.Replace(IDPrefix, "");
            this.RealVersion = this.Version; // ESMPolicy version can show up as 0 in the UI.... so we use the ESMPolicyGroup version. (they are different even in the same policy)
        }

    }

}
