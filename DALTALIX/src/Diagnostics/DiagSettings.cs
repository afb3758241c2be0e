/*
 * Records which DiagCat categories to collect and whether to keep temporary files. Every read and
 * write goes through m_monitor, so settings can be shared between threads. Values come from the
 * defaults in keyList, from an XML document, or from the registry, and can be saved back to
 * either.
 */
namespace DALTALIX.Diagnostics {
	using System;
	using System.Diagnostics;
	using System.Windows;
	using System.Xml;
	using DALTALIX.Utils;
	using DALTALIX.Base;
	using DALTALIX.Event;

public class DiagSettings : ICloneable {

	#region Settings
	/// <summary>
	/// Links a category to its XML attribute name or registry value name, and to its default
	/// setting.
	/// </summary>
	public class Key {
		public Key(DiagCat cat, string subKey, bool defaultValue) { Category = cat; SubKey = subKey; DefaultValue = defaultValue; }
		public DiagCat Category { get; private set; }
		public string SubKey { get; private set; }
		public bool DefaultValue { get; private set; }
		} // class DiagSettings.Key

	public const string Keep_Temporary_Name = "KeepTemporaryFiles";

	public const int BASIC_TIMEOUT = 2; // in minutes

	/// <summary>
	/// _Active is indexed by (int)DiagCat, so every category listed here needs an enum value from 0
	/// to 14.
	/// </summary>
	public static Key[] keyList = {
		new Key(DiagCat.Policy,            "Policy", true),
		new Key(DiagCat.ClientStatus,      "ClientStatus", true),
		new Key(DiagCat.Registry,          "Registry", false),
		new Key(DiagCat.GPO,               "GPO", true),
		new Key(DiagCat.Logs,              "Logs", true),
		new Key(DiagCat.Network,           "Network", true),
		new Key(DiagCat.Reports,           "Reports", true),
		new Key(DiagCat.EventLogs,         "EventLogs", true),
		new Key(DiagCat.SystemInformation, "SystemInformation", true),
		new Key(DiagCat.Session,           "Session", true),
		new Key(DiagCat.WiFi,              "WiFi", true),
		new Key(DiagCat.MemoryDump,        "MemoryDump", false),
		new Key(DiagCat.Framework,         "Framework", true),
		new Key(DiagCat.Store,             "Store", true), // for the secure store dump
		new Key(DiagCat.RegKeyList,        "RegistryKeyList", true)
		};

	bool[] _Active = new bool[15];

	bool _bKeepTemporaryFiles;

	object m_monitor = new object();
	#endregion Settings

	#region Static Helper Functions
	/// <summary>
	/// Returns null when the category has no entry in keyList.
	/// </summary>
	public static string CategoryName(DiagCat cat) {
		foreach (Key key in keyList) {
			if (cat == key.Category) return key.SubKey;
			}
		// failed
		return null;
		} // CategoryName
	#endregion Static Helper Functions

	#region Constructors
	public DiagSettings() { Reset(); }

	public DiagSettings(DiagSettings source) {
		// Only the source is locked, because the new object is not yet visible to any other
		// thread.
		lock (source.m_monitor) {
			for (int i = 0; i < _Active.Length; i++) _Active[i] = source._Active[i];
			KeepTemporaries = source.KeepTemporaries;
			}
		} // copy cons
	#endregion

	public void Reset() {
		// Example: after a reset, every category is on except Registry and MemoryDump, and
		// temporary files are not kept.
		lock (m_monitor) {
			// We now force them to be always registered
			foreach (Key key in keyList) SetActivity(key.Category, key.DefaultValue);

			KeepTemporaries = false;
			} // lock
		} // Reset


	#region Configuration Related Methods
	/// <summary>
	/// A category value outside 0 to 14 throws IndexOutOfRangeException.
	/// </summary>
	public bool Active(DiagCat cat) { lock (m_monitor) return _Active[(int)cat]; }

	public void SetActivity(DiagCat cat, bool active) { lock (m_monitor) _Active[(int)cat] = active; }

