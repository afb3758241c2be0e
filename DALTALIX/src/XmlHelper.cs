/*
 * Builds and reads the XML that carries configuration data. It creates documents and elements and
 * writes typed attributes. It reads values back from an XmlReader and falls back to a caller's
 * default whenever an attribute is missing, empty or unparseable. The static DefaultNS and
 * DefaultNSPrefix are shared by every caller and steer most paths: new elements and documents go
 * into DefaultNS, the XPath helpers bind DefaultNSPrefix to it, and serialization falls back to
 * it. Writers and readers come in matching pairs, such as AddIDRefList with ReadIDRefList and
 * AddAttributeAsDate with ReadAttributeAsDate, so changing one side needs the same change on the
 * other. Most reader extensions leave the reader where it stands, while the name, description and
 * ID list readers consume the current element's whole subtree.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.CodeDom.Compiler;
using System.Globalization;

namespace DALTALIX
{
    public static class XmlHelper
    {
        #region Fields

        /// <summary>
        /// Namespace URI given to new elements when no other is passed, and the root's default
        /// namespace in CreateDocument; an empty value means elements are created in no namespace.
        /// It is static and shared across all callers and threads, so it has to be set before
        /// documents are built or queried.
        /// </summary>
        private static string m_defaultNS = string.Empty;
        /// <summary>
        /// Prefix bound to DefaultNS by the XPath helpers; while DefaultNS is set, every element
        /// step in a path must carry it, e.g. with prefix "esm" a path reads "/esm:Root/esm:Item".
        /// </summary>
        private static string m_defaultNSPrefix = string.Empty;
        #endregion

        /// <summary>
        /// Renders whole seconds; %K adds "Z" for a UTC value, an offset such as "+02:00" for a
        /// local one and nothing for an unspecified one, which is why AddAttributeAsDate converts
        /// to UTC first.
        /// </summary>
        public const string XML_DATE_FORMAT = "yyyy-MM-ddTHH:mm:ss%K";
        /// <summary>
        /// Same layout with five fractional-second digits, so seconds render like "09.12345" before
        /// the zone marker.
        /// </summary>
        public const string XML_DATE_FORMAT_WITH_FRACTION = "yyyy-MM-ddTHH:mm:ss.fffff%K";

        
        /// <summary>
        /// Maps the integers -1, 0 and 1, which the TSBool helpers get by casting a TriStateBool,
        /// to "inherit", "false" and "true"; the writer and reader both use this one table, so the
        /// two directions always agree.
        /// </summary>
        public static TagList[] TriStateBooleanTags = new TagList[] { new TagList(-1, "inherit"), new TagList(0, "false"), new TagList(1, "true") };
        #region Properties
        public static string DefaultNS
        {
            get { return m_defaultNS; }
            set { m_defaultNS = value; }
        }

        public static string DefaultNSPrefix
        {
            get { return m_defaultNSPrefix; }
            set { m_defaultNSPrefix = value; }
        }
        #endregion

        /// <summary>
        /// Binds xsi, "esm" and the empty prefix, the last two to the same URI, over the document's
        /// name table. XPath ignores an empty-prefix binding, so queries through this manager must
        /// use "esm:" to reach elements in that namespace.
        /// </summary>
        public static void GetNameSpaceMgr(XmlDocument doc, out XmlNamespaceManager xmlnsManager)
        {
            xmlnsManager = new XmlNamespaceManager(doc.NameTable);
            xmlnsManager.AddNamespace(string.Empty, "http://www.novell.com/XSD/DALTALIX");
            xmlnsManager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            xmlnsManager.AddNamespace("esm", "http://www.novell.com/XSD/DALTALIX");
        }

        /// <summary>
        /// Returns a fresh instance on each call, built from invariant culture defaults, so output
        /// never follows the machine's culture; ":" is what the format's ":" placeholders expand
        /// to, while "-" in the format strings is literal either way.
        /// </summary>
        public static DateTimeFormatInfo XmlDateFormatter
        {
            get
            {
                return new DateTimeFormatInfo() { TimeSeparator = ":", DateSeparator = "-" };
            }
        }

        /// <summary>
        /// Formats the value as given without any time-zone conversion; callers wanting UTC output
        /// convert first, as AddAttributeAsDate does.
        /// </summary>
        public static string XmlDateTime(DateTime date)
        {
            return date.ToString(XML_DATE_FORMAT, XmlDateFormatter);
        }

        public static string XmlDateTimeWithFraction(DateTime date)
        {
            return date.ToString(XML_DATE_FORMAT_WITH_FRACTION, XmlDateFormatter);
        }

        /// <summary>
        /// Creates the element in namespaceURI, or in DefaultNS when that is null, while an
        /// explicit empty string puts it in no namespace. It is appended as the last child, and
        /// null or empty text leaves it empty, e.g. &lt;Item/&gt;. parent must belong to a
        /// document: an XmlDocument itself has a null OwnerDocument, so the root from
        /// CreateDocument is the usual starting parent.
        /// </summary>
        public static XmlNode AddElement(string tagName, string textContent, XmlNode parent, string namespaceURI = null)
        {
            XmlNode e = parent.OwnerDocument.CreateElement(tagName, namespaceURI ?? XmlHelper.DefaultNS);
            parent.AppendChild(e);
            if (!string.IsNullOrEmpty(textContent))
            {
                XmlNode content = parent.OwnerDocument.CreateTextNode(textContent);
                e.AppendChild(content);
            }
            return e;
        }

        /// <summary>
        /// Same rules as AddElement, but the text is wrapped in a CDATA section, so characters such
        /// as &lt; and &amp; are written unescaped inside it.
        /// </summary>
        public static XmlNode AddCDataElement(string tagName, string textContent, XmlNode parent, string namespaceURI = null)
        {
            XmlNode e = parent.OwnerDocument.CreateElement(tagName, namespaceURI ?? XmlHelper.DefaultNS);
            parent.AppendChild(e);
            if (!string.IsNullOrEmpty(textContent))
            {
                XmlNode content = parent.OwnerDocument.CreateCDataSection(textContent);
                e.AppendChild(content);
            }
            return e;
        }

        /// <summary>
        /// Writes the attribute in namespace uriName. A null value writes nothing, and booleans are
        /// lowercased so True becomes "true". Other values use their own ToString, so an int 0
        /// still writes "0". The text is only written when IsNotBlank accepts it. Appending
        /// replaces any existing attribute of the same name, and parent is returned so calls can be
        /// chained.
        /// </summary>
        public static XmlNode AddAttribute<T>(string uriName, string attributeName, T value, XmlNode parent)
        {
            if (value != null)
            {
                string s = null;
                if (typeof(T) == typeof(bool))
                {
                    s = value.ToString().ToLower();
                }
                else
                { 
                    s = value.ToString();
                }

                if (s.IsNotBlank())
                {
                    XmlAttribute a = parent.OwnerDocument.CreateAttribute(attributeName, uriName);
                    a.Value = s;
                    parent.Attributes.Append(a);
                }
            }
            return parent;
        }
        /// <summary>
        /// Same rules as the overload above, but the attribute is created without a namespace URI.
        /// </summary>
        public static XmlNode AddAttribute<T>(string attributeName, T value, XmlNode parent)
        {
            if (value != null)
            {
                string s = null;
                if (typeof(T) == typeof(bool))
                {
                    s = value.ToString().ToLower();
                }
                else
                {
                    s = value.ToString();
                }


                if (s.IsNotBlank())
                {
                    XmlAttribute a = parent.OwnerDocument.CreateAttribute(attributeName);
                    a.Value = s;
                    parent.Attributes.Append(a);
                }
            }
            return parent;
        }


        /// <summary>
        /// Thin typed wrappers over AddAttribute; numbers go through ToString, so zero is written
        /// as "0" and never omitted.
        /// </summary>
        public static XmlNode AddAttributeAsInt(string attributeName, int content, XmlNode parent)
        {
            return AddAttribute<int>(attributeName, content, parent);
        }

        public static XmlNode AddAttributeAsUInt(string attributeName, UInt32 content, XmlNode parent)
        {
            return AddAttribute<UInt32>(attributeName, content, parent);
        }

        public static XmlNode AddAttributeAsLong(string attributeName, Int64 content, XmlNode parent)
        {
            return AddAttribute<Int64>(attributeName, content, parent);
        }

        public static XmlNode AddAttributeAsUInt64(string attributeName, UInt64 content, XmlNode parent)
        {
            return AddAttribute<UInt64>(attributeName, content, parent);
        }

        /// <summary>
        /// Produces the same text as AddAttributeAsLong, only converting to string before the call.
        /// </summary>
        public static XmlNode AddAttributeAsInt64(string attributeName, Int64 content, XmlNode parent)
        {
            return AddAttribute<string>(attributeName, content.ToString(), parent);
        }

        /// <summary>
        /// Casts the value to int and writes its TriStateBooleanTags text, e.g. 1 writes "true" and
        /// -1 writes "inherit".
        /// </summary>
        public static XmlNode AddAttributeAsTSBool(string attributeName, TriStateBool tsBool, XmlNode parent)
        {
            return AddAttributeAsTag(TriStateBooleanTags, attributeName, (int)tsBool, parent);
        }

        /// <summary>
        /// Writes "true" or "false", the form ReadAttributeAsBool parses back.
        /// </summary>
        public static XmlNode AddAttributeAsBool(string attributeName, bool content, XmlNode parent)
        {
            return AddAttribute<bool>(attributeName, content, parent);
        }

        /// <summary>
        /// Looks the integer up with TagList.Find and writes the text it yields; by AddAttribute's
        /// rules a null or blank result writes no attribute at all.
        /// </summary>
        public static XmlNode AddAttributeAsTag(TagList[] list, string attributeName, int content, XmlNode parent)
        {
            string tag = TagList.Find(list, content);
            return AddAttribute<string>(attributeName, tag, parent);
        }

        public static XmlNode AddAttributeAsTag(string uriName, TagList[] list, string attributeName, int content, XmlNode parent)
        {
            string tag = TagList.Find(list, content);
            return AddAttribute<string>(uriName, attributeName, tag, parent);
        }

        /// <summary>
        /// Same as AddAttributeAsTag, but the lookup goes through TagRangeList.Find.
        /// </summary>
        public static XmlNode AddAttributeAsRangeTag(TagRangeList[] list, string attributeName, int content, XmlNode parent)
        {
            string tag = TagRangeList.Find(list, content);
            return AddAttribute<string>(attributeName, tag, parent);
        }

        /// <summary>
        /// Converts to UTC before formatting. A Local value is shifted by the machine's offset, an
        /// Unspecified one is treated as local, and a Utc one is kept. The text therefore always
        /// ends in "Z", which sends ReadAttributeAsDate down its UTC branch. withFraction keeps
        /// five digits of sub-second precision.
        /// </summary>
        public static XmlNode AddAttributeAsDate(string attributeName, DateTime date, XmlNode parent, bool withFraction = false)
        {
            string dateStr = withFraction ? XmlDateTimeWithFraction(date.ToUniversalTime()) : XmlDateTime(date.ToUniversalTime());
            return AddAttribute<string>(attributeName, dateStr, parent);
        }


        /// <summary>
        /// Writes &lt;listName&gt;&lt;IDItem IDRef="…"/&gt;…&lt;/listName&gt;, the shape
        /// ReadIDRefList reads back. Null or empty IDs are skipped, and the list element is only
        /// created on the first usable one. So a null list, an empty list or one holding only empty
        /// strings adds nothing. Duplicates are kept in order, and both element kinds go into
        /// DefaultNS.
        /// </summary>
        public static void AddIDRefList(string listName, List<string> idList, XmlNode parent)
        {
            if (idList != null && idList.Count > 0)
            {
                XmlNode list = null;
                foreach (string s in idList)
                {
                    if (!string.IsNullOrEmpty(s))
                    {
                        if(list == null)
                        {
                            list = AddElement(listName,null,parent,null);
                        }

                        XmlNode item = AddElement("IDItem",null,list,null);
                        AddAttribute<string>("IDRef", s, item);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a reader over the text and advances past the declaration and any other leading
        /// nodes to the first element. A parse error is logged and rethrown. The returned reader
        /// sits on the root, and the caller owns and must dispose it.
        /// </summary>
        public static XmlReader FindRootNode(string rawXml, out bool found)
        {
            XmlReader reader = XmlReader.Create(new StringReader(rawXml));
            try
            {
                reader.Read();
                while (reader.NodeType != XmlNodeType.Element)
                    reader.Read();
            }
            catch (Exception ex)
            {
                Service.Log.Write(DALTALIX.Log.LogSeverity.warning, DALTALIX.Log.LogCat.Xml, ex, "Exception {0} while looking for root element in xml '{2}'", ex.GetType().Name, rawXml);
                throw;
            }
            found = reader.NodeType == XmlNodeType.Element;
            return reader;
        }

        /// <summary>
        /// Removes every literal occurrence of the given text with a plain string replace, not an
        /// XML-aware one, so it goes wherever the text appears, values included. Null input is
        /// treated as empty and comes back as an empty string. When something was removed the
        /// result is logged, at the sensitive-data level if it contains "Password" in any case.
        /// </summary>
        public static string RemoveNameSpaceFromXml(string nameSpaceToRemove, string sourceXml)
        {
            string sXml = sourceXml ?? string.Empty;

            //if the string contains the namespace then remove it
            if (sXml.Contains(nameSpaceToRemove))
            {
                sXml = sXml.Replace(nameSpaceToRemove, "");
                eSensitivity es = eSensitivity.Normal;

                // the workstation agent now logs the authentication config file that contains these strings,
                // so restrict this log the same way.
                if (sXml.IndexOf("Password", StringComparison.InvariantCultureIgnoreCase) >= 0)
                    es = eSensitivity.SensitiveData;

                Service.Log.Write(DALTALIX.Log.LogSeverity.info, DALTALIX.Log.LogCat.Config, es, "RemoveNameSpaceFromXml output XML: {0}", sXml);
            }
            else if (!string.IsNullOrEmpty(sXml))
            {
                Service.Log.Write(DALTALIX.Log.LogSeverity.info, DALTALIX.Log.LogCat.Config, "RemoveNameSpaceFromXml did not find the namespace in the input XML.");
            }

            return sXml;
        }

        /// <summary>
        /// Scans forward for the first element whose qualified name equals nodeName, so a prefixed
        /// element needs its prefix in nodeName. Character checking is off, so text holding illegal
        /// XML characters can still be scanned. When found, the reader is left on that element.
        /// When not found, the exhausted reader is disposed and a fresh one over the same text is
        /// returned, before the first node, so the caller can search again from the start; either
        /// way the caller disposes the result.
        /// </summary>
        public static XmlReader FindElement(string rawXml, string nodeName, out bool found)
        {
            XmlReaderSettings settings = new XmlReaderSettings() { CheckCharacters = false };
            TextReader reader = new StringReader(rawXml);
            XmlReader ret = XmlReader.Create(reader, settings);
            try
            {
                found = ret.ReadToFollowing(nodeName);
                if (found)
                    return ret;
            }
            catch (Exception ex)
            {
                Service.Log.Write(DALTALIX.Log.LogSeverity.warning, DALTALIX.Log.LogCat.Xml, ex, "Exception {0} while looking for element {1} in xml '{2}'", ex.GetType().Name, nodeName, rawXml);
                throw;
            }
            ret.Dispose();
            reader.Dispose();
            reader = new StringReader(rawXml);
            ret = XmlReader.Create(reader, settings);
            found = false; // we always reset the search, if we get this far.
            return ret;
        }

        /// <summary>
        /// First strips the literal declaration of the fixed default namespace from the text, then
        /// looks for an element with local name nodeName in DefaultNS. With that declaration gone,
        /// unprefixed elements carry no namespace, so they match here only when DefaultNS is empty;
        /// prefixed elements match through their own declared namespace. The not-found path resets
        /// the reader exactly as FindElement does.
        /// </summary>
        public static XmlReader FindElementWithNS(string rawXml, string nodeName, out bool found)
        {
            XmlReaderSettings settings = new XmlReaderSettings() { CheckCharacters = false };

            // Before we do an expensive search for the element with a specific namespace,
            // first remove the default namespace if it exists in the raw XML.
            // This is a work-around for the Novell XML specification namespace stuff - that
            // is no longer able to remain hidden, because of .NET's new serialization rules.
            rawXml = RemoveNameSpaceFromXml("xmlns=\"http://www.novell.com/XSD/DALTALIX\"", rawXml);

            // search for specific elements with the Default namespace:
            TextReader reader = new StringReader(rawXml);
            XmlReader ret = XmlReader.Create(reader, settings);
            try
            {
               found = ret.ReadToFollowing(nodeName, DefaultNS);
               if (found)
                   return ret;
            }
            catch (Exception ex)
            {
                Service.Log.Write(DALTALIX.Log.LogSeverity.warning, DALTALIX.Log.LogCat.Xml, ex, "Exception {0} while looking with DefaultNS for element {1} in xml '{2}'", ex.GetType().Name, nodeName, rawXml);
                throw;
            }

            ret.Dispose();
            reader.Dispose();
            reader = new StringReader(rawXml);
            ret = XmlReader.Create(reader, settings);
            found = false; // we always reset the search, if we get this far.
            return ret;
        }
        #region reader extension methods

        #region attribute extensions
        /// <summary>
        /// Converts the attribute text with Enum.Parse for enum types, which accepts member names
        /// or numeric text and is case-sensitive, and with Convert.ChangeType under the current
        /// culture otherwise. Any failure falls back to defaultValue through the parser overload,
        /// e.g. "abc" read as int returns the default.
        /// </summary>
        public static T ReadAttribute<T>(this XmlReader reader, string name, T defaultValue)
        {
            return ReadAttribute<T>(reader, name, defaultValue, value => typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), value) : (T)Convert.ChangeType(value, typeof(T)));
        }
        /// <summary>
        /// Read attribute 'xxxxName' from XmlReader as a value of data type T and
        /// convert it using a operation-local converter.
        /// </summary>
        /// <typeparam name="T">The data type it is being converted to</typeparam>
        /// <param name="reader">the xml node</param>
        /// <param name="name">The name of the attribute to read</param>
        /// <param name="defaultValue">The value to return if reading the attribute failed for some reason</param>
        /// <param name="parser">The object to parse and convert the given string into a T-type object</param>
        /// <returns></returns>
        public static T ReadAttribute<T>(this XmlReader reader, string name, T defaultValue, Func<string, T> parser)
        {
            // Get the attribute value
            string value = ReadAttributeAsString(reader, name, null);

            // Null value is special because we have to handle it vs. an exception.
            if (value == null)
                return defaultValue;

            // An empty attribute already came back null from ReadAttributeAsString, so empty and
            // missing both return defaultValue before the parser runs. Every exception the parser
            // throws, such as FormatException or OverflowException, is swallowed and becomes
            // defaultValue, so a parser can ask for the default simply by throwing.
            try
            {
                // Parse it - parser must compensate and return defaults if desired.
                return parser(value);
            }
            catch (Exception ex)
            {
                // Turn off FxCop warning - this catch is doing something and
                // always returning the default value as an inetheret part of
                // the contractual obligations of this method.
                ex.DoNothing();
                return defaultValue;
            }
        }

        /// <summary>
        /// Treats an empty attribute the same as a missing one, so Name="" returns defaultValue;
        /// the reader is not moved.
        /// </summary>
        public static string ReadAttributeAsString(this XmlReader reader, string nodeName, string defaultValue)
        {
            string value = reader.GetAttribute(nodeName);
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            return value;
        }

        /// <summary>
        /// Returns defaultValue for a missing, empty or whitespace-only attribute; when the
        /// attribute is missing, defaultValue itself is what gets parsed next. Text that parses as
        /// a Guid is rewritten in format, by default "B", so "11111111-2222-3333-4444-555555555555"
        /// comes back as "{11111111-2222-3333-4444-555555555555}". Text that does not parse is
        /// returned unchanged rather than replaced by the default.
        /// </summary>
        public static string ReadAttributeAsGuidString(this XmlReader reader, string nodeName, string defaultValue, string format = "B")
        {
            var value = reader.GetAttribute(nodeName) ?? defaultValue;
            if ((value ?? "").Trim().Length == 0)
                return defaultValue;
            try
            {
                var guid = new Guid(value);
                return guid.ToString(format);
            }
            catch 
            {
                return value;
            }
        }

        /// <summary>
        /// Missing, blank or unparseable text all return defaultValue; the Guid constructor accepts
        /// the usual layouts, with or without braces and hyphens.
        /// </summary>
        public static Guid ReadAttributeAsGuid(this XmlReader reader, string nodeName, Guid defaultValue)
        {
            var value = reader.GetAttribute(nodeName);
            if ((value ?? "").Trim().Length == 0)
                return defaultValue;
            try
            {
                return new Guid(value);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Nullable form, so null can serve as the default; blankness is judged by IsBlank and any
        /// parse failure also returns defaultValue.
        /// </summary>
        public static Guid? ReadAttributeAsGuid(this XmlReader reader, string nodeName, Guid? defaultValue)
        {
            var value = reader.GetAttribute(nodeName);
            if (value.IsBlank())
                return defaultValue;
            try
            {
                return new Guid(value);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Missing or empty text returns defaultValue. Convert.ToUInt16 parses under the current
        /// culture, and text out of range or not a number also falls back, e.g. "70000" or "-1"
        /// returns the default.
        /// </summary>
        public static UInt16 ReadAttributeAsUShort(this XmlReader reader, string nodeName, UInt16 defaultValue)
        {
            UInt16 retVal = defaultValue;

            string value = reader.GetAttribute(nodeName);
            if(string.IsNullOrEmpty(value))
                return retVal;

            try
            {
                retVal = Convert.ToUInt16(value);
            }
            catch
            {
                retVal = defaultValue;
            }

            return retVal;
        }
        /// <summary>
        /// Same pattern for int: "12" gives 12, while "1.5", "abc" or "3000000000" give
        /// defaultValue because Convert.ToInt32 throws on them.
        /// </summary>
        public static int ReadAttributeAsInt(this XmlReader reader, string nodeName, int defaultValue)
        {
            int retVal = defaultValue;

            string value = reader.GetAttribute(nodeName);
            if(string.IsNullOrEmpty(value))
                return retVal;

            try
            {
                retVal = Convert.ToInt32(value);
            }
            catch
            {
                retVal = defaultValue;
            }

            return retVal;
        }

        /// <summary>
        /// Nullable form, so a caller passing null as the default can tell a missing or bad value
        /// apart from any number.
        /// </summary>
        public static int? ReadAttributeAsInt(this XmlReader reader, string nodeName, int? defaultValue)
        {
            int? retVal = defaultValue;

            string value = reader.GetAttribute(nodeName);
            if (string.IsNullOrEmpty(value))
                return retVal;

            try
            {
                retVal = Convert.ToInt32(value);
            }
            catch
            {
                retVal = defaultValue;
            }

            return retVal;
        }
        /// <summary>
        /// Same pattern for UInt32; negative text such as "-5" fails the conversion and returns
        /// defaultValue.
        /// </summary>
        public static UInt32 ReadAttributeAsUInt(this XmlReader reader, string nodeName, UInt32 defaultValue)
        {
            UInt32 retVal = defaultValue;

            string value = reader.GetAttribute(nodeName);
            if(string.IsNullOrEmpty(value))
                return retVal;

            try
            {
                retVal = Convert.ToUInt32(value);
            }
            catch
            {
                retVal = defaultValue;
            }

            return retVal;
        }

        /// <summary>
        /// Same pattern for Int64; text beyond its range returns defaultValue.
        /// </summary>
        public static Int64 ReadAttributeAsLong(this XmlReader reader, string nodeName, Int64 defaultValue)
        {
            Int64 retVal = defaultValue;

            string value = reader.GetAttribute(nodeName);
            if(string.IsNullOrEmpty(value))
                return retVal;

            try
            {
                retVal = Convert.ToInt64(value);
            }
            catch
            {
                retVal = defaultValue;
            }

            return retVal;
        }
        /// <summary>
        /// Same pattern for UInt64, where any negative text falls back to defaultValue.
        /// </summary>
        public static UInt64 ReadAttributeAsUInt64(this XmlReader reader, string nodeName, UInt64 defaultValue)
        {
            UInt64 retVal = defaultValue;

            string value = reader.GetAttribute(nodeName);
            if(string.IsNullOrEmpty(value))
                return retVal;

            try
            {
                retVal = Convert.ToUInt64(value);
            }
            catch
            {
                retVal = defaultValue;
            }

            return retVal;
        }
        /// <summary>
        /// Behaves exactly like ReadAttributeAsLong.
        /// </summary>
        public static Int64 ReadAttributeAsInt64(this XmlReader reader, string nodeName, Int64 defaultValue)
        {
            Int64 retVal = defaultValue;

            string value = reader.GetAttribute(nodeName);
            if (string.IsNullOrEmpty(value))
                return retVal;

            try
            {
                retVal = Convert.ToInt64(value);
            }
            catch
            {
                retVal = defaultValue;
            }

            return retVal;
        }

        /// <summary>
        /// bPresent is set only when the text both exists and parses, so it means a usable boolean
        /// was found, not merely that the attribute exists. Convert.ToBoolean accepts "true" or
        /// "false" in any case with surrounding spaces. So "True" works, but "1" or "yes" throws
        /// and yields defaultValue with bPresent false.
        /// </summary>
        public static bool ReadAttributeAsBool(this XmlReader reader, string nodeName, bool defaultValue, out bool bPresent)
        {
            bool retVal = defaultValue;
            bPresent = false;

            string value = reader.GetAttribute(nodeName);
            if(string.IsNullOrEmpty(value))
                return defaultValue;

            try
            {
                bPresent = true; // we found it
                retVal = Convert.ToBoolean(value);
            }
            catch
            {
                bPresent = false;
                retVal = defaultValue;
            }

            return retVal;

        }

        /// <summary>
        /// Same parse, discarding the presence flag.
        /// </summary>
        public static bool ReadAttributeAsBool(this XmlReader reader, string nodeName, bool defaultValue)
        {
            bool bDummy;
            return ReadAttributeAsBool(reader, nodeName, defaultValue, out bDummy);
        }

        /// <summary>
        /// Reads the text through TriStateBooleanTags and casts the resulting integer back, e.g.
        /// "inherit" gives the TriStateBool whose integer is -1.
        /// </summary>
        public static TriStateBool ReadAttributeAsTSBool(this XmlReader reader, string nodeName, TriStateBool defaultValue, out bool bPresent)
        {
            return (TriStateBool)ReadAttributeAsTag(reader, TriStateBooleanTags, nodeName, (int)defaultValue, out bPresent);
        }

        public static TriStateBool ReadAttributeAsTSBool(this XmlReader reader, string nodeName, TriStateBool defaultValue)
        {
            bool bDummy;
            return (TriStateBool)ReadAttributeAsTag(reader, TriStateBooleanTags, nodeName, (int)defaultValue, out bDummy);
        }

        public static int ReadAttributeAsTag(this XmlReader reader, TagList[] list, string nodeName, int defaultValue)
        {
            bool bDummy;
            return ReadAttributeAsTag(reader, list, nodeName, defaultValue, out bDummy);
        }

        /// <summary>
        /// Unlike ReadAttributeAsBool, bPresent is true whenever the attribute has any text, even
        /// text absent from list; what an unknown tag yields is left to TagList.Find, which is
        /// handed defaultValue.
        /// </summary>
        public static int ReadAttributeAsTag(this XmlReader reader, TagList[] list, string nodeName, int defaultValue, out bool bPresent)
        {
            string val = reader.GetAttribute(nodeName);
            if (string.IsNullOrEmpty(val))
            {
                bPresent = false;
                return defaultValue;
            }
            bPresent = true;
            return TagList.Find(list, val, defaultValue);
        }

        /// <summary>
        /// The attribute is read as an integer, or defaultValue when missing or not a number. That
        /// integer is the key into list, and the entry's Tag2 is returned, so defaultValue here is
        /// a key, not the result.
        /// </summary>
        public static int ReadAttributetAsTranslation(this XmlReader reader, Translation[] list, string nodeName, int defaultValue)
        {
            int iTag = ReadAttributeAsInt(reader, nodeName, defaultValue);
            return Translation.Find(list, iTag).Tag2;
        }

        /// <summary>
        /// Looks the attribute's text up in list and returns the match's Tag2; a missing or empty
        /// attribute or no match returns defaultValue itself, unlike ReadAttributetAsTranslation.
        /// </summary>
        public static int ReadAttributetAsTranslationString(this XmlReader reader, Translation[] list, string nodeName, int defaultValue)
        {
            Translation trans;
            string xtra = reader.GetAttribute(nodeName);
            if (string.IsNullOrEmpty(xtra))
                return defaultValue;

            trans = Translation.Find(list, xtra);
            if (trans == null)
                return defaultValue;

            return trans.Tag2;
        }

        /// <summary>
        /// Text containing 'Z', as AddAttributeAsDate writes it, is parsed as UTC and returned with
        /// Kind Utc. Other text is parsed as a DateTimeOffset and then converted to UTC using its
        /// offset. Text that is not a valid XML Schema date-time returns defaultValue.
        /// </summary>
        public static DateTime ReadAttributeAsDate(this XmlReader reader, string nodeName, DateTime defaultValue)
        {
            DateTime retVal = defaultValue;

            string value = reader.GetAttribute(nodeName);
            if(string.IsNullOrEmpty(value))
                return retVal;
            
            try
            {
                // determine what kind of dateTime string this is
                if (value.IndexOf('Z') >= 0)
                    retVal = XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.Utc);
                else
                    retVal = XmlConvert.ToDateTimeOffset(value).UtcDateTime;
            }
            catch
            {
                retVal = defaultValue;
            }

            return retVal;
        }
        #endregion
        #region node extensions
        /// <summary>
        /// Expects the reader on the element holding Name and Description children, and consumes
        /// that whole element. Each direct child is opened as its own subtree, so grandchildren are
        /// never tested directly. When a child carries a ResourceID and ResourceMgmt.GetString
        /// returns non-empty text for it, that text replaces the inline text. A later Name or
        /// Description overwrites an earlier one.
        /// </summary>
        public static void ReadNameDesc(this XmlReader reader, out string name, out string description)
        {
            string nameResource = string.Empty;
            string descResource = string.Empty;
            name = string.Empty;
            description = string.Empty;

            using (XmlReader nameDescReader = reader.ReadSubtree())
            {
                // This first Read lands on the container element itself, so the loop below starts
                // at its children.
                if (nameDescReader.Read())
                {
                    while (nameDescReader.Read())
                    {
                        if (nameDescReader.NodeType == XmlNodeType.Element)
                        {
                            if (nameDescReader.Name == "Name")
                            {
                                using (XmlReader nameReader = nameDescReader.ReadSubtree())
                                {
                                    if (nameReader.Read())
                                    {
                                        nameResource = nameReader.ReadAttributeAsString("ResourceID", string.Empty);
                                        // ReadElementContentAsString returns the text and moves
                                        // past the end tag; it throws XmlException if Name holds
                                        // child elements.
                                        name = nameReader.ReadElementContentAsString();
                                    }
                                }
                            }
                            else if (nameDescReader.Name == "Description")
                            {
                                using (XmlReader descReader = nameDescReader.ReadSubtree())
                                {
                                    if (descReader.Read())
                                    {
                                        descResource = descReader.ReadAttributeAsString("ResourceID", string.Empty);
                                        description = descReader.ReadElementContentAsString();
                                    }
                                }
                            }
                            else
                            {
                                // Disposing a subtree reader advances the outer reader to the end
                                // of that element, which is the whole skip.
                                using (XmlReader skipReader = nameDescReader.ReadSubtree())
                                {
                                    // this just skips this Element
                                }
                            }
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(nameResource))
            {
                string newName = ResourceMgmt.GetString(nameResource);
                if (!string.IsNullOrEmpty(newName))
                    name = newName;
            }

            if (!string.IsNullOrEmpty(descResource))
            {
                string newDesc = ResourceMgmt.GetString(descResource);
                if (!string.IsNullOrEmpty(newDesc))
                    description = newDesc;
            }
        }

        /// <summary>
        /// Returns only the name, but still consumes the element's subtree, so it and
        /// ReadDescription cannot both be called on the same element.
        /// </summary>
        public static string ReadNameDesc(this XmlReader reader)
        {
            string name;
            string desc;
            reader.ReadNameDesc(out name, out desc);
            return name;
        }

        public static string ReadDescription(this XmlReader reader)
        {
            string name;
            string desc;
            reader.ReadNameDesc(out name, out desc);
            return desc;
        }



        /// <summary>
        /// Reads NameResourceID from the current element without moving the reader; when the
        /// resource lookup gives non-empty text it replaces defaultName, otherwise defaultName
        /// comes back unchanged.
        /// </summary>
        public static string ReadNameResource(this XmlReader reader, string defaultName)
        {
            string nameResource = reader.ReadAttributeAsString("NameResourceID", string.Empty);
            if (!string.IsNullOrEmpty(nameResource))
            {
                string newName = ResourceMgmt.GetString(nameResource);
                if (!string.IsNullOrEmpty(newName))
                    defaultName = newName;
            }

            return defaultName;
        }

        /// <summary>
        /// Call this routine with any xml input where there may be a leading byte-order-mark.
        /// If there is a byte-order-mark, the call will remove it for you.
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static string RemoveByteOrderMark(string xml)
        {
            // Only one leading U+FEFF is removed; null or empty input is returned as is, and marks
            // elsewhere in the text are left alone.
            if (!string.IsNullOrEmpty(xml))
            {
                // '\uFEFF'
                if (xml[0] == '\uFEFF')
                    xml = xml.Substring(1);
            }

            return xml;
        }
        /// <summary>
        /// Never returns normally: it always throws an XmlException built with string.Format, so
        /// the format's placeholders must match args. The return type lets it be written as "throw
        /// XmlHelper.Throw(...)".
        /// </summary>
        public static XmlException Throw(string format, params string[] args)
        {
            throw new XmlException(string.Format(format, args));
        }

        /// <summary>
        /// Expects the reader on a list element written by AddIDRefList and consumes it, leaving
        /// the outer reader on its end tag. Each IDItem inside, matched by qualified name so a
        /// prefixed one is missed, contributes its non-empty IDRef. The result is an empty list,
        /// never null, when nothing usable is found.
        /// </summary>
        public static List<string> ReadIDRefList(this XmlReader reader)
        {
            List<string> list = new List<string>();
            using (XmlReader idListReader = reader.ReadSubtree())
            {
                // Lands on the list element itself, so the loop only sees its contents.
                idListReader.Read();
                while (idListReader.Read())
                {
                    if (idListReader.NodeType == XmlNodeType.Element && idListReader.Name == "IDItem")
                    {
                        string s = idListReader.ReadAttributeAsString("IDRef", string.Empty);
                        if (!string.IsNullOrEmpty(s))
                        {
                            list.Add(s);
                        }
                    }
                }
            }
            return list;
        }
        #endregion

        #endregion
        #region private class
        /// <summary>
        /// StringWriter reports UTF-16 as its encoding; overriding it makes the encoding an
        /// XmlTextWriter over it reports UTF-8, though the result is still a .NET string.
        /// </summary>
        private class UTF8EncodingStringWriter : System.IO.StringWriter
        {
            public override System.Text.Encoding Encoding
            {
                get { return System.Text.Encoding.UTF8; }
            }
        }
        #endregion

        /// <summary>
        /// Writes the whole document indented; the using block disposes the writer, flushing it,
        /// before the text is read.
        /// </summary>
        public static string FormatOutput(this XmlDocument doc)
        {
            var sb = new UTF8EncodingStringWriter();
            using ( XmlTextWriter writer = new XmlTextWriter(sb) )
            {
                writer.Formatting = Formatting.Indented;
                doc.Save(writer);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Parses the text and re-emits it indented as the overload above does. Null or empty input
        /// returns an empty string, and malformed input throws from LoadXml. The XmlResolver is
        /// cleared before loading, so external resources such as a DTD are not fetched.
        /// </summary>
        public static string FormatOutput(string xml)
        {
            string retVal = string.Empty;

            if (!string.IsNullOrEmpty(xml))
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);

                UTF8EncodingStringWriter sb = new UTF8EncodingStringWriter();
                using (XmlTextWriter writer = new XmlTextWriter(sb))
                {
                    writer.Formatting = Formatting.Indented;
                    doc.Save(writer);
                }

                retVal = sb.ToString();
            }

            return retVal;
        }

        /// <summary>
        /// With DefaultNS empty the path is evaluated as given. Otherwise DefaultNSPrefix is bound
        /// to DefaultNS and every element step must carry it, because XPath never applies a default
        /// namespace to unprefixed names, even when the prefix bound is the empty one.
        /// </summary>
        public static XmlNode SelectSingleNode(XmlDocument doc, string path)
        {
            if (string.IsNullOrEmpty(DefaultNS))
            {
                return doc.SelectSingleNode(path);
            }
            else
            {
                return SelectSingleNode(doc, path, DefaultNSPrefix, DefaultNS);
            }
        }

        /// <summary>
        /// A new manager is built on each call over the document's name table with only this one
        /// prefix bound, so any other prefix in path raises an XPathException.
        /// </summary>
        public static XmlNode SelectSingleNode(XmlDocument doc, string path, string prefix, string ns)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace(prefix, ns);
            return doc.SelectSingleNode(path, nsmgr);
        }

        /// <summary>
        /// Same namespace rule as SelectSingleNode, returning every match in document order.
        /// </summary>
        public static XmlNodeList SelectNodes(XmlDocument doc, string path)
        {
            if (string.IsNullOrEmpty(DefaultNS))
            {
                return doc.SelectNodes(path);
            }
            else
            {
                return SelectNodes(doc, path, DefaultNSPrefix, DefaultNS);
            }
        }

        public static XmlNodeList SelectNodes(XmlDocument doc, string path, string prefix, string ns)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace(prefix, ns);
            return doc.SelectNodes(path, nsmgr);
        }

        /// <summary>
        /// Node form; a relative path is evaluated from node itself.
        /// </summary>
        public static XmlNode SelectSingleNode(XmlNode node, string path)
        {
            {
                if (string.IsNullOrEmpty(DefaultNS))
                {
                    return node.SelectSingleNode(path);
                }
                else
                {
                    return SelectSingleNode(node, path, DefaultNSPrefix, DefaultNS);
                }
            }
        }

        /// <summary>
        /// Uses node.OwnerDocument's name table, so node must not be an XmlDocument, whose
        /// OwnerDocument is null.
        /// </summary>
        public static XmlNode SelectSingleNode(XmlNode node, string path, string prefix, string ns)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(node.OwnerDocument.NameTable);
            nsmgr.AddNamespace(prefix, ns);

            return node.SelectSingleNode(path, nsmgr);
        }

        public static XmlNodeList SelectNodes(XmlNode node, string path)
        {
            {
                if (string.IsNullOrEmpty(DefaultNS))
                {
                    return node.SelectNodes(path);
                }
                else
                {
                    return SelectNodes(node, path, DefaultNSPrefix, DefaultNS);
                }
            }

        }

        public static XmlNodeList SelectNodes(XmlNode node, string path, string prefix, string ns)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(node.OwnerDocument.NameTable);
            nsmgr.AddNamespace(prefix, ns);

            return node.SelectNodes(path, nsmgr);
        }


        /// <summary>
        /// Builds a renamed deep copy in the same document, in uriName or in DefaultNS when that is
        /// empty. Every attribute, namespace declarations included, and every child is cloned. The
        /// copy is not attached anywhere and the original is untouched, so renaming in place needs
        /// the caller to insert it, for example with ReplaceChild.
        /// </summary>
        public static XmlElement CopyElement(string uriName, XmlElement element, string newName)
        {
            XmlElement result;
            if (String.IsNullOrEmpty(uriName))
                result = element.OwnerDocument.CreateElement(newName, XmlHelper.DefaultNS);
            else
                result = element.OwnerDocument.CreateElement(newName, uriName);

            for (int i = 0; i < element.Attributes.Count; i++)
                result.SetAttributeNode((XmlAttribute)element.Attributes[i].CloneNode(true));

            for (int i = 0; i < element.ChildNodes.Count; i++)
                result.AppendChild(element.ChildNodes[i].CloneNode(true));

            return result;
        }

        public static XmlElement CopyElement(XmlElement element, string newName)
        {
            return CopyElement(string.Empty, element, newName);
        }


        /// <summary>
        /// Builds the document from text so the root carries an xsi declaration and, when DefaultNS
        /// is set, a default namespace declaration. That matches the namespace AddElement gives
        /// children, so they serialize without extra xmlns attributes. rootName is concatenated
        /// unescaped and must be a valid XML name. The declaration is the first child, so LastChild
        /// is the root element.
        /// </summary>
        public static void CreateDocument(string rootName, out XmlDocument doc, out XmlNode root)
        {
            doc = new XmlDocument();
            root = null;
            string docXml = string.IsNullOrEmpty(XmlHelper.DefaultNS)
                ? "<?xml version=\"1.0\" encoding=\"UTF-8\"?><" + rootName + " xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />"
                : "<?xml version=\"1.0\" encoding=\"UTF-8\"?><" + rootName + " xmlns=\"" + XmlHelper.DefaultNS + "\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />";

            doc.LoadXml(docXml);
            root = doc.LastChild;
        }

        /// <summary>
        /// Creates the document and stamps Area on the root; a null or blank area adds no
        /// attribute.
        /// </summary>
        public static void CreateAreaDocument(string rootName, string area, out XmlDocument doc, out XmlNode root)
        {
            CreateDocument(rootName, out doc, out root);

            AddAttribute<string>("Area", area, root);
        }

        /// <summary>
        /// Creates the document and stamps Type on the root, under the same blank-value rule.
        /// </summary>
        public static void CreateTypeDocument(string rootName, string type, out XmlDocument doc, out XmlNode root)
        {
            CreateDocument(rootName, out doc, out root);

            AddAttribute<string>("Type", type, root);
        }

        /// <summary>
        /// Always uses a fixed namespace of its own, whatever DefaultNS holds; AddElement still
        /// defaults to DefaultNS, so children meant to share the root's namespace need it passed as
        /// namespaceURI.
        /// </summary>
        public static void CreateReportDocument(string rootName, out XmlDocument doc, out XmlNode root)
        {
            doc = new XmlDocument();
            root = null;
            string docXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><" + rootName + " xmlns=\"http://www.novell.com/XSD/DALTALIX/Reporting\" xmlns:xsi = \"http://www.w3.org/2001/XMLSchema-instance\" />";

            doc.LoadXml(docXml);
            root = doc.LastChild;
        }

        public static bool HasIllegalXmlChar(char c)
        {
            int i = (int)c;
            if (
                i == 9 ||
                i == 10 ||
                i == 13 ||
                (i >= 0x20 && i <= 0xD7FF) ||
                (i >= 0xE000 && i <= 0xFFFD) ||
                (i >= 0x10000 && i <= 0x10FFFF)
                )
                return false;
            return true;
        }

        public static bool HasIllegalXmlChar(string input)
        {
            string s = input;
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsSurrogatePair(s, i))
                    i++;
                else if (XmlHelper.HasIllegalXmlChar(s[i]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// When elementName is set, the reader first moves to the first element with that qualified
        /// name. The overload below then takes whatever node the reader is on as the root, so its
        /// name is never checked against T. Input that does not fit T makes
        /// XmlSerializer.Deserialize throw InvalidOperationException.
        /// </summary>
        public static T DeserializeFromXml<T>(string xml, string elementName = null)
        {
            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                if (elementName.IsNotBlank())
                {
                    reader.ReadToFollowing(elementName);
                }
                return DeserializeFromXml<T>(reader);
            }
        }

        /// <summary>
        /// The root override names the reader's current node and its namespace, so T's own XmlRoot
        /// setting is ignored and any element name is accepted; the reader must already sit on the
        /// element.
        /// </summary>
        public static T DeserializeFromXml<T>(XmlReader reader)
        {
            var serializer = new XmlSerializer(typeof(T), new XmlRootAttribute(reader.Name) { Namespace = reader.NamespaceURI });
            return (T)serializer.Deserialize(reader);
        }


        /// <summary>
        /// Returns "" and writes nothing for null or for any IEnumerable with no items, empty
        /// strings included. The namespace is namespaceURI if given, else element's namespace, else
        /// DefaultNS. With element given, the output is appended as its last child and
        /// element.OuterXml, the whole element, is returned. Otherwise the fragment is built in a
        /// StringWriter without an XML declaration.
        /// </summary>
        public static string SerializeToXml<T>(T obj, XmlNode element = null, string elementName = "", string namespaceURI = null)
        {
            if (obj == null) return "";

            // search list and return "" for empty IEnumerables.
            if (obj is System.Collections.IEnumerable)
            {
                var enumerator = (obj as System.Collections.IEnumerable).GetEnumerator();
                enumerator?.Reset();
                // no objects ... nothing to serialize
                if(enumerator?.MoveNext() != true) return "";
            }
            namespaceURI = namespaceURI ?? element?.NamespaceURI ?? DefaultNS;

            // "" + null gives "", so a null elementName behaves like an empty one.
            var serializer = new XmlSerializer(typeof(T), new XmlRootAttribute("" + elementName?.Trim()) { Namespace = namespaceURI });
            StringWriter sw = null;
            var xmlSettings = new XmlWriterSettings { OmitXmlDeclaration = true, ConformanceLevel = System.Xml.ConformanceLevel.Auto };
            // AppendChild on the element's navigator returns a writer whose output becomes the
            // element's last child; without an element, sw collects the text for the return.
            XmlWriter mywriter = element?.CreateNavigator()?.AppendChild() ?? XmlWriter.Create(sw = new StringWriter(), xmlSettings);
            using (XmlWriter writer = XmlWriter.Create(mywriter, xmlSettings))
            {
                writer.WriteWhitespace("");
                // Passing this namespace set replaces the xsi and xsd declarations XmlSerializer
                // adds by default and makes namespaceURI the default namespace of the output.
                serializer.Serialize(writer, obj, new XmlSerializerNamespaces(new[] {new XmlQualifiedName("", namespaceURI)}));
            }
            // The using block has already disposed the writer, so the appended child or the
            // StringWriter text is complete when read here.
            return element?.OuterXml ?? sw?.ToString();
        }

        /// <summary>
        /// Scans the list in order and returns the first node whose attribute named xmlAttribute
        /// equals attrVal by ordinal, case-sensitive comparison. Nodes without attributes, such as
        /// text nodes, have a null collection and are skipped. Null is returned when nothing
        /// matches.
        /// </summary>
        public static XmlNode findXmlNode(string xmlAttribute, string attrVal, XmlNodeList list)
        {
            foreach (XmlNode node in list)
            {
                XmlAttribute attribute = node.Attributes?[xmlAttribute];
                if (attribute != null && attribute.Value == attrVal)
                    return node;
            }
            return null;
        }
    }
}
