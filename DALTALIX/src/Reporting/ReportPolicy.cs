/*
 * Holds one report category's collection settings as two parallel sets, policy and script, and
 * combines them. For sample frequency, gather interval, element count and size limit, a smaller
 * nonzero script value overrides the policy value. The policy-side setters turn a zero into a
 * default, while a script-side zero means no override. A static table supplies the built-in
 * categories, and NewList copies their fixed fields into fresh objects. SetReport then applies
 * incoming flags and limits to every entry that shares an audit name, and Enabled decides from the
 * features and flags whether a category runs. ToXml and FromXml write and read one Item element
 * per category under a Reports root.
 */
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Event;
using DALTALIX.Log;

namespace DALTALIX.Reporting
{
	/// <summary>
	/// minimum report policy settings for all reports
	/// All reports within this module must be initialized here
	/// </summary>
	public class ReportPolicy
	{
		/// <summary>
		/// Root element name created by the static ToXml; the static FromXml never checks it and
		/// only looks for Item elements beneath whatever the reader holds.
		/// </summary>
		public	static	string	XML_ROOT_ELEM	=	"Reports";

		/// <summary>
		/// report settings constructor
		/// </summary>
		public ReportPolicy()
		{
			// Sets the defaults that the category, single-feature and list constructors start from
			// through this(). Because the policy-side setters replace zero, the object ends with
			// PolicySampleFrequency 10, PolicyGatherInterval 60, PolicyMaxElements 256 and
			// PolicyMaxSize 2097152. Every script-side value stays 0, which the combined
			// properties read as no script override.
			AuditName = string.Empty;
			AuditMessage = string.Empty;
			AuditEvent = false;
			RegistryKey = string.Empty;
			Category = ReportCat.All;
			MinimumPolicy = false;
			Policy = false;
			Script = false;
			UsesFrequency = false;
			PolicySampleFrequency = 0;
			ScriptSampleFrequency = 0;

			PolicyGatherInterval = 60;
			ScriptGatherInterval = 0;

			PolicyMaxElements = 0;
			ScriptMaxElements = 0;

			PolicyMaxSize = 0;
			ScriptMaxSize = 0;
			// Starts empty; the other constructors append to it after this() runs, and the
			// instance FromXml appends parsed features to it.
			Features = new List<DALTALIXFeature>();
			// MinValue marks a report that was never sampled: ToXml omits the attribute for it,
			// and FromXml returns it when the attribute is missing.
			LastSampleInterval = System.DateTime.MinValue;
		}

		/// <summary>
		/// alternate report settings constructor
		/// </summary>
		/// <param name="category">report type to configure</param>
		public ReportPolicy (ReportCat category) : this()
		{
			// Only the category changes; every other field keeps the parameterless defaults.
			Category = category;
		}

		/// <summary>
		/// alternate report settings constructor
		/// </summary>
		/// <param name="category">report type to configure</param>
		/// <param name="feature">feature this report relates to</param>
		/// <param name="registryKey">registryKey for reports</param>
		/// <param name="auditEvent">indicates if report is an audit event</param>
		/// <param name="minimumPolicy">indicates this report should be started at ZESM  bootup</param>
		public ReportPolicy (ReportCat category, DALTALIXFeature feature, string registryKey, bool auditEvent, bool minimumPolicy, bool usesFrequency, string auditName, string auditMessage) : this()
		{
			AuditName	=	auditName;
			AuditMessage	=	auditMessage;
			// Requires the audit name and message to be both filled or both blank, with null and
			// whitespace-only counted as blank; for example a name paired with an empty message
			// fails the check.
			Service.Assert((!string.IsNullOrEmpty((auditName == null?"":auditName).Trim()) && !string.IsNullOrEmpty((auditMessage == null?"":auditMessage).Trim())) || (string.IsNullOrEmpty((auditName == null?"":auditName).Trim()) && string.IsNullOrEmpty((auditMessage == null?"":auditMessage).Trim())), LogCat.COMPLIANCE, "Audit Message mis-match");
			RegistryKey = registryKey;
			Category = category;
			AuditEvent = auditEvent;
			MinimumPolicy = minimumPolicy;
			UsesFrequency	=	usesFrequency;
			// Appends the single feature to the empty list made by this(); a report listing
			// DALTALIXFeature.All counts as applicable in Enabled without querying loaded features.
			Features.Add(feature);
		}

		/// <summary>
		/// Same as the single-feature constructor but for a list. AddRange copies the elements into
		/// this object's own list, so NewList can pass a table entry's Features without the two
		/// objects sharing one list.
		/// </summary>
		public ReportPolicy (ReportCat category, List<DALTALIXFeature> featureList, string registryKey, bool auditEvent, bool minimumPolicy, bool usesFrequency, string auditName, string auditMessage) : this()
		{
			AuditName	=	auditName;
			AuditMessage	=	auditMessage;
			// Same both-or-neither check on the audit name and message as the single-feature
			// constructor.
			Service.Assert((!string.IsNullOrEmpty((auditName == null?"":auditName).Trim()) && !string.IsNullOrEmpty((auditMessage == null?"":auditMessage).Trim())) || (string.IsNullOrEmpty((auditName == null?"":auditName).Trim()) && string.IsNullOrEmpty((auditMessage == null?"":auditMessage).Trim())), LogCat.COMPLIANCE, "Audit Message mis-match");
			RegistryKey = registryKey;
			Category = category;
			AuditEvent = auditEvent;
			MinimumPolicy = minimumPolicy;
			UsesFrequency	=	usesFrequency;
			Features.AddRange(featureList);
		}

