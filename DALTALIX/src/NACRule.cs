/*
 * Holds an application termination rule: the application it names, its group tag, access and entry
 * type, and a postponement timeline made of Delay, MaxDelay, KillAfter and MaxKillAfter. A rule is
 * built from an AppControl and a base time, copied, compared field by field, and saved as a "Rule"
 * XML element with a matching reader. A shorter "NACRule" form goes inside a "TerminateList"
 * together with the custom messages the rules refer to, and ReadMsgXml reads that form back,
 * loading the messages into CustomMessage.Messages. DelayIfPossible moves KillAfter forward by
 * Delay minutes per call, but never past MaxKillAfter.
 */
using System;
using System.Collections.Generic;
using System.Xml;
namespace DALTALIX
{
  /// <summary>
  /// NAC - Termination rule. The entry type is a value between 0 - 7, values are defined as below
  /// FPEntryTypeLocal 0 // single device, local
  /// FPEntryTypeRemovable 1 // local removable
  /// FPEntryTypeLocalAndNet 2 // single device, local and remote
  /// FPEntryTypeNet 3 // single, remote only
  /// FPEntryTypePrefix 4 // in the same prefix domain
  /// FPEntryTypeSubnet 5 // in the same subnet domain
  /// FPEntryTypeAll 6 // all devices
  /// FPEntryTypeGeneric 6
  /// 
  /// To set the group value, user should use TagRange[n].Tag value plus an offset (tag).
  /// For driver setting, offset is between tag 0 and 255.
  /// For Application setting, offset is between tag 256 and 511.
  /// For engine blans list setting, offset is black_list 512.
  /// For engine allow list setting, offset is white_list 513.
  /// For policy rule setting, offset is between policy_rule 514 and 767.
  /// </summary>
  /// <seealso cref="T:DALTALIX.Ordering" />
  public class NACRule : Ordering, ICloneable
  {
    /// <summary>
    /// 0x200. Generate group for black/pre-block application. 
    /// filter agent should not allow these application running except in trial mode.
    /// </summary>
    public const int NAC_BLACK_LIST = 512;/*0x00000200*/

    /// <summary>
    /// 0x201. Generate group for white application. filter agent should allow these application running.
    /// </summary>
    public const int NAC_WHITE_LIST = 513;/*0x00000201*/

    /// <summary>
    /// 0x2FF
    /// </summary>
    public const int POLICY_RULE_MAX = 767;/*0x000002FF*/

    /// <summary>
    /// 0x300. The starting tag for internal use.
    /// </summary>
    public const int NAC_INTERNAL_GROUP = 768;/*0x00000300*/

    /// <summary>
    /// 0x3FF
    /// </summary>
    public const int NAC_INTERNAL_GROUP_MAX = 1023;/*0x000003FF*/

    /// <summary>
    /// Group range may be needed to display in user friendly way.
    /// </summary>
    public static TagRangeList[] GroupRangeTags = new TagRangeList[7]
    {
      new TagRangeList(0, 0, "No Group"),
      new TagRangeList(0, 255, "Driver Group"),
      new TagRangeList(256, 511, "Driver Test Group"),
      new TagRangeList(NAC_BLACK_LIST, NAC_BLACK_LIST, "Black"),
      new TagRangeList(NAC_WHITE_LIST, NAC_WHITE_LIST, "White"),
      new TagRangeList(514, POLICY_RULE_MAX, "Policy"),
      new TagRangeList(NAC_INTERNAL_GROUP, NAC_INTERNAL_GROUP_MAX, "Internal")
    };
    private const string XML_ENTRY_TYPE = "EntryType";
    private const string XML_ENTRY_FLAGS = "EntryFlags";
    private const string XML_ATTR_GROUP_TAG = "Group";

