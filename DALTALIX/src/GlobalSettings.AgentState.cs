/*
 * Keeps the agent's identity, diagnostics, support, security-center, policy and feature state in
 * private fields guarded by the single m_monitor lock, while CheckDeviceId is serialized
 * separately on m_DeviceIdMonitor. Each setter compares the new value with the stored one, and
 * only on a real difference writes it and calls Changed with a section name, so repeated identical
 * assignments are silent. Identity setters that affect foreign keys record the change inside the
 * lock and call ForeignKeys.RequestFKRefresh only after leaving it. List accessors return copies
 * taken under the lock, so callers can enumerate them while other threads keep changing the stored
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Assemblies;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Resources;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Xml.Serialization;
using DALTALIX.Diagnostics;
using DALTALIX.Event;
using DALTALIX.Log;
using DALTALIX.Primitives;
using DALTALIX.Reporting;

namespace DALTALIX
{
	public sealed partial class GlobalSettings : ILogSource
	{
		#region ZoneID

		public string ZoneId
		{
			get { lock (m_monitor) { return m_zoneId; } }
			set {

				bool changed = false;
				lock (m_monitor)
				{
					// string.Compare treats two nulls as equal and null as different from any
					// string, so clearing an unset zone or assigning the same text again does
					// nothing. The match is case-sensitive, so "ABC" replacing "abc" counts as a
					// change and triggers a foreign-key refresh.
					if (string.Compare(m_zoneId, value) != 0)
					{
						changed = true;
						m_zoneId = value;
						Changed("Zone", true);
					}
				}
				// The flag carries the result out of the lock, so the refresh request runs with
				// m_monitor released.
				if (changed)
					ForeignKeys.RequestFKRefresh();
			}
		}

		public string DeviceId
		{
			get { lock (m_monitor) {return m_deviceId; } }
			set {

				bool changed = false;
				lock (m_monitor)
				{
					if (string.Compare(m_deviceId, value) != 0)
					{
						changed = true;
						m_deviceId = value;
						// Device id changes are reported under the same "Zone" section name as
						// ZoneId.
						Changed("Zone", true);
					}
				}
				if (changed)
					ForeignKeys.RequestFKRefresh();
			}
		}

		/// <summary>
		/// Resolves the device id until checkedDeviceIdOnce latches. A non-empty DeviceGuid file
		/// under the install path wins. Otherwise a random id is generated when SessionManagement
		/// is not 2. With SessionManagement equal to 2, an id is generated only when force is set
		/// and none exists yet.
		/// </summary>
		public void CheckDeviceId(bool force)
		{
			lock (m_DeviceIdMonitor)
			{
				// Only the first two branches set the latch. The forced branch leaves it clear, so
				// a later call can still pick up a DeviceGuid file that appears afterwards and
				// replace the generated id.
				if (!checkedDeviceIdOnce)
				{
					string zenInstall1 = Helper.ZENworksInstallPath;
					string dviceIdMaybe = string.Empty;

					if (!string.IsNullOrEmpty(zenInstall1))
					{
						string deviceGuidPath = Path.Combine(zenInstall1, @"Conf\DeviceGuid");

						// Any read failure, such as a missing file or directory, leaves the
						// candidate empty, so control falls through to the generation branches
						// instead of throwing.
						try
						{
							 dviceIdMaybe =  File.ReadAllText(deviceGuidPath);
						}
						catch (Exception ex)
						{
							ex.DoNothing();
						}
					}

					if (!string.IsNullOrEmpty(dviceIdMaybe))
					{
						checkedDeviceIdOnce = true;

						// The comparison ignores case, so a file value that differs from the
						// stored id only in letter case keeps the stored id.
						if (string.Compare(dviceIdMaybe, DeviceId, true) != 0)
						{
							if (string.IsNullOrEmpty(DeviceId))
							{
								Service.Log.Write(LogSeverity.Debug, this, 
									"new device id value - {0}", dviceIdMaybe);
							}
							else
							{
								Service.Log.Write(LogSeverity.Debug, this, 
									"device id from {0} to {1}", DeviceId, dviceIdMaybe);
							}

							// Assigning through the property rather than the field takes
							// m_monitor, calls Changed and requests a foreign-key refresh.
							DeviceId = dviceIdMaybe;
						}
					}

					else if (Service.Settings.SessionManagement != 2)
					{
						checkedDeviceIdOnce = true;

						if (string.IsNullOrEmpty(DeviceId))
						{
							// The "N" format yields 32 hex digits without hyphens. Generation
							// happens only when no id is stored, so an existing id survives a
							// missing file.
							DeviceId = Guid.NewGuid().ToString("N");
							Service.Log.Write(LogSeverity.Debug, this, "Generated Device Id: {0}", DeviceId);
						}
					}
					else if (force && string.IsNullOrEmpty(DeviceId))
					{
						DeviceId = Guid.NewGuid().ToString("N");
						Service.Log.Write(LogSeverity.Debug, this, "Forced to generate a DeviceId: {0}", DeviceId);
					}

				}
			}
		}

		#endregion

		#region Computer

		public string ComputerName
		{
			get { lock (m_monitor) { return m_computerName; } }
			set
			{
				bool changed = false;
				lock (m_monitor)
				{
					if (string.Compare(m_computerName, value) != 0)
					{
						changed = true;
						m_computerName = value;
						Changed("Computer", true);
					}
				}
				if (changed)
					ForeignKeys.RequestFKRefresh();
			}
		}

		public string ComputerDomain
		{
			get { lock (m_monitor) { return m_computerDomain; } }
			set
			{
				bool changed = false;
				lock (m_monitor)
				{
					if (string.Compare(m_computerDomain, value) != 0)
					{
						changed = true;
						m_computerDomain = value;
						Changed("Computer", true);
					}
				}
				if (changed)
					ForeignKeys.RequestFKRefresh();
			}
		}

		public string ComputerLocalSID
		{
			get { lock (m_monitor) { return m_computerLocalSID;  } }
			set { lock (m_monitor) {
				// Unlike the name and domain setters, a SID change only calls Changed and does not
				// request a foreign-key refresh.
				if (string.Compare(m_computerLocalSID, value) != 0)
				{
					m_computerLocalSID = value;
					Changed("Computer", true);
				}
			} }
		}

		/// <summary>
		/// Writes all three values inside one lock whether or not they differ, and signals once for
		/// any difference. Unlike the ComputerLocalSID setter, a change to the local SID alone here
		/// also requests a foreign-key refresh.
		/// </summary>
		public void SetComputerIdentity(string domain, string name, string localSID)
		{
			bool changedFK;

			lock (m_monitor)
			{
				changedFK = string.Compare(domain, m_computerDomain) != 0
					|| string.Compare(name, m_computerName) != 0 
					|| string.Compare(localSID, m_computerLocalSID) != 0;

				m_computerDomain = domain;
				m_computerName = name;
				m_computerLocalSID = localSID;

				if (changedFK)
					Changed("Computer", true);
			}
			if (changedFK)
				ForeignKeys.RequestFKRefresh();
		}

		#endregion

		#region U:ZENworks

		public string ZENID
		{
			get { lock (m_monitor) { return m_zenID; } }
			set
			{
				bool changed = false;
				lock (m_monitor)
				{
					if (string.Compare(m_zenID, value) != 0)
					{
						changed = true;
						m_zenID = value;
						// ZENworks user fields pass false as Changed's second argument, as do
						// diagnostics, testing, support and policy-name updates. Zone, computer,
						// security-center and active-policy updates pass true.
						Changed("ZENworks", false);
					}
				}
				if (changed)
					ForeignKeys.RequestFKRefresh();
			}
		}

		public string ZENName
		{
			get { lock (m_monitor) { return m_zenName; } }
			set
			{
				bool changed = false;
				lock (m_monitor)
				{
					if (string.Compare(m_zenName, value) != 0)
					{
						changed = true;
						m_zenName = value;
						Changed("ZENworks", false);
					}
				}
				if (changed)
					ForeignKeys.RequestFKRefresh();
			}
		}

		public bool ZENAdmin
		{
			get { lock (m_monitor) { return m_zenAdmin; } }
			// Admin and terminal id changes call Changed but, unlike ZENID and ZENName, never
			// request a foreign-key refresh.
			set { lock (m_monitor) {
				if (m_zenAdmin != value)
				{
					m_zenAdmin = value;
					Changed("ZENworks", false);
				} } }
		}

		public int ZENTerminalID
		{
			get { lock (m_monitor) { return m_zenTerminalID; } }
			set {
				lock (m_monitor) {
					if (m_zenTerminalID != value)
					{
						m_zenTerminalID = value;
						Changed("ZENworks", false);
					} } }
		}
		#endregion

		#region Diagnostics

		/// <summary>
		/// Diagnostics progress, count and maximum all report under XML_DIAGNOSTICS. The setters
		/// store counts as given, with no range check against the maximum, so callers must order
		/// their updates themselves.
		/// </summary>
		public Diagnostics.Progress DiagnosticsProgress
		{
			get { lock (m_monitor) { return m_diagState; } }
			set { lock (m_monitor) {
				if (m_diagState != value)
				{
					m_diagState = value;
					Changed(XML_DIAGNOSTICS, false);
				} } }
		}

		public int DiagnosticsCount
		{
			get { lock (m_monitor) { return m_diagCount; } }
			set { lock (m_monitor) {
				if (m_diagCount != value)
				{
					m_diagCount = value;
					Changed(XML_DIAGNOSTICS, false);
				} } }
		}

		public int DiagnosticsMaxCount
		{
			get { lock (m_monitor) { return m_diagMaxCount; } }
			set { lock (m_monitor) {
				if (m_diagMaxCount != value)
				{
					m_diagMaxCount = value;
					Changed(XML_DIAGNOSTICS, false);
				} } }
		}

		/// <summary>
		/// Test progress and counters mirror the diagnostics trio but report under "Testing".
		/// </summary>
		public Diagnostics.Progress TestProgress
		{
			get { lock (m_monitor) { return m_testState; } }
			set { lock (m_monitor) {
				if (m_testState != value)
				{
					m_testState = value;
					Changed("Testing", false);
				} } }
		}

		public int TestCount
		{
			get { lock (m_monitor) { return m_testCount; } }
			set { lock (m_monitor) {
				if (m_testCount != value)
				{
					m_testCount = value;
					Changed("Testing", false);
				} } }
		}

		public int TestMaxCount
		{
			get { lock (m_monitor) { return m_testMaxCount; } }
			set { lock (m_monitor) {
				if (m_testMaxCount != value)
				{
					m_testMaxCount = value;
					Changed("Testing", false);
				} } }
		}
		#endregion

		#region Support

		public int SupportFlags
		{
			get { lock (m_monitor) { return m_supportFlags; } }
			set { lock (m_monitor) {
				if (m_supportFlags != value)
				{
					m_supportFlags = value;
					Changed(XML_SUPPORT, false);
				} } }
		}

		public string SupportKey
		{
			get { lock (m_monitor)
				{
					// The stored key is kept after expiry. While m_supportPwd.Expired reports it
					// expired, the getter returns null, so callers must handle null even after
					// setting a key.
					return m_supportPwd.Expired(m_supportKey) ? null : m_supportKey;
				} }
			set { lock (m_monitor) {
				// String != compares content ordinally, so only a different key, or a switch to or
				// from null, signals a change.
				if (m_supportKey != value)
				{
					m_supportKey = value;
					Changed(XML_SUPPORT, false);
				} } }
		}

		#endregion

		#region WSC

		public int WindowsFirewallState
		{
			get { lock (m_monitor) { return m_windowsFirewallState; } }
			set {
				lock (m_monitor) {
					if (m_windowsFirewallState != value)
					{
						m_windowsFirewallState = value;
						Changed("WSC", true);
					}
				}
			}
		}

		/// <summary>
		/// The local setting overrides policy: Disable forces false, Enable forces true, and any
		/// other stored number defers to PolicyWSCRegistration. For example, a LocalWSCRegistration
		/// matching neither member with policy true yields true.
		/// </summary>
		public bool WSCRegistration
		{
			get { lock (m_monitor) 
				{
					if (m_localWSCRegistration == ((int)DALTALIX.WSCRegistrationType.Disable))
					{
						return false;
					}
					else if (m_localWSCRegistration == ((int)DALTALIX.WSCRegistrationType.Enable))
					{
						return true;
					}
					else
					{
						return m_bPolicyWSCRegistration;
					}
				} }
		}

		public bool PolicyWSCRegistration
		{
			get { lock (m_monitor) { return m_bPolicyWSCRegistration; } }
			set
			{
				lock (m_monitor)
				{
					if (m_bPolicyWSCRegistration != value)
					{
						m_bPolicyWSCRegistration = value;
						Changed("WSC", true);
					}
				}
			}
		}

		/// <summary>
		/// Stored as a plain int, so any value is accepted. Only the Disable and Enable members
		/// change how WSCRegistration resolves.
		/// </summary>
		public int LocalWSCRegistration
		{
			get { lock (m_monitor) { return m_localWSCRegistration; } }
			set
			{
				lock (m_monitor)
				{
					if (m_localWSCRegistration != value)
					{
						m_localWSCRegistration = value;
						Changed("WSC", true);
					}
				}
			}
		}

		#endregion

		#region PolicyNameList and PolicyTagList

		/// <summary>
		/// Maps the numeric type through PolicyTypeTrans to its Tag1 text. The null check keeps an
		/// unknown type answering false after the assert.
		/// </summary>
		public bool PolicyInList(int policyType)
		{
			StringTranslation p = StringTranslation.Find(PolicyConst.PolicyTypeTrans, policyType);
			Service.Assert(p != null, this, "policyType {0} not found", policyType);
            return p != null && PolicyInList(p.Tag1);
		}

		public bool PolicyInList(string policyType)
		{
			lock (m_monitor) {
				foreach (PolicyName pn in m_policyNameList)
				{
					// The type match here is case-sensitive, unlike the id and version matching in
					// the overload below.
					if (string.Compare(pn.PolicyType, policyType) == 0)
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Id and version match ignoring case. For device-context entries the conflict resolution
		/// must also match, so one device policy can be listed once per resolution. Any other
		/// context matches whatever pcr is passed.
		/// </summary>
		public bool PolicyInList(string id, string version, PolicyConflictResolution pcr)
		{
			lock (m_monitor) {
				foreach (PolicyName pn in m_policyNameList)
				{
					if (string.Compare(pn.Id, id, true) == 0 &&
						string.Compare(pn.Version, version, true) == 0)
					{
						if (pn.PolicyContext == PolicyType.device)
						{
							if (pn.ConflictResolution != pcr)
								continue;
						}
						return true;
					}
				}
				return false;
			}
		}
		public void PolicyAdd(PolicyName pn)
		{
			lock (m_monitor) {

				Service.Assert(!string.IsNullOrEmpty(pn.SessionTag), this, "Session Tag is null");

				// Uses the same identity rule as PolicyInList. A duplicate returns silently,
				// without logging or calling Changed.
				foreach (PolicyName n in m_policyNameList)
				{
					if (string.Compare(n.Id, pn.Id, true) == 0 &&
					string.Compare(n.Version, pn.Version, true) == 0)
					{
						if (n.PolicyContext != PolicyType.device || n.ConflictResolution == pn.ConflictResolution)
						return;
					}
				}
				m_policyNameList.Add(pn);
				Service.Log.Write(LogSeverity.Critical1, LogCat.Session,
					"Settings:PolicyAdd() m_policyNameList adding policy with: Name:{0}; Version:{1}; ID: {2}; and Conflict Resolution: {3}", pn.Name, pn.Version, pn.Id,
					pn.ConflictResolution);
						
				Changed(XML_POLICY, false);
			}
		}
		public void PolicyClear() {
			lock (m_monitor) {
				if (m_policyNameList.Count != 0) {
					m_policyNameList = new List<PolicyName>();
						Changed(XML_POLICY, false);
					}
				}
		}

		/// <summary>
		/// Rebuilds the list from pnList. Duplicates inside pnList collapse under PolicyAdd's rule,
		/// and Changed can fire once for the clear and once per added entry.
		/// </summary>
		public void PolicyAdd(List<PolicyName> pnList) {
			PolicyClear();
			foreach (PolicyName pn in pnList)
				PolicyAdd(pn);
		}

		public List<PolicyName> PolicyList() {
			lock (m_monitor) {
				List<PolicyName> pnList = new List<PolicyName>();
				foreach (PolicyName pn in m_policyNameList)
					pnList.Add(pn);
				return pnList;
			}
		}

		/// <summary>
		/// Keeps one entry per tag, matched ignoring case. The same version, compared
		/// case-sensitively, returns without change. A different version is removed and the new
		/// entry appended; for example, existing "A"/"1" plus "a"/"2" leaves only "a"/"2" at the
		/// end of the list.
		/// </summary>
		public void PolicyAddTag(TaggedVersion tv)
		{
			lock (m_monitor)
			{
				TaggedVersion deleteTV = null;
				foreach (TaggedVersion t in m_policyTagList)
				{
					if (string.Compare(t.Tag, tv.Tag, true) == 0)
					{
						if (string.Compare(t.Version, tv.Version) == 0)
						return;
						deleteTV = t;
						break;
					}
				}
				if (deleteTV != null)
					m_policyTagList.Remove(deleteTV);
				m_policyTagList.Add(tv);
					Changed(XML_POLICY, false);
				}
		}

		private void PolicyClearTags()
		{
			lock (m_monitor) {
				if (m_policyTagList.Count != 0) {
					m_policyTagList = new List<TaggedVersion>();
					Changed(XML_POLICY, false);
				}
			}
		}

		/// <summary>
		/// Like PolicyAdd with a list, it clears first, so tags absent from pnList are dropped.
		/// </summary>
		public void PolicyAddTags(List<TaggedVersion> pnList) {
			PolicyClearTags();
			foreach (TaggedVersion pn in pnList)
				PolicyAddTag(pn);
		}

		public List<TaggedVersion> PolicyTagList() {
			lock (m_monitor) {
				List<TaggedVersion> pnList = new List<TaggedVersion>();
				foreach (TaggedVersion pn in m_policyTagList)
					pnList.Add(pn);
				return pnList;
			}
		}

		#endregion

		#region ActivePolicyList

		/// <summary>
		/// Uses the same translation as PolicyInList(int), but tests the result against the active
		/// list.
		/// </summary>
		public bool IsActivePolicy(int policyType)
		{
			StringTranslation p = StringTranslation.Find(PolicyConst.PolicyTypeTrans, policyType);
			Service.Assert(p != null, this, "policyType {0} not found", policyType);
            return p != null && IsActivePolicy(p.Tag1);
		}

		public bool IsActivePolicy(string policyType)
		{
			lock (m_monitor) {
				// Only the Data field, which holds the policy type, is compared, ignoring case, so
				// any session or policy id counts.
				foreach (OpID op in m_ActivePolicyList)
				{
					if (string.Compare(op.Data, policyType, true) == 0)
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// All four keys match ignoring case, and an exact duplicate is dropped. Each session,
		/// policy, version and type combination therefore appears at most once, so
		/// RemoveActivePolicy needs to remove only the first match.
		/// </summary>
		public void AddActivePolicy(string sessionID, string policyID, string policyVersion, string policyType)
		{
			lock (m_monitor) {
				foreach (OpID t in m_ActivePolicyList)
				{
					if (
						string.Compare(t.SessionID, sessionID, true) == 0 &&
						string.Compare(t.PolicyID, policyID, true) == 0 &&
						string.Compare(t.PolicyVersion, policyVersion, true) == 0 &&
						string.Compare(t.Data, policyType, true) == 0)
					{
						return;
					}
				}
				OpID op = new OpID();
				op.SessionID = sessionID;
				op.PolicyID = policyID;
				op.PolicyVersion = policyVersion;
				op.Data = policyType;
				m_ActivePolicyList.Add(op);
				Changed("Active Policy", true);
			}
		}

		public void RemoveActivePolicy(string sessionID, string policyID, string policyVersion, string policyType)
		{
			lock (m_monitor) {
				OpID deleteOP = null;
				foreach (OpID t in m_ActivePolicyList)
				{
					if (
						string.Compare(t.SessionID, sessionID, true) == 0 &&
						string.Compare(t.PolicyID, policyID, true) == 0 &&
						string.Compare(t.PolicyVersion, policyVersion, true) == 0 &&
						string.Compare(t.Data, policyType, true) == 0)
					{
						deleteOP = t;
						break;
					}
				}
				if (deleteOP != null)
				{
					m_ActivePolicyList.Remove(deleteOP);
					Changed("Active Policy", true);
				}
			}
		}

		public List<OpID> ActivePolicyList()
		{
			lock (m_monitor)
			{
				List<OpID> pl = new List<OpID>();
				foreach (OpID op in m_ActivePolicyList)
					pl.Add(op);
				return pl;
			}
		}
		#endregion

		#region Loaded Features

		public bool IsFeatureLoaded(DALTALIXFeature feature)
		{
			lock (m_monitor) {
				foreach (DALTALIXFeature f in m_loadedFeatures)
				{
					if (f == feature)
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Order is ignored: the lists differ only when counts differ or some new entry is missing
		/// from the old list. So [A,B] after [B,A] is no change, and [A,A] after [A,B] also counts
		/// as equal because both A entries are found.
		/// </summary>
		public void SetLoadedFeatures(List<DALTALIXFeature> flist)
		{
			lock (m_monitor)
			{
				bool change = false;
				if (m_loadedFeatures.Count != flist.Count)
				{
					change = true;
				}
				else
				{

					Service.Log.Write(LogSeverity.Debug, this,
						"SetLoadedFeatures comparing new features {0} against loadedFeatures: {1}",
						string.Join(",", flist.Select(x => x.ToString()).ToArray()),
						string.Join(",", m_loadedFeatures.Select(x => x.ToString()).ToArray()));

					foreach (DALTALIXFeature f in flist)
					{
						if (!m_loadedFeatures.Contains(f))
						{
							change = true;
							break;
						}
					}
				}
				if (change)
				{
					// Stores the caller's list itself, not a copy, so the caller must not change
					// it afterwards; the getters copy it under the lock.
					m_loadedFeatures = flist;
					Changed(LOADED_FEATURE_CHANGE, false);
				}
			}
		}

		public List<DALTALIXFeature> LoadedFeatures()
		{
			lock (m_monitor) {

				List<DALTALIXFeature> f = new List<DALTALIXFeature>(m_loadedFeatures);

				Service.Log.Write(LogSeverity.Debug, this,
					"LoadedFeatures returning {0}",
					string.Join(",", f.Select(x => x.ToString()).ToArray()));


				return f;
			}
		}
		#endregion

		#region Configured Features

		public bool IsFeatureConfigured(DALTALIXFeature feature)
		{
			lock (m_monitor) {

				Service.Log.Write(LogSeverity.Debug, this,
					"IsFeatureConfigured looking for feature {0} against configFeatures: {1}", feature,
					string.Join(",", m_configFeatures.Select(x => x.ToString()).ToArray()));


				foreach (DALTALIXFeature f in m_configFeatures)
				{
					if (f == feature)
						return true;
				}
				return false;
			}
		}

		public void AddConfigFeature(DALTALIXFeature feature)
		{
			lock (m_monitor) {
				// On a non-workstation OS the ZESM and FDE features are dropped silently, with no
				// timestamp, Changed call or event.
				if (!Primitives.OS.IsWorkstation)
				{
					if (feature == DALTALIXFeature.ZESM || feature == DALTALIXFeature.FDE) { return; }
				}

				if (m_configFeatures.Contains(feature) == false)
				{
					// The modification time is local time and moves only on a real addition or
					// removal.
					m_configFeaturesModTime = DateTime.Now;
					m_configFeatures.Add(feature);
					Changed(CONFIG_FEATURE_CHANGE, true);
					// The event is posted only when both the event service and m_defaultProducer
					// exist. The Changed notification is raised either way.
					if (Service.Event != null && m_defaultProducer != null)
					{
						Service.Log.Write(LogSeverity.Debug, this, "Posting FrameworkChangeEvent in AddConfigFeature: {0}", feature);
						Service.Event.PostEvent(m_defaultProducer, new StringEvent(97, eSensitivity.Low, "ConfiguredFeature"));
					}
				}
			}
		}

		public void RemoveConfigFeature(DALTALIXFeature feature)
		{
			lock (m_monitor) {
				// There is no OS filter here, so removal works for any feature.
				if (m_configFeatures.Contains(feature))
				{
					m_configFeaturesModTime = DateTime.Now;
					m_configFeatures.Remove(feature);
					Changed(CONFIG_FEATURE_CHANGE, true);
					if (Service.Event != null && m_defaultProducer != null)
					{
						Service.Log.Write(LogSeverity.Debug, this, "Posting FrameworkChangeEvent in RemoveConfigFeature: {0}", feature);
						Service.Event.PostEvent(m_defaultProducer, new StringEvent(97, eSensitivity.Low, "ConfiguredFeature"));
					}
				}
			}
		}

		public List<DALTALIXFeature> ConfigFeatures()
		{
			// The copy is filled inside the lock and returned after the lock is released.
			List<DALTALIXFeature> f = new List<DALTALIXFeature>();
			lock (m_monitor) {
				foreach (DALTALIXFeature ff in m_configFeatures)
				{
					f.Add(ff);
				}
			}
			return f;
		}

		public DateTime ConfigFeatureModTime
		{
			get
			{
				lock (m_monitor)
					return m_configFeaturesModTime;
			}
		}

		public DateTime ConfigFeatureSyncTime
		{
			get
			{
				lock (m_monitor)
					return m_configFeaturesSyncTime;
			}
			set
			{
				lock (m_monitor)
				{
					// Helper.DateEqual decides equality, so an assignment it reports as equal
					// neither stores nor notifies.
					if (!Helper.DateEqual(value, m_configFeaturesSyncTime))
					{
						m_configFeaturesSyncTime = value;
						Changed(CONFIG_FEATURE_CHANGE, true);
					}
				}
			}
		}
		#endregion

		#region Driver Loaded Features

		public bool IsFeatureDriverLoaded(DALTALIXFeature feature)
		{
			lock (m_monitor) {
				foreach (DALTALIXFeature f in m_driverLoadedFeatures)
				{
					if (f == feature)
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Uses the same order-insensitive comparison and reference storage as SetLoadedFeatures,
		/// without the debug log.
		/// </summary>
		public void SetDriverLoadedFeatures(List<DALTALIXFeature> flist)
		{
			lock (m_monitor)
			{
				bool change = false;
				if (m_driverLoadedFeatures.Count != flist.Count)
				{
					change = true;
				}
				else
				{
					foreach (DALTALIXFeature f in flist)
					{
						if (!m_driverLoadedFeatures.Contains(f))
						{
							change = true;
							break;
						}
					}
				}
				if (change)
				{
					m_driverLoadedFeatures = flist;
					Changed(DRIVER_LOADED_FEATURE_CHANGE, false);
				}
			}
		}

		public List<DALTALIXFeature> DriverLoadedFeatures()
		{
			lock (m_monitor) {
				List<DALTALIXFeature> f = new List<DALTALIXFeature>();
				foreach (DALTALIXFeature c in m_driverLoadedFeatures)
					f.Add(c);
				return f;
			}
		}
		#endregion

		#region Required Dynamic Features

		public bool IsRequiredDynamicFeatureSet(DALTALIXFeature feature)
		{
			lock (m_monitor) {
				foreach (DALTALIXFeature f in m_requiredDynamicFeatures)
				{
					if (f == feature)
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// The scan and add run under one lock, so each feature is held at most once and the single
		/// List.Remove in RemoveRequiredDynamicFeature clears it completely. The mod time moves
		/// only on a real change.
		/// </summary>
		public void AddRequiredDynamicFeature(DALTALIXFeature feature)
		{
			lock (m_monitor) {
				bool foundFeature = false;
				foreach (DALTALIXFeature f in m_requiredDynamicFeatures)
				{
					if (f == feature)
					{
						foundFeature = true;
						break;
					}
				}
				if (!foundFeature)
				{
					m_requiredDynamicFeatures.Add(feature);
					m_requiredDynamicFeaturesModTime = DateTime.Now;
					Changed(CHANGE_DYNAMIC_FEATURES, true);
				}
			}
		}

		public void RemoveRequiredDynamicFeature(DALTALIXFeature feature)
		{
			lock (m_monitor) {
				if (m_requiredDynamicFeatures.Contains(feature))
				{
					m_requiredDynamicFeatures.Remove(feature);
					m_requiredDynamicFeaturesModTime = DateTime.Now;
					Changed(CHANGE_DYNAMIC_FEATURES, true);
				}
			}
		}

		#endregion
	}
}