		/// <summary>
		/// Copies every field, including the runtime Policy and Script settings and
		/// LastSampleInterval, without chaining to the parameterless constructor. The policy values
		/// pass through the setters, which leave nonzero values unchanged.
		/// </summary>
		public ReportPolicy(ReportPolicy source)
		{
			AuditName = source.AuditName;
			AuditMessage	=	source.AuditMessage;
			AuditEvent = source.AuditEvent;
			// Runs the audit pair check on the copied values, after the fields are already
			// assigned.
			Service.Assert((!string.IsNullOrEmpty((AuditName == null?"":AuditName).Trim()) && !string.IsNullOrEmpty((AuditMessage == null?"":AuditMessage).Trim())) || (string.IsNullOrEmpty((AuditName == null?"":AuditName).Trim()) && string.IsNullOrEmpty((AuditMessage == null?"":AuditMessage).Trim())), LogCat.COMPLIANCE, "Audit Message mis-match");
			RegistryKey	=	source.RegistryKey;
			Category = source.Category;
			MinimumPolicy = source.MinimumPolicy;
			Policy = source.Policy;
			Script = source.Script;
			UsesFrequency = source.UsesFrequency;
			PolicySampleFrequency = source.PolicySampleFrequency;
			ScriptSampleFrequency = source.ScriptSampleFrequency;

			PolicyGatherInterval = source.PolicyGatherInterval;
			ScriptGatherInterval = source.ScriptGatherInterval;

			PolicyMaxElements = source.PolicyMaxElements;
			ScriptMaxElements = source.ScriptMaxElements;

			PolicyMaxSize = source.PolicyMaxSize;
			ScriptMaxSize = source.ScriptMaxSize;
			LastSampleInterval = source.LastSampleInterval;
			// A new list, so adding a feature to the copy leaves the source's Features unchanged.
			Features = new List<DALTALIXFeature>();
			Features.AddRange(source.Features);
		}

		/// <summary>
		/// registry key used for report registration
		/// </summary>
		public string RegistryKey { get; set; }

		/// <summary>
		/// Report type to configure
		/// </summary>
		public ReportCat Category { get; set; }

		/// <summary>
		/// Audit Name	- used to fetch audit list from audit service
		/// </summary>
		public string AuditName { get; set; }

		/// <summary>
		/// Audit message - displayed in audit admin UI
		/// </summary>
		public string	AuditMessage {get;set;}

		/// <summary>
		/// indicates a default policy sample frequency applies when none is set
		/// </summary>
		public bool UsesFrequency { get; set; }

		/// <summary>
		/// Minimum policy indicates this report should be ran during startup
		/// </summary>
		public bool MinimumPolicy { get; private set; }

		/// <summary>
		/// policy settings for report generation
		/// </summary>
		public bool Policy { get; set; }

		/// <summary>
		/// script settings for report generation
		/// </summary>
		public bool Script { get; set; }

		/// <summary>
		/// list of DALTALIXFeature(s)
		/// </summary>
		public List<DALTALIXFeature> Features { get; set; }

		/// <summary>
		/// Determines whether the report represents an audit item
		/// </summary>
		public bool AuditEvent { get; set; }

		/// <summary>
		/// indicates how often we should harvest report data. The gatherer wakes every sample frequency and
		/// determines if any of the reports enabled are ready to be harvested for report data and if so,
		/// then the gatherer forces the collection of data. If we don't have a value for reportSampleFrequency
		/// set, then the gatherer may pass over a report if it's sample frequency is longer than the period
		/// when we wake to check the reports.
		/// A zero value is replaced by the default of 10.
		/// </summary>
		private int m_policySampleFrequency = 0;
		public int PolicySampleFrequency
		{
			get
			{
				if (m_policySampleFrequency == 0 && UsesFrequency)
					return 10;
				return m_policySampleFrequency;
			}
			set
			{
				// Zero is stored as 10, so a missing SampleFrequency attribute read by FromXml, or
				// a 0 passed to SetReportItem for the policy side, yields 10.
				if (value == 0)
					m_policySampleFrequency = 10; 
				else
					m_policySampleFrequency = value;
			}
		}

		/// <summary>
		/// Stored as given with no default substitution; 0 leaves SampleFrequency on the policy
		/// value.
		/// </summary>
		public int ScriptSampleFrequency { get; set; }

		/// <summary>
		/// to record the last time a sample of this report type was taken.
		/// </summary>
		public System.DateTime LastSampleInterval { get; set; }

