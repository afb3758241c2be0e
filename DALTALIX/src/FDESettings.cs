/*
 * Holds the encryption service's persistent settings in one shared instance, and a single monitor
 * lock guards every field. Each property setter and mutator first compares the new value with the
 * old one. On a real change it sets two flags, one asking for a change event and one asking for a
 * store rewrite, and it bumps a version counter. Write takes and clears both flags, builds XML
 * under the lock, saves the same text to two encrypted store files, then posts the event. Read
 * loads the first file once at startup and falls back to the second; ReadXml parses the settings
 * document, while AddXml builds a related view for callers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.ServiceModel;
using System.Diagnostics;
using DALTALIX.Store;
using DALTALIX.Interface;
using DALTALIX.Primitives;
using DALTALIX.Event;

namespace DALTALIX
{
    /// <summary>
    /// There is one instance only: the constructor is private and Instance creates the single
    /// object, so every caller shares the same lock, flags and producer.
    /// </summary>
    public sealed class FDESettings
    {
        /// <summary>
        /// Builds the default state that stays in effect when no store file can be read: a first
        /// run, plus an empty current ERI record whose reason marks it as the first.
        /// </summary>
        private FDESettings()
        {
            // Assigned through the field rather than the property, so a new instance starts with
            // no pending change, no store request and Version at zero.
            m_bFirstRun = true;

            m_currentERIInfo = new ERIItem();
            m_currentERIInfo.Reason = "First ERI";

            DocInit = false;
        }

        /// <summary>
        /// Set whenever state changes and cleared by Write, which posts a settings-changed event if
        /// the flag was set.
        /// </summary>
        public bool Changed
        {
            get
            {
                lock (m_monitor)
                {
                    return m_bChanged;
                }
            }
            // Every setter and mutator here calls this only while holding m_monitor. Each call
            // raises Version by one. Write clears the flag through the field, so clearing does not
            // touch Version.
            private set
            {
                // should be locked already
                m_bChanged = value;
                // Counts change markings, not distinct values: three separate updates raise
                // Version by three, even if a later update sets a value back to what it was.
                m_version++;
            }
        }

        /// <summary>
        /// Means the store files are out of date. It is kept apart from Changed because
        /// RebootStartTime and RebootWithin raise only Changed, and because LoadXml clears this
        /// flag after a load: the loaded state already matches the file.
        /// </summary>
        public bool Store
        {
            get
            {
                lock (m_monitor)
                {
                    return m_bStore;
                }
            }
            // Like Changed, only ever assigned while m_monitor is held.
            private set
            {
                // should be locked already
                m_bStore = value;
            }
        }

        /// <summary>
        /// Gives callers a cheap way to detect any update: read it twice, and a difference means at
        /// least one change or reload happened in between.
        /// </summary>
        public long Version
        {
            get
            {
                lock (m_monitor)
                {
                    return m_version;
                }
            }
        }

        #region Static FDE Install Values
        // client software version
        // a copy is in FDEAPI
        public string ClientVersion
        {
            get
            {
                lock (m_monitor)
                {
                    return m_clientVersion;
                }
            }
            // Like nearly every simple setter in this class, it compares, assigns, then marks
            // Changed and Store, all under m_monitor. Assigning an equal value does nothing, so it
            // causes no file write and no event.
            set
            {
                lock (m_monitor)
                {
                    // Plain string inequality, so null and empty count as different values.
                    // ReadXml passes an empty default, which keeps a missing attribute at empty.
                    if (m_clientVersion != value)
                    {
                        m_clientVersion = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        /// <summary>
        /// Starts true from the constructor, and ReadXml defaults it to true when the attribute is
        /// missing. While it stays true after a load, ReadXml resets EnforcementStatus to NOT_SET.
        /// </summary>
        public bool FirstRun
        {
            get
            {
                lock (m_monitor)
                {
                    return m_bFirstRun;
                }
            }
            // Nothing in this class sets it to false; a caller must assign false and then Write
            // for the change to reach the store files.
            set
            {
                lock (m_monitor)
                {
                    if (m_bFirstRun != value)
                    {
                        m_bFirstRun = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        /// <summary>
        /// Saved as an attribute of the GENERAL element. ReadXml restores it, or sets it false when
        /// that element is missing.
        /// </summary>
        public bool FDEUpgradeFlag
        {
            get
            {
                lock (m_monitor)
                {
                    return m_bFDEUpgradeFlag;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_bFDEUpgradeFlag != value)
                    {
                        m_bFDEUpgradeFlag = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        /// <summary>
        /// Saved in GENERAL and restored by ReadXml with a default of false.
        /// </summary>
        public bool PolicyHandlerInstalled
        {
            get
            {
                lock (m_monitor)
                {
                    return m_policyHandlerInstalled;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_policyHandlerInstalled != value)
                    {
                        m_policyHandlerInstalled = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        /// <summary>
        /// Saved in GENERAL. ReadXml defaults it to false, both when the attribute is missing and
        /// when the whole element is missing.
        /// </summary>
        public bool UserCaptureMode
        {
            get
            {
                lock (m_monitor)
                {
                    return m_userCaptureMode;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_userCaptureMode != value)
                    {
                        m_userCaptureMode = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        public bool SmartCardUserCaptureMode
        {
            get
            {
                lock (m_monitor)
                {
                    return m_smartcarduserCaptureMode;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_smartcarduserCaptureMode != value)
                    {
                        m_smartcarduserCaptureMode = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        /// <summary>
        /// Restored from GENERAL with a default of false. When GENERAL is missing, ReadXml also
        /// forces it to false, together with FDEVersion and the two initialization flags.
        /// </summary>
        public bool FDEInstalled
        {
            get
            {
                lock (m_monitor)
                {
                    return m_fdeInstalled;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_fdeInstalled != value)
                    {
                        m_fdeInstalled = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        /// <summary>
        /// ReadXml restores it from the FDEVersion attribute with an empty default. AddXml writes
        /// that attribute even when the value is empty.
        /// </summary>
        public string FDEVersion
        {
            get
            {
                lock (m_monitor)
                {
                    return m_fdeVersion;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_fdeVersion != value)
                    {
                        m_fdeVersion = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        /// <summary>
        /// Saved in GENERAL; reset to false when a loaded document has no GENERAL element.
        /// </summary>
        public bool FDEInitialized
        {
            get
            {
                lock (m_monitor)
                {
                    return m_fdeInitialized;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_fdeInitialized != value)
                    {
                        m_fdeInitialized = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        /// <summary>
        /// Saved in GENERAL; reset to false when a loaded document has no GENERAL element.
        /// </summary>
        public bool PbaInitialized
        {
            get
            {
                lock (m_monitor)
                {
                    return m_PbaInitialized;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_PbaInitialized != value)
                    {
                        m_PbaInitialized = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        /// <summary>
        /// Saved in GENERAL and restored with a default of false. Unlike its neighbours, it keeps
        /// its in-memory value when GENERAL is missing.
        /// </summary>
        public bool SegateHWFound
        {
            get
            {
                lock (m_monitor)
                {
                    return m_SeagateHWFound;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_SeagateHWFound != value)
                    {
                        m_SeagateHWFound = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        /// <summary>
        /// Written into GENERAL by both XML builders. ReadXml never reads it, so after a load it
        /// keeps whatever value is in memory.
        /// </summary>
        public bool DisableFirewirePolicy
        {
            get
            {
                lock (m_monitor)
                {
                    return m_disableFirewire;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_disableFirewire != value)
                    {
                        m_disableFirewire = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        /// <summary>
        /// The field starts true. Both builders write it, but ReadXml does not read it back, so a
        /// fresh process always sees true until a caller changes it.
        /// </summary>
        public bool OpalPolicyChanged
        {
            get
            {
                lock (m_monitor)
                {
                    return m_bOpalPolicyChanged;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_bOpalPolicyChanged != value)
                    {
                        m_bOpalPolicyChanged = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        /// <summary>
        /// Saved in GENERAL and restored with a default of false. A document without GENERAL leaves
        /// the in-memory value unchanged.
        /// </summary>
        public bool SessionLocked
        {
            get
            {
                lock (m_monitor)
                {
                    return m_bSessionLocked;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_bSessionLocked != value)
                    {
                        m_bSessionLocked = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        /// <summary>
        /// Saved in GENERAL and restored with a default of false. It is not reset when GENERAL is
        /// missing.
        /// </summary>
        public bool FeatureBlocked
        {
            get
            {
                lock (m_monitor)
                {
                    return m_bFeatureBLocked;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_bFeatureBLocked != value)
                    {
                        m_bFeatureBLocked = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        // Preboot authentication software installed and ready for use.
        public const int NOT_SET = -2147483648;
        public const int ENABLED = 1;
        public const int DISABLED = 0;
        /// <summary>
        /// Pairs each of the three integer states above with its text label, for code that turns
        /// these states into names or parses them back.
        /// </summary>
        static public TagList[] EnabledTagList = new TagList[]
        {
            new TagList( NOT_SET, "NotSet"),
            new TagList( ENABLED,    "Enabled"),
            new TagList( DISABLED,    "Disabled"),
        };
        #endregion static FDE Install Values

        /* static members */
        public static FDESettings Instance = new FDESettings();

        /* settings document */
        public const string SETTINGS_DOC = "FDESettings.xml";
        /// <summary>
        /// Write saves identical text under both names. Read uses this copy only when the first one
        /// cannot be read or fails to parse.
        /// </summary>
        public const string SETTINGS_DOC_2 = "FDESettings2.xml";

        /* settings in the settings document */
        public const string XML_GENERAL = "GENERAL";
        /// <summary>
        /// Used by AddXml, StoreAddXml and ReadXml alike. Renaming it would make stored documents
        /// read back with the default of true.
        /// </summary>
        const string XML_ATTR_FIRST_RUN = "FirstRun";
        const string XML_ATTR_HAS_UNINSTALL_PWD = "HasUninstalllPwd";
        const string XML_ATTR_ADMIN_UNINSTALL = "AdminUninstall";
        const string XML_OVERRIDE = "Override";
        const string XML_ATTR_ALLOW_OVERRIDE = "AllowOverride";
        const string XML_ATTR_NO_OVERRIDE_PASSWORD = "NoOverridePassword";
        const string XML_OVERRIDE_PWD_LIST = "OverridePasswordList";
        const string XML_ATTR_USECOUNT = "UseCount";
        const string XML_SUPPORT = "Support";
        const string XML_ATTR_FLAGS = "Flags";
        const string XML_ATTR_KEY = "Key";

        public const string sAPIPasswordWellKnownValue = "{11111111-2222-3333-4444-555555555555}";

        // true for full document or store an incremental change
        bool m_bChanged;
        bool m_bStore;
        /// <summary>
        /// The one lock for all state. Getters, setters and both XML builders take it, and nested
        /// property calls re-enter it on the same thread. Write never holds it during the encrypted
        /// file writes.
        /// </summary>
        private object m_monitor = new object();
        /// <summary>
        /// Changed only by the Changed setter and by the extra increment at the end of ReadXml.
        /// </summary>
        private long m_version;

        private string m_clientVersion = String.Empty;
        private bool m_bFirstRun;

        private bool m_bFDEUpgradeFlag;
        private bool m_policyHandlerInstalled;
        private bool m_userCaptureMode;
        private bool m_smartcarduserCaptureMode;
        private bool m_fdeInstalled;
        private string m_fdeVersion = String.Empty;
        private bool m_fdeInitialized;
        private bool m_PbaInitialized;
        private bool m_SeagateHWFound;
        private bool m_disableFirewire;
        private bool m_bSessionLocked;
        private bool m_bFeatureBLocked;

        //  Last setting status/data
        private bool m_bOpalPolicyChanged = true;
        /// <summary>
        /// NOT_SET is also what ReadXml forces after a first-run load and when GENERAL is missing.
        /// </summary>
        private FDE.FDE_SERVICE_STATUS m_enforcementStatus = FDE.FDE_SERVICE_STATUS.NOT_SET;
        private string m_enforcementAdditionalInfo = String.Empty;

        /// <summary>
        /// Stored as an attribute in GENERAL. ReadXml resets it to empty when that element is
        /// missing.
        /// </summary>
        private string m_scriptDirectory = String.Empty;

        /// <summary>
        /// Holds the aggregate status. The XML stores it as a tag text through
        /// FDE_SERVICE_STATUS_TAGS, not as a number.
        /// </summary>
        public FDE.FDE_SERVICE_STATUS EnforcementStatus
        {
            get
            {
                lock (m_monitor)
                {
                    return m_enforcementStatus;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_enforcementStatus != value)
                    {
                        m_enforcementStatus = value;
                        // A real status change wipes the additional text. Callers must therefore
                        // set the status first and the additional info second; in the reverse
                        // order the text is lost.
                        m_enforcementAdditionalInfo = String.Empty;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        /// <summary>
        /// Plain text that goes with the current status. The status setter clears it, and ReadXml
        /// restores it right after the status.
        /// </summary>
        public string EnforcementAdditionalInfo
        {
            get
            {
                lock (m_monitor)
                {
                    return m_enforcementAdditionalInfo;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_enforcementAdditionalInfo != value)
                    {
                        m_enforcementAdditionalInfo = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        /// <summary>
        /// Saved as text in GENERAL; an empty value round-trips as empty.
        /// </summary>
        public string ScriptDirectory
        {
            get
            {
                lock (m_monitor)
                {
                    return m_scriptDirectory;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_scriptDirectory != value)
                    {
                        m_scriptDirectory = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        //  Last decrypt drive from service
        private List<TaggedString> m_FDEPolicyDecryptDriveList = new List<TaggedString>();
        private TaggedString m_AddFDEPolicyDecryptDrive = new TaggedString(string.Empty, string.Empty);
        private TaggedString m_DeleteFDEPolicyDecryptDrive = new TaggedString(string.Empty, string.Empty);

        /// <summary>
        /// Returns a new list built under the lock, so callers can enumerate or change it without
        /// holding m_monitor and without altering the stored list.
        /// </summary>
        public List<TaggedString> GetFDEPolicyDecryptDriveList
        {
            get
            {
                lock (m_monitor)
                {
                    // A new list object on every call, so two readings never share the same list.
                    List<TaggedString> driveList = new List<TaggedString>();
                    driveList.AddRange(m_FDEPolicyDecryptDriveList);
                    return driveList;
                }
            }
        }

        /// <summary>
        /// Adds drive entries to the list. ReadXml also calls this setter once for each drive
        /// element it loads.
        /// </summary>
        public TaggedString AddFDEPolicyDecryptDrive
        {
            get
            {
                lock (m_monitor)
                {
                    return m_AddFDEPolicyDecryptDrive;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    bool bAdd = true;
                    if (m_FDEPolicyDecryptDriveList.Count != 0)
                    {
                        foreach (TaggedString ts in m_FDEPolicyDecryptDriveList)
                        {
                            if (ts.Tag == value.Tag && ts.Value == value.Value)
                            {
                                bAdd = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // An empty list always accepts the first entry.
                        bAdd = true;
                    }

                    if (bAdd)
                    {
                        m_FDEPolicyDecryptDriveList.Add(value);
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        public TaggedString DeleteFDEPolicyDecryptDrive
        {
            get
            {
                lock (m_monitor)
                {
                    return m_DeleteFDEPolicyDecryptDrive;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    bool bDelete = false;
                    if (m_FDEPolicyDecryptDriveList.Count != 0)
                    {
                        foreach (TaggedString ts in m_FDEPolicyDecryptDriveList)
                        {
                            if (ts.Tag == value.Tag && ts.Value == value.Value)
                            {
                                bDelete = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        bDelete = true;
                    }

                    if (bDelete)
                    {
                        m_FDEPolicyDecryptDriveList.Remove(value);
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        //  Policy handling
        private PolicyName m_currentPolicy = new PolicyName();

        // the resource policy has a null policy Id
        public const string RESOURCE_POLICY_ID = "B5FDD3F5BA384BEA9D2FA85CAB54855B";

        /// <summary>
        /// Treats a policy as the resource policy when its Id is empty or Helper.IdEqual matches it
        /// to RESOURCE_POLICY_ID. A default PolicyName therefore counts as the resource policy.
        /// </summary>
        public bool CurrentPolicyIsResource
        {
            get
            {
                lock (m_monitor)
                {
                    // Example: a current policy loaded from a document without a Policy element
                    // has an empty Id, so this returns true.
                    return String.IsNullOrEmpty(m_currentPolicy.Id) || Helper.IdEqual(m_currentPolicy.Id, RESOURCE_POLICY_ID);
                }
            }
        }

        public PolicyName CurrentPolicy
        {
            get
            {
                lock (m_monitor)
                {
                    return m_currentPolicy;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    // PolicyName.SameOrder decides equality. When it reports a match, the old
                    // object is kept and the new one is dropped, so fields outside that comparison
                    // are not updated.
                    if (!PolicyName.SameOrder(m_currentPolicy, value))
                    {
                        m_currentPolicy = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        private PolicyName m_nextPolicy = new PolicyName();
        /// <summary>
        /// Uses the same test as CurrentPolicyIsResource, applied to the next policy.
        /// </summary>
        public bool NextPolicyIsResource
        {
            get
            {
                return String.IsNullOrEmpty(m_nextPolicy.Id) || Helper.IdEqual(m_nextPolicy.Id, RESOURCE_POLICY_ID);
            }
        }

        /// <summary>
        /// Written under a NextPolicy element only when its Id is non-empty. ReadXml assigns the
        /// field directly, so loading it marks no change.
        /// </summary>
        public PolicyName NextPolicy
        {
            get
            {
                lock (m_monitor)
                {
                    return m_nextPolicy;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    // Same SameOrder rule as CurrentPolicy: a value that compares as the same
                    // order leaves the stored object in place.
                    if (!PolicyName.SameOrder(m_nextPolicy, value))
                    {
                        m_nextPolicy = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        // ERI Management
        private bool m_bERICached;
        public bool m_eriFirstSent;
        /// <summary>
        /// Never null. The constructor, ReadXml and ClearCurrentERIInformation always build a new
        /// item, and SetERIInformation replaces it only with a newly built item.
        /// </summary>
        private ERIItem m_currentERIInfo;

        public bool ERIIsCached
        {
            get
            {
                lock (m_monitor)
                {
                    return m_bERICached;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_bERICached != value)
                    {
                        m_bERICached = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        public bool FirstERIWasSent
        {
            get
            {
                lock (m_monitor)
                {
                    return m_eriFirstSent;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_eriFirstSent != value)
                    {
                        m_eriFirstSent = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        /// <summary>
        /// Set by UpdateERIUploadTime from the password of the record that was uploaded. Both
        /// builders save it in GENERAL, and ReadXml restores it through the setter.
        /// </summary>
        private string m_ERICachedPassword = String.Empty;

        public string ERICachedPassword
        {
            get
            {
                lock (m_monitor)
                {
                    return m_ERICachedPassword;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_ERICachedPassword != value)
                    {
                        m_ERICachedPassword = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        //  Be sure to keep in sync with MAX_ERI_LIST value in fde.idl
        const int MAX_ERI_LIST = 20;
        /// <summary>
        /// History of generated ERI records. SetERIInformation caps it at MAX_ERI_LIST by evicting
        /// the oldest entry. Entries are clones, so later edits to the current record do not reach
        /// history.
        /// </summary>
        private List<ERIItem> m_eriGeneratedList = new List<ERIItem>();

        /// <summary>
        /// Store ERI information 
        /// </summary>
        /// <param name="reason"></param>
        /// <param name="pn"></param>
        /// <param name="id"></param>
        /// <param name="pwd"></param>
        /// <param name="generated"></param>
        /// <param name="zoneId"></param>
        public void SetERIInformation(string reason,
                               PolicyName pn,
                               string id,
                               string pwd,
                               DateTime generated,
                               string zoneId)
        {
            // Takes the lock before comparing, so the comparison and the replacement happen as one
            // step with respect to other threads.
            lock (m_monitor)
            {
                bool isDifferent = false;

                // The checks stop at the first difference in reason, password, policy name, Id or
                // version, ERI Id, generation date or zone. Calling again with identical values
                // changes nothing.
                if (!isDifferent && String.Compare(reason, m_currentERIInfo.Reason) != 0)
                    isDifferent = true;

                if (!isDifferent && String.Compare(pwd, m_currentERIInfo.Password) != 0)
                    isDifferent = true;

                if (!isDifferent && String.Compare(pn.Name, m_currentERIInfo.PN.Name) != 0)
                    isDifferent = true;
                if (!isDifferent && Helper.IdEqual(m_currentERIInfo.PN.Id, pn.Id) != true)
                    isDifferent = true;
                if (!isDifferent && Helper.IdEqual(m_currentERIInfo.PN.Version, pn.Version) != true)
                    isDifferent = true;

                if (!isDifferent && Helper.IdEqual(m_currentERIInfo.Id, id) != true)
                    isDifferent = true;
                if (!isDifferent && Helper.DateEqual(generated, m_currentERIInfo.Generated) != true)
                    isDifferent = true;
                if (!isDifferent && Helper.ZoneIdEqual(zoneId, m_currentERIInfo.ZoneId) != true)
                    isDifferent = true;

                if (isDifferent)
                {
                    ERIItem eri = new ERIItem(reason, pn, id, pwd, generated, zoneId);

                    m_currentERIInfo = eri;

                    // Once the list holds 20 entries, one is removed before the new one is added,
                    // so the count never goes above 20.
                    if (m_eriGeneratedList.Count >= MAX_ERI_LIST)
                    {
                        ERIItem itemOlder = null;
                        foreach (ERIItem item in m_eriGeneratedList)
                        {
                            // Keeps the entry whose Generated date is earliest: DateCompare
                            // greater than zero means the held entry is later than this one.
                            // Example: entries from day 1, 2 and 3 leave day 1 as the choice, and
                            // that entry is removed.
                            if (itemOlder == null ||
                                Helper.DateCompare(itemOlder.Generated, item.Generated) > 0)
                            {
                                itemOlder = item;
                            }
                        }

                        m_eriGeneratedList.Remove(itemOlder);
                    }

                    // History gets a clone while m_currentERIInfo keeps the original. Changes to
                    // the current record, such as an upload time, must therefore be applied to
                    // both separately.
                    m_eriGeneratedList.Add((ERIItem)eri.Clone());

                    Changed = true;
                    Store = true;
                }
            }
        }

        /// <summary>
        /// GetERIInformation is called before data is sent to IP to match the existing server uploaded id in case a duplicate
        /// transaction is uploaded, then the info is added to the request/Event to compare with upload data
        /// </summary>
        /// <param name="reason"></param>
        /// <param name="zoneId"></param>
        /// <param name="pn"></param>
        /// <param name="id"></param>
        /// <param name="generated"></param>
        /// <param name="uploaded"></param>
        public void GetERIInformation(out string reason,
                                      out string zoneId,
                                      out PolicyName pn,
                                      out string id,
                                      out DateTime generated,
                                      out DateTime uploaded)
        {
            // The password is not among the outputs; ERICurrentPassword is the only way to read
            // it.
            lock (m_monitor)
            {
                reason = m_currentERIInfo.Reason;
                zoneId = m_currentERIInfo.ZoneId;
                pn = m_currentERIInfo.PN;
                id = m_currentERIInfo.Id;
                generated = m_currentERIInfo.Generated;
                uploaded = m_currentERIInfo.Uploaded;
            }
        }

        /// <summary>
        /// sadly, the current passwd is needed during loading and upload, so this small access to the value is needed, so, be careful
        /// </summary>
        public string ERICurrentPassword
        {
            get
            {
                // Returns the password of whichever record is current, including an empty default
                // after ClearCurrentERIInformation or a load without CurrentERI.
                return m_currentERIInfo.Password;
            }
        }

        /// <summary>
        /// Records that an ERI was uploaded. It matches by Id and updates the history entry and the
        /// current record separately.
        /// </summary>
        public void UpdateERIUploadTime(
                                        string id,
                                        DateTime uploadTime)
        {
            lock (m_monitor)
            {
                // Only the first history entry with a matching Id is stamped. Its password becomes
                // the cached password, and both flags are raised so the time is saved.
                foreach (ERIItem eri in m_eriGeneratedList)
                {
                    if (Helper.IdEqual(id, eri.Id))
                    {
                        eri.Uploaded = uploadTime;
                        m_ERICachedPassword = eri.Password;
                        Changed = true;
                        Store = true;
                        break;
                    }
                }

                // Checked separately because history holds clones. When both match, the current
                // record's password is assigned last and stays cached; with identical records the
                // two passwords are equal anyway.
                if (Helper.IdEqual(m_currentERIInfo.Id, id))
                {
                    m_currentERIInfo.Uploaded = uploadTime;
                    m_ERICachedPassword = m_currentERIInfo.Password;
                    Changed = true;
                    Store = true;
                }

            }
        }

        /// <summary>
        /// Starts a new current record with only a reason, and leaves history as it is.
        /// </summary>
        public void ClearCurrentERIInformation(string reason)
        {
            lock (m_monitor)
            {
                // Builds a new item instead of editing the old one, so clones already stored in
                // history keep their values.
                m_currentERIInfo = new ERIItem();
                m_currentERIInfo.Reason = reason;
                Changed = true;
                Store = true;
            }
        }

        // to check that the API password matches needs to be in the settings doc
        string m_apiPassword = String.Empty;
        /// <summary>
        /// The password that API callers must present. Each new value is also appended to the list
        /// of accepted passwords.
        /// </summary>
        public string APIPassword
        {
            get
            {
                lock (m_monitor)
                {
                    return m_apiPassword;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_apiPassword != value)
                    {
                        m_apiPassword = value;
                        // Every new value is appended. Setting A, then B, then A again leaves A,
                        // B, A in the list, since only the first assignment of a value to this
                        // property is skipped when unchanged.
                        m_apiPasswordList.Add(value);
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        // When the password changes, the new password is added to the list.
        // Allow names pipe access with this password even if a different password is used
        // for export
        IList<string> m_apiPasswordList = new List<string>();
        /// <summary>
        /// Copies the accepted passwords into a new list under the lock, so the caller's list does
        /// not change when the property later adds a password.
        /// </summary>
        public void ApiPasswordList(out List<string> pwdList)
        {
            lock (m_monitor)
            {
                // The out parameter always gets a new list, even when no password is stored.
                pwdList = new List<string>();
                pwdList.AddRange(m_apiPasswordList);
            }
        }

        // Emergency Recovery is controlled by policy
        private FDE.ERIPolicy m_eriPolicy = new FDE.ERIPolicy();
        /// <summary>
        /// Returns the live policy object, not a copy.
        /// </summary>
        public FDE.ERIPolicy ERIPolicy
        {
            get
            {
                lock (m_monitor)
                {
                    return m_eriPolicy;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    // A null value becomes a default policy, so m_eriPolicy is never null and
                    // AddXml and StoreAddXml can write it unconditionally.
                    if (value == null)
                    {
                        value = new FDE.ERIPolicy();
                    }
                    // Only these four fields decide whether the policy changed. A value that
                    // differs only in some other field keeps the old object and raises no flags.
                    if (m_eriPolicy.StrongPassword != value.StrongPassword ||
                            m_eriPolicy.UserCanGenerate != value.UserCanGenerate ||
                            String.Compare(m_eriPolicy.ERIPasswordCommon, value.ERIPasswordCommon) != 0 ||
                            m_eriPolicy.EncryptionLockdown != value.EncryptionLockdown)
                    {
                        m_eriPolicy = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        //  Help Desk Policy - Password or Challenge Response (both required)
        FDE.HelpDesk m_helpDeskPolicy = null;
        /// <summary>
        /// Null means there is no help-desk policy: both builders then skip it, and ReadXml sets
        /// null when no HelpDesk element is found.
        /// </summary>
        public FDE.HelpDesk HelpDeskPolicy
        {
            get
            {
                lock (m_monitor)
                {
                    return m_helpDeskPolicy;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    // Uses the != operator of FDE.HelpDesk. Setting the same object again marks
                    // nothing.
                    if (m_helpDeskPolicy != value)
                    {
                        m_helpDeskPolicy = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        // Handling Control Policy given to IP, do not delete, as password change always needs
        private RebootPolicy m_rebootPolicy = null;
        /// <summary>
        /// Always set together with m_rebootPolicy, in SetRebootPolicy and in ReadXml.
        /// </summary>
        private CustomMessage m_customRebootMsg = null;

        /// <summary>
        /// Returns both values in one locked read, so the policy and its message always come from
        /// the same update.
        /// </summary>
        public void GetRebootPolicy(out RebootPolicy pol, out CustomMessage cm)
        {
            lock (m_monitor)
            {
                pol = m_rebootPolicy;
                cm = m_customRebootMsg;
            }
        }

        /// <summary>
        /// Treats the pair as one value, and the policy Id decides whether it changed.
        /// </summary>
        public void SetRebootPolicy(RebootPolicy pol, CustomMessage cm)
        {
            lock (m_monitor)
            {
                // Covers the switch between no policy and some policy, in either direction. A
                // null-to-null call changes nothing.
                if (m_rebootPolicy == null && pol != null ||
                    m_rebootPolicy != null && pol == null)
                {
                    m_rebootPolicy = pol;
                    m_customRebootMsg = cm;
                    Changed = true;
                    Store = true;
                }
                else if (pol != null && m_rebootPolicy != null && !Helper.IdEqual(pol.Id, m_rebootPolicy.Id))
                {
                    // When both policies exist, only a different Id counts as a change. Example: a
                    // new policy object with the same Id leaves the old policy and its message in
                    // place, even if cm differs.
                    m_rebootPolicy = pol;
                    m_customRebootMsg = cm;
                    Changed = true;
                    Store = true;
                }
            }
        }

        // Handling Check Disk Policy
        private bool m_doCheckDisk = false;

        /// <summary>
        /// Both builders always write a CheckDisk element. ReadXml sets the field to false before
        /// reading, so a missing element means false.
        /// </summary>
        public bool CheckDiskPolicy
        {
            get
            {
                lock (m_monitor)
                {
                    return m_doCheckDisk;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    // The usual compare-and-mark pattern; the value is saved by the next Write.
                    if (m_doCheckDisk != value)
                    {
                        m_doCheckDisk = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        // Reboot Information, including rebooting with a timer count down
        private DateTime m_rebootStartTime = DateTime.MinValue; // time control policy started waiting to reboot
        /// <summary>
        /// The field is not saved by StoreAddXml, so reloading from the store files brings it back
        /// as MinValue.
        /// </summary>
        public DateTime RebootStartTime
        {
            get
            {
                lock (m_monitor)
                {
                    return m_rebootStartTime;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    // Raises Changed but not Store, so Write posts an event for this value alone
                    // without rewriting the store files.
                    if (m_rebootStartTime != value)
                    {
                        m_rebootStartTime = value;
                        Changed = true;
                        // don't reboot yet, used for validation
                    }
                }
            }
        }

        private int m_rebootWithIn = 0;         // current number of seconds reboot needs to occur if user does not reboot
        /// <summary>
        /// AddXml writes it only while RebootStartTime is set. StoreAddXml never writes it, so it
        /// reloads from the store files as 0.
        /// </summary>
        public int RebootWithin
        {
            get
            {
                lock (m_monitor)
                {
                    return m_rebootWithIn;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_rebootWithIn != value)
                    {
                        // Like RebootStartTime, it raises only Changed and not Store.
                        m_rebootWithIn = value;
                        Changed = true;
                        // don't reboot yet
                    }
                }
            }
        }

        // this result is from the saved information, so needs to be used before the
        // reboot time is cleared
        public bool RebootRequired(DateTime date)
        {
            // True only when the given date equals the stored OS boot time under Helper.DateEqual;
            // every other date gives false.
            if (Helper.DateEqual(m_osBootTime, date))
            {
                return true;
            }

            // nothing changed, no restart needed
            return false;
        }

        // This is not used after a restart, as all of the values have changed as a result of the restart,
        // so the next reboot should not occur until after a change.
        public bool RebootRequired()
        {
            lock (m_monitor)
            {
                // MinValue means no boot time has been recorded, so no request time can be
                // compared with it.
                if (m_osBootTime != DateTime.MinValue)
                {
                    // this is the current state, as the OS boot time can be updated
                    // by the reboot service

                    if (Helper.DateEqual(m_osBootTime, m_fdeBootTime))
                    {
                        return true;
                    }

                    if (Helper.DateEqual(m_osBootTime, m_pbaBootTime))
                    {
                        return true;
                    }

                    if (Helper.DateEqual(m_osBootTime, m_policyBootTime))
                    {
                        return true;
                    }
                }


                // nothing changed, no restart needed
                return false;
            }

        }

        // time OS reboot occurred, by command, used for verification of reboot
        private DateTime m_osBootTime = DateTime.MinValue;
        /// <summary>
        /// Stored on every write as OSBootTime. ReadXml falls back to OS.BootTime when the
        /// attribute or the RebootTimes element is missing.
        /// </summary>
        public DateTime OSBootTime
        {
            get
            {
                lock (m_monitor)
                {
                    return m_osBootTime;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    // Helper.DateEqual decides whether the time changed, so values it treats as
                    // equal mark nothing.
                    if (!Helper.DateEqual(m_osBootTime, value))
                    {
                        m_osBootTime = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        //  These must be less than OSBoot time, they can have out of date values
        // The OSBootTime will be later, and will trigger a restart if there is no matching time
        private DateTime m_fdeBootTime = DateTime.MinValue; // time FDE commands sent partition/encrypt/decrypt boot
        /// <summary>
        /// Holds a time, not a bool. RebootRequired() reports a pending reboot while this time
        /// equals OSBootTime. Example: both are T gives true; OSBootTime moving to a later T2 gives
        /// false.
        /// </summary>
        public DateTime FDERebootRequired
        {
            get
            {
                lock (m_monitor)
                {
                    return m_fdeBootTime;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (!Helper.DateEqual(m_fdeBootTime, value))
                    {
                        m_fdeBootTime = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        /// <summary>
        /// Compared with OSBootTime by RebootRequired() in the same way as the FDE time. It is
        /// saved only when not MinValue.
        /// </summary>
        private DateTime m_pbaBootTime = DateTime.MinValue; // time PBA Activate commands sent ( will cause pba update)
        public DateTime PBARebootRequired
        {
            get
            {
                lock (m_monitor)
                {
                    return m_pbaBootTime;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (!Helper.DateEqual(m_pbaBootTime, value))
                    {
                        m_pbaBootTime = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        /// <summary>
        /// The third request time checked by RebootRequired(). Like the other two, it is skipped in
        /// the XML while at MinValue, and reloads as MinValue when absent.
        /// </summary>
        private DateTime m_policyBootTime = DateTime.MinValue; // time a policy sent to FDE Service ( will cause FDE commands to occur )
        public DateTime PolicyRebootRequired
        {
            get
            {
                lock (m_monitor)
                {
                    return m_policyBootTime;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (!Helper.DateEqual(m_policyBootTime, value))
                    {
                        m_policyBootTime = value;
                        Changed = true;
                        Store = true;
                    }
                }
            }
        }

        // current setting for login or automation
        private StageInformation m_currentStage = new StageInformation();
        /// <summary>
        /// Every stage, step and error record of this service run, in order. AddXml publishes it,
        /// but StoreAddXml does not save it, so it starts empty after a restart.
        /// </summary>
        private StageInformationList m_stageThisRun = new StageInformationList();

        // in case policy does not apply after 1 stage, these three lists are used for log and !AUTH for previous run
        private PolicyName m_recordPN = new PolicyName();
        private bool m_recordStage = false;  // set to true if new policy is being recorded
        private StageInformationList m_newPolicyStage = new StageInformationList(); // saving incomplete current stage
        /// <summary>
        /// The most recently completed recording, filled by ClearStageList. After a load with no
        /// unfinished recording, ReadXml also takes m_recordPN from it.
        /// </summary>
        private StageInformationList m_prevPolicyStage1 = new StageInformationList();
        /// <summary>
        /// The completed recording before that one. ClearStageList drops anything older.
        /// </summary>
        private StageInformationList m_prevPolicyStage2 = new StageInformationList();

        /// <summary>
        /// Starts recording stage records for a policy, unless that same policy and version are
        /// already being recorded.
        /// </summary>
        public void StartStageRecording(PolicyName pn)
        {
            // An empty recorded Id is treated as RESOURCE_POLICY_ID, so an unset recorded policy
            // and the resource policy count as the same Id here.
            lock (m_monitor)
            {
                string idCurrent = m_recordPN.Id;

                if (String.IsNullOrEmpty(idCurrent))
                    idCurrent = RESOURCE_POLICY_ID;

                // if new id is different from last recorded, restart recording as a policy should store and Plimit the stage list
                if (!Helper.IdEqual(idCurrent, pn.Id) ||
                        m_recordPN.Version != pn.Version)
                {
                    // Plimit new policy steps
                    m_newPolicyStage = new StageInformationList();
                    // A restart drops any unfinished steps from the earlier recording. They survive
                    // only if ClearStageList has already moved them into the previous-policy lists.
                    m_newPolicyStage.pn = pn;
                    m_recordPN = pn;
                    m_recordStage = true;
                }
            }
        }

        /// <summary>
        /// A changed stage name starts a new record, which gets a timestamp and a snapshot of the
        /// enforcement status.
        /// </summary>
        public string Stage
        {
            get
            {
                lock (m_monitor)
                {
                    return m_currentStage.stage;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (value != m_currentStage.stage)
                    {
                        // A new stage starts from a fresh record, so its step, error text and
                        // error number return to their defaults.
                        m_currentStage = new StageInformation();

                        m_currentStage.stageTime = DateTime.Now;
                        m_currentStage.stage = value;
                        // Reading Instance properties re-enters m_monitor, which Monitor allows on
                        // the thread that already holds it.
                        m_currentStage.enforcement = Instance.EnforcementStatus;
                        m_currentStage.enfStatusAddInfo = Instance.EnforcementAdditionalInfo;

                        // time since last call, so steps other count4e can be calculated on reporting
                        m_stageThisRun.list.Add((StageInformation)m_currentStage.Clone());
                        // The same record goes into this run's list and, while recording is on,
                        // into the new-policy list. Each list gets its own clone, so a later
                        // change to m_currentStage alters neither.
                        if (m_recordStage)
                            m_newPolicyStage.list.Add((StageInformation)m_currentStage.Clone());

                        Changed = true;
                        Store = true;
                    }
                }
                // Runs after the lock is released and on every set, even an unchanged one. It
                // saves or posts only when the flags are set, and passing null selects the default
                // producer saved by Read.
                Write(null);
            }
        }

        public string Step
        {
            get
            {
                lock (m_monitor)
                {
                    return m_currentStage.step;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (value != m_currentStage.step)
                    {
                        // Keeps the current stage name but builds a new record, so the error
                        // fields of the previous record do not carry over to the new step.
                        StageInformation newStep = new StageInformation();
                        newStep.stageTime = DateTime.Now;
                        newStep.stage = m_currentStage.stage;
                        newStep.step = value;
                        newStep.enforcement = Instance.EnforcementStatus;
                        newStep.enfStatusAddInfo = Instance.EnforcementAdditionalInfo;
                        m_currentStage = newStep;

                        // time since last call, so steps other count4e can be calculated on reporting
                        m_stageThisRun.list.Add((StageInformation)newStep.Clone());

                        // add if new step for a new policy
                        if (m_recordStage)
                            m_newPolicyStage.list.Add((StageInformation)newStep.Clone());

                        Changed = true;
                        Store = true;
                    }
                }
                // Same as the Stage setter: an unchanged step still calls Write, which does
                // nothing when no flags are set.
                Write(null);
            }
        }

        /// <summary>
        /// Returns zero unless the current record was created by SetStageError or by
        /// SetStageInformation with saveAsCurrent true.
        /// </summary>
        public int StageErrorCode
        {
            get
            {
                lock (m_monitor)
                {
                    return m_currentStage.errorNo;
                }
            }
        }

        /// <summary>
        /// Error text of the current record. It is reset whenever Stage, Step or ClearStageList
        /// creates a new current record.
        /// </summary>
        public string StageError
        {
            get
            {
                lock (m_monitor)
                {
                    return m_currentStage.error;
                }
            }
        }

        /// <summary>
        /// Records an error against the current stage and step and makes it the current record, so
        /// StageErrorCode and StageError return it afterwards.
        /// </summary>
        public void SetStageError(int errorCode, string error)
        {
            // The stage and step are read before SetStageInformation takes the lock.
            SetStageInformation(m_currentStage.stage, m_currentStage.step, errorCode, error, true);
        }

        /// <summary>
        /// Unlike the Stage and Step setters, it always adds a record, even when stage and step are
        /// unchanged, and it always ends with Write.
        /// </summary>
        public void SetStageInformation(string stage, string step, int errorCode, string error, bool saveAsCurrent)
        {
            lock (m_monitor)
            {
                StageInformation newStep = new StageInformation();
                newStep.stageTime = DateTime.Now;
                newStep.stage = stage;
                newStep.step = step;
                newStep.error = error;
                newStep.errorNo = errorCode;
                newStep.enforcement = Instance.EnforcementStatus;
                newStep.enfStatusAddInfo = Instance.EnforcementAdditionalInfo;

                // With saveAsCurrent false, the record is logged to the lists only, and the
                // getters keep reporting the previous current stage.
                if (saveAsCurrent)
                {
                    m_currentStage = newStep;
                }

                // time since last call, so steps other count4e can be calculated on reporting
                m_stageThisRun.list.Add((StageInformation)newStep.Clone());

                // add if new step for a new policy
                if (m_recordStage)
                    m_newPolicyStage.list.Add((StageInformation)newStep.Clone());

                Changed = true;
                Store = true;
            }
            Write(null);
        }

        /// <summary>
        /// Ends the current stage. If a policy recording is open, it moves that recording into the
        /// history slots.
        /// </summary>
        public void ClearStageList()
        {
            lock (m_monitor)
            {
                // Rotates the history: slot 2 is dropped, slot 1 moves to slot 2, and the finished
                // recording goes into slot 1. At most two completed policy recordings are kept.
                if (m_recordStage)
                {
                    // save when stage another policy occurs.  Once network is turned off, the PN will be updated to the next Pn
                    m_prevPolicyStage2 = m_prevPolicyStage1;
                    m_prevPolicyStage1 = m_newPolicyStage;
                    m_newPolicyStage = new StageInformationList();
                    m_recordStage = false;
                }

                // The current record is always reset, so Stage and Step return their defaults
                // until set again. This run's list is not cleared.
                m_currentStage = new StageInformation();
                Changed = true;
                Store = true;
            }
            // Called after the lock is released, like the other stage methods.
            Write(null);
        }

        /* Add Xml in store format for store
         * Format for commands:
			<FDESettings>
				<PREBOOT>
					 <GENERAL Version="0" FDEInstalled="1" FDEVersion="9.0.0.111" FDEInitialized="1" PbaInitialized="1" SegateHWFound="1"/>
					 <Emergency RecoveryEnforcment="1"/>
					 <TPM Status="2"/>
				</PREBOOT>
			</FDESettings>
         * 
         */
        public void AddXml(XmlNode parentNode,
                           bool bFullDoc)
        {
            // Adds this class's elements to the caller's parentNode under m_monitor, so they
            // reflect one consistent moment. bFullDoc decides whether the API password data and
            // the help-desk policy are included.
            lock (m_monitor)
            {
                const string XML_ATTR_VERSION = "FDEVersion";
                const string XML_ATTR_CLIENT_VERSION = "Version";

                // Scalar settings become attributes of one GENERAL element; lists, policies and
                // times become sibling elements under parentNode.
                XmlNode ele = XmlHelper.AddElement(XML_GENERAL, null, parentNode, null);

                // client version
                {
                    // An empty client version writes no attribute, and ReadXml then reads the
                    // attribute back as empty.
                    if (!String.IsNullOrEmpty(m_clientVersion))
                    {
                        XmlHelper.AddAttribute(XML_ATTR_CLIENT_VERSION, m_clientVersion, ele);
                    }
                }

                XmlHelper.AddAttributeAsBool("FDEInstalled", m_fdeInstalled, ele);
                XmlHelper.AddAttribute<string>(XML_ATTR_VERSION, m_fdeVersion, ele);
                XmlHelper.AddAttributeAsBool("FDEInitialized", m_fdeInitialized, ele);
                XmlHelper.AddAttributeAsBool("PbaInitialized", m_PbaInitialized, ele);
                XmlHelper.AddAttributeAsBool("SegateHWFound", m_SeagateHWFound, ele);
                // These four go through their properties, which take m_monitor again; the lock is
                // re-entrant on this thread.
                XmlHelper.AddAttributeAsBool("PolicyHandlerInstalled", PolicyHandlerInstalled, ele);
                XmlHelper.AddAttributeAsBool("FDEUpgradeFlag", FDEUpgradeFlag, ele);
                XmlHelper.AddAttributeAsBool("UserCaptureMode", UserCaptureMode, ele);
                XmlHelper.AddAttributeAsBool("SmartCardUserCaptureMode", SmartCardUserCaptureMode, ele);

                XmlHelper.AddAttributeAsBool(XML_ATTR_FIRST_RUN, FirstRun, ele);

				//  Aggregate Status and associated data
				XmlHelper.AddAttributeAsTag(FDE.ReportConst.FDE_SERVICE_STATUS_TAGS, "Enforcement", (int)m_enforcementStatus, ele);        
				XmlHelper.AddAttribute("EnforcementAdditional", m_enforcementAdditionalInfo, ele);

                // session lock is needed for the GUI on restart
                XmlHelper.AddAttributeAsBool("SessionLocked", m_bSessionLocked, ele);

                XmlHelper.AddAttributeAsBool("FeatureBlocked", m_bFeatureBLocked, ele);

                //  ERI for help desk
                XmlHelper.AddAttribute("ERICachedPassword", m_ERICachedPassword, ele);

                // needed for user when no encryption - like result tables
                XmlHelper.AddAttribute("ScriptDirectory", m_scriptDirectory, ele);

                // needed on NLT DC 
                XmlHelper.AddAttributeAsBool("DisableFirewirePolicy", m_disableFirewire, ele);

                // needed by push on Opal
                XmlHelper.AddAttributeAsBool("OpalPolicyChanged", m_bOpalPolicyChanged, ele);

                // Policy information, full names are included to handle by case situations, or usage until one is sent from the IP
                if (!String.IsNullOrEmpty(CurrentPolicy.Id))
                {
                    // A policy without an Id is left out, and ReadXml then builds an empty
                    // PolicyName, which counts as the resource policy.
                    CurrentPolicy.AddXml(parentNode);
                }

                // Written under the NextPolicy name. ReadXml finds it by that element name.
                if (!String.IsNullOrEmpty(NextPolicy.Id))
                {
                    m_nextPolicy.AddXml("NextPolicy", parentNode);
                }

                //  Cached for restart
                m_currentERIInfo.AddXml(parentNode, "CurrentERI");

                // The current ERI record above is always written; the history is written only when
                // it has entries.
                if (m_eriGeneratedList.Count > 0)
                {
                    ERIItem.AddXmlList(m_eriGeneratedList, parentNode, "ERIList");
                }

                // Each drive becomes its own element with Tag and Value attributes, which ReadXml
                // reads back one sibling at a time.
                if (m_FDEPolicyDecryptDriveList.Count != 0)
                {
                    XmlNode driveListNode = XmlHelper.AddElement("FDEPolicyDecryptDriveList", null, parentNode, null);
                    foreach (TaggedString ts in m_FDEPolicyDecryptDriveList)
                    {
                        XmlNode fileNode = XmlHelper.AddElement("FDEPolicyDecryptDrive", null, driveListNode, null);
                        XmlHelper.AddAttribute<string>("Tag", ts.Tag, fileNode);
                        XmlHelper.AddAttribute<string>("Value", ts.Value, fileNode);
                    }
                }

                // m_eriPolicy is never null, so this always writes an ERIPolicy section.
                m_eriPolicy.AddXml("ERIPolicy", parentNode);

                // The API password, the accepted-password list and the help-desk policy appear
                // only in a full document. StoreAddXml always includes them.
                if (bFullDoc)
                {
                    XmlNode api = XmlHelper.AddElement("APIPassword", null, parentNode, null);
                    XmlHelper.AddAttribute<string>("Password", m_apiPassword, api);

                    // FDE password and FDEAPI password need to continue to match!
                    StringListHelper.AddXml(m_apiPasswordList, parentNode, "APIPasswordList");

                    if (m_helpDeskPolicy != null)
                        m_helpDeskPolicy.AddXml(parentNode);
                }

                // Times of pending reboots and boot information
                XmlNode node = XmlHelper.AddElement("RebootTimes", null, parentNode, null);

                // The countdown start and duration are written only once a countdown has started.
                // StoreAddXml writes neither, so they reload from the store files as MinValue and
                // 0.
                if (m_rebootStartTime != DateTime.MinValue)
                {
                    XmlHelper.AddAttributeAsDate("RebootStarted", m_rebootStartTime, node, false);
                    XmlHelper.AddAttributeAsInt("RebootWithin", m_rebootWithIn, node);
                }
                {
                    // last time OS was started from a proper shutdown.
                    XmlHelper.AddAttributeAsDate("OSBootTime", m_osBootTime, node, false);
                }

                // Request times still at MinValue are skipped, and ReadXml defaults missing ones
                // back to MinValue.
                if (m_fdeBootTime != DateTime.MinValue)
                {
                    XmlHelper.AddAttributeAsDate("FDEReboot", m_fdeBootTime, node, false);
                }
                if (m_pbaBootTime != DateTime.MinValue)
                {
                    XmlHelper.AddAttributeAsDate("PBAReboot", m_pbaBootTime, node, false);
                }
                if (m_policyBootTime != DateTime.MinValue)
                {
                    XmlHelper.AddAttributeAsDate("PolicyReboot", m_policyBootTime, node, false);
                }
                // A computed flag for readers of this document. StoreAddXml does not write it, and
                // ReadXml does not read it back.
                XmlHelper.AddAttributeAsBool("RebootRequired", RebootRequired(), node);

                // storing the actual policy in the settings document
                if (m_rebootPolicy != null)
                {
                    // The reboot policy goes inside a RebootControl element, and only when a
                    // policy exists.
                    XmlNode cnode = XmlHelper.AddElement("RebootControl", null, parentNode, null);
                    m_rebootPolicy.AddXml(cnode);
                    if (m_customRebootMsg != null)
                    {
                        m_customRebootMsg.AddXml(parentNode);
                    }
                }

                // Check Disk after next reboot?
                node = XmlHelper.AddElement("CheckDisk", null, parentNode, null);
                // Always written, so a reader can tell false from missing.
                XmlHelper.AddAttributeAsBool("DoCheckDisk", m_doCheckDisk, node);

                // This run's stage list appears only in this view. StoreAddXml leaves it out, so
                // it is not carried across a restart.
                if (m_stageThisRun.list.Count != 0)
                {
                    m_stageThisRun.AddXml(parentNode, "ThisRunStageList");
                }

                if (m_newPolicyStage.list.Count != 0)
                {
                    m_newPolicyStage.AddXml(parentNode, "NewPolicyStageList");
                }

                if (m_prevPolicyStage1.list.Count != 0)
                {
                    m_prevPolicyStage1.AddXml(parentNode, "PolicyStageList1");
                }

                if (m_prevPolicyStage2.list.Count != 0)
                {
                    m_prevPolicyStage2.AddXml(parentNode, "PolicyStageList2");
                }

            } // end lock
        }

        /// <summary>
        /// Loads the state from one settings XML string; Read calls it through LoadXml at startup.
        /// </summary>
        public void ReadXml(
            string xml)
        {
            // Each section is located separately with XmlHelper.FindElement on the raw string, so
            // section order does not matter, and a missing section falls back to defaults.
            lock (m_monitor)
            {
                const string XML_ATTR_VERSION = "FDEVersion";
                const string XML_ATTR_CLIENT_VERSION = "Version";

                XmlReader dr;
                bool bFound;
                // Each FindElement call opens a reader that the using block disposes before the
                // next section is searched.
                using (dr = XmlHelper.FindElement(xml, XML_GENERAL, out bFound))
                {
                    // GENERAL values go through the property setters, so each differing value
                    // marks Changed and Store and bumps Version. LoadXml clears Store afterwards.
                    if (bFound)
                    {
                        // Client software is higher than FDE software, so save this information. 
                        ClientVersion = XmlHelper.ReadAttributeAsString(dr, XML_ATTR_CLIENT_VERSION, String.Empty);

                        // The default is true, so a document without the attribute is treated as a
                        // first run.
                        FirstRun = XmlHelper.ReadAttributeAsBool(dr, XML_ATTR_FIRST_RUN, true);

                        // Missing attributes default to false, matching what the else branch below
                        // forces when GENERAL is missing.
                        UserCaptureMode = XmlHelper.ReadAttributeAsBool(dr, "UserCaptureMode", false);
                        SmartCardUserCaptureMode = XmlHelper.ReadAttributeAsBool(dr, "SmartCardUserCaptureMode", false);
                        PolicyHandlerInstalled = XmlHelper.ReadAttributeAsBool(dr, "PolicyHandlerInstalled", false);
                        FDEUpgradeFlag = XmlHelper.ReadAttributeAsBool(dr, "FDEUpgradeFlag", false);

                        FDEInstalled = XmlHelper.ReadAttributeAsBool(dr, "FDEInstalled", false);
                        FDEVersion = XmlHelper.ReadAttributeAsString(dr, XML_ATTR_VERSION, String.Empty);
                        FDEInitialized = XmlHelper.ReadAttributeAsBool(dr, "FDEInitialized", false);
                        PbaInitialized = XmlHelper.ReadAttributeAsBool(dr, "PbaInitialized", false);
                        SegateHWFound = XmlHelper.ReadAttributeAsBool(dr, "SegateHWFound", false);

						//  Aggregate Status and associated data
						EnforcementStatus = (FDE.FDE_SERVICE_STATUS)XmlHelper.ReadAttributeAsTag(dr, FDE.ReportConst.FDE_SERVICE_STATUS_TAGS, "Enforcement", (int)FDE.FDE_SERVICE_STATUS.NOT_SET);
						// Must come after the status assignment above, because a status change
						// clears this text.
						EnforcementAdditionalInfo = XmlHelper.ReadAttributeAsString(dr, "EnforcementAdditional", String.Empty);  

                        //  Session lock will prevent restart after login (feature is blocked)
                        SessionLocked = XmlHelper.ReadAttributeAsBool(dr, "SessionLocked", false);

                        // Feature is locked stops all APIs from user
                        FeatureBlocked = XmlHelper.ReadAttributeAsBool(dr, "FeatureBlocked", false);

                        // ERI cahced for service restart
                        ERICachedPassword = XmlHelper.ReadAttributeAsString(dr, "ERICachedPassword", String.Empty);

                        // script results directors, needed for user on restart
                        ScriptDirectory = XmlHelper.ReadAttributeAsString(dr, "ScriptDirectory", String.Empty);
                    }
                    else
                    {
                        // existing behavior equiv
                        SmartCardUserCaptureMode = false;
                        UserCaptureMode = false;
                        PolicyHandlerInstalled = false;
                        FDEUpgradeFlag = false;
                        FDEInstalled = false;
                        FDEVersion = String.Empty;
                        FDEInitialized = false;
                        PbaInitialized = false;

						// ClientVersion, FirstRun, SegateHWFound, SessionLocked, FeatureBlocked
						// and ERICachedPassword keep their in-memory values when GENERAL is
						// missing. DisableFirewirePolicy and OpalPolicyChanged are never read by
						// this method.
						EnforcementStatus = FDE.FDE_SERVICE_STATUS.NOT_SET;
						ScriptDirectory = String.Empty;
                    }
                }

                //  Turn on Enforcement if the device is run after upgrade.  It will be transitory (updated in 10 seconds)...
                if (FirstRun)
                {
                    // Overrides whatever status was just loaded. When the status differs, the
                    // setter also clears the additional info that was just restored.
                    EnforcementStatus = FDE.FDE_SERVICE_STATUS.NOT_SET;
                }    

	            // start a policy recording for error service record
                using (dr = XmlHelper.FindElement(xml, "Policy", out bFound))
                {
                    if (bFound)
                    {
                        // Both policies are assigned to the fields directly, bypassing SameOrder
                        // and the change flags.
                        m_currentPolicy = new PolicyName();
                        m_currentPolicy.ReadXml(dr);
                    }
                    else
                    {
                        // name is required in XML standard, no name means ignore
                        m_currentPolicy = new PolicyName();
                    }
                }

                // Next policy, only used by a service, used in logging
                using (dr = XmlHelper.FindElement(xml, "NextPolicy", out bFound))
                {
                    if (bFound)
                    {
                        // The next policy is read the same way as the current one but from the
                        // NextPolicy element. The Name value read after it is not assigned
                        // anywhere.
                        m_nextPolicy = new PolicyName();
                        m_nextPolicy.ReadXml(dr);
                        XmlHelper.ReadAttributeAsString(dr, "Name", String.Empty);
                    }
                    else
                    {
                        // name is required in XML standard, no name means ignore
                        m_nextPolicy = new PolicyName();
                    }
                }

                // current ERI in effect, cached from the API via IP Src
                m_currentERIInfo = new ERIItem();
                m_currentERIInfo.Reason = "First ERI";
                // If CurrentERI is missing, the reason set just above is discarded and the record
                // becomes a plain new ERIItem.
                using (dr = XmlHelper.FindElement(xml, "CurrentERI", out bFound))
                {
                    if (bFound)
                    {
                        m_currentERIInfo.FromXml(dr);
                    }
                    else
                    {
                        // name is required in XML standard, no name means ignore
                        m_currentERIInfo = new ERIItem();
                    }
                }

                // ERI list of previous ones, used when uploaded includes earlier cached ones.
                m_eriGeneratedList = new List<ERIItem>();
                // History is rebuilt from scratch. The cap of 20 is applied only when
                // SetERIInformation adds an entry, not while loading.
                using (dr = XmlHelper.FindElement(xml, "ERIList", out bFound))
                {
                    if (bFound)
                    {
                        ERIItem.ReadXmlList(dr, m_eriGeneratedList);
                    }
                }

                m_eriPolicy = new FDE.ERIPolicy();
                // ERIPolicy reads its own section from the whole string. Assigning the field
                // directly avoids marking a change.
                m_eriPolicy.ReadXml("ERIPolicy", xml);

                using (dr = XmlHelper.FindElement(xml, "FDEPolicyDecryptDriveList", out bFound))
                {
                    // ReadToDescendant moves to the first drive element. Each drive is read
                    // through a subtree reader, so the outer reader stays in place for
                    // ReadToNextSibling.
                    if (bFound && dr.ReadToDescendant("FDEPolicyDecryptDrive"))
                    {
                        TaggedString driveNode = new TaggedString(string.Empty, string.Empty);
                        do
                        {
                            using (XmlReader drive = dr.ReadSubtree())
                            {
                                if (drive.Read())
                                {
                                    driveNode = new TaggedString(string.Empty, string.Empty);
                                    driveNode.Tag = XmlHelper.ReadAttributeAsString(drive, "Tag", string.Empty);
                                    driveNode.Value = XmlHelper.ReadAttributeAsString(drive, "Value", string.Empty);
                                    // Goes through the AddFDEPolicyDecryptDrive setter, so each
                                    // accepted entry marks Changed and Store as a live update
                                    // would.
                                    AddFDEPolicyDecryptDrive = driveNode;
                                }
                            }
                        }
                        while (dr.ReadToNextSibling("FDEPolicyDecryptDrive"));
                    }
                }

                // When the section is missing, m_apiPassword keeps its previous value.
                using (dr = XmlHelper.FindElement(xml, "APIPassword", out bFound))
                {
                    if (bFound)
                    {
                        // This is the API password ( note name is applies to odd XML here )
                        m_apiPassword = XmlHelper.ReadAttributeAsString(dr, "Password", String.Empty);
                    }
                }

                // Storing string list to do calls to FIPS crypto api
                m_apiPasswordList = StringListHelper.ReadXml(xml, "APIPasswordList");
                // Appends the current password if the stored list lacks it, so a non-empty current
                // password is always accepted after a load.
                if (!String.IsNullOrEmpty(m_apiPassword) && !m_apiPasswordList.Contains(m_apiPassword))
                {
                    m_apiPasswordList.Add(m_apiPassword);
                }


                // A missing HelpDesk element clears the policy to null.
                using (dr = XmlHelper.FindElement(xml, "HelpDesk", out bFound))
                {
                    if (bFound)
                    {
                        FDE.HelpDesk hdp = new FDE.HelpDesk();
                        hdp.ReadXml(dr);
                        m_helpDeskPolicy = hdp;
                    }
                    else
                    {
                        m_helpDeskPolicy = null;
                    }
                }

                // Reboot times
                using (dr = XmlHelper.FindElement(xml, "RebootTimes", out bFound))
                {
                    if (bFound)
                    {
                        // Reboot values go through setters. RebootStarted and RebootWithin never
                        // appear in StoreAddXml output, so from the store files they always load
                        // as MinValue and 0.
                        RebootStartTime = XmlHelper.ReadAttributeAsDate(dr, "RebootStarted", DateTime.MinValue);
                        RebootWithin = XmlHelper.ReadAttributeAsInt(dr, "RebootWithin", 0);
                        // This is the current boot time
                        OSBootTime = XmlHelper.ReadAttributeAsDate(dr, "OSBootTime", DALTALIX.Primitives.OS.BootTime);
                        FDERebootRequired = XmlHelper.ReadAttributeAsDate(dr, "FDEReboot", DateTime.MinValue);
                        PBARebootRequired = XmlHelper.ReadAttributeAsDate(dr, "PBAReboot", DateTime.MinValue);
                        PolicyRebootRequired = XmlHelper.ReadAttributeAsDate(dr, "PolicyReboot", DateTime.MinValue);
                    }
                    else
                    {
                        RebootStartTime = DateTime.MinValue;
                        RebootWithin = 0;
                        // Without the section, OSBootTime takes the current boot time and every
                        // request time is MinValue, so RebootRequired() finds no pending request.
                        OSBootTime = DALTALIX.Primitives.OS.BootTime;
                        FDERebootRequired = DateTime.MinValue;
                        PBARebootRequired = DateTime.MinValue;
                        PolicyRebootRequired = DateTime.MinValue;
                    }
                }

                // The actual policy for reboot
                m_rebootPolicy = null;
                m_customRebootMsg = null;
                using (dr = XmlHelper.FindElement(xml, "RebootControl", out bFound))
                {
                    if (bFound)
                    {
                        // Walks every element inside RebootControl. Control and MessageLink are
                        // parsed from their own subtree readers, and other elements are skipped.
                        while (dr.Read())
                        {
                            if (dr.NodeType == XmlNodeType.Element)
                            {
                                if (dr.Name == "Control")
                                {
                                    using (XmlReader crp = dr.ReadSubtree())
                                    {
                                        // Moves the subtree reader onto the element itself before
                                        // it is parsed.
                                        crp.Read();

                                        m_rebootPolicy = new RebootPolicy();
                                        m_rebootPolicy.FromXml(crp);
                                    }
                                }
                                else if (dr.Name == "MessageLink")
                                {
                                    using (XmlReader crp = dr.ReadSubtree())
                                    {
                                        crp.Read();

                                        m_customRebootMsg = new CustomMessage();
                                        m_customRebootMsg.ReadXml(crp);
                                    }
                                }
                                else
                                {
                                    // Opening and disposing a subtree reader moves the outer
                                    // reader past the whole unknown element, so its children are
                                    // not visited.
                                    using (XmlReader cr = dr.ReadSubtree())
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
                // A custom message is kept only when a reboot policy was also found.
                if (m_rebootPolicy == null)
                {
                    m_customRebootMsg = null;
                }

                // Check Disk after next reboot
                m_doCheckDisk = false;
                using (dr = XmlHelper.FindElement(xml, "CheckDisk", out bFound))
                {
                    if (bFound)
                    {
                        m_doCheckDisk = XmlHelper.ReadAttributeAsBool(dr, "DoCheckDisk", false);
                    }
                }

                // Stage for calculating time
                m_newPolicyStage = new StageInformationList();
                // Finding NewPolicyStageList resumes recording. m_recordPN becomes a clone of the
                // list's policy, so StartStageRecording with the same policy and version keeps
                // appending instead of restarting.
                using (dr = XmlHelper.FindElement(xml, "NewPolicyStageList", out bFound))
                {
                    if (bFound)
                    {
                        m_recordStage = true;
                        m_newPolicyStage.ReadXmlList(dr);
                        // This is the current policy being recorded
                        m_recordPN = (PolicyName)m_newPolicyStage.pn.Clone();
                    }
                    else
                    {
                        m_recordPN = new PolicyName();
                        m_recordStage = false;
                    }
                }

                m_prevPolicyStage1 = new StageInformationList();
                using (dr = XmlHelper.FindElement(xml, "PolicyStageList1", out bFound))
                {
                    if (bFound)
                    {
                        m_prevPolicyStage1.ReadXmlList(dr);
                        // When no unfinished recording was loaded, m_recordPN is taken from the
                        // most recent completed list, while m_recordStage stays as set above.
                        if (m_newPolicyStage.list.Count == 0)
                        {
                            // This is the current policy being recorded, no new records
                            m_recordPN = (PolicyName)m_prevPolicyStage1.pn.Clone();
                        }
                    }
                }

                m_prevPolicyStage2 = new StageInformationList();
                using (dr = XmlHelper.FindElement(xml, "PolicyStageList2", out bFound))
                {
                    if (bFound)
                    {
                        m_prevPolicyStage2.ReadXmlList(dr);
                    }
                }
                // Bumped once more directly, so a reload changes Version even when every loaded
                // value matched memory.
                m_version += 1;
            }
        }

        /// <summary>
        /// Builds the document that Write saves; the caller holds m_monitor. Unlike AddXml, it
        /// always includes the API password data, and it leaves out the countdown pair, the
        /// computed RebootRequired flag and this run's stage list.
        /// </summary>
        private void StoreAddXml(XmlNode parentNode)
        {
            const string XML_ATTR_VERSION = "FDEVersion";
            const string XML_ATTR_CLIENT_VERSION = "Version";

            // Writes the same GENERAL attributes as AddXml, reading fields directly where it can.
            // ReadXml parses both forms.
            XmlNode ele = XmlHelper.AddElement(XML_GENERAL, null, parentNode, null);

            // client version
            {
                if (!String.IsNullOrEmpty(m_clientVersion))
                {
                    XmlHelper.AddAttribute(XML_ATTR_CLIENT_VERSION, m_clientVersion, ele);
                }
            }

            XmlHelper.AddAttributeAsBool("FDEInstalled", m_fdeInstalled, ele);
            XmlHelper.AddAttribute<string>(XML_ATTR_VERSION, m_fdeVersion, ele);
            XmlHelper.AddAttributeAsBool("FDEInitialized", m_fdeInitialized, ele);
            XmlHelper.AddAttributeAsBool("PbaInitialized", m_PbaInitialized, ele);
            XmlHelper.AddAttributeAsBool("SegateHWFound", m_SeagateHWFound, ele);
            XmlHelper.AddAttributeAsBool("PolicyHandlerInstalled", PolicyHandlerInstalled, ele);
            XmlHelper.AddAttributeAsBool("FDEUpgradeFlag", FDEUpgradeFlag, ele);
            XmlHelper.AddAttributeAsBool("UserCaptureMode", UserCaptureMode, ele);
            XmlHelper.AddAttributeAsBool("SmartCardUserCaptureMode", SmartCardUserCaptureMode, ele);
            XmlHelper.AddAttributeAsBool("SessionLocked", m_bSessionLocked, ele);
            XmlHelper.AddAttributeAsBool("FeatureBlocked", m_bFeatureBLocked, ele);
            XmlHelper.AddAttributeAsBool(XML_ATTR_FIRST_RUN, FirstRun, ele);

			//  Aggregate Status and associated data
			XmlHelper.AddAttributeAsTag(FDE.ReportConst.FDE_SERVICE_STATUS_TAGS, "Enforcement", (int)m_enforcementStatus, ele);        
			XmlHelper.AddAttribute("EnforcementAdditional", m_enforcementAdditionalInfo, ele);      

            //  ERI for help desk
            XmlHelper.AddAttribute("ERICachedPassword", m_ERICachedPassword, ele);

            // needed for user when no encryption - like result tables
            XmlHelper.AddAttribute("ScriptDirectory", m_scriptDirectory, ele);

            // needed on NLT DC
            XmlHelper.AddAttributeAsBool("DisableFirewirePolicy", m_disableFirewire, ele);

            // needed by push on Opal
            XmlHelper.AddAttributeAsBool("OpalPolicyChanged", m_bOpalPolicyChanged, ele);

            // Policy information, full names are included to handle by case situations, or usage until one is sent from the IP
            if (!String.IsNullOrEmpty(m_currentPolicy.Id))
            {
                m_currentPolicy.AddXml(parentNode);
            }

            if (!String.IsNullOrEmpty(m_nextPolicy.Id))
            {
                m_nextPolicy.AddXml("NextPolicy", parentNode);
            }

            //  Cached for restart
            m_currentERIInfo.AddXml(parentNode, "CurrentERI");

            if (m_eriGeneratedList.Count > 0)
            {
                ERIItem.AddXmlList(m_eriGeneratedList, parentNode, "ERIList");
            }

            m_eriPolicy.AddXml("ERIPolicy", parentNode);

            if (m_FDEPolicyDecryptDriveList.Count != 0)
            {
                //  This node is missed in the original implemetation, so it was not restored on a restart.
                XmlNode driveListNode = XmlHelper.AddElement("FDEPolicyDecryptDriveList", null, parentNode, null);
                foreach (TaggedString ts in m_FDEPolicyDecryptDriveList)
                {
                    // I see no reason to delete it from the doc for decryption, the doc is simply temporary for store and restart
                    XmlNode fileNode = XmlHelper.AddElement("FDEPolicyDecryptDrive", null, driveListNode, null);
                    XmlHelper.AddAttribute<string>("Tag", ts.Tag, fileNode);
                    XmlHelper.AddAttribute<string>("Value", ts.Value, fileNode);

                }
            }

            {
                // Always written here, so the accepted passwords and the help-desk policy survive
                // a restart.
                XmlNode api = XmlHelper.AddElement("APIPassword", null, parentNode, null);
                XmlHelper.AddAttribute<string>("Password", m_apiPassword, api);

                // FDE password and FDEAPI password need to continue to match!
                StringListHelper.AddXml(m_apiPasswordList, parentNode, "APIPasswordList");
                if (m_helpDeskPolicy != null)
                    m_helpDeskPolicy.AddXml(parentNode);
            }

            // Times of pending reboots and boot information
            {
                // OSBootTime is always written. The request times are written only when set, so
                // ReadXml's MinValue defaults recreate them exactly.
                XmlNode node = XmlHelper.AddElement("RebootTimes", null, parentNode, null);

                // last time OS was started from a proper shutdown.
                XmlHelper.AddAttributeAsDate("OSBootTime", m_osBootTime, node, false);

                if (m_fdeBootTime != DateTime.MinValue)
                {
                    XmlHelper.AddAttributeAsDate("FDEReboot", m_fdeBootTime, node, false);
                }
                if (m_pbaBootTime != DateTime.MinValue)
                {
                    XmlHelper.AddAttributeAsDate("PBAReboot", m_pbaBootTime, node, false);
                }
                if (m_policyBootTime != DateTime.MinValue)
                {
                    XmlHelper.AddAttributeAsDate("PolicyReboot", m_policyBootTime, node, false);
                }

                if (m_rebootPolicy != null)
                {
                    XmlNode cnode = XmlHelper.AddElement("RebootControl", null, parentNode, null);
                    m_rebootPolicy.AddXml(cnode);
                    if (m_customRebootMsg != null)
                    {
                        m_customRebootMsg.AddXml(parentNode);
                    }
                }

                node = XmlHelper.AddElement("CheckDisk", null, parentNode, null);
                XmlHelper.AddAttributeAsBool("DoCheckDisk", m_doCheckDisk, node);

                // Only the unfinished recording and the two completed ones are saved; this run's
                // list is not.
                if (m_newPolicyStage.list.Count != 0)
                {
                    m_newPolicyStage.AddXml(parentNode, "NewPolicyStageList");
                }

                if (m_prevPolicyStage1.list.Count != 0)
                {
                    m_prevPolicyStage1.AddXml(parentNode, "PolicyStageList1");
                }

                if (m_prevPolicyStage2.list.Count != 0)
                {
                    m_prevPolicyStage2.AddXml(parentNode, "PolicyStageList2");
                }
            }
        }

        /// <summary>
        /// Saves the state if Store was set and posts an event if Changed was set. A null producer
        /// uses the default producer saved by Read.
        /// </summary>
        public void Write(IEventProducer producer)
        {
            // check change info, do not lock during callouts
            bool bStore = false;
            bool bFire = false;

            // Reads and clears both flags in one locked step, so each request is handled by only
            // one caller. Another thread calling at the same moment finds them false and does
            // nothing.
            lock (m_monitor)
            {
                // lock ensures that first thread who checks bStore does operation no one else can see it or corrupt it by a store during write
                bStore = m_bStore;
                bFire = m_bChanged;

                m_bStore = false;
                m_bChanged = false;
            }

            // The flags were cleared above, so if this write fails, a later Write does not retry
            // it unless another change sets Store again.
            if (bStore)
            {
                // only one write out at a time during Store!  Yet can load settings doc at anytime, lock ensures
                // that as well.
                lock (m_writeLock)
                {
                    using (ServiceStore ss = new ServiceStore("FDE Write Settings", false, false))
                    {
                        XmlDocument doc;
                        XmlNode node;
                        XmlHelper.CreateDocument("FDESettings", out doc, out node);

                        int r;

                        // The document is built under m_monitor for a consistent snapshot, then
                        // that lock is released before the encrypted writes, so other threads can
                        // keep updating state.
                        lock (m_monitor)
                        {
                            StoreAddXml(node);
                        }

                        // Both copies get the same text. A nonzero result is logged with its code
                        // and does not stop the second write or raise an error to the caller.
                        r = ss.WriteEncryptedFile(SETTINGS_DOC, XmlHelper.FormatOutput(doc));

                        if (r != 0)
                        {
                            Service.Log.Write(DALTALIX.Log.LogSeverity.Error, DALTALIX.Log.LogCat.FDE,
                             "Error reading setting doc 1, 0x{0:x}", r);
                        }

                        r = ss.WriteEncryptedFile(SETTINGS_DOC_2, XmlHelper.FormatOutput(doc));
                        if (r != 0)
                        {
                            Service.Log.Write(DALTALIX.Log.LogSeverity.Error, DALTALIX.Log.LogCat.FDE,
                             "Error reading setting doc 2, 0x{0:x}", r);
                        }
                    }
                }

            }

            // The event is posted after the files are written, outside both locks, so event
            // handlers that read settings do not block on this thread.
            if (bFire)
            {
                if (producer == null)
                    producer = m_defaultProducer;
                PostChangeEvent(producer);
            }
        }

        /// <summary>
        /// Returns 0 after a successful ReadXml and 1 after any exception, which is logged and not
        /// rethrown.
        /// </summary>
        private int LoadXml(string fileName, string xml)
        {
            int r = 0;

            try
            {
                Service.Log.Write(DALTALIX.Log.LogSeverity.Debug, DALTALIX.Log.LogCat.FDE, eSensitivity.Low,
                    "Successful read of settings document {0} from store",
                    fileName);

                // An exception partway through leaves the sections already read applied, since
                // ReadXml updates fields as it goes.
                ReadXml(xml);
                // The loaded state matches the file, so the Store flag raised by the setters
                // during ReadXml is cleared. Changed stays set, so the next Write posts an event
                // without rewriting the files.
                Store = false;
            }
            catch (Exception e)
            {
                Service.Log.Write(DALTALIX.Log.LogSeverity.Debug, DALTALIX.Log.LogCat.FDE, eSensitivity.Low, e,
                    "Failed loading settings document {0} from store",
                    fileName);
                r = 1;
            }

            return r;
        }

        /// <summary>
        /// Returns 0 on success, the store's nonzero result when the file cannot be read, or 1 when
        /// its XML fails to load. Any failure is logged with the file name.
        /// </summary>
        public int ReadDoc(string fileName)
        {
            int r;

            string s;

            // Each call opens and disposes its own store session.
            using (ServiceStore ss = new ServiceStore("FDE Read settings", false, false))
            {
                // read settings file
                r = ss.ReadEncryptedFile(fileName, out s);

                // load it
                if (r == 0)
                {
                    r = LoadXml(fileName, s);
                }

                if (r != 0)
                {
                    Service.Log.Write(DALTALIX.Log.LogSeverity.Error, DALTALIX.Log.LogCat.FDE,
                             "failed read of settings document from store: {0}, 0x{1:x}", fileName, r);
                }
            }

            return r;
        }

        /// <summary>
        /// Set by the first Read, whatever its result, and never cleared by this class. While true,
        /// further Read calls return 0 without reading.
        /// </summary>
        public bool DocInit { get; set; }
        /// <summary>
        /// Saved by the first Read. Write uses it when given null, as the Stage, Step and
        /// stage-error methods always do.
        /// </summary>
        IEventProducer m_defaultProducer;
        /// <summary>
        /// Serializes the one-time load in Read with the file writes in Write, so a write cannot
        /// interleave with the initial read.
        /// </summary>
        object m_writeLock = new object();

        /// <summary>
        /// Loads the settings once per process and records the default producer. It returns 0 on
        /// success or when no document exists, and otherwise the last store or load error.
        /// </summary>
        public int Read(IEventProducer defaultProducer)
        {
            int r = 0;

            // singleton class ensure only one doc is read at a time, this causes all readers to be synchronized and ensures only one FDESettings.xml doc!
            lock (m_writeLock)
            {
                // The producer is saved only on the first call, so later calls cannot replace it.
                if (!DocInit)
                {
                    m_defaultProducer = defaultProducer;

                    r = ReadDoc(SETTINGS_DOC);

                    if (r != 0)                           // 2 is not found error
                    {
                        // Any failure of the first copy, including a parse failure, leads to a try
                        // of the second, and the second's result decides the outcome.
                        r = ReadDoc(SETTINGS_DOC_2);
                    }

                    if (r != 0)
                    {
                        // Example: the first read fails with 1 and the second with 2. The result
                        // is then 0, and the in-memory defaults, plus anything the failed parse
                        // applied, stand as the new document.
                        if (r == 2)
                        {
                            Service.Log.Write(DALTALIX.Log.LogSeverity.Error, DALTALIX.Log.LogCat.FDE,
                                     "Creating new setting document");
                            r = 0;
                        }
                        else
                        {
                            Service.Log.Write(DALTALIX.Log.LogSeverity.Error, DALTALIX.Log.LogCat.FDE,
                                     "failed read of settings document from store, 0x{0:x}", r);
                        }
                    }

                    // Set even after a failed load, so later calls do not retry the files.
                    DocInit = true;
                }
            }

            return r;
        }

        /// <summary>
        /// Posts one settings-changed data event for the FDE feature and logs the producer's name.
        /// </summary>
        private void PostChangeEvent(IEventProducer producer)
        {
            // Nothing is posted or logged when the event service is absent or no producer is
            // available.
            if (Service.Event != null && producer != null)
            {
                Service.Log.Write(DALTALIX.Log.LogSeverity.Info, DALTALIX.Log.LogCat.FDE,
                    "Posting FDE Settings Document Changed Event for {0}",
                    producer.ObjectName);

                DALTALIXDataEvent ev = new DALTALIXDataEvent((int)DALTALIXEventSubCategoryType.ZHD_FDE_EVENT_SETTINGSCHANGED, eSensitivity.Medium, DALTALIXFeature.FDE);
                Service.Event.PostEvent(producer, ev);
            }
        }
    }
}
