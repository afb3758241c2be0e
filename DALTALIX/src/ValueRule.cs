/*
 * Represents a rule that carries one string value along with its rule id, name and operation,
 * stored as an attribute-only Policy element inside PolicyList. Lists of these rules are put into
 * the standard operation document. That document is either thrown as an operation request or
 * handed to WaitForOpRequest, with the feature and operation code chosen by the caller. The static
 * ReadXml parses such lists back.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Xml;
using DALTALIX.Log;

namespace DALTALIX
{
	//------------------------------------------------------------------------
	// ValueRule
	//------------------------------------------------------------------------
	public class ValueRule: ICloneable
	{
		#region Constructors
		public ValueRule()
		{
			Operation = RuleOperation.noop;
			RuleId = String.Empty;
			RuleName = String.Empty;
			Value = String.Empty;
		}

		/// <summary>
		/// Stores the arguments exactly as given, with no null handling; only the parameterless
		/// constructor fills in empty strings.
		/// </summary>
		public ValueRule(RuleOperation op, string ruleId, string ruleName, string value)
		{
			Operation = op;
			RuleId = ruleId;
			RuleName = ruleName;
			Value = value;
		}

		public ValueRule(ValueRule source)
		{
			Operation = source.Operation;
			RuleId = source.RuleId;
			RuleName = source.RuleName;
			Value = source.Value;
		}

		public object Clone()
		{
			return new ValueRule(this);
		}
		#endregion

		#region Members
		//------------------------------------------------
		// rule info
		public string RuleId { get; set; }
		public string RuleName { get; set; }

		//------------------------------------------------
		// app info
		public string Value { get; set; }

		//------------------------------------------------
		// operation
		public RuleOperation Operation { get; set; }

		#endregion

		#region Serialize

		/// <summary>
		/// Writes every attribute even when it is empty; ProcessChangeRule, by contrast, leaves out
		/// an empty Name.
		/// </summary>
		public XmlNode AddXml(XmlNode parentNode)
		{
			XmlNode ruleNode = XmlHelper.AddElement("Policy", null, parentNode, null);
			XmlHelper.AddAttributeAsTag(RuleCommon.OpTagList, "Op", (int)Operation, ruleNode);
			XmlHelper.AddAttribute<String>("RuleID", RuleId, ruleNode);
			XmlHelper.AddAttribute<String>("RuleName", RuleName, ruleNode);
			XmlHelper.AddAttribute<String>("Value", Value, ruleNode);
			return ruleNode;
		}

		/// <summary>
		/// Missing attributes become empty strings, and a missing Op becomes noop.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			Operation = (RuleOperation)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.OpTagList, "Op", (int)RuleOperation.noop);
			RuleId = XmlHelper.ReadAttributeAsString(reader, "RuleID", String.Empty);
			RuleName = XmlHelper.ReadAttributeAsString(reader, "RuleName", String.Empty);
			Value = XmlHelper.ReadAttributeAsString(reader, "Value", String.Empty);
		}

		static public void AddXml(List<ValueRule> list, XmlNode parent)
		{
			XmlNode ruleListNode = XmlHelper.AddElement("PolicyList", null, parent, null);

			foreach (var rule in list)
			{
				rule.AddXml(ruleListNode);
			}
		}

		/// <summary>
		/// Appends to list; a document without a PolicyList or without Policy children adds
		/// nothing.
		/// </summary>
		static public void ReadXml(string xml, List<ValueRule> list)
		{
			bool found;
			using (var reader = XmlHelper.FindElement(xml, "PolicyList", out found))
			{
				if (found && reader.ReadToDescendant("Policy"))
				{
					do
					{
						ValueRule rule = new ValueRule();
						rule.ReadXml(reader);
						list.Add(rule);
					}
					while (reader.ReadToNextSibling("Policy"));
				}
			}
		}

		// throw PolicyList
		static public void ThrowRuleList(DALTALIX.Event.IEventProducer producer, DALTALIXFeature feature, long operation, List<ValueRule> ruleList)
		{
			XmlDocument doc = DALTALIX.Event.OpEvent.BaseXmlDoc();
			ValueRule.AddXml(ruleList, doc.LastChild);

			DALTALIX.Event.DataEvents.ThrowOperationRequest(producer, DALTALIX.Event.Event.eSensitivity.internal_use, feature, operation, doc.OuterXml, 0, DALTALIX.Event.EventSuppression.none);
		}

		/// <summary>
		/// Builds the same document as ThrowRuleList but passes it to DataEvents.WaitForOpRequest.
		/// That call takes no context value and no suppression argument.
		/// </summary>
		static public void WaitForOpRequest(DALTALIX.Event.IEventProducer producer, DALTALIXFeature feature, long operation, List<ValueRule> ruleList)
		{
			XmlDocument doc = DALTALIX.Event.OpEvent.BaseXmlDoc();
			ValueRule.AddXml(ruleList, doc.LastChild);

			DALTALIX.Event.DataEvents.WaitForOpRequest(producer, DALTALIX.Event.Event.eSensitivity.internal_use, feature, operation, doc.OuterXml);
		}
		#endregion

	}
}
