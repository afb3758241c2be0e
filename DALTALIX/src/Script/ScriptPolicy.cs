/*
 * Represents one script policy and converts it to and from XML. AddXml writes a Script element
 * with its ordering data, optional tag, session and source attributes, language and context, and
 * the code in a CDATA Text child; ReadXml reads the same shape back. The static helpers read or
 * write whole policy documents whose Triggers, Variables and Scripts sections are handed to the
 * Trigger, ScriptVariable and ScriptPolicy list code. LoadFromPolicy110 fills a policy from a
 * single Script element. Every reader follows one pattern: open a subtree, step onto its start
 * element, and skip any child element it does not know.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Triggers;

namespace DALTALIX.Script
{
  public class ScriptPolicy : Ordering
  {
    /// <summary>
    /// Defaults match what ReadXml uses for missing attributes: tag 0, System context, Unknown
    /// language and empty strings. A policy with these defaults reads back unchanged.
    /// </summary>
    public ScriptPolicy()
    {
      Tag = 0;
      SessionId = string.Empty;
      Context = ScriptContext.System;
      Language = ScriptLanguage.Unknown;
      Text = string.Empty;
      Source = string.Empty;
    }

    /// <summary>
    /// Copies each property, and ordering data is copied by the Ordering base constructor.
    /// </summary>
    public ScriptPolicy(ScriptPolicy source) : base(source)
    {
      Tag = source.Tag;
      SessionId = source.SessionId;
      Context = source.Context;
      Language = source.Language;
      Text = source.Text;
      Source = source.Source;
    }

    public UInt32 Tag { get; set; }
    public string SessionId { get; set; }
    /// <summary>
    /// Id and Version are read through PN from the Ordering base.
    /// </summary>
    public String Id { get { return PN.Id; } }
    public String Version { get { return PN.Version; } }
    public string Source { get; set; }
    public ScriptContext Context { get; set; }
    public ScriptLanguage Language { get; set; }
    public string Text { get; set; }

    public XmlNode AddXml(XmlNode parent)
    {
      XmlNode node = XmlHelper.AddElement("Script", null, parent);

      AddOrderXml(node);
      // Tag, SessionID and Source are written only when set, while Language and Context are always
      // written. ReadXml supplies the same defaults when attributes are missing. Text goes in
      // CDATA, so script code containing < or & needs no escaping.
      if (Tag != 0)
        XmlHelper.AddAttributeAsTag(RuleCommon.RuleTagList, "Tag", (int)Tag, node);
      if (!String.IsNullOrEmpty(SessionId))
        XmlHelper.AddAttribute("SessionID", SessionId, node);
      XmlHelper.AddAttributeAsTag(CONST.LanguageTags, "Language", (int)Language, node);
      XmlHelper.AddAttributeAsTag(CONST.ContextTags, "Context", (int)Context, node);
      if (!String.IsNullOrEmpty(Source))
        XmlHelper.AddAttribute("Source", Source, node);
      XmlHelper.AddCDataElement("Text", Text, node);

      return node;
    }

    public void ReadXml(XmlReader reader)
    {
      ReadOrderAttributes(reader);
      Tag = (UInt32)XmlHelper.ReadAttributeAsTag(reader, RuleCommon.RuleTagList, "Tag", 0);
      SessionId = XmlHelper.ReadAttributeAsString(reader, "SessionID", string.Empty);
      Language = (ScriptLanguage)XmlHelper.ReadAttributeAsTag(reader, CONST.LanguageTags, "Language", (int)ScriptLanguage.Unknown);
      Context = (ScriptContext)XmlHelper.ReadAttributeAsTag(reader, CONST.ContextTags, "Context", (int)ScriptContext.System);
      Source = XmlHelper.ReadAttributeAsString(reader, "Source", string.Empty);

      // ReadSubtree limits reading to this Script element, and the first Read lands on the Script
      // start tag. Each child element is offered to ReadOrderSubNode first, and only the ones it
      // does not take reach the switch.
      using (XmlReader scriptReader = reader.ReadSubtree())
      {
        scriptReader.Read();
        while (scriptReader.Read())
          if (scriptReader.NodeType == XmlNodeType.Element && !ReadOrderSubNode(scriptReader))
            switch (scriptReader.Name)
            {
              case "Text":
                using (XmlReader txtReader = scriptReader.ReadSubtree())
                {
                  txtReader.Read();
                  // ReadElementContentAsString returns the Text element's content, including
                  // CDATA, as one string.
                  Text = txtReader.ReadElementContentAsString();
                }
                break;
              default:
                // An unknown child is skipped by opening and disposing a subtree reader, which
                // moves the outer reader past the whole element.
                using (XmlReader readUnknown = scriptReader.ReadSubtree())
                  readUnknown.Read();
                break;
            }
      }
    }

    /// <summary>
    /// reader must be on the list element. Each Script child becomes a new policy appended to
    /// scriptList in document order, and existing entries are kept.
    /// </summary>
    public static void ReadXmlList(XmlReader reader, List<ScriptPolicy> scriptList)
    {
      using (XmlReader itemReader = reader.ReadSubtree())
      {
        itemReader.Read();
        while (itemReader.Read())
          if (itemReader.NodeType == XmlNodeType.Element)
          {
            switch (itemReader.Name)
            {
              case "Script":
                {
                  var sp = new ScriptPolicy();
                  sp.ReadXml(itemReader);
                  scriptList.Add(sp);
                }
                break;
              default:
                using (XmlReader readUnknown = itemReader.ReadSubtree())
                  readUnknown.Read();
                break;
            }
          }
      }
    }

    public static void ReadXmlPolicyList(string xml, string elementName, List<Trigger> triggerList, List<ScriptVariable> varList, List<ScriptPolicy> scriptList)
    {
      bool found;
      // When found is false nothing is read, and all three lists are left as they were.
      using (XmlReader reader = XmlHelper.FindElement(xml, elementName, out found))
      {
        if (found)
          while (reader.Read())
            if (reader.NodeType == XmlNodeType.Element)
              switch (reader.Name)
              {
                case "Triggers":
                  Trigger.ReadXmlList(reader, triggerList); // triggers
                  break;
                case "Variables":
                  ScriptVariable.ReadXmlList(reader, varList); // variables
                  break;
                case "Scripts":
                  ScriptPolicy.ReadXmlList(reader, scriptList); // scripts
                  break;
                default:
                  using (XmlReader readUnknown = reader.ReadSubtree())
                    readUnknown.Read();
                  break;
              }
      }
    }

    public static XmlNode AddXmlPolicy(XmlNode parent, List<Trigger> triggerList, List<ScriptVariable> varList, ScriptPolicy policy)
    {
      // Any context other than System, including Location, is written under the User element name.
      var name = (policy.Context == ScriptContext.System) ? CONST.XML_SYSTEM : CONST.XML_USER;
      var node = XmlHelper.AddElement(name, null, parent);

      // Triggers
      if (triggerList != null && triggerList.Count > 0)
      {
        // The Triggers and Variables sections are left out when their list is null or empty, but
        // Scripts is always written, holding this one policy.
        var list = XmlHelper.AddElement("Triggers", null, node);
        foreach (var trigger in triggerList)
          trigger.AddXml(list);
      }

      // Variables
      if (varList != null && varList.Count > 0)
      {
        var list = XmlHelper.AddElement("Variables", null, node);
        foreach (var val in varList)
          val.AddXml(list);
      }

      // Scripts
      var list2 = XmlHelper.AddElement("Scripts", null, node);
      policy.AddXml(list2);

      return node;
    }

    /// <summary>
    /// Unlike AddXmlPolicy, the three lists must not be null here, and each section, Scripts
    /// included, is written only when its list has entries.
    /// </summary>
    public static XmlNode AddXmlPolicyList(XmlNode parent, string elementName, List<Trigger> triggerList, List<ScriptVariable> varList, List<ScriptPolicy> scriptList)
    {
      var node = XmlHelper.AddElement(elementName, null, parent);

      // Triggers
      if (triggerList.Count > 0)
      {
        var list = XmlHelper.AddElement("Triggers", null, node);
        foreach (var trigger in triggerList)
          trigger.AddXml(list);
      }

      // Variables
      if (varList.Count > 0)
      {
        var list = XmlHelper.AddElement("Variables", null, node);
        foreach (var val in varList)
          val.AddXml(list);
      }

      // Scripts
      if (scriptList.Count > 0)
      {
        var list = XmlHelper.AddElement("Scripts", null, node);
        foreach (var script in scriptList)
          script.AddXml(list);
      }

      return node;
    }

    /// <summary>
    /// iArray starts at 0 and is passed with pn to SetArrayOrder to set ordering. If no Script
    /// element is found, script is left untouched.
    /// </summary>
    public static void LoadFromPolicy110(ILogSource ilog, string sessionId, string xml, PolicyName pn, ScriptPolicy script)
    {
      int iArray = 0;
      bool found;
      using (XmlReader reader = XmlHelper.FindElement(xml, "Script", out found))
        if (found)
        {
          script.SetArrayOrder(pn, ref iArray);
          // Tag and SessionId are set here from a fixed value and the caller, not read from the
          // XML.
          script.Tag = 5120;
          script.SessionId = sessionId;
          // Missing attributes fall back to System context and Unknown language, as in ReadXml;
          // the Tag, SessionID and Source attributes are not read.
          script.Context = (ScriptContext)XmlHelper.ReadAttributeAsTag(reader, CONST.ContextTags, "Context", (int)ScriptContext.System);
          script.Language = (ScriptLanguage)XmlHelper.ReadAttributeAsTag(reader, CONST.LanguageTags, "Language", (int)ScriptLanguage.Unknown);

          // Unlike ReadXml, children are not offered to ReadOrderSubNode, so any child other than
          // Text is skipped.
          using (XmlReader innerReader = reader.ReadSubtree())
          {
            innerReader.Read();
            while (innerReader.Read())
              if (innerReader.NodeType == XmlNodeType.Element)
                switch (innerReader.Name)
                {
                  case "Text":
                    using (XmlReader txtReader = innerReader.ReadSubtree())
                    {
                      txtReader.Read();
                      script.Text = txtReader.ReadElementContentAsString();
                    }
                    break;
                  default:
                    using (XmlReader readUnknown = innerReader.ReadSubtree())
                      readUnknown.Read();
                    break;
                }
          }
        }
    }
  }
}