    /// <summary>Initializes a new instance of the <see cref="T:DALTALIX.NACRule" /> class.</summary>
    public NACRule()
    {
      // The rule starts as a no-op with a null Name, Access 1 and tag 0. EntryFlags, EntryType and
      // ControlBehavior keep their zero values, and KillAfter and MaxKillAfter stay at
      // DateTime.MinValue.
      this.Operation = RuleOperation.noop;
      this.Behavior = AppGrandfatherBehavior.ignore;
      this.Name = (string) null;
      this.Access = 1U;
      this.Tag = 0;
      this.RuleId = string.Empty;
      this.RuleName = string.Empty;
      this.Context = 0U;
      // The message id lists start empty rather than null, because AddXml and AddMsgXml read their
      // Count without a null check.
      this.MsgIdList = new List<string>();
      this.DisplayMessage = false;
      this.Delay = 0;
      this.AllowUserToPostpone = false;
      this.MaxDelay = 0;
      this.GrandfatherMsgIdList = new List<string>();
    }

    /// <summary>Initializes a new instance of the <see cref="T:DALTALIX.NACRule" /> class.</summary>
    /// <param name="rule">The rule.</param>
    public NACRule(NACRule rule)
      : base(rule)
    {
      // base(rule) copies the ordering state. The two message lists are copied into new List
      // instances, so editing a clone's ids does not change the original.
      this.Operation = rule.Operation;
      this.Behavior = rule.Behavior;
      this.Name = rule.Name;
      this.EntryFlags = rule.EntryFlags;
      this.EntryType = rule.EntryType;
      this.Access = rule.Access;
      this.Tag = rule.Tag;
      this.RuleId = rule.RuleId;
      this.RuleName = rule.RuleName;
      this.Context = rule.Context;
      this.ControlBehavior = rule.ControlBehavior;
      this.DisplayMessage = rule.DisplayMessage;
      this.Delay = rule.Delay;
      this.AllowUserToPostpone = rule.AllowUserToPostpone;
      this.MaxDelay = rule.MaxDelay;
      this.KillAfter = rule.KillAfter;
      this.MaxKillAfter = rule.MaxKillAfter;
      this.MsgIdList = new List<string>((IEnumerable<string>) rule.MsgIdList);
      this.GrandfatherMsgIdList = new List<string>((IEnumerable<string>) rule.GrandfatherMsgIdList);
    }

    /// <summary>Initializes a new instance of the <see cref="T:DALTALIX.NACRule" /> class.</summary>
    /// <param name="ruleId">The rule id.</param>
    /// <param name="ruleName">Name of the rule.</param>
    /// <param name="control">The control.</param>
    /// <param name="baseTime">The base time.</param>
    public NACRule(string ruleId, string ruleName, AppControl control, DateTime baseTime)
    {
      // Builds an active (add) rule in the black list group from an AppControl. Its timeline is
      // measured from baseTime, and its array order is copied from the control.
      this.RuleName = ruleName;
      this.RuleId = ruleId;
      this.Operation = RuleOperation.add;
      this.Behavior = control.GrandfatherBehavior;
      this.ControlBehavior = control.Behavior;
      string str = control.Application;
      // For an unrestricted application whose path contains a colon, only the part after the last
      // backslash is kept, so "C:\Tools\app.exe" becomes "app.exe". With no backslash, LastIndexOf
      // returns -1 and Substring(0) keeps the whole string.
      if (control.Behavior == AppBehavior.noRestrictions && str.Contains(":"))
      {
        int length = str.LastIndexOf("\\");
        str = str.Substring(length + 1);
      }
      this.Name = str;
      // Any restricted behavior gets Access 2, and noRestrictions gets 1, the same value the
      // default constructor uses.
      if (control.Behavior != AppBehavior.noRestrictions)
      {
        this.Access = 2U;
      }
      else
      {
        this.Access = 1U;
      }
      this.EntryFlags = 0U;
      this.EntryType = 1U;
      this.Tag = NAC_BLACK_LIST;
      this.DisplayMessage = control.DisplayMessage;
      this.Delay = control.Delay;
      this.AllowUserToPostpone = control.AllowUserToPostpone;
      this.MaxDelay = control.MaxDelay;
      // With Delay 10 and MaxDelay 60 and a baseTime of 09:00, KillAfter is 09:10 and MaxKillAfter
      // is 10:00. A MaxDelay of 0 or less leaves no cap, because MaxKillAfter becomes
      // DateTime.MaxValue.
      this.KillAfter = baseTime.AddMinutes((double) this.Delay);
      if (this.MaxDelay > 0)
      {
        this.MaxKillAfter = baseTime.AddMinutes((double) this.MaxDelay);
      }
      else
      {
        this.MaxKillAfter = DateTime.MaxValue;
      }
      this.MsgIdList = new List<string>((IEnumerable<string>) control.MsgIdList);
      this.GrandfatherMsgIdList = new List<string>((IEnumerable<string>) control.GrandfatherMsgIdList);
      this.SetArrayOrder((IOrdering) control);
    }