		/// <summary>
		/// indicates how often we should store the collected information. A storer wakes at the requested interval and reconciles the report files
		/// that have been harvested by a (harvester on the) gatherer since the last time the storer existed.  The storer harvests the reports,
		/// copies the report files to storage and then writes the Quarantine Server report file. If a new store interval is requested, the storer runs to
		/// harvest the reports (at the gatherer) then it's store interval timer is reset to the new value.
		/// A zero value is replaced by the default of 60.
		/// </summary>
		private int m_policyGatherInterval;
		public int PolicyGatherInterval
		{
			get
			{
				return m_policyGatherInterval;
			}
			set
			{
				if (value == 0)
					m_policyGatherInterval = 60;
				else
					m_policyGatherInterval = value;
			}
		}
		/// <summary>
		/// Stored as given; 0 leaves GatherInterval on the policy value of 60 or whatever policy
		/// set.
		/// </summary>
		public int ScriptGatherInterval { get; set; }

		/// <summary>
		/// keep a running total of the number of records added to the report required for this policy since the last writing to quarantine server.
		/// When this total matches or exceeds the requested value, the report is written regardless of the elapsed time.
		/// This can never be zero, use the uninitialized value if this report is the automatic audit reports in which case we
		/// set to the default of 256
		/// </summary>
		private int m_maxPolicyElements = 0;
		public int PolicyMaxElements
		{
			get
			{
				return m_maxPolicyElements;
			}
			set
			{
				if (value == 0)
					m_maxPolicyElements = 256;
				else
					m_maxPolicyElements = value;
			}
		}

		/// <summary>
		/// Stored as given; 0 leaves MaxElements on the policy value.
		/// </summary>
		public int ScriptMaxElements { get; set; }

		/// <summary>
		/// keep a running total of the size in bytes of the report file for this policy during each gatherer run.
		/// When this total matches or exceeds the requested value, the report is written regardless of the elapsed time.
		/// This can never be zero, use the uninitialized value if this report is the automatic audit reports in which case we
		/// set to the default of 2097152
		/// </summary>
		private int m_maxPolicySize = 0;
		public int PolicyMaxSize
		{
			get
			{
				return m_maxPolicySize;
			}
			set
			{
				if (value == 0)
					m_maxPolicySize = 2097152;
				else
					m_maxPolicySize = value;
			}
		}

		/// <summary>
		/// Stored as given; 0 leaves MaxSize on the policy value.
		/// </summary>
		public int ScriptMaxSize{ get; set; }

		public bool Enabled
		{
			get
			{
				// Becomes true if the list holds DALTALIXFeature.All, or if any listed feature is both
				// loaded and configured according to Service.Settings. An empty Features list
				// leaves it false, so such a report is never enabled.
				bool atLeastOneFeature = false;
				if (Features.Contains(DALTALIXFeature.All))
					atLeastOneFeature = true;
				else
				{
					foreach (var feature in Features)
					{
						if (Service.Settings.IsFeatureLoaded(feature) && Service.Settings.IsFeatureConfigured(feature))
						{
							atLeastOneFeature = true;
							// One qualifying feature is enough, so the remaining features are not
							// queried.
							break;
						}
					}
				}
				#region Logic decision table
				/*	Feature list determines whether or not the feature is applicable
				 *	Minimum policy determines whether or not report of category always reports
				 *	Policy controls reports
				 *	Script controls reports
				 *		minimumPolicy	atleastOneFeature	policy	script	enabled	Notes
				 *		0				0					0		0		0		Feature Disabled or no policy/script control
				 *		0				0					0		1		0		Feature Disabled or no policy/script control
				 *		0				0					1		0		0		Feature Disabled or no policy/script control
				 *		0				0					1		1		0		Feature Disabled or no policy/script control
				 *		0				1					0		0		0		Report area disabled
				 *		0				1					0		1		1		Script enabled
				 *		0				1					1		0		1		Policy enabled
				 *		0				1					1		1		1		Script and Policy enabled
				 *		1				0					0		0		0		No applicable feature
				 *		1				0					0		1		0		No applicable feature
				 *		1				0					1		0		0		No applicable feature
				 *		1				0					1		1		0		No applicable feature
				 *		1				1					0		0		1		Forced to start
				 *		1				1					0		1		1		Forced to start
				 *		1				1					1		0		1		Forced to start
				 *		1				1					1		1		1		Forced to start
				*/
				#endregion
				if (atLeastOneFeature)
				{
					// Once a feature applies, any one flag suffices; MinimumPolicy lets a startup
					// report run with policy and script both off. Example: the table's
					// ReportCat.All entry has feature All and MinimumPolicy true, so it is enabled
					// even with Policy and Script false.
					if (MinimumPolicy || Policy || Script)
					{
						return true;
					}
					
				}
				return false;
			}
		}

		// The least of the two to push data to collector.
		public int SampleFrequency
        {
			get
            {
				// The script value wins only when it is nonzero and strictly smaller. Example:
				// script 5 against policy 10 gives 5, while script 0 or 20 gives 10.
				if (ScriptSampleFrequency != 0 && ScriptSampleFrequency < PolicySampleFrequency)
					return ScriptSampleFrequency;
				return PolicySampleFrequency;
            }
        }

