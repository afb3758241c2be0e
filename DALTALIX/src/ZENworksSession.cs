/*
 * Records one login or terminal session: the user id, name, admin and login flags, terminal id,
 * session type, a hit count and the dates it was added and removed. ReportAddXml writes a short
 * element named after the class for reporting. AddXml writes a Session element that ReadXml reads
 * back, and it leaves out attributes that still hold their unset defaults. ToParameters flattens
 * the same fields into a string dictionary, and Copy and the copy constructor duplicate every
 * field.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;

namespace DALTALIX
{
    /// <summary>
    /// Container for a the information about a user login session
    /// </summary>
    public class ZENworksSession
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public ZENworksSession()
        {
            sessionType = TerminalSessionType.none;
            userId = String.Empty;
            name = String.Empty;
            admin = false;
            login = false;
            // Int32.MinValue means there is no terminal id; AddXml skips the attribute in that
            // case, and ReadXml restores this value when the attribute is absent.
            terminalId = Int32.MinValue;
            hits = 0;
            dateAdded = DateTime.MinValue;
            // A dateRemoved of DateTime.MinValue means the session has not been removed; AddXml
            // writes DateRemoved only after it has been set.
            dateRemoved = DateTime.MinValue;
        }

         /// <summary>
        /// Clone constructor
        /// </summary>
        public ZENworksSession( ZENworksSession source )
        {
            // Copies field by field; every field is a value type or a string, so the copy shares
            // no mutable state with the source.
            sessionType = source.sessionType;
            userId = source.userId;
            name = source.name;
            admin = source.admin;
            login = source.login;
            terminalId = source.terminalId;
            hits = source.hits;
            dateAdded = source.dateAdded;
            dateRemoved = source.dateRemoved;
        }

        public ZENworksSession Copy()
        {
            return new ZENworksSession(this);
        }

        /// <summary>
        /// The kind of session launched
        /// </summary>
        public TerminalSessionType sessionType { get; set; }
        
        /// <summary>
        /// User identifier
        /// </summary>
        public string userId { get; set; }

        /// <summary>
        /// Some friendly name
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Usr is an admin
        /// </summary>
        public bool admin { get; set; }
        public bool login { get; set; }

        /// <summary>
        /// The terminal server session id, for double checking
        /// </summary>
        public int terminalId { get; set; }

        /// <summary>
        /// Saved as the Hits attribute; ReadXml uses 0 when the attribute is missing.
        /// </summary>
        public int hits { get; set; }

        public DateTime dateAdded { get; set; }
        public DateTime dateRemoved { get; set; }

        /// <summary>
        /// Maps each TerminalSessionType value to its enum name, which becomes the Type attribute
        /// text; for example, console maps to "console". WindowsSessionInfo uses the same table.
        /// </summary>
        public static TagList[] SessionTypeTags = 
        {
             new TagList( (int)TerminalSessionType.console, TerminalSessionType.console.ToString() ) ,
             new TagList( (int)TerminalSessionType.terminal, TerminalSessionType.terminal.ToString() ) ,
             new TagList( (int)TerminalSessionType.none, TerminalSessionType.none.ToString() )
        };

        /// <summary>
        /// Used by Session Monitor
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        public XmlNode ReportAddXml(XmlNode parent)
        {
            // Unlike AddXml, this method always writes the terminal id, even when it is
            // Int32.MinValue, and it leaves out the login flag, hits and dates.
            XmlNode sessionNode = XmlHelper.AddElement(nameof(ZENworksSession), null, parent, null);

            // userId
            XmlHelper.AddAttribute("ID", userId, sessionNode);

            // name
            if( !string.IsNullOrEmpty( name))
                XmlHelper.AddAttribute("Name", name, sessionNode);

            // isAdmin 
            XmlHelper.AddAttributeAsBool(XML_ATTR_ADMIN, admin, sessionNode);

            XmlHelper.AddAttributeAsInt(XML_ATTR_TERMINAL_ID, terminalId, sessionNode);

            XmlHelper.AddAttributeAsTag(SessionTypeTags, "Type", (int)sessionType, sessionNode);

            return sessionNode;
        }

        public void ToParameters( DALTALIX.Collections.Generic.NoThrowDictionary<string, string> parmList )
        {
            // Keys carry a fixed prefix and Name is left out when empty. The admin flag is stored
            // as "True" or "False", and the type is stored as its tag text from SessionTypeTags,
            // for example "terminal".
            parmList.Add("ZENworksSession_UserId", userId);
            // name
            if (!string.IsNullOrEmpty(name))
                parmList.Add("ZENworksSession_Name", name);

            // isAdmin 
            parmList.Add("ZENworksSession_Admin", admin.ToString());

            parmList.Add("ZENworksSession_TerminalID", terminalId.ToString());

            parmList.Add("ZENworksSession_Type", TagList.Find( SessionTypeTags, (int)sessionType));
        }

        /// <summary>
        /// Convert the container into the identified Xml
        /// </summary>
        /// <param name="parent">Node to to be the root of the container Xml</param>
        /// <returns></returns>
        public XmlNode AddXml( XmlNode parent )
        {
            XmlNode sessionNode = XmlHelper.AddElement("Session", null, parent, null);

            // userId
            XmlHelper.AddAttribute("ID", userId, sessionNode);

            // name
            if (!String.IsNullOrEmpty(name))
            {
                XmlHelper.AddAttribute("Name", name, sessionNode);
            }

            // isAdmin 
            XmlHelper.AddAttributeAsBool(XML_ATTR_ADMIN, admin, sessionNode);

            // Login is written only when it is true, and ReadXml defaults it to false, so a
            // missing attribute reads back as the same value.
            if (login)
            {
                XmlHelper.AddAttributeAsBool(XML_ATTR_LOGIN, login, sessionNode);
            }

            if (terminalId != Int32.MinValue)
            {
                XmlHelper.AddAttributeAsInt(XML_ATTR_TERMINAL_ID, terminalId, sessionNode);
            }

            XmlHelper.AddAttributeAsTag(SessionTypeTags, "Type", (int)sessionType, sessionNode);

            // Hits and DateAdded are always written, and DateAdded is written even while it is
            // still DateTime.MinValue.
            XmlHelper.AddAttributeAsInt("Hits", hits, sessionNode);
            XmlHelper.AddAttributeAsDate("DateAdded", dateAdded, sessionNode);
            if (dateRemoved != DateTime.MinValue)
                XmlHelper.AddAttributeAsDate("DateRemoved", dateRemoved, sessionNode);

            return sessionNode;
        }

        /// <summary>
        /// Read the sessionXml written out in AddXml
        /// </summary>
        /// <param name="reader">Reader positioned on the session element</param>
        public void ReadXml( XmlReader reader ) 
        {
            // userId
            userId = XmlHelper.ReadAttributeAsString(reader, "ID", String.Empty);

            // name
            name = XmlHelper.ReadAttributeAsString(reader, "Name", String.Empty);
            
            // isAdmin
            admin = XmlHelper.ReadAttributeAsBool(reader, XML_ATTR_ADMIN, false);

            login = XmlHelper.ReadAttributeAsBool(reader, XML_ATTR_LOGIN, false);

            // TerminalId is read first; when it is absent, the value falls back to a TerminalID
            // attribute and then to Int32.MinValue. Both attributes are always looked up, because
            // the fallback is evaluated as an argument.
            terminalId = XmlHelper.ReadAttributeAsInt(reader, XML_ATTR_TERMINAL_ID, XmlHelper.ReadAttributeAsInt(reader, "TerminalID", Int32.MinValue));

            // A missing Type attribute yields TerminalSessionType.none.
            sessionType = (TerminalSessionType)XmlHelper.ReadAttributeAsTag(reader, SessionTypeTags, "Type", (int)TerminalSessionType.none);

            hits = XmlHelper.ReadAttributeAsInt(reader, "Hits", 0);
            dateAdded = XmlHelper.ReadAttributeAsDate(reader, "DateAdded", DateTime.MinValue);
            dateRemoved = XmlHelper.ReadAttributeAsDate(reader, "DateRemoved", DateTime.MinValue);
        }

        /// <summary>
        /// Reads the first Session element found in the string; when there is none, the method
        /// returns false and leaves every field unchanged.
        /// </summary>
        public bool ReadXml(string xml)
        {
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, "Session", out found))
            {
                if (found)
                {
                    ReadXml(reader);
                    return true;
                }
            }

            return false;
        }

        public const string XML_ATTR_ADMIN = "Admin";

        public const string XML_ATTR_LOGIN = "Login";

        public const string XML_ATTR_TERMINAL_ID = "TerminalId";

    } // ZENworksSession
} // DALTALIX