    /// <summary>Equals check.</summary>
    /// <param name="lhs">The LHS.</param>
    /// <param name="rhs">The RHS.</param>
    /// <returns>result of equal check</returns>
    public static bool operator ==(NACRule lhs, NACRule rhs)
    {
      // Two references to the same object, or two nulls, are equal. If only one side is null, the
      // result is false. Otherwise the field comparison in Equals decides.
      if (object.ReferenceEquals((object) lhs, (object) rhs))
        return true;
      if (object.ReferenceEquals((object) lhs, (object) null) || object.ReferenceEquals((object) rhs, (object) null))
        return false;
      return lhs.Equals((object) rhs);
    }

    /// <summary>Not equal check.</summary>
    /// <param name="lhs">The LHS.</param>
    /// <param name="rhs">The RHS.</param>
    /// <returns>result of not eqaul check</returns>
    public static bool operator !=(NACRule lhs, NACRule rhs)
    {
      return !(lhs == rhs);
    }

    /// <summary>Determines whether the specified <see cref="T:System.Object" /> is equal to this instance.</summary>
    /// <param name="obj">The <see cref="T:System.Object" /> to compare with this instance.</param>
    /// <returns>
    ///   <c>true</c> if the specified <see cref="T:System.Object" /> is equal to this instance; otherwise, <c>false</c>.
    /// </returns>
    public override bool Equals(object obj)
    {
      // Compares the identity, name, timeline, access, entry and tag fields, and compares the
      // message lists with CompareEqual. Operation, ControlBehavior and the ordering state are not
      // compared. An object that is not a NACRule gives null from the cast and returns false.
      if (object.ReferenceEquals((object) this, obj))
        return true;
      NACRule nacRule = obj as NACRule;
      if (object.ReferenceEquals((object) nacRule, (object) null) || (this.RuleId != nacRule.RuleId || this.RuleName != nacRule.RuleName) || (this.Name != nacRule.Name || this.Behavior != nacRule.Behavior || (this.DisplayMessage != nacRule.DisplayMessage || this.Delay != nacRule.Delay) || (this.AllowUserToPostpone != nacRule.AllowUserToPostpone || this.MaxDelay != nacRule.MaxDelay || (this.KillAfter != nacRule.KillAfter || this.MaxKillAfter != nacRule.MaxKillAfter))) || (this.Access != nacRule.Access || this.Context != nacRule.Context || (this.EntryFlags != nacRule.EntryFlags || this.EntryType != nacRule.EntryType) || (this.Tag != nacRule.Tag || !BaseExtensions.CompareEqual<string>(this.MsgIdList, nacRule.MsgIdList)) || !BaseExtensions.CompareEqual<string>(this.GrandfatherMsgIdList, nacRule.GrandfatherMsgIdList)))
        return false;
      return true;
    }

    /// <summary>Returns the hash code of this object.</summary>
    /// <returns>The hash code of this object.</returns>
    public override int GetHashCode()
    {
      return (this.RuleId ?? string.Empty).GetHashCode() ^ (this.Name ?? string.Empty).GetHashCode();
    }

    /// <summary>The Clone() method</summary>
    /// <returns>The new copy.</returns>
    public object Clone()
    {
      // Uses the copy constructor, so the clone gets its own message lists.
      return (object) new NACRule(this);
    }

    /// <summary>Gets or sets the operation.</summary>
    /// <value>The operation.</value>
    public RuleOperation Operation { get; set; }

    /// <summary>Gets or sets the behavior.</summary>
    /// <value>The behavior.</value>
    public AppGrandfatherBehavior Behavior { get; set; }

    /// <summary>Gets or sets the control behavior.</summary>
    /// <value>The control behavior.</value>
    public AppBehavior ControlBehavior { get; set; }

    /// <summary>Gets or sets the name.</summary>
    /// <value>The name.</value>
    public string Name { get; set; }