		// The least of the two to delete files after forwarding to collector.
		public int GatherInterval
        {
			get
            {
				// Same rule as SampleFrequency: script 30 against the default policy 60 gives 30,
				// and script 0 or 90 gives 60.
				if (ScriptGatherInterval != 0 && ScriptGatherInterval < PolicyGatherInterval)
					return ScriptGatherInterval;
				return PolicyGatherInterval;
            }
        }

		// The least of the two to decide that entry count limit is met.
		public int MaxElements
        {
			get
            {
				// With the defaults, script 100 gives 100 against 256, while script 0 or 300 gives
				// 256.
				if (ScriptMaxElements != 0 && ScriptMaxElements < PolicyMaxElements)
					return ScriptMaxElements;
				return PolicyMaxElements;
            }
        }

		// The least of the two to decide that file size limit is met.
		public int MaxSize
		{
			get
			{
				// Example: script 1048576 beats the default 2097152, while script 0 keeps 2097152.
				if (ScriptMaxSize != 0 && ScriptMaxSize < PolicyMaxSize)
					return ScriptMaxSize;
				return PolicyMaxSize;
			}
		}

		public XmlNode ToXmlScript(XmlNode parent)
		{
			// Writes the raw script values, zeros included, so reading them back through FromXml
			// restores the same script settings.
			XmlNode elem = XmlHelper.AddElement("Script", string.Empty, parent);
			XmlHelper.AddAttributeAsBool("Enabled", Script, elem);
			XmlHelper.AddAttributeAsInt("SampleFrequency", ScriptSampleFrequency, elem);
			XmlHelper.AddAttributeAsInt("GatherInterval", ScriptGatherInterval, elem);
			XmlHelper.AddAttributeAsInt("MaxElements", ScriptMaxElements, elem);
			XmlHelper.AddAttributeAsInt("MaxSize", ScriptMaxSize, elem);
			return elem;
		}

		public XmlNode ToXmlPolicy(XmlNode parent)
		{
			// Reads through the policy getters, so the values written are already defaulted and
			// read back unchanged.
			XmlNode elem = XmlHelper.AddElement("Policy", string.Empty, parent);
			XmlHelper.AddAttributeAsBool("Enabled", Policy, elem);
			XmlHelper.AddAttributeAsInt("SampleFrequency", PolicySampleFrequency, elem);
			XmlHelper.AddAttributeAsInt("GatherInterval", PolicyGatherInterval, elem);
			XmlHelper.AddAttributeAsInt("MaxElements", PolicyMaxElements, elem);
			XmlHelper.AddAttributeAsInt("MaxSize", PolicyMaxSize, elem);
			return elem;
		}

		/// <summary>
		/// Builds one Item element. The Policy child is always written; the audit attributes and
		/// the Script child appear only with includeLocalSettings. Output written without them
		/// reads back with blank audit fields, AuditEvent false and script values of 0.
		/// </summary>
		public XmlNode ToXml(XmlNode parent, bool includeLocalSettings)
		{
			XmlNode elem = XmlHelper.AddElement("Item", string.Empty, parent);

			// The category goes through ReportEvents.ReportCatXmlTagList, the same tag list
			// FromXml uses to map it back.
			XmlHelper.AddAttributeAsTag(ReportEvents.ReportCatXmlTagList, "ReportCategory", (int)Category, elem);

			if (includeLocalSettings)
			{
				XmlHelper.AddAttribute("AuditName", AuditName, elem);
				XmlHelper.AddAttribute("AuditMessage", AuditMessage, elem);
				XmlHelper.AddAttributeAsBool("AuditEvent", AuditEvent, elem);
			}

			//	UsesFrequency is scoped at the category level
			if (UsesFrequency)
				XmlHelper.AddAttributeAsBool("UsesFrequency", UsesFrequency, elem);

			// UsesFrequency is written only when true and LastSampleInterval only when set.
			// FromXml falls back to false and MinValue for missing attributes, so both values
			// survive a round trip.
			if (LastSampleInterval != System.DateTime.MinValue)
				XmlHelper.AddAttributeAsDate("LastSampleInterval", LastSampleInterval, elem);

			// policy
			ToXmlPolicy(elem);
			// Script settings count as local and are left out of output meant without them.
			if (includeLocalSettings)
				ToXmlScript(elem);

			// feature list
			XmlNode featureList = XmlHelper.AddElement("FeatureList", string.Empty, elem);
			// Every feature is written with Enable true, while FromXml keeps only entries whose
			// Type resolves and that are marked enabled.
			foreach (DALTALIXFeature feature in Features)
			{
				XmlNode subElem = XmlHelper.AddElement("Feature", string.Empty, featureList);
				XmlHelper.AddAttributeAsTag(Helper.FeatureList, "Type", (int)feature, subElem);
				XmlHelper.AddAttributeAsBool("Enable", true, subElem);
			}
			// The Item is already attached to parent; the return lets callers add to it.
			return elem;
		}

