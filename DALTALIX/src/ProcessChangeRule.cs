/*
 * Holds a rule that watches a named process for start, termination or both, together with its rule
 * identity and an operation. Lists of these rules travel as attribute-only Policy elements under
 * PolicyList. The static AddXml and ThrowRuleList build such a list and send it as an operation
 * request. The static ReadXml rebuilds the list from received XML by calling the instance ReadXml
 * once per Policy element.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Xml;
using DALTALIX.Log;

namespace DALTALIX
{
	//------------------------------------------------------------------------
	// ProcessChangeRule
	//------------------------------------------------------------------------
	public class ProcessChangeRule: ICloneable
	{
		#region XmlHelper helper tags

		/// <summary>
		/// Maps each ProcessChange value to the text stored in the Change attribute; reading and
		/// writing both go through this table.
		/// </summary>
		public static TagList[] ProcessChangeTag = 
		{
			new TagList((int)ProcessChange.none,	"none"),
			new TagList((int)ProcessChange.start,	"start"),
			new TagList((int)ProcessChange.terminate,	"terminate"),
			new TagList((int)ProcessChange.both,		"both")
		};

		public const string XML_ATTR_CHANGE = "Change";
		#endregion

		#region Constructors
		public ProcessChangeRule()
		{
			Operation = RuleOperation.noop;
			RuleName = String.Empty;
			RuleId = String.Empty;
			Name = String.Empty;

			Change = ProcessChange.none;
		}

		/// <summary>
		/// Change is not a parameter and starts as none, so it has to be set through the property
		/// afterwards.
		/// </summary>
		public ProcessChangeRule(string ruleId, string ruleName, string name, RuleOperation operation)
		{
			Operation = operation;
			RuleId = ruleId;
			RuleName = ruleName;
			Name = name;

			Change = ProcessChange.none;
		}

		public ProcessChangeRule(ProcessChangeRule source)
		{
			Operation = source.Operation;
			Name = source.Name;
			RuleId = source.RuleId;
			RuleName = source.RuleName;

			Change = source.Change;
		}

		public object Clone()
		{
			return new ProcessChangeRule(this);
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

		public ProcessChange Change { get; set; }

		//------------------------------------------------
		// message box operation (on message close)
		public RuleOperation Operation { get; set; }

		#endregion

		#region Serialize

		/// <summary>
		/// Name is left out when empty, and ReadXml restores a missing Name as an empty string, so
		/// the two cases read back the same.
		/// </summary>
		public XmlNode AddXml(XmlNode parentNode)
		{
			XmlNode ruleNode = XmlHelper.AddElement("Policy", null, parentNode, null);
			XmlHelper.AddAttributeAsTag(RuleCommon.OpTagList, "Op", (int)Operation, ruleNode);
			if (!String.IsNullOrEmpty(Name))
				XmlHelper.AddAttribute<String>("Name", Name, ruleNode);
			XmlHelper.AddAttributeAsTag(ProcessChangeTag, XML_ATTR_CHANGE, (int)Change, ruleNode);
			XmlHelper.AddAttribute<String>("RuleID", RuleId, ruleNode);
			XmlHelper.AddAttribute<String>("RuleName", RuleName, ruleNode);
			return ruleNode;
		}

		/// <summary>
		/// Reads attributes only and leaves the reader on the element. A missing Op falls back to
		/// noop and a missing Change to none.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			Operation = (RuleOperation)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.OpTagList, "Op", (int)RuleOperation.noop);
			Name = XmlHelper.ReadAttributeAsString(reader, "Name", String.Empty);
			Change = (ProcessChange)XmlHelper.ReadAttributeAsTag(reader, ProcessChangeTag, XML_ATTR_CHANGE, (int)ProcessChange.none);
			RuleId = XmlHelper.ReadAttributeAsString(reader, "RuleID", String.Empty);
			RuleName = XmlHelper.ReadAttributeAsString(reader, "RuleName", String.Empty);
		}

		static public void AddXml(List<ProcessChangeRule> list, XmlNode parent)
		{
			XmlNode ruleListNode = XmlHelper.AddElement("PolicyList", null, parent, null);

			foreach (var rule in list)
			{
				rule.AddXml(ruleListNode);
			}
		}

		/// <summary>
		/// Appends to list without clearing it. Once the first Policy descendant is found, the
		/// do-while runs once for each Policy sibling.
		/// </summary>
		static public void ReadXml(string xml, List<ProcessChangeRule> list)
		{
			bool found;
			using (var reader = XmlHelper.FindElement(xml, "PolicyList", out found))
			{
				if (found && reader.ReadToDescendant("Policy"))
				{
					do
					{
						ProcessChangeRule rule = new ProcessChangeRule();
						rule.ReadXml(reader);
						list.Add(rule);
					}
					while (reader.ReadToNextSibling("Policy"));
				}
			}
		}

		// throw PolicyList
		static public void ThrowRuleList(DALTALIX.Event.IEventProducer producer, List<ProcessChangeRule> list)
		{
			// Follows the same path as the ProcessRule list but sends the request under code 2007.
			XmlDocument doc = DALTALIX.Event.OpEvent.BaseXmlDoc();
			ProcessChangeRule.AddXml(list, doc.LastChild);

			DALTALIX.Event.DataEvents.ThrowOperationRequest(producer, DALTALIX.Event.Event.eSensitivity.internal_use, DALTALIXFeature.Framework, 2007L, doc.OuterXml, 0, DALTALIX.Event.EventSuppression.none);
		}
		#endregion

	}
}
