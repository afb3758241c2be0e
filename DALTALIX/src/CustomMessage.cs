/*
 * Holds a user-facing message definition with an optional link action, converts it to and from the
 * MessageLink XML form, and can run its link command. AddXml writes one message, and its static
 * overloads wrap many messages in a MessageList. ReadXml, Load, LoadFromPolicyEvent and ReadMsgXml
 * parse that form back, so the writer and the readers share the XML_ name constants and the
 * defaults that let omitted attributes round-trip. Execute either opens a URL or runs Command
 * through a shell after expanding a leading environment variable. ThrowRuleList stamps messages
 * with a rule, serializes them and raises an operation request event.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.Diagnostics;
using DALTALIX.Utility;
using DALTALIX.Log;
using DALTALIX.Event;

namespace DALTALIX
{
    [DebuggerDisplay("{Operation}: {Id}: {Title}: {Message}")]
    public class CustomMessage : ICloneable
    {
        /// <summary>
        /// Values for Icon; the Icon attribute is written only when Icon is non-empty, and a
        /// missing one reads back as an empty string.
        /// </summary>
        public const string ICON_ERROR = "error";
        public const string ICON_APPLICATION = "app";
        public const string ICON_HAND = "hand";
        public const string ICON_INFORMATION = "info";
        public const string ICON_QUESTION = "quest";
        public const string ICON_WARN = "warn";
        public const string ICON_EXCLAMATION_MARK = "!";
        public const string ICON_EXCLAMATION = "exclamation";
        public const string ICON_STOP = "stop";
        public const string ICON_ASTERISK_SYMBOL = "*";
        public const string ICON_ASTERISK = "asterisk";
        public const string ICON_DEFAULT = "default";

        /// <summary>
        /// Values for ButtonStyle; Init defaults it to BUTTON_OK, and AddXml always writes it as
        /// the Buttons attribute whenever a Message element is written.
        /// </summary>
        public const string BUTTON_OK = "ok";
        public const string BUTTON_OK_CANCEL = "okCancel";
        public const string BUTTON_ABORT_RETRY_IGNORE = "abortRetryIgnore";
        public const string BUTTON_YES_NO_CANCEL = "yesNoCancel";
        public const string BUTTON_YES_NO = "yesNo";
        public const string BUTTON_RETRY_CANCEL = "retryCancel";
        public const string BUTTON_REBOOT_NOW_CLOSE = "rebootNowClose";

        public const string RSP_FAILED = "";
        public const string RSP_SUPRESSED = "supressed";
        public const string RSP_CLOSED = "closed";
        public const string RSP_TIMEOUT = "timeout";

        public const string RSP_OK = "ok";
        public const string RSP_CANCEL = "cancel";
        public const string RSP_ABORT = "abort";
        public const string RSP_RETRY = "retry";
        public const string RSP_IGNORE = "ignore";
        public const string RSP_YES = "yes";
        public const string RSP_NO = "no";
        public const string RSP_TIMER = "timer";
        public const string RSP_CLOSE = "close";
        public const string RSP_NOW = "now";

        /// <summary>
        /// Maps the display kinds to the text used in the Display attribute; the same table is used
        /// to write it in AddXml and to parse it in ReadMessage, so both sides agree.
        /// </summary>
        static TagList[] DisplayTags = { new TagList(TagType.balloon, "Balloon"), new TagList(TagType.dialog, "Dialog"), new TagList(TagType.timer, "Timer") };

        /// <summary>
        /// Element and attribute names shared by the writer (AddXml) and the readers (ReadXml,
        /// ReadMessage), so each side uses the same spelling.
        /// </summary>
        private const string XML_COMMAND = "Command";
        private const string XML_LINK_TEXT = "LinkText";
        private const string XML_TIMER_TEXT = "TimerText";
        private const string XML_ATTR_ICON = "Icon";
        private const string XML_ATTR_DISPLAY_TYPE = "Display";
        private const string XML_ATTR_LINK_ENABLE = "LinkEnable";
        private const string XML_ATTR_LINK_HIDE = "LinkHide";
        private const string XML_ATTR_LINK_TIMEOUT = "LinkTimeout";
        private const string XML_ATTR_BUTTON_STYLE = "Buttons";
        private const string XML_ATTR_RESPONSE_ID = "ResponseId";
        private const string XML_ATTR_FUNCTION = "Function";
        private const string XML_ATTR_TIMER_VALUE = "TValue";

        /// <summary>
        /// Creates the shared Messages dictionary before any static member is used, so callers can
        /// add to it without a null check unless they replace it through the setter.
        /// </summary>
        static CustomMessage()
        {
            Messages = new Dictionary<string, CustomMessage>();
        }

        public static Dictionary<string, CustomMessage> Messages { get; set; }
        public RuleOperation Operation {get; set;}
        public string RuleId { get; set; }
        public string RuleName { get; set; }
        public string PolicyID { get; set; }
        public string Version { get; set; }
        public RuleConflictResolution RulesConflictResolution {get; set;}
        public string Id { get; set; }
        public CM_DisplayType DisplayType {get; set;}
        public string ButtonStyle { get; set; }
        public bool Enabled {get; set;}
        public string Icon { get; set; }
        public string Title {get; set;}
        public string Message {get; set;}
        public string LinkId { get; set; }
        public int Timeout {get; set;}

        public string PortalFunction { get; set; }
        public string PortalResponseId { get; set; }

        // Link Action
        public bool LinkEnabled {get; set;}
        public string LinkText {get; set;}
        public bool LinkHide {get; set;}
        public int LinkTimeout {get; set;}
        public string Command {get; set;}
        public List<string> Parameters { get; set; }
        public string TimerText { get; set; }

        public int TimerValue { get; set; }
        /// keyString value used for dictionary storage/retrieval of messages
        public string Key
        {
            get
            {
                return this.Id;
            }
        }

        /// <summary>
        /// Resets the properties to their defaults; PortalFunction and TimerValue are not touched,
        /// so on a new object they keep null and 0. Parameters gets a fresh empty list, which
        /// AddXml (Parameters.Count) and ReadParameterList (Add) rely on being non-null.
        /// </summary>
        public void Init()
        {
            Operation = RuleOperation.add;
            RuleId = string.Empty;
            RuleName = string.Empty;
            PolicyID = string.Empty;
            Version = string.Empty;
            Id = string.Empty;
            Enabled = true;
            Icon = string.Empty;
            DisplayType = CM_DisplayType.dialog;
            ButtonStyle = BUTTON_OK;
            Title = string.Empty;
            Message = string.Empty;
            LinkId = string.Empty;
            Timeout = 0;
            PortalResponseId = string.Empty;
            LinkEnabled = false;
            LinkHide = true;
            LinkTimeout = 0;
            LinkText = string.Empty;
            Command = string.Empty;
            Parameters = new List<string>();
            RulesConflictResolution = RuleConflictResolution.any;
            TimerText = string.Empty;
        }

        /// <summary>
        /// Builds a default message through Init and then sets Id, which also serves as Key.
        /// </summary>
        public CustomMessage(string id)
        {
            Init();
            Id = id;
        }

        public CustomMessage()
        {
            Init();
        }

        /// <summary>
        /// Copies every property of source without calling Init. Parameters is copied into a new
        /// list so the copy's list can change independently, which requires source.Parameters to be
        /// non-null.
        /// </summary>
        public CustomMessage(CustomMessage source)
        {
            Operation = source.Operation;
            RuleId = source.RuleId;
            RuleName = source.RuleName;
            PolicyID = source.PolicyID;
            Version = source.Version;

            Id = source.Id;
            Enabled = source.Enabled;

            Icon = source.Icon;
            DisplayType = source.DisplayType;
            ButtonStyle = source.ButtonStyle;
            Title = source.Title;
            Message = source.Message;

            LinkId = source.LinkId;
            Timeout = source.Timeout;

            LinkEnabled = source.LinkEnabled;
            LinkHide = source.LinkHide;
            LinkTimeout = source.LinkTimeout;
            LinkText = source.LinkText;
            Command = source.Command;
            Parameters = new List<string>();
            Parameters.AddRange(source.Parameters);
            RulesConflictResolution = source.RulesConflictResolution;
            TimerText = source.TimerText;
            TimerValue = source.TimerValue;
            PortalFunction = source.PortalFunction;
            PortalResponseId = source.PortalResponseId;
        }

        /// <summary>
        /// ICloneable entry point; returns a copy made by the copy constructor, typed as object.
        /// </summary>
        public object Clone()
        {
            return new CustomMessage(this);
        }

        public int Execute(LogCat cat)
        {
            string command = Command;
            string parms = "";
            try
            {
                if(command.StartsWith("Http:", StringComparison.InvariantCultureIgnoreCase) ||
                    command.StartsWith("Https:", StringComparison.InvariantCultureIgnoreCase) ||
                    command.StartsWith("www.", StringComparison.InvariantCultureIgnoreCase))
                {
                    // parms has not been built yet at this point, so it logs as empty and nothing
                    // from Parameters is passed to LaunchURL.
                    Service.Log.Write(LogSeverity.Warning, cat, "Execute Launch Link {0}: {1}, {2}", LinkId, command, parms);
                    Helper.LaunchURL(command);
                    return 0;
                }

                // Parameters are joined with no separator, so ["/s", "/q"] becomes "/s/q"; any
                // spacing must be inside the entries themselves.
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                if (Parameters != null)
                {
                    foreach (string line in Parameters)
                    {
                        sb.Append(line);
                    }
                }
                parms = sb.ToString();
                command = Command;
                // A command that begins with %NAME% has that environment variable substituted. For
                // %TEMP%\tool.exe, finalEnv is 5, env is TEMP and path is \tool.exe, so the
                // command becomes the value of TEMP followed by \tool.exe. The Length check keeps
                // a lone "%" out of this branch.
                if (command.StartsWith("%") && command.Length > 1)
                {
                    int finalEnv = command.IndexOf('%', 1);
                    string env = command.Substring(1, finalEnv - 1);
                    string path = command.Substring(finalEnv + 1);
                    sb = new System.Text.StringBuilder();
                    // If the variable is not set, Append adds nothing, leaving only the path part.
                    sb.Append(Environment.GetEnvironmentVariable(env));
                    sb.Append(path);
                    command = sb.ToString();
                }
                Service.Log.Write(LogSeverity.Warning, cat, "Execute Launch Link {0}: {1}, {2}", LinkId, command, parms);
                // Passes LinkHide, the expanded command, the joined parameters, an empty fourth
                // argument and LinkTimeout; the result of Shell becomes the result of Execute.
                return Helper.Shell(LinkHide, command, parms, string.Empty, LinkTimeout);             
            }
            catch (Exception ex)
            {
                // Failures, including those from Shell or LaunchURL, are logged together with the
                // exception and end in the 31 result below.
                Service.Log.Write(LogSeverity.Warning, cat, ex, "Execute Launch Link failed: {0},  {1}, {2} - ", LinkId, command, parms);
            }
            return 31;
        }

       //
        // Message xml utilities

        public XmlNode AddXml(XmlNode parentNode)
        {
            // this is for a single message
            // caller will need the message contained within the list XmlNode
            // <MessageList>
            //   <MessageLink ...>
            XmlNode messageNode = XmlHelper.AddElement("MessageLink", null, parentNode,null);
            // Op is written only for operations other than add; ReadXml treats a missing Op as
            // add, so the add case round-trips without the attribute.
            if (Operation != RuleOperation.add)
            {
                XmlHelper.AddAttributeAsTag(RuleCommon.OpTagList, "Op", (int)Operation, messageNode);
            }
            // RuleID, RuleName and ID are always written, even when empty. PolicyID and Version
            // are left out when empty and read back as empty strings.
            XmlHelper.AddAttribute("RuleID", RuleId, messageNode);
            XmlHelper.AddAttribute("RuleName", RuleName, messageNode);
            XmlHelper.AddAttribute("ID", Id, messageNode);
            if (!string.IsNullOrEmpty(PolicyID))
                XmlHelper.AddAttribute("PolicyID", PolicyID, messageNode);
            if (!string.IsNullOrEmpty(Version))
                XmlHelper.AddAttribute("Version", Version, messageNode);
            // ConflictResolution is written by enum name; ReadXml does not read it, so a parsed
            // message keeps the Init value any.
            XmlHelper.AddAttribute("ConflictResolution", RulesConflictResolution.ToString(), messageNode);
            XmlHelper.AddAttributeAsBool("Enable", Enabled, messageNode);
            // The Message element, with its Icon, Title, Display, Buttons and Timeout attributes,
            // is written only when Message has text; otherwise a reader keeps the Init defaults
            // for those properties.
            if (!string.IsNullOrEmpty(Message))
            {
                XmlNode messageBody = XmlHelper.AddElement("Message", Message, messageNode,null);
                if (!string.IsNullOrEmpty(Icon))
                    XmlHelper.AddAttribute(XML_ATTR_ICON, Icon, messageBody);
                if (!string.IsNullOrEmpty(Title))
                    XmlHelper.AddAttribute("Title", Title, messageBody);
                XmlHelper.AddAttributeAsTag(DisplayTags, XML_ATTR_DISPLAY_TYPE, (int)DisplayType, messageBody);
                XmlHelper.AddAttribute(XML_ATTR_BUTTON_STYLE, ButtonStyle, messageBody);
                // Timeout is left out at 0, which is also the value read back when it is missing.
                if (Timeout != 0)
                {
                    XmlHelper.AddAttributeAsInt("Timeout", Timeout, messageBody);
                }
            }
            // LinkEnable is always written because ReadXml treats a missing one as true, unlike
            // Init's false; the link details below are written only when it is true.
            XmlHelper.AddAttributeAsBool(XML_ATTR_LINK_ENABLE, LinkEnabled, messageNode);
            if (LinkEnabled)
            {
                if (!string.IsNullOrEmpty(LinkId))
                    XmlHelper.AddAttribute("LinkId", LinkId, messageNode);
                // LinkHide is written only when false, since true is both the Init default and the
                // read default.
                if (LinkHide != true)
                    XmlHelper.AddAttributeAsBool(XML_ATTR_LINK_HIDE, LinkHide, messageNode);
                if (LinkTimeout!= 0)
                    XmlHelper.AddAttributeAsInt(XML_ATTR_LINK_TIMEOUT, LinkTimeout, messageNode);
                if (!string.IsNullOrEmpty(LinkText))
                    XmlHelper.AddElement(XML_LINK_TEXT, LinkText, messageNode,null);
                if (!string.IsNullOrEmpty(Command))
                    XmlHelper.AddElement(XML_COMMAND, Command, messageNode,null);
                // Each parameter becomes a Parameter element with a Value attribute.
                // ReadParameterList drops entries whose Value is empty, so empty strings do not
                // survive a round trip.
                if (this.Parameters.Count > 0)
                {
                    XmlNode parameterList = XmlHelper.AddElement("ParameterList", null, messageNode,null);
                    foreach (string line in this.Parameters)
                    {
                        XmlNode parameterNode = XmlHelper.AddElement("Parameter", null, parameterList,null);
                        XmlHelper.AddAttribute("Value", line, parameterNode);
                    }                 

                }
            }
            // TimerText is written for timer display whether or not Message or the link is
            // written, with TimerValue carried in its TValue attribute.
            if (this.DisplayType == CM_DisplayType.timer)
            {
                XmlNode text = XmlHelper.AddElement(XML_TIMER_TEXT, TimerText, messageNode, null);
                XmlHelper.AddAttributeAsInt(XML_ATTR_TIMER_VALUE, TimerValue, text);
            }
            // Function and ResponseId are written together, and only when a response id is set;
            // PortalFunction alone is never written.
            if (!string.IsNullOrEmpty(PortalResponseId))
            {
                XmlHelper.AddAttribute(XML_ATTR_FUNCTION, PortalFunction, messageNode);
                XmlHelper.AddAttribute(XML_ATTR_RESPONSE_ID, PortalResponseId, messageNode);
            }
            // Returned so the static AddXml can stamp a DisplayTag on the new element.
            return messageNode;
        }

        /// <summary>
        /// Reads the Message element the reader is positioned on. Attributes are read first because
        /// ReadElementContentAsString consumes the element and moves past it. A missing Display
        /// falls back to dialog, a missing Buttons to an empty string rather than BUTTON_OK, and a
        /// missing Title to null.
        /// </summary>
        public void ReadMessage(XmlReader reader)
        {
            Icon = XmlHelper.ReadAttributeAsString(reader, XML_ATTR_ICON, string.Empty);
            Title = XmlHelper.ReadAttributeAsString(reader, "Title", null);
            DisplayType = (CM_DisplayType)XmlHelper.ReadAttributeAsTag(reader, DisplayTags, XML_ATTR_DISPLAY_TYPE, (int)CM_DisplayType.dialog);
            ButtonStyle = XmlHelper.ReadAttributeAsString(reader, XML_ATTR_BUTTON_STYLE, string.Empty);
            Timeout = XmlHelper.ReadAttributeAsInt(reader, "Timeout", 0);
            Message = reader.ReadElementContentAsString();         
        }

        /// <summary>
        /// Appends each non-empty Parameter Value under the current ParameterList element to the
        /// existing Parameters, so calling it on a message that already has parameters adds to
        /// them.
        /// </summary>
        public void ReadParameterList(XmlReader reader)
        {
            if (reader.ReadToDescendant("Parameter"))
            {
                do
                {
                    string st = XmlHelper.ReadAttributeAsString(reader, "Value", string.Empty);
                    if (!string.IsNullOrEmpty(st))
                        this.Parameters.Add(st);
                }
                while (reader.ReadToNextSibling("Parameter"));
            }
        }

        /// <summary>
        /// Fills this message from a MessageLink element and its children. Attributes come from the
        /// element itself, then each child element is handled by name; unknown children are
        /// ignored.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // reader is actual message node <MessageLink>

            using (XmlReader reader1 = reader.ReadSubtree())
            {
                // Moves the subtree reader onto the MessageLink element itself so that its
                // attributes can be read.
                reader1.Read();
                Operation = (RuleOperation)XmlHelper.ReadAttributeAsTag(reader1, RuleCommon.OpTagList, "Op", (int)RuleOperation.add);
                RuleId = XmlHelper.ReadAttributeAsString(reader1, "RuleID", string.Empty);
                RuleName = XmlHelper.ReadAttributeAsString(reader1, "RuleName", string.Empty);
                PolicyID = XmlHelper.ReadAttributeAsString(reader1, "PolicyID", string.Empty);
                Version = XmlHelper.ReadAttributeAsString(reader1, "Version", string.Empty);
                Id = XmlHelper.ReadAttributeAsString(reader1, "ID", string.Empty);
                Enabled = XmlHelper.ReadAttributeAsBool(reader1, "Enable", true);
                PortalFunction = XmlHelper.ReadAttributeAsString(reader, XML_ATTR_FUNCTION, string.Empty);
                PortalResponseId = XmlHelper.ReadAttributeAsString(reader, XML_ATTR_RESPONSE_ID, string.Empty);
                // A missing LinkEnable reads as true, which differs from Init's false.
                LinkEnabled = XmlHelper.ReadAttributeAsBool(reader1, XML_ATTR_LINK_ENABLE, true);
                LinkId = XmlHelper.ReadAttributeAsString(reader1, "LinkId", string.Empty);
                LinkHide = XmlHelper.ReadAttributeAsBool(reader1, XML_ATTR_LINK_HIDE, true);
                LinkTimeout = XmlHelper.ReadAttributeAsInt(reader1, XML_ATTR_LINK_TIMEOUT, 0);
                // Each child element is read through its own subtree reader. Disposing that reader
                // leaves reader1 at the end of the child, so the next Read skips its descendants
                // (for example the Parameter elements of a ParameterList) instead of visiting them
                // here.
                while(reader1.Read())
                {
                    if (reader1.NodeType == XmlNodeType.Element)
                    {
                        using (XmlReader reader2 = reader1.ReadSubtree())
                        {
                            reader2.Read();
                            if (reader2.Name == "Message")
                            {
                                ReadMessage(reader2);
                                continue;
                            }
                            if (reader2.Name == XML_LINK_TEXT)
                            {
                                LinkText = reader2.ReadElementContentAsString();
                                continue;
                            }
                            if (reader2.Name == XML_COMMAND)
                            {
                                Command = reader2.ReadElementContentAsString();
                                continue;
                            }
                            if (reader2.Name == "ParameterList")
                            {
                                ReadParameterList(reader2);
                                continue;
                            }
                            // TValue must be read before the content read moves the reader past
                            // the element.
                            if(reader2.Name == XML_TIMER_TEXT)
                            {
                                TimerValue = XmlHelper.ReadAttributeAsInt(reader2, XML_ATTR_TIMER_VALUE, 0);
                                TimerText = reader2.ReadElementContentAsString();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the first MessageLink element in xml and fills this message from it; if none is
        /// found, the object is left unchanged.
        /// </summary>
        public void ReadXml(string xml)
        {
            // this is only used for local messages like "registration unavailable"
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, "MessageLink", out found))
            {
                if (found)
                    this.ReadXml(reader);
            }
        }

        /// <summary>
        /// Joins Operation, Id and Message with ": ", for example "add: m1: Hello".
        /// </summary>
        public override string ToString()
        {
            return Operation + ": " + Id + ": " + Message;
        }



        /// <summary>
        /// Writes a MessageList under parent with one MessageLink per message; returns null and
        /// writes nothing when messages is null or empty. A null includeMessages writes every
        /// message, otherwise only those whose Id passes StringListHelper.InList. DisplayTag
        /// numbers only the written messages, starting at 1: for A, B, C with includeMessages [A,
        /// C], A gets 1 and C gets 2.
        /// </summary>
        public static XmlNode AddXml(ICollection<CustomMessage> messages, List<string> includeMessages, XmlNode parent)
        {
            if (messages == null || messages.Count == 0)
                return null;
            XmlNode messageList = XmlHelper.AddElement("MessageList", null, parent,null);
            int displayTag = 0;
            foreach (CustomMessage cm in messages)
            {
                XmlNode messageNode = null;
                if (includeMessages == null)
                {
                    messageNode = cm.AddXml(messageList);
                }
                 else if (StringListHelper.InList(includeMessages, cm.Id))
                {
                    messageNode = cm.AddXml(messageList);
                }
                if (messageNode != null)
                {
                    displayTag = displayTag + 1;
                    XmlHelper.AddAttributeAsInt("DisplayTag", displayTag, messageNode);
                }
            }
            return messageList;
        }

        /// <summary>
        /// Writes every message by passing a null include list.
        /// </summary>
        public static XmlNode AddXml(ICollection<CustomMessage> list, XmlNode parent)
        {
            return AddXml(list, (List<string>) null, parent);
        }


        /// <summary>
        /// Writes a MessageList holding the messages named in msgIds, in msgIds order, and only
        /// when both msgIds and cmList are non-empty. Null ids, ids missing from cmList and
        /// disabled messages are skipped, and a repeated id is written once per occurrence. No
        /// DisplayTag is added here.
        /// </summary>
        public static void AddMsgXml(Dictionary<string, CustomMessage> cmList, List<string> msgIds, XmlNode node)
        {
            if (msgIds != null && msgIds.Count > 0 && cmList != null && cmList.Count > 0)
            {
                XmlNode application = XmlHelper.AddElement("MessageList", null, node);
                foreach (string id in msgIds)
                {
                    CustomMessage cm;
                    if (id == null || !cmList.TryGetValue(id, out cm))
                        cm = null;
                    if (cm != null && cm.Enabled) // forget disabled messages
                    {
                        cm.AddXml(application);
                    }
                }
            }
        }

        /// <summary>
        /// Parses every MessageLink element inside innerReader's current element into messages,
        /// keyed by Id. A later message with the same Id replaces the earlier entry, and disabled
        /// messages are stored too.
        /// </summary>
        public static void ReadMsgXml(XmlReader innerReader, Dictionary<string, CustomMessage> messages)
        {
           
              using (XmlReader msgReader = innerReader.ReadSubtree())
              {
                 while (msgReader.Read())
                 {
                     if (msgReader.NodeType == XmlNodeType.Element && msgReader.Name == "MessageLink")
                     {
                        CustomMessage cm = new CustomMessage();
                        cm.ReadXml(msgReader);
                        messages[cm.Id] = cm;
                     }
                 }
              }
        }
        /// <summary>
        /// Appends the MessageLink children of the first MessageList in policy to list, creating
        /// the list when it is null through the ref parameter. Messages with a null Id are not
        /// added. The warning checks the final count, so items already in list suppress it.
        /// </summary>
        public static void Load(string policy, ref List<CustomMessage> list)
        {
            if (list == null)
                list = new List<CustomMessage>();
            bool found = false;
            using (XmlReader reader = XmlHelper.FindElement(policy, "MessageList", out found))
            {
                if (found)
                {
                    // Each MessageLink is read through a subtree, so reading it cannot move reader
                    // past the element, and ReadToNextSibling continues from the right place.
                    if (reader.ReadToDescendant("MessageLink"))
                    {
                        do
                        {
                            CustomMessage message = new CustomMessage();                      
                            using (XmlReader innerReader = reader.ReadSubtree())
                            {
                                if(innerReader.Read())
                                { 
                                    message.ReadXml(innerReader);
                                    if(message.Id != null)
                                        list.Add(message);
                                }
                            }
                        }
                        while (reader.ReadToNextSibling("MessageLink"));
                    }
                }
            }
            if(list.Count == 0 )
            {
                Service.Log.Write(LogSeverity.Warning, LogCat.RuleMgrMessage, "LoadInternal, no custom messages found: {0}", policy);
            }         
        }

        /// <summary>
        /// Same parsing as Load, but from pe.xml and with no warning when nothing is found. list is
        /// not passed by ref, so results reach the caller only through a non-null list it supplied.
        /// </summary>
        public static void LoadFromPolicyEvent(PolicyEvent pe, List<CustomMessage> list)
        {
            if (list == null)
                list = new List<CustomMessage>();
            bool found = false;
            using (XmlReader reader = XmlHelper.FindElement(pe.xml, "MessageList", out found))
            {
                if (found)
                {
                    if (reader.ReadToDescendant("MessageLink"))
                    {
                        do
                        {
                            CustomMessage message = new CustomMessage();
                            using (XmlReader innerReader = reader.ReadSubtree())
                            {
                                if (innerReader.Read())
                                {
                                    message.ReadXml(innerReader);
                                    if (message.Id != null)
                                        list.Add(message);
                                }
                            }
                        }
                        while (reader.ReadToNextSibling("MessageLink"));
                    }
                }
            }
        }

        // message from a rule
        // must be put into customIndications section by portalAction message handler
        public static void ThrowRuleList(IEventProducer producer, string ruleId, string ruleName, ICollection<CustomMessage> sourceList, bool clearOperations = true)
        {
            // The new list holds the same CustomMessage objects as sourceList, so setting
            // Operation, RuleId and RuleName here also changes the caller's messages.
            List<CustomMessage> list = new List<CustomMessage>(sourceList);
            foreach (CustomMessage cm in list)
            {
                cm.Operation = RuleOperation.add;
                cm.RuleId = ruleId;
                cm.RuleName = ruleName;
            }
            if (clearOperations)
            {
                // With clearOperations, a clear message for the same rule is put first, so it is
                // serialized ahead of the add entries and gets DisplayTag 1.
                list.Insert(0, new CustomMessage() { Operation = RuleOperation.clear, RuleId = ruleId, RuleName = ruleName });
            }

            // The messages go under the last child of the base document, and the whole document
            // text is sent as the body of operation request 7001.
            XmlDocument doc = OpEvent.BaseXmlDoc();
            CustomMessage.AddXml(list, doc.LastChild);
            DataEvents.ThrowOperationRequest(producer, eSensitivity.Low, DALTALIXFeature.Portal, 7001, doc.OuterXml,
                0, EventSuppression.none);
        }
    }

}