		/// <summary>
		/// Reads the five attributes shared by Policy and Script elements from the reader's current
		/// element, with missing ones returned as false or 0. The caller's property setters decide
		/// whether a zero becomes a default.
		/// </summary>
		private void ReadXml(XmlReader reader, out bool enabled, out int sampleFreq, out int gatherInterval, out int maxElements, out int maxSize)
		{
			enabled = XmlHelper.ReadAttributeAsBool(reader, "Enabled", false);
			sampleFreq = XmlHelper.ReadAttributeAsInt(reader, "SampleFrequency", 0);
			gatherInterval = XmlHelper.ReadAttributeAsInt(reader, "GatherInterval", 0);
			maxElements = XmlHelper.ReadAttributeAsInt(reader, "MaxElements", 0);
			maxSize = XmlHelper.ReadAttributeAsInt(reader, "MaxSize", 0);
		}

		// multi xml, multi report var use as scratch variables
		public void FromXml(XmlReader reader)
		{
			// Expects the reader on the Item element itself, as the static FromXml leaves it,
			// because these attributes must be read before the loop moves off that element.
			// ReportCat.All is the fallback for a missing category.
			Category = (ReportCat)XmlHelper.ReadAttributeAsTag(reader, ReportEvents.ReportCatXmlTagList, "ReportCategory", (int)ReportCat.All);

			// RegistryKey and MinimumPolicy are not read, so a policy built by the static FromXml
			// keeps them at the parameterless defaults, an empty key and false.
			AuditName = XmlHelper.ReadAttributeAsString(reader, "AuditName", string.Empty);
			AuditMessage = XmlHelper.ReadAttributeAsString(reader, "AuditMessage", string.Empty);
			AuditEvent = XmlHelper.ReadAttributeAsBool(reader, "AuditEvent", false);
			UsesFrequency = XmlHelper.ReadAttributeAsBool(reader, "UsesFrequency", false);
			LastSampleInterval = XmlHelper.ReadAttributeAsDate(reader, "LastSampleInterval", System.DateTime.MinValue);

			// Walks the rest of the reader; given a subtree reader this ends at the close of the
			// Item, and elements other than Policy, Script and FeatureList are passed over.
			while (reader.Read())
			{
				if (reader.NodeType == XmlNodeType.Element)
				{
					if (reader.Name == "Policy")
					{
						// A subtree reader limits ReadXml to this element, and disposing it leaves
						// the outer reader at the element's end, ready for the next sibling.
						using (XmlReader subReader = reader.ReadSubtree())
						{
							// The first Read positions the subreader on the element so its
							// attributes can be read.
							subReader.Read(); // skip parent node
							bool enabled;
							int sampleFreq, gatherInterval, maxElements, maxSize;
							ReadXml(subReader, out enabled, out sampleFreq, out gatherInterval, out maxElements, out maxSize);
							Policy = enabled;
							// The policy setters turn zero values into the defaults 10, 60, 256
							// and 2097152.
							PolicySampleFrequency = sampleFreq;
							PolicyGatherInterval = gatherInterval;
							PolicyMaxElements = maxElements;
							PolicyMaxSize = maxSize;
						}
					}
					else if (reader.Name == "Script")
					{
						using (XmlReader subReader = reader.ReadSubtree())
						{
							subReader.Read(); // skip parent node
							bool enabled;
							int sampleFreq, gatherInterval, maxElements, maxSize;
							ReadXml(subReader, out enabled, out sampleFreq, out gatherInterval, out maxElements, out maxSize);
							// Script values are stored as read, so a 0 leaves that limit on the
							// policy value.
							Script = enabled;
							ScriptSampleFrequency = sampleFreq;
							ScriptGatherInterval = gatherInterval;
							ScriptMaxElements = maxElements;
							ScriptMaxSize = maxSize;
						}
					}
					else if (reader.Name == "FeatureList")
					{
						using (XmlReader subReader = reader.ReadSubtree())
						{
							subReader.Read(); // skip parent node

							while (subReader.Read())
							{
								if (subReader.NodeType == XmlNodeType.Element)
								{
									if (subReader.Name == "Feature")
									{
										// DALTALIXFeature.Count is the fallback for a missing Type, and
										// such entries are dropped below together with entries not
										// marked enabled. Features are appended, not replaced.
										DALTALIXFeature feature = (DALTALIXFeature)XmlHelper.ReadAttributeAsTag(subReader, Helper.FeatureList, "Type", (int)DALTALIXFeature.Count);
										bool enabled;
										enabled = XmlHelper.ReadAttributeAsBool(subReader, "Enable", false);
										if (feature != DALTALIXFeature.Count && enabled)
											Features.Add(feature);
									}
									else
									{
										using (XmlReader subReader1 = reader.ReadSubtree())
											subReader1.Read(); // skip parent node
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// serialize this object array to xml
		/// </summary>
		/// <param name="parent">xml node</param>
		/// <param name="auditEventsOnly">determines whether only audit event reports are included</param>
		/// <param name="includeLocalSettings">determines whether to include audit and script settings</param>
		/// <param name="list">list of report policies</param>
		/// <returns>serialized node</returns>
		public static XmlNode ToXml(XmlNode parent, bool auditEventsOnly, bool includeLocalSettings, List<ReportPolicy> list)
		{
			// Creates the Reports root under parent and appends one Item per selected policy, in
			// list order.
			XmlNode elem = XmlHelper.AddElement(XML_ROOT_ELEM, string.Empty, parent);

			// With auditEventsOnly set, only entries with AuditEvent true are written; otherwise
			// the whole list is written.
			foreach (ReportPolicy item in list)
				if (!auditEventsOnly || item.AuditEvent)
					item.ToXml(elem, includeLocalSettings);

			return elem;
		}
		public static XmlNode ToXml(XmlNode parent, bool includeLocalSettings, List<ReportPolicy> list)
		{
			// Writes every policy, whatever its AuditEvent value.
			return ToXml(parent, false, includeLocalSettings, list);
		}

		/// <summary>
		/// deserialize xml to structure
		/// </summary>
		/// <param name="reader">points to the parent node</param>
		/// <param name="list">list of report policies</param>
		public static void FromXml(XmlReader reader, List<ReportPolicy> list)
		{
			// Scans the whole reader for Item elements, creating and appending a fresh
			// ReportPolicy for each. The list is not cleared first, so reading into a filled list
			// adds duplicates.
			while (reader.Read())
			{
				if (reader.NodeType == XmlNodeType.Element)
				{
					if (reader.Name == "Item")
					{
						// The subtree reader keeps the instance FromXml loop inside this Item, so
						// it cannot consume the following sibling items.
						using (XmlReader subreader = reader.ReadSubtree())
						{
							subreader.Read(); // skip parent node
							// Starts from the parameterless defaults, so Features holds only what
							// the FeatureList supplies, and missing policy attributes fall to
							// their defaults.
							ReportPolicy policy = new ReportPolicy();
							policy.FromXml(subreader);
							list.Add(policy);
						}
					}
				}
			}
		}

		#region utility/diff functions

		/// <summary>
		/// find and return matching category
		/// </summary>
		/// <param name="list">object graph to search</param>
		/// <param name="cat">category to search for</param>
		/// <returns>matching policy</returns>
		public static ReportPolicy Find(List<ReportPolicy> list, ReportCat cat)
		{
			// Returns the first entry with the category, or null when none matches.
			foreach (ReportPolicy item in list) 
				if (item.Category == cat)
					return item;
			return null;
		}

		/// <summary>
		/// Find and return all policies that map to an audit.
		/// </summary>
		/// <param name="list">object graph to search</param>
		/// <param name="auditName">the name of the audit to find</param>
		/// <returns>a list of matching policies</returns>
		public static List<ReportPolicy> Find(List<ReportPolicy> list, string auditName)
		{
			// Collects every entry whose AuditName matches case-insensitively; the result may be
			// empty. Passing "" matches every entry whose AuditName is "", which covers most of
			// the built-in table.
			List<ReportPolicy> auditList = new List<ReportPolicy>();
			foreach(ReportPolicy item in list)
				if (string.Compare(auditName, item.AuditName, true) == 0)
					auditList.Add(item);
			return auditList;
		}

		/// <summary>
		/// Set a single report based on a compliance setting
		/// </summary>
		/// <param name="item">report settings to be modified</param>
		/// <param name="script">determines if script or policy settings change</param>
		/// <param name="enabled">enabled/disabled setting</param>
		/// <param name="sampleFrequency">sample interval in seconds</param>
		/// <param name="gatherInterval">gather interval in seconds</param>
		/// <param name="maxElements">maximum number of queued items before being issued to gatherer for harvesting</param>
		/// <param name="maxSize">maximum size of report file harvesting</param>
		/// <returns></returns>
		public static bool SetReportItem(ReportPolicy item, bool script, bool enabled, int sampleFrequency, int gatherInterval, int maxElements, int maxSize)
		{
			bool	reportPolicyChanged = true;
			// A null item is asserted and then skipped, leaving only the return value.
			Service.Assert(item != null, LogCat.COMPLIANCE, "null Report Policy item");
			if (item != null)
			{
				Service.Log.Write(LogSeverity.VERBOSE, LogCat.COMPLIANCE, "SetReportItem() evaluating audit settings change for: {0}", item.AuditName);
                bool curValue       = item.Enabled;
                Service.Log.Write(LogSeverity.VERBOSE, LogCat.COMPLIANCE, "SetReportItem() setting curValue for item.Enabled to: {0}", curValue);

				// Only one half is written per call: script true touches the Script flag and
				// script limits, otherwise the Policy half. The other half keeps its values, and
				// the combined properties pick the effective result.
				if (script == true)
				{
					item.Script = enabled;
				}
				else
				{
					item.Policy = enabled;
				}
				Service.Log.Write(LogSeverity.VERBOSE, LogCat.COMPLIANCE, "SetReportItem() setting item.Script to: {0} and item.Policy to: {1}", item.Script, item.Policy);

				int curFrequency = item.SampleFrequency;
				// A policy-side zero becomes a default through the setter, for example 0 stores 10
				// here, while a script-side zero is stored as 0 and leaves the policy value in
				// effect.
				if (script)
					item.ScriptSampleFrequency = sampleFrequency;
				else
					item.PolicySampleFrequency = sampleFrequency;

				int curGatherInterval = item.GatherInterval;
				if (script)
					item.ScriptGatherInterval = gatherInterval;
				else
					item.PolicyGatherInterval = gatherInterval;

				int curElements = item.MaxElements;
				if (script)
					item.ScriptMaxElements = maxElements;
				else
					item.PolicyMaxElements = maxElements;

				int curSize = item.MaxSize;
				if (script)
					item.ScriptMaxSize = maxSize;
				else
					item.PolicyMaxSize = maxSize;
			}
			return reportPolicyChanged;
		}

		/// <summary>
		/// Applies the same settings to every entry whose AuditName matches case-insensitively.
		/// Since SetReportItem returns true for any item passed to it, the result is true exactly
		/// when at least one entry matched.
		/// </summary>
		public static bool SetReport(List<ReportPolicy> list, bool script, string auditName, bool enabled, int sampleFrequency, int gatherInterval, int maxElements, int maxSize)
		{
			bool reportsChanged = false;
			foreach (ReportPolicy item in Find(list, auditName))
			{
				Service.Log.Write(LogSeverity.VERBOSE, LogCat.COMPLIANCE, "SetReport() setting report settings with audit settings policies {0}.", item.AuditName);
				if (SetReportItem(item, script, enabled, sampleFrequency, gatherInterval, maxElements, maxSize))
					reportsChanged = true;
			}
			return reportsChanged;
		}

		/// <summary>
		/// return a deep copy of all report policies
		/// </summary>
		/// <returns></returns>
		public static List<ReportPolicy> NewList()
		{
			// Builds fresh objects from the static table through the list constructor, so each
			// Features list is copied. Only category, features, registry key, audit fields,
			// MinimumPolicy and UsesFrequency carry over; Policy, Script, the limits and
			// LastSampleInterval start at the parameterless defaults.
			List<ReportPolicy> list = new List<ReportPolicy>();

			foreach (ReportPolicy item in g_reportPolicies)
				list.Add(new ReportPolicy(item.Category, item.Features, item.RegistryKey, item.AuditEvent, item.MinimumPolicy, item.UsesFrequency, item.AuditName, item.AuditMessage));

			return list;
		}

		#endregion


		/// <summary>
		/// hard coded for now
		/// </summary>
		private static List<ReportPolicy> g_reportPolicies	=	new List<ReportPolicy>()
		{
			/*	core categories
			 *	RegisterReports on the other hand registers the functions to populate the categories.
			 */
			new ReportPolicy(ReportCat.All,                     DALTALIXFeature.All,                     "All",                                                          false,  true,   false,  "",               ""),
			new ReportPolicy(ReportCat.ZRSEffectivePolicy,      DALTALIXFeature.ZESM,                   "ZRSEffectivePolicy",                                           false,  false,  false,  "",               ""),
			new ReportPolicy(ReportCat.ERI,                     DALTALIXFeature.FDE,                     "ERI",                                                          false,  true,   false,	"",				""),
			//	Important Audit Note: In order to configure a audit setting that has an individual audit message, the AuditName (7th param) must be a unique value and the message needs to be defined in the localized string file.

			new ReportPolicy(ReportCat.EffectivePolicy,         DALTALIXFeature.ZESM,                   "EffectivePolicy",                                              true,   true,   false,  @"daudit.Zesm.EffectivePolicy",			@"com.novell.zenworks.audit.web.resources.Audit~DELIM1~daudit.Zesm.EffectivePolicy.label" ),
			new ReportPolicy(ReportCat.EffectiveSettings,       DALTALIXFeature.ZESM,                   "EffectiveSetting",                                             true,   true,   false,  "", ""),
			new ReportPolicy(ReportCat.LocationSecurity,        DALTALIXFeature.ZESM,                   "LocationSecurity",                                             true,   true,   true,   @"daudit.Security.LocationsDetails",	@"com.novell.zenworks.audit.web.resources.Audit~DELIM1~daudit.Security.LocationsDetails.label" ),
			new ReportPolicy(ReportCat.LocationConfig,          DALTALIXFeature.All,                     "LocationConfig",                                               true,   false,  true,   "", ""),

            new ReportPolicy(ReportCat.ZIDLocationConfig,       DALTALIXFeature.All,                    "ZIDLocationConfig",                                            true,   false,  true,   "daudit.Configuration.LocationsDetails",	"com.novell.zenworks.audit.web.resources.Audit~DELIM1~daudit.Configuration.LocationsDetails.label"),
			new ReportPolicy(ReportCat.ZIDLocationSecurity,     DALTALIXFeature.ZESM,                   "ZIDLocationSecurity",                                          true,   false,  true,   "", ""),

			new ReportPolicy(ReportCat.FilesWrittenToRemovable, DALTALIXFeature.ZESM,                   "FilesWrittenToRemovable",                                      true,   false,  false,  "daudit.remStrorage.device.fileCopiedTo",				"com.novell.zenworks.audit.web.resources.Audit~DELIM1~daudit.remStrorage.device.fileCopiedTo.label"),
			new ReportPolicy(ReportCat.FilesReadFromRemovable,  DALTALIXFeature.ZESM,                   "FilesReadFromRemovable",                                       true,   false,  false,	"", ""),
			new ReportPolicy(ReportCat.FilesWrittenToOptical,   DALTALIXFeature.ZESM,                   "FilesWrittenToOptical",                                        true,   false,  false,	"", ""),
			new ReportPolicy(ReportCat.FilesReadFromOptical,    DALTALIXFeature.ZESM,                   "FilesReadFromOptical",                                         true,   false,  false,	"", ""),
			new ReportPolicy(ReportCat.FilesWrittenToFixed,     DALTALIXFeature.ZESM,                   "FilesWrittenToFixed",                                          true,   false,  false,	"", ""),
			new ReportPolicy(ReportCat.FilesReadFromFixed,      DALTALIXFeature.ZESM,                   "FilesReadFromFixed",                                           true,   false,  false,	"", ""),
			new ReportPolicy(ReportCat.FilesWrittenToSafeHarbors,DALTALIXFeature.ZESM,                  "FilesWrittenToSafeHarbor",                                     true,   false,  false,	"", ""),
			new ReportPolicy(ReportCat.FilesReadFromSafeHarbors,DALTALIXFeature.ZESM,                   "FilesReadFromSafeHarbor",                                      true,   false,  false,	"", ""),

			new ReportPolicy(ReportCat.FileAccessDetails,       DALTALIXFeature.ZESM,                   "FileAccessDetails",                                            true,   false,  true,   @"daudit.Zesm.FileAccessDetails",				@"com.novell.zenworks.audit.web.resources.Audit~DELIM1~daudit.Zesm.FileAccessDetails.label"),

			new ReportPolicy(ReportCat.AppControlEnforcement,   DALTALIXFeature.ZESM,                   "ApplicationAccess",                                            true,   false,  false,	"", ""),
			new ReportPolicy(ReportCat.StorageAccess,           DALTALIXFeature.ZESM,                   "StorageAccess",                                                true,   false,  false,	"", ""),
			new ReportPolicy(ReportCat.USBAccess,               DALTALIXFeature.ZESM,                   "USBAccess",                                                    true,   false,  false,	"", ""),
			new ReportPolicy(ReportCat.HardwareAccess,          DALTALIXFeature.ZESM,                   "HardwareAccess",                                               true,   false,  false,	"", ""),

			new ReportPolicy(ReportCat.SecurityEventsPassword,  DALTALIXFeature.All,                     "SecurityPasswordAttempts",                                     true,   false,  false,	"", ""),
            new ReportPolicy(ReportCat.SecurityEventsOverride,	DALTALIXFeature.All,                    "SecurityOverride",                                             true,   false,  false,	"", ""),
			new ReportPolicy(ReportCat.SecurityEventsFiles,     DALTALIXFeature.CSD,                    "SecurityFileProtection",                                       true,   false,  false,	"", ""),
			new ReportPolicy(ReportCat.SecurityEventsRegistry,  DALTALIXFeature.CSD,                    "SecurityRegistryProtection",                                   true,   false,  false,	"", ""),
			new ReportPolicy(ReportCat.SecurityEventsHardware,  DALTALIXFeature.ZESM,                   "SecurityHardwareProtection",                                   true,   false,  false,	"", ""),
			new ReportPolicy(ReportCat.SecurityEventsBindings,  DALTALIXFeature.CSD,                    "SecurityBindingsProtection",                                   true,   false,  false,	"", ""),
			new ReportPolicy(ReportCat.SafeHarborUserDefined,   DALTALIXFeature.ZESM,                   "UserSafeHarbors",                                              true,   false,  false,	"", ""),

			new ReportPolicy(ReportCat.FdeVolumeEncrypted,     DALTALIXFeature.FDE,                    "FDEVolumeEncrypted",                                           true,   false,  false,	@"daudit.Fde.VolumeEncrypted",					@"com.novell.zenworks.audit.web.resources.Audit~DELIM1~daudit.Fde.VolumeEncrypted.label" ),
			new ReportPolicy(ReportCat.FdeVolumeDecrypted,     DALTALIXFeature.FDE,                    "FDEVolumeDecrypted",                                           true,   false,  false,	@"daudit.Fde.VolumeDecrypted",					@"com.novell.zenworks.audit.web.resources.Audit~DELIM1~daudit.Fde.VolumeDecrypted.label" ),
			new ReportPolicy(ReportCat.FdeVolumeEncryptionStarted, DALTALIXFeature.FDE,				  "FDEVolumeEncryptionStarted",											true,   false,  false,	@"daudit.Fde.VolumeEncryptionStarted",			@"com.novell.zenworks.audit.web.resources.Audit~DELIM1~daudit.Fde.VolumeEncryptionStarted.label" ),
			new ReportPolicy(ReportCat.FdeVolumeDecryptionStarted, DALTALIXFeature.FDE,				  "FDEVolumeDecryptionStarted",											true,   false,  false,	@"daudit.Fde.VolumeDecryptionStarted",			@"com.novell.zenworks.audit.web.resources.Audit~DELIM1~daudit.Fde.VolumeDecryptionStarted.label" )
        };
	}
}