    /// <summary>Gets or sets the type of the entry.</summary>
    /// <value>The type of the entry.</value>
    public uint EntryType { get; set; }

    /// <summary>Gets or sets the entry flags.</summary>
    /// <value>The entry flags.</value>
    public uint EntryFlags { get; set; }

    /// <summary>Gets or sets the access.</summary>
    /// <value>The access.</value>
    public uint Access { get; set; }

    /// <summary>Gets or sets the context.</summary>
    /// <value>The context.</value>
    public uint Context { get; set; }

    /// <summary>Gets or sets a value indicating whether [display message].</summary>
    /// <value><c>true</c> if [display message]; otherwise, <c>false</c>.</value>
    public bool DisplayMessage { get; set; }

    /// <summary>Gets or sets the delay.</summary>
    /// <value>The delay.</value>
    public int Delay { get; set; }

    /// <summary>Gets or sets a value indicating whether [allows the user to postpone]. If the flag is equal to false, then post poned is skipped. </summary>
    /// <value><c>true</c> if [allow user to postpone]; otherwise, <c>false</c>.</value>
    public bool AllowUserToPostpone { get; set; }

    /// <summary>Gets or sets the maximum delay.</summary>
    /// <value>The maximum delay.</value>
    public int MaxDelay { get; set; }

    /// <summary>
    /// Gets or sets the allow user to postpone shut down events after this time.
    /// </summary>
    /// <value>The kill after.</value>
    public DateTime KillAfter { get; set; }

    /// <summary>
    /// Gets or sets the maximum kill after.
    /// After this time, user can not postpone any more.
    /// </summary>
    /// <value>The maximum kill after.</value>
    public DateTime MaxKillAfter { get; set; }

    /// <summary>
    /// Message Id list that is the message will be displayed when the rule hit.
    /// It refers to a list of CustomMessage (id).
    /// </summary>
    /// <value>The MSG id list.</value>
    public List<string> MsgIdList { get; set; }

    /// <summary>
    /// MessageId list that is the message will be displayed when the application terminated due to the grandfather rule (behavior).
    /// It refers to a list of CustomMessage (id).
    /// </summary>
    /// <value>The grandfather MSG id list.</value>
    public List<string> GrandfatherMsgIdList { get; set; }

    /// <summary>
    /// Gets or sets the tag of white/black/grandfathered process (NAC rule).
    /// </summary>
    /// <value>The tag.</value>
    public int Tag { get; set; }

    /// <summary>
    /// The driver will return proper metadata with the action. The attachment will uses the id to track grandfathered rule.
    /// The metadata will be saved in pending queue. The pending queue should copies it and insert it into event queue entry
    /// with paremeter (offset 36).
    /// </summary>
    /// <value>The rule id.</value>
    public string RuleId { get; set; }

    /// <summary>
    /// rule name - The name displayed to user when sending a client request message.
    /// The rulename will be set when the rule is sent to or from server.
    /// </summary>
    /// <value>The name of the rule.</value>
    public string RuleName { get; set; }