	public bool KeepTemporaries { get { lock (m_monitor) return _bKeepTemporaryFiles; } set { lock (m_monitor) _bKeepTemporaryFiles = value; } }

	/// <summary>
	/// Produces a document shaped like &lt;Diagnostics&gt;&lt;Activity Policy=".." ...
	/// /&gt;&lt;KeepTemporaryFiles Enable=".."/&gt;&lt;/Diagnostics&gt;. The inner lock is allowed
	/// because Monitor locks are re-entrant.
	/// </summary>
	public void SettingsDoc(out XmlDocument doc) {
		lock (m_monitor) {
			XmlNode root;
			// create a new document
			XmlHelper.CreateDocument("Diagnostics", out doc, out root);

			// add the items
			XmlNode node = XmlHelper.AddElement("Activity", null, root, null);
			XmlNode store = XmlHelper.AddElement(Keep_Temporary_Name, null, root, null);

			lock (m_monitor) {
			foreach (Key key in keyList) XmlHelper.AddAttributeAsBool(key.SubKey, _Active[(int)key.Category], node);
			XmlHelper.AddAttributeAsBool("Enable", _bKeepTemporaryFiles, store);
			} // lock
			} // lock
		} // SettingsDoc


	public void ApplySettingsDoc(string settingsDoc) {
		bool bLocated;

		// Resets first, so a missing element keeps the defaults and a missing attribute falls back
		// to its key's default.
		Reset();

		lock (m_monitor) {
			XmlReader reader = null;
			using (reader = XmlHelper.FindElement(settingsDoc, "Activity", out bLocated)) {
				if (bLocated) {
					lock (m_monitor) {
						foreach (Key key in keyList) {
							bool bValue = XmlHelper.ReadAttributeAsBool(reader, key.SubKey, key.DefaultValue);
							_Active[(int)key.Category] = bValue;
							}
						XmlHelper.ReadAttributeAsBool(reader, "Permanent", false);
						}// lock
					} // got it
				} // read activity

			using (reader = XmlHelper.FindElement(settingsDoc, Keep_Temporary_Name, out bLocated)) {
				if (bLocated) {
					lock (m_monitor) {
						_bKeepTemporaryFiles = XmlHelper.ReadAttributeAsBool(reader, "Enable", false);
						} // lock
					} // got it
				} // read keep temp files
			} // lock
		} // ApplySettingsDoc

	/// <summary>
	/// Returns a separate copy made by the copy constructor, so later changes to either object do
	/// not affect the other.
	/// </summary>
	public Object Clone() { return new DiagSettings(this); }


	// Save current setting to registry
	public void SaveToRegistry(IEventProducer producer) {
		// Writes to the registry only when running in the service process.
		if (Service.ProcessType == ProcessTypeID.Service) {

			// The keep temp is only saved when set, it will make the regkeys permenant.

			foreach (Key key in keyList)
				ConfigStore.Instance.SetRegItem(producer, "Diagnostics", key.SubKey, Active(key.Category));
			if (KeepTemporaries)
				ConfigStore.Instance.SetRegItem(producer, "Diagnostics", Keep_Temporary_Name, KeepTemporaries);
			}
		}

	/// <summary>
	/// Refreshes the cached registry value before reading it, falling back to the default when it
	/// is absent.
	/// </summary>
	bool ReadRegistryValue(IEventProducer producer, string subKey, bool bDefaultValue) {
		ConfigStore.Instance.RegistryRefresh(producer, "Diagnostics", subKey);
		return ConfigStore.Instance.ConfigBool("Diagnostics", subKey, bDefaultValue);
		}

	// Read Settings from registry
	public void ReadRegistry(IEventProducer producer) {
		// Holding the lock for the whole loop means no other thread sees a mix of old and new
		// flags.
		lock (m_monitor) {
			foreach (Key key in keyList)
				SetActivity(key.Category, ReadRegistryValue( producer, key.SubKey, key.DefaultValue) );
			KeepTemporaries = ReadRegistryValue(producer, Keep_Temporary_Name, false);
			}
		}//ReadRegistry
	#endregion
	} // class DiagSettings
} // ns
