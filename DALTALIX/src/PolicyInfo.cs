/*
 * Holds one policy's descriptor together with the update messages, custom messages and merge-list
 * entries attached to it, and moves it between XML, merged policy sets and events. Reading runs in
 * order: ReadAttributes finds the Policy element and fills the scalar fields, then ReadNodes
 * consumes the child lists, because custom messages with no PolicyID take the Id and Version
 * already read. ReadWholeXml performs both steps. Merging goes through Inherit, which picks a
 * winner with EnsureOrder and adds both sides' lists into a third object through the deduplicating
 * Add methods. The three lists are shared state: the getters hand out the live lists, and the
 * Clear methods replace them.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Diagnostics;
using DALTALIX.Event;
using DALTALIX.Log;

namespace DALTALIX
{
	/// <summary>
	/// The defaults set in the parameterless constructor also mean "not set": AddXml leaves out
	/// Name, ID, Version, Modified, ApplyAsDefaultPolicy, IncludeDefault, Override and
	/// PolicyExpireTime while they still hold those values.
	/// </summary>
	[DebuggerDisplay("{PolicyType},{Id},{ZoneId},{Version},{ConflictResolution},{Order},{Modified},{Name}")]
	public class PolicyInfo
	{
		/// <summary>
		/// Element name used both when AddXml writes the merge list and when ReadNodes recognises
		/// it, so changing it changes both the output and what can be read back.
		/// </summary>
		public static string XML_MERGE_LIST = "MergeList";
		public static bool DEFAULT_INCLUDE_DEFAULTS = true;		

		/// <summary>
		/// Starts every list empty and every flag at the value AddXml treats as default. The Id and
		/// Version strings here must match the literals AddXml compares against, or they will be
		/// written out as real values.
		/// </summary>
		public PolicyInfo()
		{
			ZoneId = string.Empty;
			Id="C6C8B7342D1643fa83E9DABCF90785E6";
			Version = "1900-01-01T00:00:00-00:00";
			Modified = DateTime.MinValue;
			Order=SessionConst.ORDER_NOT_SET;
			Name="No Policy Name Available";
			Override=false;
			PolicyExpireTime = DateTime.MaxValue;
			m_updateMessageList = new List<string>();
			m_customMessageList = new List<CustomMessage>();			
			IncludeDefaultPolicy = TriStateBool.inherit;	
			ApplyAsDefaultPolicy = false;
			InheritFromHierarchy=true;
			InheritUpdateMessages=true;
			m_mergeList = new List<PolicyName>();
			ConflictResolution = PolicyConflictResolution.any;
			PolicyType = PolicyType.device;			
		}
		/// <summary>
		/// Chains to the default constructor first, so only Id, Version and Order differ from a
		/// blank policy.
		/// </summary>
		public PolicyInfo(string id, string version, int order)
			: this()
		{
			Id=id;
			Version=version;
			Order=order;
		}
		/// <summary>
		/// Copies the descriptor fields and gives the copy its own lists. The lists are new, but
		/// the CustomMessage and PolicyName objects in them are shared with the source, so when
		/// AddXml rewrites a merge entry's ConflictResolution on one policy, the other sees the
		/// change.
		/// </summary>
		public PolicyInfo(PolicyInfo source)
		{									
			ZoneId=source.ZoneId;
			Id=source.Id;
			Version=source.Version;
			Modified=source.Modified;
			Order=source.Order;
			Name=source.Name;
			Override=source.Override;
			PolicyExpireTime=source.PolicyExpireTime;
			IncludeDefaultPolicy=source.IncludeDefaultPolicy;
			InheritFromHierarchy=source.InheritFromHierarchy;
			InheritUpdateMessages=source.InheritUpdateMessages;
			ApplyAsDefaultPolicy=source.ApplyAsDefaultPolicy;
			ConflictResolution = source.ConflictResolution;
			PolicyType = source.PolicyType;
			m_updateMessageList = new List<string>(source.m_updateMessageList);
			m_customMessageList = new List<CustomMessage>(source.m_customMessageList);
			m_mergeList = new List<PolicyName>(source.m_mergeList);
		}				
		public string Name { get; set; }
		public string ZoneId { get; set; }
		public string Id { get; set; }
		public string Version { get; set; }
		public DateTime Modified { get; set; }
		public int Order { get; set; }		
		public PolicyConflictResolution ConflictResolution { get; set; }
		public bool PolicyConflictResolutionSet { get; set; }
		public PolicyType PolicyType { get; set; }
		
		public bool Override { get; set; }
		public DateTime PolicyExpireTime { get; set; }

		public TriStateBool IncludeDefaultPolicy { get; set; }
		
		// policy update api
		public bool InheritUpdateMessages { get; set; }

		// policy inheritance api
		public bool InheritFromHierarchy { get; set; }
		public bool ApplyAsDefaultPolicy { get; set; }
		/// <summary>
		/// Resolves IncludeDefaultPolicy through InheritTriState with tsTrue as the second
		/// argument. It is virtual so derived policies can resolve their own settings too.
		/// </summary>
		public virtual void FinalizeInheritance()
		{			
			IncludeDefaultPolicy = ZESCONST.InheritTriState(IncludeDefaultPolicy, TriStateBool.tsTrue);
		
		}

		/// <summary>
		/// Appends the id only when StringListHelper.InList does not already find it, so repeated
		/// merges keep each update message once.
		/// </summary>
		public void AddUpdateMessage(string id)
		{
			if (!StringListHelper.InList(m_updateMessageList, id))
			{
				m_updateMessageList.Add(id);
			}
		}
		/// <summary>
		/// A null or empty filter accepts every id. Otherwise an id is kept only when it appears in
		/// the filter. Example: filter {A} with ids {A, B, A} adds A once.
		/// </summary>
		public void AddUpdateMessages(List<string> filter, List<string> idList)
		{
			if ((filter == null) || (filter.Count == 0))
			{
				foreach (string item in idList)
				{
					AddUpdateMessage(item);
				}
			}
			else
			{
				foreach (string oem in idList)
				{
					if (StringListHelper.InList(filter, oem))
					{
						AddUpdateMessage(oem);
					}
				}
			}					
		}
		/// <summary>
		/// Returns the live list, not a copy, so a caller that adds to it changes this policy.
		/// ClearUpdateMessages swaps in a new list, so a reference taken earlier keeps the old
		/// contents.
		/// </summary>
		public List<string> GetUpdateMessages
		{
			get { return m_updateMessageList; }
		}
		public void ClearUpdateMessages()
		{
			m_updateMessageList = new List<string>();
		}
		/// <summary>
		/// For each update id, looks for a custom message with the same Id, compared
		/// case-insensitively. If there is none, or there is no session setting, event 18 is posted
		/// with the raw id on every call. If there is one, the event is posted only the first time
		/// its PolicyID, Version and Id triple is seen. The triple is recorded and the session
		/// setting is written before posting, so later calls stay silent.
		/// </summary>
		public void PostUpdateMessage(IEventProducer producer)
		{
			foreach (string item in m_updateMessageList)
			{
				CustomMessage pol = null;
				foreach (CustomMessage cm in m_customMessageList)
				{
					if (string.Compare(cm.Id, item, true) == 0)
					{
						pol = cm;
						break;
					}
				}

				if (pol == null || Service.SessionSetting == null)
				{					
					StringEvent se = new StringEvent(
						18L, eSensitivity.Info, item);
					Service.Event.PostEvent(producer, se);										
				}
				else
				{
					if (!Service.SessionSetting.OpIDInList(pol.PolicyID, pol.Version, pol.Id))
					{
						Service.SessionSetting.OpIDAdd(pol.PolicyID, pol.Version, pol.Id);
						Service.SessionSetting.Write(producer, false);															
						StringEvent se = new StringEvent(
							18L, eSensitivity.Info, pol.Id);
						Service.Event.PostEvent(producer, se);
					}
				}
			}
		}
		/// <summary>
		/// Pulls both kinds of message from pi through the same filter, so an id outside the filter
		/// is dropped from both lists.
		/// </summary>
		public void AddMessages(List<string> filter, PolicyInfo pi)
		{
			AddUpdateMessages(filter, pi.GetUpdateMessages);
			AddCustomMessages(filter, pi.GetCustomMessages);
		}

		/// <summary>
		/// A message counts as a duplicate only when Id, PolicyID and Version all match. The same
		/// message Id from another policy or version is kept as a separate entry.
		/// </summary>
		public void AddCustomMessage(CustomMessage newMsg)
		{
			foreach (CustomMessage pol in m_customMessageList)
			{
				if (Helper.IdEqual(pol.Id, newMsg.Id) 
					&& Helper.IdEqual(pol.PolicyID, newMsg.PolicyID) 
					&& String.Compare(pol.Version, newMsg.Version, true)==0)
				{
					return; // duplicate
				}
			}
			m_customMessageList.Add(newMsg);			
		}
		public void AddCustomMessages(List<string> filter, List<CustomMessage> list)
		{
			if ((filter == null) || (filter.Count == 0))
			{
				foreach (CustomMessage item in list)
				{
					AddCustomMessage(item);
				}
			}
			else
			{
				foreach (CustomMessage cm in list)
				{
					if (StringListHelper.InList(filter, cm.Id))
					{
						AddCustomMessage(cm);
					}
				}
			}
		}
		public List<CustomMessage> GetCustomMessages
		{
			get { return m_customMessageList; }
		}
		/// <summary>
		/// Returns the first message whose Id matches by Helper.IdEqual, or null when none does, so
		/// callers must handle null.
		/// </summary>
		public CustomMessage GetCustomMessage(string id)
		{
			CustomMessage f = null;
			foreach (CustomMessage customMsg in m_customMessageList)
			{
				if (Helper.IdEqual(id, customMsg.Id))
				{
					f = customMsg;
					break;
				}
			}
			return f;
		}
		public void ClearCustomMessages()
		{
			m_customMessageList = new List<CustomMessage>();
		}
		/// <summary>
		/// Posts event 18 for each id in list that names a custom message of this policy, and skips
		/// ids with no message. Matching here uses ordinal == on Id, not IdEqual or the
		/// case-insensitive compare used by PostUpdateMessage.
		/// </summary>
		public void PostCustomMessage(IEventProducer producer, List<string> list)
		{
			foreach (string id in list)
			{
				CustomMessage pol = m_customMessageList.Find((CustomMessage cm) => {return cm.Id == id;});
				if (pol != null)
				{					
					StringEvent se = new StringEvent(
						18L, eSensitivity.Info, id);
					Service.Event.PostEvent(producer, se);
				}				
			}
		}

		public List<PolicyName> GetMergeList
		{
			get { return m_mergeList; }
		}
		/// <summary>
		/// Filters before adding. The SessionTag is asserted to be non-empty. Then formats below
		/// 0x1100, resource, ZSettings and location policies are skipped, and an entry at the same
		/// location as an existing one is dropped, so the first one added wins.
		/// </summary>
		public void AddToMergeList(PolicyName pName)
		{
			Service.Assert(!String.IsNullOrEmpty(pName.SessionTag), LogCat.Misc, "Session Tag is null");
			if (pName.Format < 0x1100L)
			{
				// do not copy older policy formats;
				// these are duplicate policies
				return;
			}
			if (PolicyConst.IsResourcePolicy(pName))
			{
				// we should technically collect the resource policies
				// but since the schema does not support it and this
				// is post 10 functionality, there is no need to support
				// either.
				return;
			}
			if (PolicyConst.IsZSettingsPolicy(pName.PolicyType))
			{
				// these formats exist only in sessions and are obsolete
				return;
			}
			if (PolicyConst.IsLocationPolicy(pName.PolicyType))
			{
				// remote administration policies are not collected on sasas or desktop
				return;
			}
			foreach (PolicyName item in m_mergeList)
			{
				if (PolicyName.SameLocation(item, pName))
				{
					return;
				}
			}
			m_mergeList.Add(pName);
		}
		public void AddMergeList(List<PolicyName> list)
		{
			foreach (PolicyName pName in list)
			{
				AddToMergeList(pName);
			}
		}
		/// <summary>
		/// Expands a policy set into its policy names and runs each one through AddToMergeList's
		/// filters.
		/// </summary>
		public void AddSetToMergeList(PolicySetMgr set)
		{
			List<PolicyName> list;
			set.PolicyNameSet(out list);
			AddMergeList(list);
		}

		/// <summary>
		/// Writes a Policy element under parent and leaves out attributes still at their
		/// constructor defaults. InheritFromHierarchy, InheritUpdateMessages and ConflictResolution
		/// are always written, while Order and PolicyType never are. msgFilterList is passed on to
		/// CustomMessage.AddXml.
		/// </summary>
		public virtual XmlNode AddXml(XmlNode parent, List<string> msgFilterList)
		{
			XmlNode info = XmlHelper.AddElement("Policy", 
				null, parent, null);
			if (!string.IsNullOrEmpty(Name) &&
			    string.Compare(Name, "No Policy Name Available", true) != 0)
			{
				XmlHelper.AddAttribute<string>("Name", Name, info);
			}
			XmlHelper.AddAttribute<string>("ZoneID", ZoneId, info);
			if (string.Compare(Id, "C6C8B7342D1643fa83E9DABCF90785E6", true) != 0)
			{
				XmlHelper.AddAttribute<string>("ID", Id, info);
			}
			if (string.Compare(Version, "1900-01-01T00:00:00-00:00", true) != 0)
			{
				XmlHelper.AddAttribute<string>("Version", Version, info);
			}
			if (!Helper.DateEqual(Modified, DateTime.MinValue))
			{
				XmlHelper.AddAttributeAsDate("Modified", 
					Modified, info, false);
			}
			if (ApplyAsDefaultPolicy != false)
			{
				XmlHelper.AddAttributeAsBool("ApplyAsDefaultPolicy", ApplyAsDefaultPolicy, info);
			}
			if (IncludeDefaultPolicy != TriStateBool.inherit)
			{
				XmlHelper.AddAttributeAsTSBool("IncludeDefault", 
					IncludeDefaultPolicy, info);
			}
			//add inherit from hiearchy - true is default
			XmlHelper.AddAttributeAsBool("InheritFromHierarchy", InheritFromHierarchy, info);
			if (Override != false)
			{
				XmlHelper.AddAttributeAsBool("Override", Override, info);
			}
			if (PolicyExpireTime != DateTime.MaxValue)
			{
				XmlHelper.AddAttributeAsDate("PolicyExpireTime",
					PolicyExpireTime, info, false);
			}
			XmlHelper.AddAttributeAsBool("InheritUpdateMessages", InheritUpdateMessages, info);
			if (m_updateMessageList.Count > 0)
			{
				XmlHelper.AddIDRefList("UpdateMessageList", 
					m_updateMessageList, info);
			}
			if (m_customMessageList.Count > 0)
			{
				CustomMessage.AddXml(m_customMessageList, msgFilterList, info);
			}
			XmlHelper.AddAttribute<string>("ConflictResolution", 
				ConflictResolution.ToString(), info);
			// Writing has a side effect. When this policy's ConflictResolution is not any, every
			// merge entry is overwritten with it before serialising, and the entries stay changed
			// afterwards. Example: with the policy at deviceLast, an entry at userOnly becomes
			// deviceLast. With the policy at any, entries keep their own values.
			for (int ii = 0; ii < m_mergeList.Count; ii++)
			{
				if (m_mergeList[ii].ConflictResolution != ConflictResolution && 
					ConflictResolution != PolicyConflictResolution.any)
				{
					m_mergeList[ii].ConflictResolution = ConflictResolution;
				}
			}
			PolicyName.AddPolicyListXml(info, XML_MERGE_LIST, m_mergeList);
			return info;
		}
		/// <summary>
		/// Writes with a null message filter.
		/// </summary>
		public virtual XmlNode AddXml(XmlNode parent)
		{
			return AddXml(parent, null);
		}

		/// <summary>
		/// Returns the reader positioned on the Policy element and fills the scalar fields. When no
		/// such element exists, found is false and the fields are left untouched. Missing ID reads
		/// as empty and missing Version as null, unlike the constructor defaults, so a policy
		/// written with the default Id reads back with an empty Id. The caller owns the reader and
		/// must dispose it.
		/// </summary>
		public virtual XmlReader ReadAttributes(string xml, out bool found)
		{
			XmlReader reader = XmlHelper.FindElement(xml, 
				"Policy", out found);
			if (found)
			{
				// ZoneID is preferred, and ZoneId is read only as the fallback default.
				ZoneId = XmlHelper.ReadAttributeAsString(
					reader, "ZoneID", 
					XmlHelper.ReadAttributeAsString(reader, "ZoneId", string.Empty));
				Id = XmlHelper.ReadAttributeAsString(
					reader, "ID", 
					string.Empty);
				Name = XmlHelper.ReadAttributeAsString(
					reader, "Name", string.Empty);
				Version = XmlHelper.ReadAttributeAsString(
					reader, "Version", null);
				Modified = XmlHelper.ReadAttributeAsDate(
					reader, "Modified",
					DateTime.MinValue);
				// merged policy format; new update inheritance stuff
				Override = XmlHelper.ReadAttributeAsBool(
					reader, "Override", false);
				PolicyExpireTime = XmlHelper.ReadAttributeAsDate(reader, 
					"PolicyExpireTime", DateTime.MaxValue);
				ApplyAsDefaultPolicy = XmlHelper.ReadAttributeAsBool(
					reader, "ApplyAsDefaultPolicy",
					false);
				IncludeDefaultPolicy = XmlHelper.ReadAttributeAsTSBool(
					reader, "IncludeDefault",
					TriStateBool.inherit);
				InheritFromHierarchy = XmlHelper.ReadAttributeAsBool(
					reader, "InheritFromHierarchy", true);
				InheritUpdateMessages = XmlHelper.ReadAttributeAsBool(
					reader, "InheritUpdateMessages", true);
				// Reads a tag index from PCRTags, and a missing attribute gives index 0.
				ConflictResolution = (PolicyConflictResolution)
					XmlHelper.ReadAttributeAsTag(reader, PolicyConst.PCRTags, 
					"ConflictResolution", 0);
			}
			return reader;
		}
		/// <summary>
		/// Handles the child element the reader is on. Returns true for UpdateMessageList,
		/// MessageList and MergeList, and false otherwise so the caller can skip the element.
		/// Custom messages with no PolicyID take this policy's Id and Version, which ReadAttributes
		/// must already have read. Merge entries are appended directly, bypassing AddToMergeList's
		/// filters and duplicate check.
		/// </summary>
		public bool ReadNodes(XmlReader reader)
		{
			if (reader.Name == "UpdateMessageList")
			{
				// Replaces the update list rather than appending to it.
				m_updateMessageList = XmlHelper.ReadIDRefList(reader);
			}
			else if (reader.Name == "MessageList")
			{
				using (XmlReader msgreader = reader.ReadSubtree())
				{
					msgreader.Read();
					while (msgreader.Read())
					{
						if (reader.NodeType == XmlNodeType.Element)
						{
							if (msgreader.Name == "MessageLink")
							{
								using (XmlReader msgel = msgreader.ReadSubtree())
								{
									msgel.Read();
									CustomMessage cm = new CustomMessage();
									cm.ReadXml(msgel);
									if (!string.IsNullOrEmpty(cm.Id))
									{
										if (string.IsNullOrEmpty(cm.PolicyID))
										{
											cm.PolicyID = Id;
											cm.Version = Version;
										}
										AddCustomMessage(cm);
									}
								}
							}
							else
							{
								using (XmlReader newreader = reader.ReadSubtree())
								{
									newreader.Read();
									continue;
								}
							}
						}
					}
				}
			}
			else if (reader.Name == XML_MERGE_LIST)
			{
				using (XmlReader mergeListReader = reader.ReadSubtree())
				{
					mergeListReader.Read();
					while (mergeListReader.Read())
					{
						if (reader.NodeType == XmlNodeType.Element)
						{
							if (mergeListReader.Name == "Policy")
							{
								using (XmlReader policyReader = reader.ReadSubtree())
								{
									policyReader.Read();
									PolicyName pol = new PolicyName();
									pol.ReadXml(policyReader);
									m_mergeList.Add(pol);
								}
							}
							else
							{
								using (XmlReader newreader = reader.ReadSubtree())
								{
									newreader.Read();
									continue;
								}
							}
						}
					}
				}
				return true; // found
			}
			else
				return false; // not found
			return true;
		}
		/// <summary>
		/// Walks the rest of the stream, handing each element to ReadNodes and skipping the subtree
		/// of any element it rejects.
		/// </summary>
		public void ReadAllNodes(XmlReader reader)
		{
			while (reader.Read())
			{
				if (reader.NodeType == XmlNodeType.Element)
				{
	 				if (!ReadNodes(reader))
						using (XmlReader el = reader.ReadSubtree())
						{
							el.Read();
						}
				}
			}
		}
		/// <summary>
		/// Returns whether a Policy element was found. Child nodes are read only in that case, and
		/// the reader is disposed on exit either way.
		/// </summary>
		public bool ReadWholeXml(string xml)
		{
			bool found;
			using (XmlReader reader = ReadAttributes(xml, out found))
			{
				if (found)
					while (reader.Read())
					{
						if (reader.NodeType == XmlNodeType.Element)
						{
 							if (!ReadNodes(reader))
								using (XmlReader el = reader.ReadSubtree())
								{
									el.Read();
								}
						}
					}
			}
			return found;
		}
		public bool ReadWholeViaXml(string xml)
		{
			return ReadWholeXml(xml);
		}

		/// <summary>
		/// Rebuilds this descriptor as the merged policy of a set. ZoneId becomes the zone shared
		/// by all entries that name one: zones Z1, Z1 give Z1, while Z1, Z2 give empty and stop the
		/// scan. Entries with no zone are ignored. ConflictResolution takes the last non-any value
		/// among the device-context entries scanned, and keeps its previous value if there is none.
		/// Identity, Order and Name are then set to fixed merged values, and Override and expiry
		/// come from the set's metadata.
		/// </summary>
		public virtual void LoadFromPolicySet(ILogSource iLog, PolicySetMgr mgr)
		{
			string zoneId = string.Empty;
			List<PolicyName> list;
			mgr.PolicyNameSet(out list);
			foreach (PolicyName item in list)
			{
				if (!string.IsNullOrEmpty(item.ZoneId))
				{
					if (string.IsNullOrEmpty(zoneId))
					{
						zoneId=item.ZoneId;
					}
					if (!Helper.IdEqual(zoneId, item.ZoneId))
					{
						zoneId = string.Empty;
						break;
					}
					try
					{
						if (item.PolicyContext == PolicyType.device &&
						    item.ConflictResolution != PolicyConflictResolution.any)
						{
							ConflictResolution = item.ConflictResolution;
						}
					}
					catch (Exception ex)
					{			
						ex.ToString();
					}
				}
			}
			ZoneId = zoneId;
			Id = "39295C9FF0C44759A9F3F87D36D413AD";
			Version = "1";
			Modified = ZESCONST.MERGED_POLICY_MODIFIED;
			Order = 0;
			Name = "Merged Policy";
			// inherit the override stuff
			Override = mgr.GetMDAsBool("Override", false);
			PolicyExpireTime = mgr.GetMDAsDate("PolicyExpireTime", DateTime.MaxValue);
		}
		/// <summary>
		/// Reads a policy from the element named by policyElemName, using the DateModified and
		/// IncludeDefaultPolicy attribute names and taking Order from the XML. ConflictResolution
		/// is read only for device policies with a non-negative Order; otherwise the current value
		/// stays. Messages are appended through the deduplicating Add methods, so existing ones are
		/// kept.
		/// </summary>
		public void LoadFromPolicy110(ILogSource iLog, string xml, string policyElemName)
		{
			bool found;
			using (XmlReader reader = XmlHelper.FindElement(xml, policyElemName, out found))
			{
				if (found)
				{
					ZoneId = XmlHelper.ReadAttributeAsString(reader, "ZoneID", 
						XmlHelper.ReadAttributeAsString(reader, "ZoneId", string.Empty));					
					Id = XmlHelper.ReadAttributeAsString(reader, "ID", null);
					Version = XmlHelper.ReadAttributeAsString(reader, "Version", null);
					Modified = XmlHelper.ReadAttributeAsDate(reader, "DateModified", DateTime.MinValue);
					IncludeDefaultPolicy = XmlHelper.ReadAttributeAsTSBool(reader, 
						"IncludeDefaultPolicy", TriStateBool.inherit);
					InheritUpdateMessages = XmlHelper.ReadAttributeAsBool(
						reader, "InheritUpdateMessages", true);
					InheritFromHierarchy = XmlHelper.ReadAttributeAsBool(
						reader, "InheritFromHierarchy", true);
					Name = XmlHelper.ReadAttributeAsString(reader, "Name", string.Empty);
					Name = XmlHelper.ReadNameResource(reader, Name);
					Order = XmlHelper.ReadAttributeAsInt(reader, 
						"Order", 0);					
					PolicyType = (PolicyType)XmlHelper.ReadAttributeAsTag(reader, 
						PolicyConst.PolicyTypeTag, "Type", 2);
					if (PolicyType == PolicyType.device && Order>=0)
					{
						ConflictResolution = (PolicyConflictResolution)XmlHelper.ReadAttributeAsTag(reader, 
							PolicyConst.PCRTags, "ConflictResolution", 0);
					}
					// Scans every later node in the document, not only this element's children,
					// for UpdateMessage and MessageList elements.
					while (reader.Read())
					{
						if (reader.NodeType == XmlNodeType.Element)
						{
							if (reader.Name == "UpdateMessage")
							{
								List<string> idList = XmlHelper.ReadIDRefList(reader);
								AddUpdateMessages(null, idList);
							}
							else if (reader.Name == "MessageList")
							{
								using (XmlReader msgListReader = reader.ReadSubtree())
								{
									while (msgListReader.Read())
									{
										if (msgListReader.NodeType == XmlNodeType.Element &&
										    msgListReader.Name == "MessageLink")
										{
											// add custom message
											CustomMessage cm = new CustomMessage();
											cm.ReadXml(msgListReader);
											// A message that names no policy is assigned to this
											// one, using the Id and Version read above.
											if (string.IsNullOrEmpty(cm.PolicyID))
											{
												cm.PolicyID = Id;
												cm.Version = Version;
											}
											if (!string.IsNullOrEmpty(cm.Id))
											{
												AddCustomMessage(cm);
											}
										}
									}
								}
							}							
						}
					}
				}
			}
		}
		/// <summary>
		/// Reads an ESMPolicy element, but Order and PolicyType come from pn rather than the XML,
		/// and ConflictResolution is combined from both sources.
		/// </summary>
		public virtual void LoadFromPolicy110(ILogSource iLog, string xml, PolicyName pn)
		{
			Order = pn.Order;
			bool found;
			using (XmlReader reader = XmlHelper.FindElement(xml, "ESMPolicy", out found))
			{
				if (found)
				{
					ZoneId = XmlHelper.ReadAttributeAsString(reader, "ZoneID", 
						XmlHelper.ReadAttributeAsString(reader, "ZoneId", string.Empty));					
					Id = XmlHelper.ReadAttributeAsString(reader, "ID", null);
					Version = XmlHelper.ReadAttributeAsString(reader, "Version", null);
					Modified = XmlHelper.ReadAttributeAsDate(reader, "DateModified", DateTime.MinValue);
					IncludeDefaultPolicy = XmlHelper.ReadAttributeAsTSBool(reader, 
						"IncludeDefaultPolicy", TriStateBool.inherit);
					InheritUpdateMessages = XmlHelper.ReadAttributeAsBool(
						reader, "InheritUpdateMessages", true);
					InheritFromHierarchy = XmlHelper.ReadAttributeAsBool(
						reader, "InheritFromHierarchy", true);
					Name = XmlHelper.ReadAttributeAsString(reader, "Name", string.Empty);
					Name = XmlHelper.ReadNameResource(reader, Name);
					PolicyType = pn.PolicyContext;
					PolicyConflictResolution pcr = (PolicyConflictResolution)XmlHelper.ReadAttributeAsTag(
						reader, PolicyConst.PCRTags, "ConflictResolution", 0);
					// When the XML and pn agree, that value is used. When they differ, a non-any
					// XML value wins, and otherwise pn's non-any value is used. Example: pn
					// userOnly with XML any gives userOnly, and pn userOnly with XML deviceLast
					// gives deviceLast.
					if (pcr != pn.ConflictResolution)
					{
						if (pn.ConflictResolution != PolicyConflictResolution.any)
						{
							ConflictResolution = pn.ConflictResolution;
						}
						if (pcr != PolicyConflictResolution.any)
						{
							ConflictResolution = pcr;
						}
					}
					else
					{
						ConflictResolution = pn.ConflictResolution;
					}
					while (reader.Read())
					{
						if (reader.NodeType == XmlNodeType.Element)
						{
							if (reader.Name == "UpdateMessage")
							{
								List<string> idList = XmlHelper.ReadIDRefList(reader);
								AddUpdateMessages(null, idList);
							}
							else if (reader.Name == "MessageList")
							{
								using (XmlReader msgListReader = reader.ReadSubtree())
								{
									while (msgListReader.Read())
									{
										if (msgListReader.NodeType == XmlNodeType.Element &&
										    msgListReader.Name == "MessageLink")
										{
											// add custom message
											CustomMessage cm = new CustomMessage();
											cm.ReadXml(msgListReader);
											if (string.IsNullOrEmpty(cm.PolicyID))
											{
												cm.PolicyID = Id;
												cm.Version = Version;
											}
											if (!string.IsNullOrEmpty(cm.Id))
											{
												AddCustomMessage(cm);
											}
										}
									}
								}
							}							
						}
					}
				}
			}
		}

		/// <summary>
		/// Picks which of two policies takes precedence. Only when the types differ and one is a
		/// device policy does the device policy's ConflictResolution decide: deviceOnly or
		/// deviceLast make the device policy win, and userOnly or userLast make the other win if it
		/// is a user policy. Every other case falls to Order, where the higher value wins and a tie
		/// goes to piB. Example: a device policy at order 5 with userLast against a user policy at
		/// order 3 gives the user policy.
		/// </summary>
		public static void EnsureOrder(PolicyInfo piA, PolicyInfo piB, ref PolicyInfo winner, ref PolicyInfo loser)
		{
			PolicyInfo a = piA;
			PolicyInfo b = piB;
			// check if both device poilcies first...
			if (piA.PolicyType != piB.PolicyType)
			{
				// check if one is device policy
				if (piA.PolicyType == PolicyType.device || piB.PolicyType == PolicyType.device)
				{
					// force to be a
					if (piB.PolicyType == PolicyType.device)
					{
						a = piB;
						b = piA;
					}
					switch (a.ConflictResolution)
					{
						case PolicyConflictResolution.any:
							// use order to decide
							break;
						case PolicyConflictResolution.userOnly:
						case PolicyConflictResolution.userLast:
							if (b.PolicyType == PolicyType.user)
							{
								winner = b;
								loser = a;
								return;
							}
							break;
						case PolicyConflictResolution.deviceOnly:
						case PolicyConflictResolution.deviceLast:
							winner = a;
							loser = b;
							return;
					}
				}
			}
			if (piA.Order > piB.Order)
			{
				winner = piA;
				loser = piB;
			}
			else
			{
				winner = piB;
				loser = piA;
			}
		}

		/// <summary>
		/// Fills merge from piA and piB. Every scalar field comes from the winner, and the winner's
		/// messages and merge entries are added first, so they win the duplicate checks. Lists
		/// already in merge are kept and added to, not replaced.
		/// </summary>
		public static void Inherit(ILogSource iLog, PolicyInfo piA, PolicyInfo piB, PolicyInfo merge)
		{
			// find the winning descriptor
			PolicyInfo winner = null;
			PolicyInfo loser = null;

			EnsureOrder(piA, piB, ref winner, ref loser);
			merge.Id = winner.Id;
			merge.Version = winner.Version;
			merge.Modified = winner.Modified;
			merge.Order = winner.Order;
			merge.Name = winner.Name;
			merge.Override = winner.Override;
			merge.PolicyExpireTime = winner.PolicyExpireTime;
			merge.ApplyAsDefaultPolicy = winner.ApplyAsDefaultPolicy;
			merge.AddCustomMessages(null, winner.GetCustomMessages);
			merge.AddUpdateMessages(null, winner.GetUpdateMessages);
			merge.AddMergeList(winner.GetMergeList);
			merge.InheritFromHierarchy = winner.InheritFromHierarchy;
			merge.InheritUpdateMessages = winner.InheritUpdateMessages;
			merge.IncludeDefaultPolicy = winner.IncludeDefaultPolicy;
			merge.ConflictResolution = winner.ConflictResolution;
			merge.PolicyType = winner.PolicyType;
			// Only a winner that inherits from the hierarchy takes the loser's custom messages and
			// merge entries, takes its update messages when update inheritance is on, and gets a
			// combined IncludeDefaultPolicy. In this branch InheritUpdateMessages always ends with
			// the loser's value.
			if (merge.InheritFromHierarchy)
			{
				merge.AddCustomMessages(null, loser.GetCustomMessages);
				if (merge.InheritUpdateMessages)
				{
					merge.AddUpdateMessages(null, loser.GetUpdateMessages);
					merge.InheritUpdateMessages = loser.InheritUpdateMessages;
				}
				merge.InheritUpdateMessages = loser.InheritUpdateMessages;
				merge.IncludeDefaultPolicy = ZESCONST.InheritTriState(
					winner.IncludeDefaultPolicy, loser.IncludeDefaultPolicy);
				merge.AddMergeList(loser.GetMergeList);
			}
		}
		/// <summary>
		/// Creates a new document rooted at ArbitratorGroup with one Arbitrator child. The child's
		/// Type attribute is the feature's tag from Helper.FeatureList, and callers fill policyNode
		/// afterwards.
		/// </summary>
		public static void ArbitratorDoc(DALTALIXFeature feature, out XmlDocument doc, 
			out XmlNode rootNode, out XmlNode policyNode)
		{
			XmlHelper.CreateDocument("ArbitratorGroup",
				out doc, out rootNode);
			policyNode = XmlHelper.AddElement("Arbitrator",
				null, rootNode, null);
			XmlHelper.AddAttributeAsTag(Helper.FeatureList, "Type", 
				(int)feature, policyNode);
		}
		/// <summary>
		/// Finds the Arbitrator element that ArbitratorDoc writes. The caller must dispose the
		/// reader.
		/// </summary>
		public static XmlReader ArbitratorPolicyNode(string xml, out bool found)
		{
			return XmlHelper.FindElement(xml, "Arbitrator", out found);
		}

		/// <summary>
		/// Same layout as ArbitratorDoc, using EnforcerGroup and Enforcer.
		/// </summary>
		public static void EnforcerDoc(DALTALIXFeature feature, out XmlDocument doc, 
			out XmlNode rootNode, out XmlNode policyNode)
		{
			XmlHelper.CreateDocument("EnforcerGroup",
				out doc, out rootNode);
			policyNode = XmlHelper.AddElement("Enforcer",
				null, rootNode, null);
			XmlHelper.AddAttributeAsTag(Helper.FeatureList, "Type", 
				(int)feature, policyNode);
		}
		public static XmlReader EnforcerPolicyNode(string xml, out bool found)
		{
			return XmlHelper.FindElement(xml, "Enforcer", out found);
		}
		/// <summary>
		/// Looks the feature up in EffPolicyTypeTranslation. Tag2 becomes the plain Type attribute
		/// and Tag1 the XML Schema instance type attribute. If no translation exists, the assert
		/// fires and the element gets neither attribute.
		/// </summary>
		public static void EffectiveDoc(DALTALIXFeature feature, out XmlDocument doc, 
			out XmlNode rootNode, out XmlNode policyNode)
		{
			XmlHelper.CreateDocument("EffectiveGroup",
				out doc, out rootNode);
			policyNode = XmlHelper.AddElement("Effective",
				null, rootNode, null);
			StringTranslation translate = StringTranslation.Find(
				PolicyConst.EffPolicyTypeTranslation, (int)feature);
			Service.Assert(translate != null, LogCat.Misc, "translation not found for feature '{0}'", feature);
			if (translate != null)
			{
				XmlHelper.AddAttribute<string>("Type", translate.Tag2, policyNode);
				XmlHelper.AddAttribute<string>("http://www.w3.org/2001/XMLSchema-instance", 
				                               "type", translate.Tag1, policyNode);
			}
		}
		public static XmlReader EffectivePolicyNode(string xml, out bool found)
		{
			return XmlHelper.FindElement(xml, "Effective", out found);
		}
		/// <summary>
		/// Update message ids, kept unique by AddUpdateMessage except when ReadNodes replaces the
		/// whole list.
		/// </summary>
		private List<string> m_updateMessageList;
		/// <summary>
		/// Custom messages, unique by Id, PolicyID and Version as long as they are added through
		/// AddCustomMessage.
		/// </summary>
		private List<CustomMessage> m_customMessageList;
		/// <summary>
		/// Merge entries. AddToMergeList filters them and drops duplicates by location, while
		/// ReadNodes appends them unfiltered.
		/// </summary>
		private List<PolicyName> m_mergeList;
	}
}