    /// <summary>Adds the XML.</summary>
    /// <param name="parentNode">The parent node.</param>
    /// <returns>Result of XML query</returns>
    public XmlNode AddXml(XmlNode parentNode)
    {
      // Writes one "Rule" element under parentNode, with the ordering attributes first and the
      // enums written through their tag tables. Tag is written twice, as a raw int and as the name
      // of the GroupRangeTags range it falls in: 512 also gives Group "Black". ReadXml reads back
      // only "Tag".
      XmlNode parent = XmlHelper.AddElement("Rule", (string) null, parentNode, (string) null);
      this.AddOrderXml(parent);
      XmlHelper.AddAttributeAsTag(RuleCommon.OpTagList, "Op", (int) this.Operation, parent);
      XmlHelper.AddAttributeAsTag(AppControl.AppGrandfatherTagList, "GFBehavior", (int) this.Behavior, parent);
      XmlHelper.AddAttributeAsTag(AppControl.AppBehaviorTagList, "Behavior", (int) this.ControlBehavior, parent);
      XmlHelper.AddAttribute("Name", this.Name, parent);
      XmlHelper.AddAttributeAsInt("Tag", this.Tag, parent);
      XmlHelper.AddAttributeAsRangeTag(NACRule.GroupRangeTags, "Group", this.Tag, parent);
      XmlHelper.AddAttribute("RuleID", this.RuleId, parent);
      XmlHelper.AddAttribute("RuleName", this.RuleName, parent);
      XmlHelper.AddAttributeAsTag(DALTALIX.DriverIO.Transport.CONST.AccessTags, "Access", (int) this.Access, parent);
      // Zero EntryFlags, EntryType and Context are left out. ReadXml defaults each of them to 0,
      // so they read back unchanged.
      if (this.EntryFlags != 0U)
        XmlHelper.AddAttributeAsUInt("EntryFlags", this.EntryFlags, parent);
      if (this.EntryType != 0U)
        XmlHelper.AddAttributeAsTag(DALTALIX.DriverIO.Transport.CONST.EntryTypeTags, "EntryType", (int) this.EntryType, parent);
      if (this.Context != 0U)
        XmlHelper.AddAttributeAsUInt("Context", this.Context, parent);
      XmlHelper.AddAttributeAsBool("DisplayMessage", this.DisplayMessage, parent);
      // Timing attributes are written only when Delay is nonzero. A rule with Delay 0 reads back
      // with AllowUserToPostpone false, MaxDelay 0 and both times at DateTime.MinValue, whatever
      // it held before.
      if (this.Delay != 0)
      {
        XmlHelper.AddAttributeAsInt("Delay", this.Delay, parent);
        XmlHelper.AddAttributeAsBool("AllowUserToPostpone", this.AllowUserToPostpone, parent);
        if (this.MaxDelay != 0)
          XmlHelper.AddAttributeAsInt("MaxDelay", this.MaxDelay, parent);
        XmlHelper.AddAttributeAsDate("KillAfter", this.KillAfter, parent, false);
        XmlHelper.AddAttributeAsDate("MaxKillAfter", this.MaxKillAfter, parent, false);
      }
      // Empty lists are left out, and ReadXml then keeps the empty lists set by the constructor.
      if (this.MsgIdList.Count > 0)
        XmlHelper.AddIDRefList("MsgIdList", this.MsgIdList, parent);
      if (this.GrandfatherMsgIdList.Count > 0)
        XmlHelper.AddIDRefList("GrandfatherMsgList", this.GrandfatherMsgIdList, parent);
      return parent;
    }

    /// <summary>Reads the XML.</summary>
    /// <param name="reader">The reader.</param>
    public void ReadXml(XmlReader reader)
    {
      // Expects the reader to be on a "Rule" element, and reads all attributes before ReadSubtree
      // moves the reader past the start tag. Every missing attribute gets the same default that
      // AddXml relies on when it leaves it out.
      this.ReadOrderAttributes(reader);
      this.Operation = (RuleOperation) reader.ReadAttributeAsTag(RuleCommon.OpTagList, "Op", 0);
      this.Behavior = (AppGrandfatherBehavior) reader.ReadAttributeAsTag(AppControl.AppGrandfatherTagList, "GFBehavior", 0);
      this.ControlBehavior = (AppBehavior) reader.ReadAttributeAsTag(AppControl.AppBehaviorTagList, "Behavior", 2);
      this.Name = reader.ReadAttributeAsString("Name", (string) null);
      this.EntryFlags = reader.ReadAttributeAsUInt("EntryFlags", 0U);
      this.EntryType = (uint) reader.ReadAttributeAsTag(DALTALIX.DriverIO.Transport.CONST.EntryTypeTags, "EntryType", 0);
      this.Tag = reader.ReadAttributeAsInt("Tag", 0);
      this.RuleId = reader.ReadAttributeAsString("RuleID", string.Empty);
      this.RuleName = reader.ReadAttributeAsString("RuleName", string.Empty);
      this.Access = (uint) reader.ReadAttributeAsTag(DALTALIX.DriverIO.Transport.CONST.AccessTags, "Access", 1);
      this.Context = reader.ReadAttributeAsUInt("Context", 0U);
      this.DisplayMessage = reader.ReadAttributeAsBool("DisplayMessage", false);
      this.Delay = reader.ReadAttributeAsInt("Delay", 0);
      this.AllowUserToPostpone = reader.ReadAttributeAsBool("AllowUserToPostpone", false);
      this.MaxDelay = reader.ReadAttributeAsInt("MaxDelay", 0);
      // Missing times give DateTime.MinValue for both fields. They are then equal, so
      // DelayIfPossible sees KillAfter not before MaxKillAfter and does not postpone.
      this.KillAfter = reader.ReadAttributeAsDate("KillAfter", DateTime.MinValue).ToLocalTime();
      this.MaxKillAfter = reader.ReadAttributeAsDate("MaxKillAfter", DateTime.MinValue).ToLocalTime();
      // Skips the "Rule" start tag, then handles child elements. Ordering sub-nodes are tried
      // first, and then the two message id lists are read.
      using (XmlReader reader1 = reader.ReadSubtree())
      {
        reader1.Read();
        while (reader1.Read())
        {
          if (reader1.NodeType == XmlNodeType.Element && !this.ReadOrderSubNode(reader1))
          {
            if (reader1.Name == "MsgIdList")
              this.MsgIdList = XmlHelper.ReadIDRefList(reader1);
            else if (reader1.Name == "GrandfatherMsgList")
            {
              this.GrandfatherMsgIdList = XmlHelper.ReadIDRefList(reader1);
            }
            else
            {
              using (XmlReader reader2 = reader1.ReadSubtree())
                reader2.Read();
            }
          }
        }
      }
    }

