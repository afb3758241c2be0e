/*
 * Keeps one process-wide settings object. Its properties guard their fields with m_monitor, and
 * when a value really differs they call Changed. Changed logs the change, bumps RefreshVersion and
 * records the change name in a changed list and, for settings that must be kept, in a store list.
 * Callers poll HasChanged, Store and RefreshVersion to learn that something differs. Setting
 * BootId or LoadId also asks ForeignKeys for a key refresh after the lock is released. Timed
 * overrides are kept one per tag, ignoring case, and each password add or remove bumps a running
 * version number that is recorded through AddPasswordVersion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.Schema;
using System.Timers;
using Microsoft.Win32;

using DALTALIX.Log;
using DALTALIX.Auth;
using DALTALIX.FileObjects;
using DALTALIX.Mdm;
using DALTALIX.Server;
using DALTALIX.Event;
using DALTALIX.Location;
using DALTALIX.Reporting;

namespace DALTALIX
{
	// *******************************************************************************
	// Global Setting definitions
	// *******************************************************************************
	public sealed partial class GlobalSettings : ILogSource
	{
		const string XML_ATTR_CREATION_DATE = "CreationDate";
		const string XML_ATTR_VERSION_DATE = "VersionDate";
		const string XML_ATTR_LAST_SESSION = "LastSession";
		/// <summary>
		/// Counter bumped by every Changed call and never reset in this code, so two reads of
		/// RefreshVersion that differ by 2 mean two changes were recorded between them.
		/// </summary>
		private long m_refreshVersion = 0;
		private int m_transitionCount = 0;

		/// <summary>
		/// Guards the tracked settings fields, the change lists and the counter; every locked
		/// accessor here takes this same object, so reads and writes of these fields do not
		/// interleave.
		/// </summary>
		private object m_monitor = new object();

		//registry keys
		public const int NOT_SET = -2147483648;
		public const int ENABLED = 1;
		public const int DISABLED = 0;
		public const string REG_ISAT = "ISAT";
		public const string REG_AISAT = "AISAT";
		

		public const string CONFIGURED_FEATURES = "Configured Features";
		public const string ACTIVE_FEATURES = "Active Features";

		public const string SETTINGS_DOC = "Settings.xml";
		public const string SETTINGS_DOC_2 = "Settings2.xml";
		private bool mb_showNotify = false;

		private const string XML_ATTR_ENABLED = "Enabled";
		private const string XML_ATTR_START_TIME = "StartTime";
		private const string XML_ATTR_EXPIRE_TIME = "ExpireTime";
		private const string XML_ATTR_DATA = "Data";
		// versioning
		private const string XML_ATTR_CLIENT_VERSION = "ClientVersion";
		private const string XML_ATTR_OBFUSCATED = "Obfuscated";
		private const string XML_ATTR_RELEASE = "Release";
		private const string XML_ATTR_DEBUG = "Debug";
		private const string XML_ATTR_SHOW_NOTIFY_ICON = "ShowNotifyIcon";

		public const string LOADED_FEATURE_CHANGE = "Loaded Features";
		public const string CONFIG_FEATURE_CHANGE = "Config Features";
		public const string DRIVER_LOADED_FEATURE_CHANGE = "Driver Loaded Features";
		public const string FEATURE_TRANSITION_CHANGE = "Feature Transition";
		public const string FEATURE_PRE_CHECK_PASSED = "Feature Pre-Check";
		//Make the first version 1 so we can differentiate
		//from preeexisting random number we put in version
		//in fact make this whatever the first verion number
		//of the file was
		private const string XML_VERSION = "Version";
		const long CONFIGURED_FEATURES_VERSION = 1;  //GPs version want configed overidFeatures to be used
		const long DYNAMIC_DRIVERS_VERSION = 2;  //indicates that new drivers scheme should be used
												 //3 is 2.0 of content with dynamic drivers as before but ZESM
												 //not needed flags
		const long ZESM_NOT_NEEDED_VERSION_1 = 3;
		const long ZESM_NOT_NEEDED_VERSION_2 = 4;
		const long ZESM_NOT_NEEDED_VERSION_A = 5;
		const long CURRENT_VERSION = 5;

		/// <summary>
		/// Starts at CURRENT_VERSION (5) and has no setter here, so Version reports 5 unless other
		/// code assigns the field.
		/// </summary>
		long m_version = CURRENT_VERSION;

		/// <summary>
		/// m_changedList names every setting that changed; m_storeList names only those whose
		/// change was flagged to be kept. HasChanged and Store test whether each list has entries.
		/// </summary>
		List<string> m_changedList = new List<string>();
		List<string> m_storeList = new List<string>();

		private DateTime m_versionDate = DateTime.MinValue;
		private DateTime m_creationDate = DateTime.MinValue;
		private DateTime m_bootTime = DateTime.MinValue;
		private string m_bootId = string.Empty;
		private DateTime m_loadTime = DateTime.MinValue;
		private string m_LoadId = string.Empty;
		private DateTime m_lastStoreValidation = DateTime.MinValue;
		private string m_lastStoreValidationReason = string.Empty;
		private List<int> m_activeSessionPolicies = new List<int>();

		/// <summary>
		/// One entry is appended per real ClientVersion change, giving a timestamped trail of
		/// versions.
		/// </summary>
		private List<TaggedVersion> m_clientHistory = new List<TaggedVersion>();

		// VERSION ******************************************************************************
		private string m_clientVersion = string.Empty;

		//session support
		private List<OverrideItem> m_overrides = new List<OverrideItem>();
		private List<TaggedString> m_pwdVersionList = new List<TaggedString>();
		private List<TaggedString> m_pwdList = new List<TaggedString>();
		private List<OverridePasswordItem> m_overridePasswordList = new List<OverridePasswordItem>();
		/// <summary>
		/// Running password version, bumped once per password add or remove; its text form is what
		/// AddPasswordVersion receives.
		/// </summary>
		private int m_lastPwdVersion = 0;
		private int m_newOperationyNumber = -1;

		private const string XML_GENERAL = "General";
		private const string XML_ATTR_SESSION_MANAGEMENT = "SessionManagement";
		private const string XML_ATTR_DISTRIBUTION_TYPE = "DistributionType";
		private const string XML_ATTR_LOCAL_CSD = "LocalCSD";
		private const string XML_ATTR_LOCAL_CSD_ALLOWED = "LocalCSDAllowed";
		private const string XML_ATTR_LOCAL_CSD_DENIED = "LocalCSDDenied";
		private const string XML_ATTR_POLICY_CSD = "PolicyCSD";
		private const string XML_ATTR_POLICY_CSD_ALLOWED = "PolicyCSDAllowed";
		private const string XML_ATTR_ISAT = "ISAT";
		private const string XML_ATTR_FIRST_RUN = "FirstRun";
		private const string XML_ATTR_FIRST_RUN_DATE = "FirstRunDate";
		private const string XML_ATTR_BOOT_ID = "BootId";
		private const string XML_ATTR_BOOT_TIME = "BootTime";
		private const string XML_ATTR_LOAD_ID = "LoadId";
		private const string XML_ATTR_LOAD_TIME = "LoadTime";
		private const string XML_ATTR_LOCAL_WSC_REGISTER = "LocalWCSRegister";
		private const string XML_ATTR_POLICY_WSC_REGISTER = "PolicyWCSRegister";


		private const string XML_ATTR_HAS_UNINSTALL_PWD = "HasUninstalllPwd";
		private const string XML_ATTR_ADMIN_UNINSTALL = "AdminUninstall";
		private const string XML_ATTR_REBOOT_READY = "RebootReady";

		private const string XML_CHECKIN = "CheckIn";

		private const string XML_DISTRIBUTION_SERVER = "DistributionServer";
		private const string XML_MANAGEMENT_SERVER = "ManagementServer";
		private const string XML_REPORTING_SERVER = "ReportingServer";

		private const string XML_POLICY = "Policy";
		private const string XML_ATTR_SID = "SID";
		private const string XML_ATTR_NAME = "Name";
		private const string XML_ATTR_DOMAIN = "Domain";
		private const string XML_ATTR_NDAP_LIB_AVAILABLE = "NDAPLibAvailable";
		private const string XML_ATTR_NDAP_NAME = "NDAPName";
		private const string XML_ATTR_LDAP_NAME = "LDAPName";


		private const string XML_ATTR_TERMINAL_ID = "TerminalId";
		private const string XML_SECURITY_LOCATION = "SecurityLocation";
		private const string XML_ASSIGNED_LOCATION = "AssignedLocation";
		private const string XML_CONFIG_LOCATION = "ConfigLocation";

		private const string XML_USER_INFO = "UserInfo";
		private const string XML_ZONE_INFO = "ZoneInfo";
		private const string XML_COMPUTER_INFO = "ComputerInfo";
		private const string XML_ATTR_PART_OF_DOMAIN = "PartOfDomain";
		private const string XML_ATTR_DOMAIN_SID = "DomainSID";
		private const string XML_ATTR_LOCAL_SID = "LocalSID";
		private const string XML_ATTR_GUID = "Guid";

		private const string XML_ATTR_ZEN_ADMIN = "ZENAdmin";
		private const string XML_ZEN_INFO = "ZENUserInfo";
		private const string XML_OVERRIDE = "Override";
		private const string XML_PASSWORD_LIST = "PasswordList";
		private const string XML_PASSWORD_VERSION_LIST = "PasswordVersionList";
		private const string XML_OVERRIDE_PWD_LIST = "OverridePasswordList";
		private const string XML_ATTR_USECOUNT = "UseCount";

		private const string XML_LICENSE = "License";
		private const string XML_LICENSE_DATA = "License";

		private const string XML_ATTR_DESCRIPTION = "Description";

		private const string XML_DIAGNOSTICS = "Diagnostics";
		private const string XML_ATTR_COUNT = "Count";
		private const string XML_ATTR_MAX_COUNT = "MaxCount";

		private const string XML_SUPPORT = "Support";
		private const string XML_ATTR_FLAGS = "Flags";
		private const string XML_ATTR_KEY = "Key";

		private const string XML_WINDOWS_FIREWALL = "WindowsFirewall";

		private const string XML_ATTR_NEW_OPERATION_NUMBER = "NewOperationNumber";

		private const string XML_VALIDATE = "XMLValidate";
		private const string XML_ATTR_XSD_PRESENT = "XSDPresent";
		private const string XML_ATTR_XSD_VALIDATE = "XSDValidate";

		private const string XML_ATTR_TRANSITION_COUNT = "TransitionCount";
		private const string XML_FEATURE_TRANSITION_LIST = "FeatureTransition";
		private const string XML_ATTR_STORE_VALIDATION = "StoreValidation";
		private const string XML_ATTR_STORE_VALIDATION_REASON = "StoreValidationReason";

		private List<NetworkEnv.NetworkAdapterDefinitionSettingsNIC> m_networkAdapterDefinitions = new List<NetworkEnv.NetworkAdapterDefinitionSettingsNIC>();
		public const string NETWORK_ADAPTER_DEFINITIONS_CHANGE = "NetworkAdapterDefinitions";

		int m_userSessionID = -1;

		public const int SM_NONE = -1;
		public const int SM_USER = 0;
		public const int SM_DEVICE = 1;
		public const int SM_ZENWORKS = 2;

		// *******************************************************************************
		// actuals
		// *******************************************************************************

		public const int SM_DEFAULT = SM_ZENWORKS;
		int m_sessionManagement = SM_DEFAULT;
		int m_userPID;
		string m_userSID;
		string m_userName;
		string m_userDomain;
		string m_userNDAPName;
		string m_userLDAPName;
		bool m_NDAPLibraryAvailable = false;

		// **********************************************************
		// distribution type

		// select an algorithm
		public const int DT_NONE = -1;
		public const int DT_ZENWORKS_POLICY_FRAMEWORK = 2;

		// pick the m_distributionType
		public const int DT_DEFAULT = DT_ZENWORKS_POLICY_FRAMEWORK;
		int m_distributionType = DT_DEFAULT;


		// *******************************************************************************
		// **** device location information
		// *******************************************************************************

		bool m_bPolicyWSCRegistration;

		bool m_bFirstRun = true;
		private DateTime m_FirstRunDate = DateTime.MinValue;

		uint m_policyCSD = 0;
		uint m_localCSDAllowed = 0;
		uint m_localCSDDenied = 0;

		string m_isat;

		bool checkedDeviceIdOnce = false;

		private object m_DeviceIdMonitor = new object();

		string m_computerName;
		string m_computerDomain;
		string m_computerLocalSID;
		string m_zoneId = string.Empty;
		string m_deviceId = string.Empty;
		string m_zoneKMK = string.Empty;
		string m_zenID;
		string m_zenName;
		bool m_zenAdmin = false;
		int m_zenTerminalID = NOT_SET;
		/// <summary>
		/// Built with its own KeyHelper when the settings object is constructed.
		/// </summary>
		SupportPassword m_supportPwd = new DALTALIX.Auth.SupportPassword(new KeyHelper());

		// Diagnostics
		Diagnostics.Progress m_diagState = Diagnostics.Progress.New;
		int m_diagCount = 0;
		int m_diagMaxCount = 0;
		Diagnostics.Progress m_testState = Diagnostics.Progress.New;
		int m_testCount = 0;
		int m_testMaxCount = 0;

		// Support
		int m_supportFlags = 0;
		string m_supportKey;

		int m_localWSCRegistration = GlobalSettings.NOT_SET;

		int m_windowsFirewallState;
		List<TaggedVersion> m_policyTagList = new List<TaggedVersion>();
		List<OpID> m_ActivePolicyList = new List<OpID>();

		List<PolicyName> m_policyNameList;
		private List<string> m_policyHandlerList = new List<string>();
		private DateTime m_adminUninstall = DateTime.MinValue;

		bool m_sesEnabled;
		bool m_MSEncryptionEnabled;
		bool m_xsdPresent;
		bool m_validateWithXSD;
		bool m_rebootReady;
		IEventProducer m_defaultProducer;

		List<DALTALIXFeature> m_loadedFeatures = new List<DALTALIXFeature>();
		List<DALTALIXFeature> m_configFeatures = new List<DALTALIXFeature>();
																	//NOTE: Not deprecated, but here for historical purposes only for backward compatibility
																	//Config list contains serializations of DALTALIXFeature enums for config and dynamic features
		DateTime m_configFeaturesModTime = DateTime.MinValue;
		DateTime m_configFeaturesSyncTime = DateTime.MinValue;
		List<DALTALIXFeature> m_driverLoadedFeatures = new List<DALTALIXFeature>();
		List<DALTALIXFeature> m_requiredDynamicFeatures = new List<DALTALIXFeature>();
																			 //NOTE, for now single list, but security would want separation
																			 //Minimum list, may be policied; here for backward compatibility so can begin using FrWK
																			 //later
		DateTime m_requiredDynamicFeaturesModTime = DateTime.MinValue;
		DateTime m_requiredDynamicFeaturesSyncTime = DateTime.MinValue;
		List<DALTALIXFeature> m_dynamicFeatures = new List<DALTALIXFeature>();
																	 //NOTE, may be policied; here for backward compatibility so
																	 //driver can see what should be on (from Login-time FrWK)
		DateTime m_dynamicFeaturesModTime = DateTime.MinValue;
		List<DALTALIXFeature> m_lockedFeatures = new List<DALTALIXFeature>();
																	//NOTE, is policied
		DateTime m_lockedFeaturesModTime = DateTime.MinValue;
		DateTime m_lockedFeaturesSyncTime = DateTime.MinValue;
		//So a set of what is loaded change in driver needs to update a single location.
		//Note, separating out Config and Dynamic may be good for security purposes as
		//those should only be modified by changes to the store (except pre OP13 hardcoded list).
		List<DALTALIXFeature> m_transitionFeatures = new List<DALTALIXFeature>();
		DateTime m_transitionFeaturesModTime = DateTime.MinValue;

		//Even though it may be cached in the service, it can be determined from
		//the store -f the service isn't running this info isn't available without a
		//policy query
		List<FeatureRecordInfo> m_passedFeatures = new List<FeatureRecordInfo>();

		//NOTE: At the time of this writing, Operation Numbers are not used anywhere on the client. For
		//historical information the Operation Numbers are being read in from the store.
		List<OpID> m_opIDList = new List<OpID>();

		private string m_currentLog = string.Empty;   //Force an initial evaluation
		private string m_currentUserLog = string.Empty;
		private string m_currentZIDLog = string.Empty;

		private List<FeatureRecordInfo> m_externalBlockList = new List<FeatureRecordInfo>();
		private List<FeatureRecordInfo> m_rebootList = new List<FeatureRecordInfo>();
		private List<FeatureRecordInfo> m_driverBlockList = new List<FeatureRecordInfo>();


		/// <summary>
		/// The location of the computer.
		/// </summary>
		/// <remarks>
		/// The security location is also called the auth location. It is the location that should be used when calculating security constraints.
		/// The configuration location is the location that should be used when calculating which driver state. The security location and config locations are almost always the same.
		/// In ZENWorks there is a case where the security location is different from the config location. In this case, the security location is the user location and the config location is the device location.
		/// When the security location differs from the config location, the security contraints are calculated using a logic AND function.
		/// </remarks>
		private LocationInfo m_securityLocation = new LocationInfo();

		/// <summary>
		/// The manually assigned location of the computer.
		/// </summary>
		/// <remarks>
		/// The assigned location refers to the location having been manually/explicitly assigned to the device or user.
		/// The assigned location is typically the user location ("assigned_user_location"), but can by the device location ("assigned_location") if extenuating circumstances such as the "User Location Does Not Exist" diagnostic check is true or identified as "false".
		/// </remarks>
		private LocationInfo m_assignedLocation = new LocationInfo();

		/// <summary>
		/// The configuration location of the computer.
		/// </summary>
		/// <remarks>
		/// This location is used to determine driver state.
		/// </remarks>
		private LocationInfo m_configLocation = new LocationInfo();

		private readonly object m_writerLock = new object();

		private List<TaggedString> m_policyUninstallPwdList = new List<TaggedString>();

		// *******************************************************************************
		//singleton support
		// *******************************************************************************
		private GlobalSettings()
		{
			AdminUninstall = DateTime.MinValue; //REVIEW: INTIATED
			m_creationDate = DateTime.MinValue;
			m_versionDate = DateTime.MinValue;
			m_bFirstRun = true; //REVIEW: INITIATED
			m_FirstRunDate = DateTime.MinValue;

			m_policyNameList = new List<PolicyName>(); //REVIEW: INITIALIZED
			m_policyUninstallPwdList = new List<TaggedString>(); //REVIEW: Initialized

			Obfuscated = true;
			Release = false;
			Debug = false;

			DocInit = false;  //REVIEW: INITIATED

			DebugSeverity = LogSeverity.default_log_level; // REVIEW: INITIATED
		}

		public static GlobalSettings Instance
		{
			// Every caller gets the same shared object from Singleton<GlobalSettings>, so all
			// settings below are process-wide.
			get { return Singleton<GlobalSettings>.Instance; }
		}

		// *******************************************************************************
		// IObject
		// *******************************************************************************
		public string ObjectName => "Settings Document";

		public LogCat LCat => (LogCat.zGS);

		public LogCat LCat2 => (LogCat.zError);

		public eSensitivity Sensitivity => (eSensitivity.zStackTrace);

		public DALTALIXFeature Feature => (DALTALIXFeature.Framework);

		public LogSeverity DebugSeverity { get; set; }

		// *******************************************************************************
		// Change Notification
		// *******************************************************************************

		public bool HasChanged
		{
			get
			{
				lock (this.m_monitor)
				{
					// True once any Changed call has named a setting; nothing here removes
					// entries, so it stays true after the first change.
					return 0 < m_changedList.Count;
				}
			}
		}

		/// <summary>
		/// Must run with m_monitor held; every caller here is inside that lock, which protects the
		/// counter and both lists. The store flag decides whether the name also goes into
		/// m_storeList, and the log line reads "Not Storing" when it is false.
		/// </summary>
		private void Changed(string typeOfChange, bool store)
		{
			// Bumped before anything else so RefreshVersion moves on every recorded change,
			// including unstored ones such as overrides and the notify icon.
			m_refreshVersion++;

			Service.Log.Write(DebugSeverity, this, string.Format("The '{0}' setting changed. {1}Storing the change.", typeOfChange, store ? "" : "Not "));
			StringListHelper.Add(m_changedList, typeOfChange, true);
			if (store) StringListHelper.Add(m_storeList, typeOfChange, true);
		}

		public bool Store
		{
			get
			{
				lock (this.m_monitor)
				{
					// True when at least one change was flagged to be kept; an unstored change
					// such as ShowNotifyIcon leaves this false.
					return 0 < m_storeList.Count;
				}
			}
		}

		public System.Int64 RefreshVersion
		{
			get
			{
				lock (this.m_monitor)
				{
					return m_refreshVersion;
				}
			}
		}

		public System.Int64 Version
		{
			get
			{
				lock (this.m_monitor)
				{
					return m_version;
				}
			}
		}

		public System.DateTime VersionDate
		{
			get
			{
				lock (this.m_monitor)
				{
					return m_versionDate;
				}
			}
			set
			{
				lock (this.m_monitor)
				{
					{
						// Writing the same date again records nothing; only a real difference logs
						// and marks "Version Date" to be stored.
						if (m_versionDate != value)
						{
							m_versionDate = value;
							Changed("Version Date", true);
						}
					}
				}
			}
		}

		public System.DateTime CreationDate
		{
			get
			{
				lock (this.m_monitor)
				{
					return m_creationDate;
				}
			}
			set
			{
				lock (this.m_monitor)
				{
					{
						if (m_creationDate != value)
						{
							m_creationDate = value;
							Changed("Creation Date", true);
						}
					}
				}
			}
		}

		public System.DateTime BootTime
		{
			get
			{
				lock (this.m_monitor)
				{
					return m_bootTime;
				}
			}
			set
			{
				lock (this.m_monitor)
				{
					{
						// The change is recorded under the BootTime attribute name and flagged to
						// be stored.
						if (value != m_bootTime)
						{
							m_bootTime = value;
							Changed(XML_ATTR_BOOT_TIME, true);
						}
					}
				}
			}
		}

		public System.String BootId
		{
			get
			{
				lock (this.m_monitor)
				{
					return m_bootId;
				}
			}
			set
			{
				// Holds the outcome of the locked comparison so the refresh request below can be
				// made after m_monitor is released.
				bool changed = false;
				lock (this.m_monitor)
				{
					{
						if (value != m_bootId)
						{
							changed = true;
							m_bootId = value;
							Changed(XML_ATTR_BOOT_ID, true);
						}
					}
				}
				// Made outside the lock, so ForeignKeys.RequestFKRefresh does not run while
				// m_monitor is held.
				if (changed) ForeignKeys.RequestFKRefresh();
			}
		}

		/// <summary>
		/// Transition count helps identify the most recent transition
		/// action to control drivers on the platform when the device gets to the Windows state.
		/// </summary>
		public System.Int32 TransitionCount
		{
			get
			{
				lock (this.m_monitor)
				{
					return m_transitionCount;
				}
			}
			set
			{
				lock (this.m_monitor)
				{
					{
						// Only a different count is recorded, under the TransitionCount attribute
						// name, and it is flagged to be stored.
						if (value != m_transitionCount)
						{
							m_transitionCount = value;
							Changed(XML_ATTR_TRANSITION_COUNT, true);
						}
					}
				}
			}
		}

		public System.DateTime LoadTime
		{
			get
			{
				lock (this.m_monitor)
				{
					return m_loadTime;
				}
			}
			set
			{
				lock (this.m_monitor)
				{
					{
						if (value != m_loadTime)
						{
							m_loadTime = value;
							// Recorded under the LoadId attribute name and not flagged to be
							// stored, so Store is unchanged by a new load time alone.
							Changed(XML_ATTR_LOAD_ID, false);
						}
					}
				}
			}
		}

		public System.String LoadId
		{
			get
			{
				lock (this.m_monitor)
				{
					return m_LoadId;
				}
			}
			set
			{
				bool changed = false;
				lock (this.m_monitor)
				{
					if (value != m_LoadId)
					{
						changed = true;
						m_LoadId = value;
						// Load identity changes are tracked but not flagged to be stored.
						Changed(XML_ATTR_LOAD_ID, false);
					}
				}
				// The key refresh request runs after the lock is released.
				if (changed) ForeignKeys.RequestFKRefresh();
			}
		}

		public System.DateTime LastStoreValidation
		{
			get
			{
				lock (this.m_monitor)
				{
					return m_lastStoreValidation;
				}
			}
			set
			{
				lock (this.m_monitor)
				{
					{
						if (value != m_lastStoreValidation)
						{
							m_lastStoreValidation = value;
							// Shares the "Store Validation" change name with
							// LastStoreValidationReason, so changing either one records the same
							// entry.
							Changed("Store Validation", true);
						}
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets the last store validation reason.
		/// </summary>
		/// <value>
		/// The last store validation reason.
		/// </value>
		public System.String LastStoreValidationReason
		{
			get
			{
				lock (this.m_monitor)
				{
					return m_lastStoreValidationReason;
				}
			}
			set
			{
				lock (this.m_monitor)
				{
					{
						if (value != m_lastStoreValidationReason)
						{
							m_lastStoreValidationReason = value;
							Changed("Store Validation", true);
						}
					}
				}
			}
		}

		public bool IsActiveSessionPolicy(int policyType)
		{
			lock (this.m_monitor)
			{
				// Membership test on the list last given to SetActiveSessionPolicies; with the
				// starting empty list every policy type gives false.
				return m_activeSessionPolicies.Contains(policyType);
			}
		}

		public void SetActiveSessionPolicies(System.Collections.Generic.List<int> list)
		{
			lock (this.m_monitor)
			{
				// Replaces the whole list under the lock rather than merging with the old one.
				m_activeSessionPolicies = list;
			}
		}
		public void GetActiveSessionPolicies(out System.Collections.Generic.List<int> list)
		{
			lock (this.m_monitor)
			{
				{
					list = m_activeSessionPolicies;
				}
			}
		}

		// BOOLEAN
		public bool Obfuscated { get; set; }

		public bool Release { get; set; }

		public bool Debug { get; set; }

		public bool ShowNotifyIcon
		{
			get
			{
				lock (this.m_monitor)
				{
					return mb_showNotify;
				}
			}
			set
			{
				lock (this.m_monitor)
				{
					{
						if (value != mb_showNotify)
						{
							mb_showNotify = value;
							// The icon setting is tracked as changed but not flagged to be stored.
							Changed("NotifyIcon", false);
						}
					}
				}
			}
		}

		// STRING
		public string ClientVersion
		{
			get
			{
				lock (this.m_monitor)
				{
					return m_clientVersion;
				}
			}
			set
			{
				lock (this.m_monitor)
				{
					{
						// Null is treated as empty, so setting null over an empty version is no
						// change.
						if (null == value) value = string.Empty;

						// string.Compare here is case-sensitive, so "5.0A" replacing "5.0a" counts
						// as a change.
						if (0 != string.Compare(m_clientVersion, value))
						{
							// The change is recorded before the field is assigned; both happen
							// under the same lock, so no reader sees them apart.
							Changed(XML_ATTR_CLIENT_VERSION, true);
							m_clientVersion = value;

							// history
							TaggedVersion entry = new TaggedVersion();
							// Tagged with the local time in XML date form, so setting "5.0" then
							// "5.1" leaves two entries, the second with Version "5.1" and the
							// later tag.
							entry.Tag = XmlHelper.XmlDateTime(DateTime.Now);
							entry.Version = m_clientVersion;
							m_clientHistory.Add(entry);
						}
					}
				}
			}
		}

		private System.Collections.Generic.List<TaggedVersion> ClientHistory
		{
			get
			{
				// Copies the entries into a new list, so adding to or removing from the result
				// leaves m_clientHistory as it is.
				List<TaggedVersion> history = new List<TaggedVersion>();
				foreach (TaggedVersion item in m_clientHistory)
				{
					history.Add(item);
				}
				return history;
			}
		}

		public bool OverrideInProgress(string tag)
		{
			lock (this.m_monitor)
			{
				{
					foreach (OverrideItem item in this.m_overrides)
					{
						// Tags match ignoring case; AddOverride keeps one entry per tag, so the
						// first match is the only one.
						if (0 == string.Compare(item.tag, tag, true))
						{
							// An override counts as in progress only while Helper.DateCompare of
							// its end time against now is positive; a match that has run out ends
							// the search with false.
							if (Helper.DateCompare(item.endTime, DateTime.Now) > 0) return true;
							break;
						}
					}
					return false;
				}
			}
		}

		public DateTime Override(string tag)
		{
			lock (this.m_monitor)
			{
				{
					foreach (OverrideItem item in this.m_overrides)
					{
						if (0 == string.Compare(item.tag, tag, true))
						{
							{
								// Gives the end time of a running override; a missing or run-out
								// override gives DateTime.MinValue, which callers can test for.
								if (Helper.DateCompare(item.endTime, DateTime.Now) > 0) return item.endTime;
								break;
							}
						}
					}
					return DateTime.MinValue;
				}
			}
		}

		public void AddOverride(string tag, DateTime endTime)
		{
			lock (this.m_monitor)
			{
				foreach (OverrideItem item in this.m_overrides)
				{
					// An existing tag, in any case, is restarted rather than duplicated. For
					// example, AddOverride("Scan", 10:30) then AddOverride("SCAN", 11:00) leaves
					// one item that starts now and ends at 11:00.
					if (0 == string.Compare(item.tag, tag, true))
					{
						item.startTime = DateTime.Now;
						item.endTime = endTime;
						// Override changes are tracked but not flagged to be stored.
						Changed(XML_OVERRIDE, false);
						return;
					}
				}
				// A new tag gets its start time set to now and its end time as given.
				OverrideItem newItem = new OverrideItem(tag, System.DateTime.Now, endTime);
				m_overrides.Add(newItem);
				Changed(XML_OVERRIDE, false);
			}
		}

		public void RemoveOverride(string tag)
		{
			lock (this.m_monitor)
			{
				//find the item in the list by tag which is unique
				OverrideItem thisItem = null;
				foreach (OverrideItem item in this.m_overrides)
				{
					if (0 == string.Compare(item.tag, tag, true))
					{
						thisItem = item;
						break;
					}
				}

				// An unknown tag records no change, so RefreshVersion stays the same.
				if (null != thisItem)
				{
					m_overrides.Remove(thisItem);
					Changed(XML_OVERRIDE, false);
				}
			}
		}

		public void ClearOverrides()
		{
			lock (this.m_monitor)
			{
				// Replaces the list with a new empty one and records a change even when there were
				// no overrides.
				this.m_overrides = new List<OverrideItem>();
				Changed(XML_OVERRIDE, false);
			}
		}

		public bool HasPassword(List<string> filterList)
		{
			lock (this.m_monitor)
			{
				{
					// Returns true as soon as one password's tag is in filterList.
					foreach (TaggedString item in m_pwdList)
					{
						if (StringListHelper.InList(filterList, item.Tag))
							return true;
					}
				}
				return false;
			}
		}

		public List<TaggedString> PwdList(List<string> filterList)
		{
			List<TaggedString> result = new List<TaggedString>();

			lock (this.m_monitor)
			{
				foreach (TaggedString item in m_pwdList)
				{
					// A null filter returns every password; otherwise only tags found in
					// filterList. Each entry is cloned into a new list, so the caller never holds
					// the stored TaggedString objects.
					if (null == filterList || StringListHelper.InList(filterList, item.Tag))
						result.Add((TaggedString)item.Clone());
				}
			}
			return result;
		}

		public void AddPassword(string tag, string value)
		{
			lock (this.m_monitor)
			{
				// Adds only a tag and value pair not already listed, so repeating the same call
				// records no change and no new version.
				if (false == TaggedString.InList(m_pwdList, tag, value, false))
				{
					TaggedString tp = new TaggedString(tag, value);
					m_pwdList.Add(tp);
					Changed("Password", true);

					// Each add bumps the version before it is recorded. From 0, one add records
					// "1" under its tag and a later remove of it records "2".
					++m_lastPwdVersion;
					//record a new version when password data is added
					AddPasswordVersion(tag, m_lastPwdVersion.ToString());
				}
			}
		}

		/// <summary>
		/// Note if item to remove exists let's keep new version so let's not try to
		/// remove the associated version info here
		/// </summary>
		/// <param name="tag"></param>
		/// <param name="value"></param>
		public void RemovePassword(string tag, string value)
		{
			lock (this.m_monitor)
			{
				// The password is removed only when TaggedString.Find matches both tag and value;
				// otherwise nothing changes and the version stays the same.
				TaggedString tp = TaggedString.Find(m_pwdList, tag, value, false);
				if (tp != null)
				{
					// The stored removal keeps earlier version entries and adds a new one, so the
					// version trail keeps growing.
					m_pwdList.Remove(tp);
					Changed("Password", true);

					//record a new version when password data is removed
					++m_lastPwdVersion;
					AddPasswordVersion(tag, m_lastPwdVersion.ToString());
				}
			}
		}
	}
}
