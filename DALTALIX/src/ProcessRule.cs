/*
 * Holds one application termination rule as applied on a machine. The constructor that takes an
 * AppControl turns the rule's relative minutes into absolute kill times, and DelayIfPossible
 * pushes those times back when the user postpones. The rule round-trips through two XML shapes.
 * The first is Policy elements under PolicyList: AddXml writes them, the static ReadXml reads
 * them, and ThrowRuleList sends them as an operation request. The second is ProcessRule elements
 * under TerminateList: AddMsgXml writes them together with the messages they refer to, and
 * ReadMsgXml reads them. The same instance ReadXml parses both shapes, so attributes missing from
 * one shape take that method's defaults.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Log;


namespace DALTALIX
{
	//------------------------------------------------------------------------
	// ProcessRule
	//------------------------------------------------------------------------
	[System.Diagnostics.DebuggerDisplay("{Operation}: {Behavior}: {Name}")]
	public class ProcessRule : ICloneable
	{
		#region Constructors
		/// <summary>
		/// The defaults describe an inert rule: no-op operation, no delay, execution blocked, and
		/// both kill times left at DateTime.MinValue.
		/// </summary>
		public ProcessRule()
		{
			Operation = RuleOperation.noop;
			Name = String.Empty;
			Behavior = AppGrandfatherBehavior.ignore;
			MsgIdList = new List<string>();
			RuleId = String.Empty;
			RuleName = String.Empty;
			BlockExecution = true;

			DisplayMessage = false;
			Delay = 0;
			AllowUserToPostpone = false;
			MaxDelay = 0;

			GrandfatherMsgIdList = new List<string>();
		}

		/// <summary>
		/// Converts relative minutes into absolute times from baseTime. Example: baseTime 10:00,
		/// Delay 15 and MaxDelay 60 give KillAfter 10:15 and MaxKillAfter 11:00. A MaxDelay of 0
		/// sets MaxKillAfter to DateTime.MaxValue, so postponing has no cap. Both id lists are
		/// copied, so later changes to the AppControl's lists do not reach this rule.
		/// </summary>
		public ProcessRule(string ruleId, string ruleName, AppControl rule, DateTime baseTime)
		{
			Operation = RuleOperation.add;
			RuleId = ruleId;
			RuleName = ruleName;
			Name = rule.Application;
			Behavior = rule.GrandfatherBehavior;
			ControlBehavior = rule.Behavior;
			// BlockExecution is true only for AppBehavior.BLOCK; every other behavior gives false.
			if (rule.Behavior == AppBehavior.BLOCK)
				BlockExecution = true;
			else
				BlockExecution = false;

			DisplayMessage = rule.DisplayMessage;
			Delay = rule.Delay;
			AllowUserToPostpone = rule.AllowUserToPostpone;
			MaxDelay = rule.MaxDelay;

			KillAfter = baseTime.AddMinutes(Delay);
			if (MaxDelay > 0)
				MaxKillAfter = baseTime.AddMinutes(MaxDelay);
			else
				MaxKillAfter = DateTime.MaxValue;

			MsgIdList = new List<string>(rule.MsgIdList);

			// remember when reactivating a rule
			GrandfatherMsgIdList = new List<string>(rule.GrandfatherMsgIdList);
		}

		/// <summary>
		/// Copy constructor behind Clone. Both id lists are rebuilt as new instances, so the copy's
		/// lists can be edited without touching the source.
		/// </summary>
		public ProcessRule(ProcessRule source)
		{
			Operation = source.Operation;
			Name = source.Name;
			Behavior = source.Behavior;
			ControlBehavior = source.ControlBehavior;
			BlockExecution = source.BlockExecution;

			DisplayMessage = source.DisplayMessage;
			Delay = source.Delay;
			AllowUserToPostpone = source.AllowUserToPostpone;
			MaxDelay = source.MaxDelay;

			KillAfter = source.KillAfter;
			MaxKillAfter = source.MaxKillAfter;

			RuleId = source.RuleId;
			RuleName = source.RuleName;
			MsgIdList = new List<string>(source.MsgIdList);

			// remember when reactivating a rule
			GrandfatherMsgIdList = new List<string>(source.GrandfatherMsgIdList);
		}

		#endregion

		#region operators

		public static bool operator ==(ProcessRule lhs, ProcessRule rhs)
		{
			if ((object)lhs == (object)rhs)
				return true;

			if ((object)lhs == null || (object)rhs == null)
				return false;

			return lhs.Equals(rhs);
		}

		public static bool operator !=(ProcessRule lhs, ProcessRule rhs)
		{
			return !(lhs == rhs);
		}

		/// <summary>
		/// Equality covers the rule identity, the grandfather behavior, all timing fields and both
		/// id lists. Operation, ControlBehavior and BlockExecution are not compared, so two rules
		/// that differ only in those fields count as equal.
		/// </summary>
		public override Boolean Equals(object obj)
		{
			if (this == obj)
				return true;

			ProcessRule rhs = obj as ProcessRule;
			if (rhs == null)
				return false;

			if (RuleId != rhs.RuleId ||
				RuleName != rhs.RuleName ||
				Name != rhs.Name ||
				Behavior != rhs.Behavior ||
				DisplayMessage != rhs.DisplayMessage ||
				Delay != rhs.Delay ||
				AllowUserToPostpone != rhs.AllowUserToPostpone ||
				MaxDelay != rhs.MaxDelay ||
				KillAfter != rhs.KillAfter ||
				MaxKillAfter != rhs.MaxKillAfter ||
				!MsgIdList.CompareEqual(rhs.MsgIdList) ||
				!GrandfatherMsgIdList.CompareEqual(rhs.GrandfatherMsgIdList))
				return false;

			return true;
		}

		public override int GetHashCode()
		{
			return (RuleId ?? String.Empty).GetHashCode() ^ (Name ?? String.Empty).GetHashCode();
		}

		public object Clone()
		{
			return new ProcessRule(this);
		}

		#endregion

		#region Members
		//------------------------------------------------
		// rule info

		public string RuleId { get; set; }
		public string RuleName { get; set; }

		//------------------------------------------------
		// app info

		public string Name { get; set; }

		public AppGrandfatherBehavior Behavior { get; set; }

		public AppBehavior ControlBehavior { get; set; }

		//------------------------------------------------
		// messaging info, act after a delay
		public bool DisplayMessage { get; set; }
		public Int32 Delay { get; set; }
		public bool AllowUserToPostpone { get; set; }
		public Int32 MaxDelay { get; set; }
		public List<String> MsgIdList { get; set; }

		//------------------------------------------------
		// message box operation (on message close)
		public RuleOperation Operation { get; set; }

		//------------------------------------------------
		// tracks kill time
		public DateTime KillAfter { get; set; }
		public DateTime MaxKillAfter { get; set; }

		// MsgId of matching grandfather policy message
		public List<String> GrandfatherMsgIdList { get; set; }

		public Boolean BlockExecution { get; set; }

		#endregion
		#region Serialize

		/// <summary>
		/// Writes one Policy element. Name is left out when empty. The delay group (the postpone
		/// flag and both kill times, plus MaxDelay when it is also nonzero) is written only when
		/// Delay is nonzero. When that group is missing, ReadXml falls back to its defaults, for
		/// example AllowUserToPostpone false and kill times from DateTime.MinValue.
		/// </summary>
		public XmlNode AddXml(XmlNode parentNode)
		{
			XmlNode ruleNode = XmlHelper.AddElement("Policy", null, parentNode, null);
			XmlHelper.AddAttributeAsTag(RuleCommon.OpTagList, "Op", (int)Operation, ruleNode);
			if (!String.IsNullOrEmpty(Name))
				XmlHelper.AddAttribute<String>("Name", Name, ruleNode);
			XmlHelper.AddAttributeAsTag(AppControl.AppGrandfatherTagList, "GFBehavior", (int)Behavior, ruleNode);
			XmlHelper.AddAttributeAsTag(AppControl.AppBehaviorTagList, "Behavior", (int)ControlBehavior, ruleNode);
			XmlHelper.AddAttribute<String>("RuleID", RuleId, ruleNode);
			XmlHelper.AddAttribute<String>("RuleName", RuleName, ruleNode);
			XmlHelper.AddAttributeAsBool("BlockExecution", BlockExecution, ruleNode);
			XmlHelper.AddAttributeAsBool("DisplayMessage", DisplayMessage, ruleNode);
			if (Delay != 0)
			{
				XmlHelper.AddAttributeAsInt("Delay", Delay, ruleNode);
				XmlHelper.AddAttributeAsBool("AllowUserToPostpone", AllowUserToPostpone, ruleNode);
				if (MaxDelay != 0)
					XmlHelper.AddAttributeAsInt("MaxDelay", MaxDelay, ruleNode);
				XmlHelper.AddAttributeAsDate("KillAfter", KillAfter, ruleNode, false);
				XmlHelper.AddAttributeAsDate("MaxKillAfter", MaxKillAfter, ruleNode, false);
			}
			if (MsgIdList.Count > 0)
				XmlHelper.AddIDRefList("MsgIdList", MsgIdList, ruleNode);
			if (GrandfatherMsgIdList.Count > 0)
				XmlHelper.AddIDRefList("GrandfatherMsgList", GrandfatherMsgIdList, ruleNode);
			return ruleNode;
		}

		/// <summary>
		/// Writes the message form of the rule. All timing fields are written every time, but Op,
		/// RuleID, RuleName and both behaviors are not. A rule read back through ReadMsgXml
		/// therefore gets a no-op operation and BlockExecution true.
		/// </summary>
		private void AddMsgXml(XmlNode root)
		{
			XmlNode ruleNode = XmlHelper.AddElement("ProcessRule", null, root, null);
			XmlHelper.AddAttribute<String>("Name", Name, ruleNode);
			XmlHelper.AddAttributeAsInt("Delay", Delay, ruleNode);
			XmlHelper.AddAttributeAsBool("DisplayMessage", DisplayMessage, ruleNode);
			XmlHelper.AddAttributeAsBool("AllowUserToPostpone", AllowUserToPostpone, ruleNode);
			XmlHelper.AddAttributeAsInt("MaxDelay", MaxDelay, ruleNode);
			XmlHelper.AddAttributeAsDate("KillAfter", KillAfter, ruleNode, false);
			XmlHelper.AddAttributeAsDate("MaxKillAfter", MaxKillAfter, ruleNode, false);
			if (MsgIdList.Count > 0)
				XmlHelper.AddIDRefList("MsgIdList", MsgIdList, ruleNode);
			if (GrandfatherMsgIdList.Count > 0)
				XmlHelper.AddIDRefList("GrandfatherMsgList", GrandfatherMsgIdList, ruleNode);
		}

		/// <summary>
		/// Expects the reader to sit on the rule element itself. Attributes are read first. The
		/// children are then scanned through a subtree reader, so the outer reader is left on this
		/// element's end and ReadToNextSibling can continue from there.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			Operation = (RuleOperation)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.OpTagList, "Op", (int)RuleOperation.noop);
			Name = XmlHelper.ReadAttributeAsString(reader, "Name", String.Empty);
			Behavior = (AppGrandfatherBehavior)XmlHelper.ReadAttributeAsTag(reader, AppControl.AppGrandfatherTagList, "GFBehavior", (int)AppGrandfatherBehavior.ignore);
			ControlBehavior = (AppBehavior)XmlHelper.ReadAttributeAsTag(reader, AppControl.AppBehaviorTagList, "Behavior", (int)AppBehavior.ALLOW);
			RuleId = XmlHelper.ReadAttributeAsString(reader, "RuleID", String.Empty);
			RuleName = XmlHelper.ReadAttributeAsString(reader, "RuleName", String.Empty);
			BlockExecution = XmlHelper.ReadAttributeAsBool(reader, "BlockExecution", true); // default is BLOCK
			DisplayMessage = XmlHelper.ReadAttributeAsBool(reader, "DisplayMessage", false);
			Delay = XmlHelper.ReadAttributeAsInt(reader, "Delay", 0);
			AllowUserToPostpone = XmlHelper.ReadAttributeAsBool(reader, "AllowUserToPostpone", false);
			MaxDelay = XmlHelper.ReadAttributeAsInt(reader, "MaxDelay", 0);
			// convert to local, since xml format is always utc
			KillAfter = XmlHelper.ReadAttributeAsDate(reader, "KillAfter", DateTime.MinValue).ToLocalTime();
			MaxKillAfter = XmlHelper.ReadAttributeAsDate(reader, "MaxKillAfter", DateTime.MinValue).ToLocalTime();

			using (var rule = reader.ReadSubtree())
			{
				// Moves onto the rule element itself, so the loop below sees only its descendants.
				rule.Read();	// read root

				while (rule.Read())
				{
					if (rule.NodeType != XmlNodeType.Element)
						continue;

					// Each list element replaces the current list rather than adding to it, so if
					// the element appears twice the last one wins.
					if (rule.Name == "MsgIdList")
					{
						MsgIdList = XmlHelper.ReadIDRefList(rule);
					}
                    else if (rule.Name == "GrandfatherMsgList")
					{
						GrandfatherMsgIdList = XmlHelper.ReadIDRefList(rule);
					}
					else
					{
						using (var unknown = rule.ReadSubtree())
						{
							// read and discard
							unknown.Read();
						}
					}
				}
			}
		}

		/// <summary>
		/// Puts every rule under a single PolicyList element; an empty list still writes an empty
		/// PolicyList.
		/// </summary>
		static public void AddXml(List<ProcessRule> list, XmlNode parent)
		{
			XmlNode ruleListNode = XmlHelper.AddElement("PolicyList", null, parent, null);

			foreach (var rule in list)
			{
				rule.AddXml(ruleListNode);
			}
		}

		/// <summary>
		/// Writes each rule in message form directly under root. It then adds the custom messages
		/// whose ids appear in any rule's GrandfatherMsgIdList. Ids found only in MsgIdList play no
		/// part in choosing messages here.
		/// </summary>
		static public void AddMsgXml(List<ProcessRule> list, XmlNode root, ICollection<CustomMessage> messages)
		{
			List<string> idList = new List<string> ();
			foreach (var rule in list)
			{
				rule.AddMsgXml(root);
				idList.AddRange(rule.GrandfatherMsgIdList);
			}
			CustomMessage.AddXml(messages, idList, root);
		}

		/// <summary>
		/// Appends to list without clearing it. Nothing is added when no PolicyList is found or
		/// when it has no Policy child.
		/// </summary>
		static public void ReadXml(string xml, List<ProcessRule> list)
		{
			bool found;
			using (var reader = XmlHelper.FindElement(xml, "PolicyList", out found))
			{
				if (found && reader.ReadToDescendant("Policy"))
				{
					do
					{
						ProcessRule rule = new ProcessRule();
						rule.ReadXml(reader);
						list.Add(rule);
					}
					while (reader.ReadToNextSibling("Policy"));
				}
			}
		}

		/// <summary>
		/// Walks every element below TerminateList in document order. Each ProcessRule element
		/// becomes a new entry in policyList, and a MessageList element is loaded into
		/// CustomMessage.Messages.
		/// </summary>
		static public void ReadMsgXml(string message, List<ProcessRule> policyList)
		{
			bool found;
			using (var reader = XmlHelper.FindElement(message, "TerminateList", out found))
			{
				if (found)
				{
					while (reader.Read())
					{
						if (reader.NodeType == XmlNodeType.Element)
						{
							switch (reader.Name)
							{
								case "ProcessRule":
									ProcessRule procRule = new ProcessRule();
									procRule.ReadXml(reader);
									policyList.Add(procRule);
									break;
								case "MessageList":
									CustomMessage.ReadMsgXml(reader, CustomMessage.Messages);
									break;
							}
						}
					}
				}
			}
		}

		// throw PolicyList
		static public void ThrowRuleList(DALTALIX.Event.IEventProducer producer, List<ProcessRule> list)
		{
			// Builds the standard operation document, attaches the PolicyList to its last child
			// and sends the whole XML as an operation request under code 2006.
			XmlDocument doc = DALTALIX.Event.OpEvent.BaseXmlDoc();
			ProcessRule.AddXml(list, doc.LastChild);

			DALTALIX.Event.DataEvents.ThrowOperationRequest(producer, DALTALIX.Event.Event.eSensitivity.internal_use, DALTALIXFeature.Framework, 2006L, doc.OuterXml, 0, DALTALIX.Event.EventSuppression.none);
		}

		#endregion

		// is a rule allowed to be reactivated if prompted
		// by user, test if it is allowed to be postponed more.
		// decrease the remaining time
		public void DelayIfPossible(bool maxDelay)
		{
			// Postponing needs both permission and time left before MaxKillAfter. Example with
			// Delay 15 and MaxKillAfter 11:00: KillAfter 10:15 becomes 10:30; from 10:50 the sum
			// 11:05 is clamped to 11:00; a maxDelay request jumps straight to 11:00. Once
			// KillAfter equals MaxKillAfter, further calls change nothing.
			if (AllowUserToPostpone == true && this.KillAfter < MaxKillAfter)
			{
				KillAfter = KillAfter.AddMinutes(Delay);
				if (maxDelay == true || KillAfter > MaxKillAfter)
					KillAfter = MaxKillAfter;
			}
		}
	}
}