    /// <summary>Adds the XML.</summary>
    /// <param name="list">The list.</param>
    /// <param name="listName">Name of the list.</param>
    /// <param name="parentNode">The parent node.</param>
    /// <returns>Result of XML query</returns>
    public static XmlNode AddXml(List<NACRule> list, string listName, XmlNode parentNode)
    {
      // Writes a listName wrapper with one "Rule" element per item, in list order.
      XmlNode elem = XmlHelper.AddElement(listName, (string) null, parentNode, (string) null);
      foreach (NACRule nacRule in list)
        nacRule.AddXml(elem);
      return elem;
    }

    /// <summary>Reads the XML.</summary>
    /// <param name="reader">The reader.</param>
    /// <param name="list">The list.</param>
    public static void ReadXml(XmlReader reader, List<NACRule> list)
    {
      // Reads every element from the current position to the end of the reader. Each element is
      // taken as a subtree and consumed whole, so only a top-level "Rule" becomes a rule and
      // anything nested in other elements is skipped.
      while (reader.Read())
      {
        if (reader.NodeType == XmlNodeType.Element)
        {
          using (XmlReader reader1 = reader.ReadSubtree())
          {
            reader1.Read();
            if (reader1.Name == "Rule")
            {
              NACRule nacRule = new NACRule();
              nacRule.ReadXml(reader1);
              list.Add(nacRule);
            }
          }
        }
      }
    }

    /// <summary>Reads the XML.</summary>
    /// <param name="xml">The XML.</param>
    /// <param name="ruleListName">Name of the rule list.</param>
    /// <param name="list">The list.</param>
    public static void ReadXml(string xml, string ruleListName, List<NACRule> list)
    {
      // If ruleListName is not found, the list is untouched. Otherwise the rules read are added to
      // its end.
      bool found;
      using (XmlReader reader = XmlHelper.FindElement(xml, ruleListName, out found))
      {
        if (!found)
          return;
        NACRule.ReadXml(reader, list);
      }
    }

    /// <summary>Reads the XML.</summary>
    /// <param name="xml">The XML.</param>
    /// <param name="list">The list.</param>
    public static void ReadXml(string xml, List<NACRule> list)
    {
      // Uses the default wrapper name "RuleList".
      NACRule.ReadXml(xml, "RuleList", list);
    }

    /// <summary>Reads the MSG XML.</summary>
    /// <param name="message">The message.</param>
    /// <param name="policyList">The policy list.</param>
    public static void ReadMsgXml(string message, List<NACRule> policyList)
    {
      // The reader is passed by ref so the finally block can dispose it even if reading fails
      // after FindElement has assigned it.
      XmlReader reader = (XmlReader) null;
      try
      {
        NACRule.ReadMsgXml(message, ref reader, policyList);
      }
      finally
      {
        if (reader != null)
          reader.Dispose();
      }
    }

