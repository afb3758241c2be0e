/*
 * Holds one application-control rule (which program, whether it may run or reach the internet, and
 * how already-running copies are treated) and moves it to and from policy XML. AddXml writes a
 * Control element whose attribute defaults mirror what ReadXml assumes, so omitted attributes read
 * back as the constructor's values. The static list methods wrap rules in a ControlList element.
 * LoadFrom110Xml converts the older layout, where one shared Grandfather block and one Behavior
 * per Control apply to a whole list of Application names. Inherit joins two rule lists and logs
 * each entry.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Diagnostics;
using DALTALIX.Log;

namespace DALTALIX
{
	/// <summary>
	/// This is the application execution step ID and blocking and warning behaviors.
	/// The application name has to be the file name only without the path part.
	/// </summary>
    [DebuggerDisplay("{Operation}: {Behavior}: {Application}")]
	public class AppControl : Ordering, ICloneable
	{
        /// <summary>
        /// Attribute names for the grandfather settings in the current format; the older format
        /// read by AppGrandfatherRule uses plain names such as Behavior and Delay instead.
        /// </summary>
        private const string XML_ATTR_GRANDFATHER = "GrandfatherBehavior";
        private const string XML_ATTR_DISPLAY_GRANDFATHER_MSG = "DisplayGrandfatherMsg";
        private const string XML_ATTR_DELAY = "GrandfatherDelay";
        private const string XML_ATTR_ALLOW_USER_TO_POSTPONE = "GrandfatherUserPostpone";
        private const string XML_ATTR_MAX_DELAY = "GrandfatherMaxDelay";
        public static List<string>	m_lsEfsApplicationsToBlock = new List<string>();
        public static string[]      m_strArrayEfsApps = new string[] { "efsui.exe" };
        public static bool m_bEnforceEfsAppBlockingEnforcer = false;

		public static List<string>  m_lsBitLockerApplicationsToBlock = new List<string>();
		
		// tag list for the App behavior
		public static TagList[] AppBehaviorTagList = new TagList[] 
		{
				new TagList(0, "NoExecution"),
				new TagList(1, "NoInternet"),
				new TagList(2, "NoRestrictions"),
                new TagList(3, "ignoreWildCardFolderTree")
		};

		// tag list for the Grandfather behavior
		public static TagList[] AppGrandfatherTagList = new TagList[] 
		{
				new TagList(0, "Ignore"),
				new TagList(1, "Immediate"),
				new TagList(2, "Delay")
		};

		/// <summary>
		/// These defaults are the same values ReadXml falls back on when an attribute is absent, so
		/// a rule with default values survives a write and read unchanged.
		/// </summary>
		public AppControl()
		{
            RuleConflictResolution = RuleConflictResolution.any;
            RulePolicyType = RuleType.device;
			Operation = RuleOperation.add;
            RuleId = string.Empty; ;
            RuleName = string.Empty;
			Behavior = AppBehavior.noRestrictions;

			Application = string.Empty;
            MsgIdList = new List<string>();

			// grandfather
			GrandfatherBehavior = AppGrandfatherBehavior.ignore;
			DisplayMessage = false;

			Delay = 0;
			AllowUserToPostpone = false;
			MaxDelay = 0;
			GrandfatherMsgIdList = new List<string>();
		}

		/// <summary>
		/// Both ID lists are copied into new lists, so editing a copy's message lists never changes
		/// the source rule.
		/// </summary>
		public AppControl(AppControl rule):
			base(rule)
		{
            RulePolicyType      = rule.RulePolicyType;
            RuleConflictResolution = rule.RuleConflictResolution;
            Operation           = rule.Operation;
            RuleId              = rule.RuleId;
            RuleName            = rule.RuleName;
            Behavior            = rule.Behavior;
            Application         = rule.Application;
            MsgIdList           = new List<string>(rule.MsgIdList);

            // grandfather
            GrandfatherBehavior = rule.GrandfatherBehavior;
            DisplayMessage      = rule.DisplayMessage;
            Delay               = rule.Delay;
            AllowUserToPostpone = rule.AllowUserToPostpone;
            MaxDelay            = rule.MaxDelay;
            GrandfatherMsgIdList= new List<string>(rule.GrandfatherMsgIdList);
		}

		/// <summary>
		/// Returns a separate AppControl built by the copy constructor, with its own message lists.
		/// </summary>
		public object Clone()
		{
			AppControl dupe = new AppControl( this );
			return dupe;
		}

		#region Properties

		public RuleOperation Operation { get; set; }
		public AppBehavior Behavior { get; set; }
		public string Application { get; set; }
        public List<string> MsgIdList { get; set; } 
		
        public RuleConflictResolution RuleConflictResolution { get; set; }
        public RuleType RulePolicyType { get; set; }



        #region Grandfather attributes
		public AppGrandfatherBehavior GrandfatherBehavior { get; set;  }
		public bool DisplayMessage { get; set; }
		public int Delay { get; set; }
		public bool AllowUserToPostpone { get; set; }
		public int MaxDelay { get; set; }
        public List<string> GrandfatherMsgIdList { get; set; } 
        #endregion

        // only export ruleid and rulename to Endpoint.
        public string RuleId { get; set; }
        public string RuleName { get; set; }

		#endregion

        /// <summary>
        /// Writes a list of message ID references, filtered against the policy's custom messages
        /// when pi is given. An ID found at index 2 of GetCustomMessages gets DisplayTag 3; an ID
        /// not found gives FindIndex -1, so dispTag 0, and is skipped, as is a found but disabled
        /// message. With pi null every non-empty ID is written without DisplayTag.
        /// </summary>
        private void AddIDRefList(string listName, List<string> idList, XmlNode parent, PolicyInfo pi)
        {
            // only write IDList if it is not empty.
            if ((idList != null) && (idList.Count > 0))
            {
                // The list element is created only when the first ID passes the checks, so nothing
                // is written if every ID is filtered out.
                XmlNode node = null;
                foreach (string id in idList)
                {
                    if (string.IsNullOrEmpty(id))
                    {
                        Debug.Assert(false);
                        continue;
                    }

                    int dispTag = 0;
                    if (pi != null)
                    {
                        dispTag = pi.GetCustomMessages.FindIndex(cm => Helper.IdEqual(id, cm.Id))+1;
                        if ((dispTag <= 0) ||
                            (pi.GetCustomMessages[dispTag-1].Enabled == false))
                        {
                            continue;
                        }
                    }

                    if (node == null)
                    {
                        node = XmlHelper.AddElement(listName, null, parent);
                    }

                    XmlNode msgId = XmlHelper.AddElement("IDItem", null, node);
                    XmlHelper.AddAttribute("IDRef", id, msgId);

                    if (pi != null)
                    {
                        XmlHelper.AddAttributeAsInt("DisplayTag", dispTag, msgId);
                    }
                }
            }
        }
		/// <summary>
		/// Writes this rule as a Control element under parentNode, with the order data from the
		/// base class first. Optional attributes are left out when they hold their default, which
		/// ReadXml restores on load.
		/// </summary>
		public XmlNode AddXml(XmlNode parentNode, PolicyInfo pi = null )
		{
			XmlNode xmlNode = XmlHelper.AddElement( "Control", null, parentNode );

            base.AddOrderXml(xmlNode);

            // Op is omitted for add because ReadXml defaults Op to add.
            if (Operation != RuleOperation.add)
            {
                // tag list define in RuleCommon.cs
                XmlHelper.AddAttributeAsTag(RuleCommon.OpTagList, "Op", (int)Operation, xmlNode);
            }
			XmlHelper.AddAttributeAsTag(AppBehaviorTagList, "Behavior", (int)Behavior, xmlNode);
			XmlHelper.AddAttribute("Name", Application, xmlNode);
            // The general message list goes through XmlHelper without the custom-message filtering
            // that the grandfather list below gets.
            XmlHelper.AddIDRefList("MsgIdList", MsgIdList, xmlNode);

            // RuleName is written only alongside a non-empty RuleId; a name without an ID is not
            // exported.
            if (!string.IsNullOrEmpty(RuleId))
            {
                XmlHelper.AddAttribute("RuleID", RuleId, xmlNode);
                XmlHelper.AddAttribute("RuleName", RuleName, xmlNode);
            }
			// grandfather
			XmlHelper.AddAttributeAsTag(AppGrandfatherTagList, XML_ATTR_GRANDFATHER, (int)GrandfatherBehavior, xmlNode);
			XmlHelper.AddAttributeAsBool(XML_ATTR_DISPLAY_GRANDFATHER_MSG, DisplayMessage, xmlNode);

            AddIDRefList("GrandfatherMsgList", GrandfatherMsgIdList, xmlNode,pi);

			// AllowUserToPostpone and MaxDelay are written only under a non-zero Delay, and
			// MaxDelay only when it is non-zero; ReadXml reads missing values as false and 0.
			if (Delay != 0)
			{
				XmlHelper.AddAttributeAsInt(XML_ATTR_DELAY, Delay, xmlNode);
				XmlHelper.AddAttributeAsBool(XML_ATTR_ALLOW_USER_TO_POSTPONE, AllowUserToPostpone, xmlNode);
				if (MaxDelay != 0)
				{
                    XmlHelper.AddAttributeAsInt(XML_ATTR_MAX_DELAY, MaxDelay, xmlNode);
				}
			}

            // Besides writing the attribute, this overwrites the rule's own RuleConflictResolution
            // with the policy's value, so writing changes the object.
            if (pi != null)
            {
                RuleConflictResolution = (RuleConflictResolution)pi.ConflictResolution;
                XmlHelper.AddAttributeAsTag(PolicyConst.PCRTags, "ConflictResolution", (int)pi.ConflictResolution, xmlNode);
            }
			return xmlNode;
		}

		/// <summary>
		/// Expects the reader positioned on a Control element. All attributes are read before
		/// ReadSubtree, since walking the subtree moves the reader off the element and its
		/// attributes.
		/// </summary>
		public void ReadXml( XmlReader reader )
		{
			base.ReadOrderAttributes(reader);

            Operation = (RuleOperation)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.OpTagList, "Op", (int)RuleOperation.add);
            Behavior = (AppBehavior)XmlHelper.ReadAttributeAsTag(reader, AppBehaviorTagList, "Behavior", (int)AppBehavior.noRestrictions);
            Application = XmlHelper.ReadAttributeAsString(reader, "Name", string.Empty);
            RuleId = XmlHelper.ReadAttributeAsString(reader, "RuleID", string.Empty);
            RuleName = XmlHelper.ReadAttributeAsString(reader, "RuleName", string.Empty);

			// grandfather
			GrandfatherBehavior = (AppGrandfatherBehavior)XmlHelper.ReadAttributeAsTag(reader, AppGrandfatherTagList, XML_ATTR_GRANDFATHER, (int)AppGrandfatherBehavior.ignore);
			DisplayMessage = XmlHelper.ReadAttributeAsBool(reader, XML_ATTR_DISPLAY_GRANDFATHER_MSG, false);
			Delay = XmlHelper.ReadAttributeAsInt(reader, XML_ATTR_DELAY, 0);
			AllowUserToPostpone = XmlHelper.ReadAttributeAsBool(reader, XML_ATTR_ALLOW_USER_TO_POSTPONE, false);
			MaxDelay = XmlHelper.ReadAttributeAsInt(reader, XML_ATTR_MAX_DELAY, 0);

            using (XmlReader subReader = reader.ReadSubtree())
            {
                // advance to the first node
                subReader.Read();
                while (subReader.Read())
                {
                    if (subReader.NodeType == XmlNodeType.Element)
                    {
                        // The base class gets the first chance at each child element; only
                        // elements it does not take are checked for the two message lists.
                        if (base.ReadOrderSubNode(subReader) == false)
                        {
                            if (subReader.Name == "MsgIdList")
                            {
                                MsgIdList = XmlHelper.ReadIDRefList(subReader);
                            }
                            else if (subReader.Name == "GrandfatherMsgList")
                            {
                                GrandfatherMsgIdList = XmlHelper.ReadIDRefList(subReader);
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

		#region List<AppControl>

		/// <summary>
		/// Writes every rule in list order under one ControlList element, passing pi to each so the
		/// same grandfather message filtering and conflict resolution apply to all.
		/// </summary>
		public static XmlNode AddXml(List<AppControl> list, XmlNode parentNode, PolicyInfo pi)
		{
			XmlNode xmlNode = XmlHelper.AddElement( "ControlList", null, parentNode );

			foreach( AppControl rule in list )
			{
				rule.AddXml( xmlNode, pi );
			}

			return xmlNode;
		}

		/// <summary>
		/// Reads sibling elements from the reader's current position; only Control elements become
		/// rules, and each subtree reader is disposed after use, which moves the outer reader past
		/// that element whether or not it was read.
		/// </summary>
		static public void ReadXml( XmlReader reader,  List<AppControl> list )
		{
			while (reader.Read())
			{
				if (reader.NodeType == XmlNodeType.Element)
				{
					using( XmlReader subReader = reader.ReadSubtree() )
					{
						subReader.Read();
						if (subReader.Name == "Control")
						{
							AppControl rule = new AppControl();
							rule.ReadXml( subReader );
							list.Add( rule );
						}
					}
				}
			}
		}

		/// <summary>
		/// Finds the ControlList element in the XML text and appends its rules to list; if no
		/// ControlList is found, list is left as it was.
		/// </summary>
		static public void ReadXml( string xml,  List<AppControl> list )
		{
			bool rootFound;
			using( XmlReader reader = XmlHelper.FindElement( xml, "ControlList", out rootFound ) )
			{
				if (rootFound)
				{
					ReadXml( reader, list );
				}
			}
		}

        /// <summary>
        /// Appends src to merged without checking for duplicates and logs its RuleName.
        /// </summary>
        public static void AddToList(ILogSource iLog, List<AppControl> merged, AppControl src)
        {
            merged.Add(src);
            Service.Log.Write(LogSeverity.Information, iLog, "App Ctrl - Final rule found, so adding it to the merged listed: {0}", src.RuleName.ToString());
        }

        //merge the list in my way
        public static List<AppControl> Inherit(ILogSource iLog, List<AppControl> listA, List<AppControl> listB)
        {
            // The result holds every rule of listA followed by every rule of listB in their
            // original order; no rule is dropped or replaced, so a rule present in both lists
            // appears twice.
            List<AppControl> merged = new List<AppControl>();
            int iSize;
            foreach (AppControl srcA in listA)
            {
                AddToList(iLog, merged, srcA);
            }
            foreach (AppControl srcB in listB)
            {
                AddToList(iLog, merged, srcB);
            }

            // iSize is only a running position for the log lines, so each merged rule is logged
            // with its zero-based place in the result.
            iSize = 0;
            foreach (AppControl srcA in merged)
            {
                Service.Log.Write(LogSeverity.Information, iLog, "App Ctrl - Merge List item:{0} is: {1}", iSize.ToString(), srcA.ToString());
                iSize++;
            }
            return merged;
        }

		static public void FinalizeInheritance(List<AppControl> list)
		{
		}
		#endregion

        #region 1.1.0 Policy

        /// <summary>
        /// Grandfather settings from the older policy format, read from a single Grandfather
        /// element and copied onto every rule loaded from that policy. It holds one MsgId instead
        /// of a list.
        /// </summary>
        internal class AppGrandfatherRule
        {
            public AppGrandfatherRule()
            {
                Behavior = AppGrandfatherBehavior.ignore;
                DisplayMessage = false;
                Delay = 0;
                AllowUserToPostpone = false;
                MaxDelay = 0;
                MsgId = string.Empty;
            }

            public AppGrandfatherBehavior Behavior { get; set;  }
            public bool DisplayMessage { get; set; }
            public int Delay { get; set; }
            public bool AllowUserToPostpone { get; set; }
            public int MaxDelay { get; set; }
            public string MsgId { get; set; }
            
            /// <summary>
            /// Reads the older attribute names; any missing attribute keeps the same default as the
            /// AppControl constructor.
            /// </summary>
            public void ReadXml( XmlReader reader )
            {
                Behavior = (AppGrandfatherBehavior)XmlHelper.ReadAttributeAsTag(reader, AppGrandfatherTagList, "Behavior", (int)AppGrandfatherBehavior.ignore);
                DisplayMessage = XmlHelper.ReadAttributeAsBool(reader, "DisplayMessage", false);
                Delay = XmlHelper.ReadAttributeAsInt(reader, "Delay", 0);
                AllowUserToPostpone = XmlHelper.ReadAttributeAsBool(reader, "AllowUserToPostpone", false);
                MaxDelay = XmlHelper.ReadAttributeAsInt(reader, "MaxDelay", 0);
                MsgId = XmlHelper.ReadAttributeAsString(reader, "MsgId", string.Empty);
            }
        }

        /// <summary>
        /// Turns each Application element under one older-format Control into its own AppControl,
        /// all sharing the given behavior, grandfather settings, conflict resolution and policy
        /// type.
        /// </summary>
        static void LoadFrom110XmlList(XmlReader reader, PolicyName pn, 
                                        AppBehavior behavior, AppGrandfatherRule gfRule, 
                                        List<AppControl> list,
                                        RuleConflictResolution appConflictResolution, RuleType appPolicyType)
        {
            // index starts at zero on each call and is passed by reference to SetArrayOrder for
            // each application.
            int index = 0;
            int firstNew = list.Count;
            // Starts empty, so if the Control has no MsgIdList nothing is added to any rule in the
            // loop at the end.
            List<string> msgIdList = new List<string>();

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.Name == "Application")
                    {
                        using (XmlReader subReader = reader.ReadSubtree())
                        {
                            subReader.Read();
                            // The element's text content is taken as the application name as it
                            // stands.
                            string app = subReader.ReadElementContentAsString();
                            AppControl rule = new AppControl();
                            rule.Behavior = behavior;
                            rule.Application = app;
                            rule.SetArrayOrder(pn, ref index);

                            // grandfather attributes
                            rule.GrandfatherBehavior = gfRule.Behavior;
                            rule.DisplayMessage = gfRule.DisplayMessage;
                            rule.Delay = gfRule.Delay;
                            rule.AllowUserToPostpone = gfRule.AllowUserToPostpone;
                            rule.MaxDelay = gfRule.MaxDelay;
                            rule.RuleConflictResolution = appConflictResolution;
                            rule.RulePolicyType = appPolicyType;

                            // The older format's single grandfather message becomes a one-item
                            // list; an empty MsgId leaves the list empty.
                            if (string.IsNullOrEmpty(gfRule.MsgId) == false)
                            {
                                rule.GrandfatherMsgIdList.Add(gfRule.MsgId);
                            }

                            list.Add(rule);
                        }
                    }
                    else if (reader.Name == "MsgIdList")
                    {
                        msgIdList = XmlHelper.ReadIDRefList(reader);
                    }
                    else
                    {
                        // Disposing a subtree reader without reading it moves the outer reader
                        // past an element it does not use.
                        using (XmlReader skipReader = reader.ReadSubtree())
                        {
                            skipReader.Read();
                        }
                    }
                }
            }

            // now add the msgIdList
            foreach (AppControl rule in list.GetRange(firstNew, list.Count - firstNew))
            {
                // The loop runs only over rules added by this call, and InList keeps an ID from
                // being added twice to the same rule.
                foreach(string msgId in msgIdList)
                {
                    if (StringListHelper.InList(rule.MsgIdList, msgId) == false)
                    {
                        rule.MsgIdList.Add(msgId);
                    }
                }
            }
        }

        /// <summary>
        /// Loads an older-format policy in two passes over the same XML text: first the shared
        /// Grandfather element, then the ControlList. If no Grandfather element exists, gfRule
        /// keeps its defaults (ignore, no delay, no message).
        /// </summary>
        public static void LoadFrom110Xml(string xml, PolicyName pn, List<AppControl> list,
                                           RuleConflictResolution appConflictResolution, RuleType appPolicyType )
        {
            bool rootFound; 
            AppGrandfatherRule gfRule = new AppGrandfatherRule();

            // grandfather
            using (XmlReader reader = XmlHelper.FindElement(xml, "Grandfather", out rootFound))
            {
                if (rootFound)
                {
                    gfRule.ReadXml(reader);
                }
            }

            using( XmlReader reader = XmlHelper.FindElement( xml, "ControlList", out rootFound ) )
            {
                if (rootFound)
                {
                    using (XmlReader subReader = reader.ReadSubtree())
                    {
                        // The first Read lands on ControlList itself; the loop then visits its
                        // descendants.
                        if (subReader.Read())
                        {
                            while (subReader.Read())
                            {
                                if (subReader.NodeType == XmlNodeType.Element)
                                {
                                    if (subReader.Name == "Control")
                                    {
                                        using (XmlReader controlReader = subReader.ReadSubtree())
                                        {
                                            controlReader.Read();
                                            // A Control whose isEnabled attribute is missing
                                            // counts as enabled; only an explicit false skips all
                                            // of its applications.
                                            if (XmlHelper.ReadAttributeAsBool(controlReader, "isEnabled", true) == true)
                                            {
                                                // The behavior is read from the Control element
                                                // before its children are walked, because
                                                // LoadFrom110XmlList moves the reader off these
                                                // attributes.
                                                AppBehavior behavior = (AppBehavior)XmlHelper.ReadAttributeAsTag(controlReader, AppBehaviorTagList, "Behavior", (int)AppBehavior.noRestrictions);
                                                LoadFrom110XmlList(controlReader, pn, behavior, gfRule, list, appConflictResolution, appPolicyType);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The empty using disposes the subtree reader right away,
                                        // moving past any element other than Control.
                                        using (XmlReader skipReader = subReader.ReadSubtree())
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

        #endregion
    }
}