    /// <summary>
    /// Finds "TerminateList" and visits every element inside it. "NACRule" elements become rules
    /// through ReadXml, which consumes their subtree. "MessageList" is read into the shared
    /// CustomMessage.Messages collection. Any other element is not handled itself, but the loop
    /// still visits its children.
    /// </summary>
    private static void ReadMsgXml(string message, ref XmlReader reader, List<NACRule> policyList)
    {
      bool found;
      reader = XmlHelper.FindElement(message, "TerminateList", out found);
      if (!found)
        return;
      using (XmlReader reader1 = reader.ReadSubtree())
      {
        while (reader1.Read())
        {
          if (reader1.NodeType == XmlNodeType.Element)
          {
            string name = reader1.Name;
            if (name != null)
            {
              if (!(name == "NACRule"))
              {
                if (name == "MessageList")
                  CustomMessage.ReadMsgXml(reader1, CustomMessage.Messages);
              }
              else
              {
                NACRule nacRule = new NACRule();
                nacRule.ReadXml(reader1);
                policyList.Add(nacRule);
              }
            }
          }
        }
      }
    }

    /// <summary>Adds the MSG XML.</summary>
    /// <param name="list">The list.</param>
    /// <param name="root">The root.</param>
    /// <param name="messages">The messages.</param>
    public static void AddMsgXml(List<NACRule> list, XmlNode root, ICollection<CustomMessage> messages)
    {
      // Writes one "NACRule" element per rule into root. Only the GrandfatherMsgIdList ids are
      // gathered, duplicates included, and CustomMessage.AddXml uses them together with messages
      // to write the message list.
      List<string> list1 = new List<string>();
      foreach (NACRule policy in list)
      {
        policy.AddMsgXml(root);
        list1.AddRange((IEnumerable<string>) policy.GrandfatherMsgIdList);
      }
      CustomMessage.AddXml(messages, list1, root);
    }

    /// <summary>
    /// Writes the short form read by ReadMsgXml. Unlike AddXml, it always writes the timing values,
    /// even when Delay is 0. The reader gives defaults for fields not written here, such as Op, Tag
    /// and RuleID.
    /// </summary>
    private void AddMsgXml(XmlNode root)
    {
      XmlNode parent = XmlHelper.AddElement("NACRule", (string) null, root, (string) null);
      XmlHelper.AddAttribute("Name", this.Name, parent);
      XmlHelper.AddAttributeAsInt("Delay", this.Delay, parent);
      XmlHelper.AddAttributeAsBool("DisplayMessage", this.DisplayMessage, parent);
      XmlHelper.AddAttributeAsBool("AllowUserToPostpone", this.AllowUserToPostpone, parent);
      XmlHelper.AddAttributeAsInt("MaxDelay", this.MaxDelay, parent);
      XmlHelper.AddAttributeAsDate("KillAfter", this.KillAfter, parent, false);
      XmlHelper.AddAttributeAsDate("MaxKillAfter", this.MaxKillAfter, parent, false);
      if (this.MsgIdList.Count > 0)
        XmlHelper.AddIDRefList("MsgIdList", this.MsgIdList, parent);
      if (this.GrandfatherMsgIdList.Count <= 0)
        return;
      XmlHelper.AddIDRefList("GrandfatherMsgList", this.GrandfatherMsgIdList, parent);
    }

    /// <summary>Delays if possible.</summary>
    /// <param name="maxDelay">if set to <c>true</c> [max delay].</param>
    public void DelayIfPossible(bool maxDelay)
    {
      // Does nothing when postponement is not allowed or KillAfter has already reached the cap.
      // For example, with KillAfter 09:10, MaxKillAfter 09:30 and Delay 15, the first call gives
      // 09:25 and the second gives 09:40, which is clamped to 09:30.
      if (!this.AllowUserToPostpone || !(this.KillAfter < this.MaxKillAfter))
        return;
      this.KillAfter = this.KillAfter.AddMinutes((double) this.Delay);
      // Passing maxDelay as true jumps straight to MaxKillAfter, and a step that overshoots the
      // cap is clamped to it.
      if (!maxDelay && !(this.KillAfter > this.MaxKillAfter))
        return;
      this.KillAfter = this.MaxKillAfter;
    }
  }
}
