/*
 * Holds per-feature status lists and engine-wide flags in memory, and every member synchronizes on
 * the one shared m_monitor object. Each mutation that actually alters a value reports it through
 * Changed with a category key. A call that leaves the value as it was raises nothing. Blocking is
 * spread over three separate lists of FeatureRecordInfo (external, driver, reboot), each holding a
 * feature, an owner and a time. IsFeatureBlocked and BlockedFeatures combine those lists, while
 * each Set/Clear pair keeps at most one record per feature in its own list. Readers receive
 * freshly built lists, and the record lists are also cloned entry by entry, so later mutations
 * don't alter what a caller holds.
 */
using System;
using System.Collections.Generic;
using System.IO;

using DALTALIX.Primitives;
using LogSeverity = DALTALIX.Log.LogSeverity;

namespace DALTALIX
{
    //
    // This class will be constructed and loaded with values during the
    //   DALTALIX engine initialization phase.
    // The values will then be exposed throughout the DALTALIX architecture
    //   for decision making.
    // 
    // This data is stored in memory and will be lost during an ES restart.
    // Any data required to persist across ES restarts should be written
    //   to the DALTALIX State Store and/or Zone labels.
    //
    public sealed partial class GlobalSettings : ILogSource
    {
        #region Required Dynamic Features

        // We need to provide mutexed access and change notification due to
        //   the fact we're setting this up from the user context IPC callback
        public List<DALTALIXFeature> RequiredDynamicFeatures()
        {
            // The copy is built while holding m_monitor, the lock shared by every member, so the
            // returned list reflects one consistent moment and the caller can iterate it after the
            // lock is released.
            lock (m_monitor)
            {
                List<DALTALIXFeature> copy = new List<DALTALIXFeature>();
                foreach (DALTALIXFeature feature in m_requiredDynamicFeatures)
                {
                    copy.Add(feature);
                }
                return copy;
            }
        }

        // last time for round trip of this DF requirement array
        //   so we have something that'll make sure it changes
        public DateTime RequiredDynamicFeatureModTime
        {
            get
            {
                lock (m_monitor)
                {
                    // The value is read under the lock; nothing in this region writes it, so it
                    // changes only through code elsewhere in the class.
                    return m_requiredDynamicFeaturesModTime;
                }
            }
        }

        // when did we last sync this data with the rest of DALTALIX
        public DateTime RequiredDynamicFeaturesSyncTime
        {
            get
            {
                lock (m_monitor)
                {
                    return m_requiredDynamicFeaturesSyncTime;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    // Changed fires only when Helper.DateEqual reports a difference, so writing
                    // back the same sync time raises no notice. The key is
                    // CHANGE_DYNAMIC_FEATURES, which is distinct from the
                    // CHANGE_DYNAMIC_FEATURES_LOADED key used when a feature is loaded.
                    if (!Helper.DateEqual(value, m_requiredDynamicFeaturesSyncTime))
                    {
                        m_requiredDynamicFeaturesSyncTime = value;
                        Changed(CHANGE_DYNAMIC_FEATURES, true);
                    }
                }
            }
        }

        #endregion Required Dynamic Features


        #region Hot Plug Dynamic-Features

        // HotPlug Dynamic-Features

        // Let's us know the feature are loaded
        public bool IsDynamicFeatureLoaded(DALTALIXFeature feature)
        {
            lock (m_monitor)
            {
                // Linear scan with ==; the list holds each feature at most once because
                // AddDynamicFeature refuses duplicates.
                foreach (DALTALIXFeature loadedFeature in m_dynamicFeatures)
                {
                    if (loadedFeature == feature)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        // Adding the feature to the list of loaded Dynamic Features
        public void AddDynamicFeature(DALTALIXFeature feature)
        {
            lock (m_monitor)
            {
                bool found = false;
                foreach (DALTALIXFeature loadedFeature in m_dynamicFeatures)
                {
                    if (loadedFeature == feature)
                    {
                        // Found a match, don't add it
                        found = true;
                        break;
                    }
                }

                // A duplicate add is a no-op: neither the mod time nor a change notice is
                // produced, so listeners only hear about features that are actually new.
                if (!found)
                {
                    // If we didn't find this already, add it
                    m_dynamicFeatures.Add(feature);
                    m_dynamicFeaturesModTime = DateTime.Now;
                    // Unlike most notices in this class, this one passes false as the second
                    // argument to Changed; keep the same value if this path is changed.
                    Changed(CHANGE_DYNAMIC_FEATURES_LOADED, false);
                }
            }
        }

        // return a copy so the caller doesn't have to worry about us changing it
        public List<DALTALIXFeature> DynamicFeatures()
        {
            lock (m_monitor)
            {
                // Same copy-under-lock pattern as RequiredDynamicFeatures: the caller gets its own
                // list and can iterate it while other threads add features.
                List<DALTALIXFeature> copy = new List<DALTALIXFeature>();
                foreach (DALTALIXFeature loadedFeature in m_dynamicFeatures)
                {
                    copy.Add(loadedFeature);
                }
                return copy;
            }
        }


        #endregion Dynamic Features


        #region Feature Blocking

        // Feature Blocking

        public bool IsFeatureBlocked(DALTALIXFeature feature)
        {
            lock (m_monitor)
            {
                // Monitor locks are reentrant, so the three helper checks can take m_monitor again
                // on this thread. Holding the lock across all three means no block can be set or
                // cleared between them. Any one list is enough; for example, a feature found only
                // in the driver block list returns true here.
                if (IsExternalBlocked(feature) ||
                    IsDriverBlocked(feature) || 
                    IsRebootBlocked(feature))
                {
                    return true;
                }

                return false;
            }
        }

        public bool IsFDEFeatureBlocked(DALTALIXFeature feature)
        {
            lock (m_monitor)
            {
                // Same as IsFeatureBlocked except that the driver block list is not consulted, so
                // a feature with only a driver block returns false here but true from
                // IsFeatureBlocked.
                if (IsExternalBlocked(feature) ||
                    IsRebootBlocked(feature))
                {
                    return true;
                }

                return false;
            }
        }

        public System.Collections.Generic.List<DALTALIXFeature> BlockedFeatures()
        {
            lock (m_monitor)
            {
                System.Collections.Generic.List<DALTALIXFeature> features = new System.Collections.Generic.List<DALTALIXFeature>();

                // Builds the union of the three block lists in the order external, driver, reboot,
                // skipping features already collected. Example: external {A}, driver {A, B},
                // reboot {C} gives [A, B, C], with A listed once. The result carries features
                // only; owners and times come from the Feature*Blocks methods.
                foreach (FeatureRecordInfo info in m_externalBlockList)
                {
                    if (!features.Contains(info.Feature))
                        features.Add(info.Feature);
                }

                foreach (FeatureRecordInfo info in m_driverBlockList)
                {
                    if (!features.Contains(info.Feature))
                        features.Add(info.Feature);
                }

                foreach (FeatureRecordInfo info in m_rebootList)
                {
                    if (!features.Contains(info.Feature))
                        features.Add(info.Feature);
                }

                return features;
            }
        }

        #endregion Feature Blocking


        #region Feature Locked

        // Feature Locked status

        public bool IsFeatureLocked(DALTALIXFeature feature)
        {
            lock (m_monitor)
            {
                // A plain membership test under the lock; the list never holds duplicates because
                // AddLockedFeature checks Contains first.
                if (m_lockedFeatures.Contains(feature))
                    return true;

                return false;
            }
        }

        public void AddLockedFeature(DALTALIXFeature feature)
        {
            lock (m_monitor)
            {
                // Locking an already-locked feature, or unlocking one that isn't locked, changes
                // nothing and raises no notice. Both directions share the "Locked Features" key
                // with LockedFeaturesSyncTime.
                if (!m_lockedFeatures.Contains(feature))
                {
                    m_lockedFeatures.Add(feature);
                    // The mod time moves only on a real add or remove, so readers can compare it
                    // with LockedFeaturesSyncTime to tell whether the list changed since the last
                    // sync.
                    m_lockedFeaturesModTime = DateTime.Now;
                    Changed("Locked Features", true);
                }
            }
        }

        public void RemoveLockedFeature(DALTALIXFeature feature)
        {
            lock (m_monitor)
            {
                if (m_lockedFeatures.Contains(feature))
                {
                    m_lockedFeatures.Remove(feature);
                    m_lockedFeaturesModTime = DateTime.Now;
                    Changed("Locked Features", true);
                }
            }
        }

        // return a copy so the caller doesn't have to worry about us changing it
        public List<DALTALIXFeature> LockedFeatures()
        {
            lock (m_monitor)
            {
                List<DALTALIXFeature> copy = new List<DALTALIXFeature>();
                // Only the list is new; a lock or unlock after this returns does not appear in the
                // caller's copy.
                foreach (DALTALIXFeature loadedFeature in m_lockedFeatures)
                {
                    copy.Add(loadedFeature);
                }
                return copy;
            }
        }


        // last time for round trip of the locked featured
        //   so we have something that'll make sure it changes
        public DateTime LockedFeatureModTime
        {
            get
            {
                lock (m_monitor)
                {
                    return m_lockedFeaturesModTime;
                }
            }
        }

        // when did we last sync this data with the rest of DALTALIX
        public DateTime LockedFeaturesSyncTime
        {
            get
            {
                lock (m_monitor)
                {
                    return m_lockedFeaturesSyncTime;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    // As with the dynamic-feature sync time, Changed fires only when
                    // Helper.DateEqual reports a different value, and here it uses the same key as
                    // a lock or unlock.
                    if (!Helper.DateEqual(value, m_lockedFeaturesSyncTime))
                    {
                        m_lockedFeaturesSyncTime = value;
                        Changed("Locked Features", true);
                    }
                }
            }
        }

        #endregion Feature Locked


        #region Feature Transition

        // Feature Transition

        public bool InFeatureTransition(DALTALIXFeature feature)
        {
            lock (m_monitor)
            {
                // Linear scan with ==; AddFeatureTransition keeps each feature at most once.
                foreach (DALTALIXFeature loadedFeature in m_transitionFeatures)
                {
                    if (loadedFeature == feature)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public void AddFeatureTransition(DALTALIXFeature feature)
        {
            lock (m_monitor)
            {
                //Checking to see if it's a workstation. AutoGlass features aren't allowed on servers right now.
                if (!OS.IsWorkstation)
                {
                    // On a non-workstation OS, requests for ZESM and FDE return silently. No
                    // transition is recorded, no mod time changes and no notice is raised, so
                    // InFeatureTransition stays false for those two.
                    if (feature == DALTALIXFeature.ZESM || feature == DALTALIXFeature.FDE)
                    {
                        return;
                    }
                }

                if (!m_transitionFeatures.Contains(feature))
                {
                    // The mod time is stamped before the add, but both happen inside the lock, so
                    // no reader can observe one without the other.
                    m_transitionFeaturesModTime = DateTime.Now;
                    m_transitionFeatures.Add(feature);
                    // Only the first add of a feature resets the count. Adding a feature already
                    // in transition leaves m_transitionCount and the mod time untouched.
                    m_transitionCount = 0; //--One caller did not set count attribute to something different. changed count but if report back with same count then update message wouldn't get called			
                    Changed(FEATURE_TRANSITION_CHANGE, true);
                }
            }
        }

        public void RemoveFeatureTransition(DALTALIXFeature feature)
        {
            lock (m_monitor)
            {
                if (m_transitionFeatures.Contains(feature))
                {
                    m_transitionFeaturesModTime = DateTime.Now;
                    // Removing a transition does not reset m_transitionCount; only a fresh add
                    // does. Removing a feature that isn't in transition raises no notice.
                    m_transitionFeatures.Remove(feature);
                    Changed(FEATURE_TRANSITION_CHANGE, true);
                }
            }
        }

        // return a copy so the caller doesn't have to worry about us changing it
        public List<DALTALIXFeature> FeatureTransitions()
        {
            // The copy list is allocated before the lock is taken, and only the element copying
            // runs under m_monitor.
            List<DALTALIXFeature> copy = new List<DALTALIXFeature>();

            lock (m_monitor)
            {
                foreach (DALTALIXFeature loadedFeature in m_transitionFeatures)
                {
                    copy.Add(loadedFeature);
                }
            }

            return copy;
        }

        public DateTime FeatureTransitionModTime
        {
            get
            {
                lock (m_monitor)
                {
                    return m_transitionFeaturesModTime;
                }
            }
        }

        #endregion Feature Transition


        #region Feature Pre-Check

        // Feature Pre-Check

        public bool PreCheckPassed(DALTALIXFeature feature)
        {
            lock (m_monitor)
            {
                // A feature counts as passed when any record in m_passedFeatures carries it. The
                // owner and time stored with it play no part in this test.
                foreach (FeatureRecordInfo loadedFeature in m_passedFeatures)
                {
                    if (loadedFeature.Feature == feature)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public void PreCheckPassedInformation(DALTALIXFeature feature, out DateTime when, out string owner)
        {
            when = DateTime.MinValue;
            owner = String.Empty;

            lock (m_monitor)
            {
                // The loop doesn't stop at the first match, so with several records the last one
                // would win, but SetPreCheckPassed keeps a single record per feature. When no
                // record exists, the outputs stay DateTime.MinValue and an empty owner, which is
                // how a caller tells that the feature is absent.
                foreach (FeatureRecordInfo loadedFeature in m_passedFeatures)
                {
                    if (loadedFeature.Feature == feature)
                    {
                        when = loadedFeature.Recorded;
                        owner = loadedFeature.Owner;
                    }
                }
            }
        }

        public int SetPreCheckPassed(DALTALIXFeature feature, string owner)
        {
            lock (m_monitor)
            {
                FeatureRecordInfo foundInfo = null;
                foreach (FeatureRecordInfo info in m_passedFeatures)
                {
                    if (info.Feature == feature)
                    {
                        foundInfo = info;
                        break;
                    }
                }

                // A second set for the same feature reuses the existing record rather than adding
                // another, so the list never holds two records for one feature. The previous owner
                // and time survive only in the debug log line.
                if (foundInfo == null)
                {
                    foundInfo = new FeatureRecordInfo();
                    m_passedFeatures.Add(foundInfo);
                }
                else
                {
                    // Override what's there already
                    Service.Log.Write(LogSeverity.Debug, this, "Replace an already existing PreChecked feature: {0}, orig: {1}/{2}",
                        TagList.Find(Helper.FeatureList, (int)foundInfo.Feature),
                        foundInfo.Owner, foundInfo.Recorded);
                }

                // Feature, owner and timestamp are written for both new and reused records. The
                // notice is raised even when the owner is unchanged, because Recorded always moves
                // to now. The method returns 0 on every path.
                foundInfo.Feature = feature;
                foundInfo.Owner = owner;
                foundInfo.Recorded = DateTime.Now;
                Changed(FEATURE_PRE_CHECK_PASSED, true);

                return 0;
            }
        }

        public int ClearPreCheckPassed(DALTALIXFeature feature, string reason)
        {
            lock (m_monitor)
            {
                FeatureRecordInfo foundInfo = null;
                foreach (FeatureRecordInfo info in m_passedFeatures)
                {
                    if (info.Feature == feature)
                    {
                        foundInfo = info;
                        break;
                    }
                }

                // Clearing a feature that never passed is a no-op that returns 0, so the result
                // can't tell a caller whether anything was removed; check PreCheckPassed for that.
                if (foundInfo != null)
                {
                    Service.Log.Write(LogSeverity.Informational, this, "Clear Feature PreCheck by {0} on {1} cleared due to {2}",
                        foundInfo.Owner, foundInfo.Recorded, reason);

                    m_passedFeatures.Remove(foundInfo);
                    Changed(FEATURE_PRE_CHECK_PASSED, true);
                }

                return 0;
            }
        }

        // return a copy
        public List<FeatureRecordInfo> FeaturePreCheckPassed()
        {
            List<FeatureRecordInfo> copy = new List<FeatureRecordInfo>();

            lock (m_monitor)
            {
                foreach (FeatureRecordInfo info in m_passedFeatures)
                {
                    // Each record is cloned, so a caller editing the returned entries doesn't
                    // alter the stored pre-check records.
                    copy.Add((FeatureRecordInfo)info.Clone());
                }
            }

            return copy;
        }

        #endregion Feature Pre-Check

        #region OpID

        public bool OpIDInList(string policyID, string policyVersion, string id)
        {
            lock (m_monitor)
            {
                foreach (OpID opID in m_opIDList)
                {
                    // All three parts must match, each compared case-insensitively through
                    // String.Compare with ignoreCase true. Example: ("P1", "2", "abc") matches a
                    // stored ("p1", "2", "ABC"). String.Compare treats two nulls as equal, so a
                    // null part matches a stored null part.
                    if (String.Compare(opID.PolicyID, policyID, true) == 0 &&
                        String.Compare(opID.PolicyVersion, policyVersion, true) == 0 &&
                        String.Compare(opID.ID, id, true) == 0)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public void OpIDAdd(string policyID, string policyVersion, string id)
        {
            lock (m_monitor)
            {
                foreach (OpID opID in m_opIDList)
                {
                    // The same case-insensitive match as OpIDInList, so ("P1", "2", "abc") after
                    // ("p1", "2", "ABC") is treated as a duplicate and returns before any notice
                    // is raised.
                    if (String.Compare(opID.PolicyID, policyID, true) == 0 &&
                        String.Compare(opID.PolicyVersion, policyVersion, true) == 0 &&
                        String.Compare(opID.ID, id, true) == 0)
                    {
                        // Found a match, don't add it
                        return;
                    }
                }

                // If we didn't find it, add it
                OpID newOpID = new OpID();
                // A new OpID is built from the arguments, so the stored entry keeps the caller's
                // original casing.
                newOpID.PolicyID = policyID;
                newOpID.PolicyVersion = policyVersion;
                newOpID.ID = id;
                m_opIDList.Add(newOpID);

                Changed("Op", true);
            }
        }

        public void OpIDRemove(string policyID, string policyVersion, string id)
        {
            lock (m_monitor)
            {
                OpID foundOpID = null;

                // Only the first case-insensitive match is removed; OpIDAdd ensures there is at
                // most one. Removing an unknown ID raises no notice.
                foreach (OpID opID in m_opIDList)
                {
                    if (String.Compare(opID.PolicyID, policyID, true) == 0 &&
                        String.Compare(opID.PolicyVersion, policyVersion, true) == 0 &&
                        String.Compare(opID.ID, id, true) == 0)
                    {
                        foundOpID = opID;
                        break;
                    }
                }

                if (foundOpID != null)
                {
                    m_opIDList.Remove(foundOpID);
                    Changed("Op", true);
                }
            }
        }

        public void SetOpIDList(List<OpID> opIDList)
        {
            lock (m_monitor)
            {
                // The stored list is replaced with fresh OpID objects copied field by field, so
                // later edits to the caller's entries don't reach the stored ones. Unlike OpIDAdd,
                // the input is not deduplicated, and the notice fires on every call even when the
                // new contents equal the old.
                m_opIDList = new List<OpID>();

                foreach (OpID opID in opIDList)
                {
                    OpID newOpID = new OpID();
                    newOpID.PolicyID = opID.PolicyID;
                    newOpID.PolicyVersion = opID.PolicyVersion;
                    newOpID.ID = opID.ID;

                    m_opIDList.Add(newOpID);
                }

                Changed("Op", true);
            }
        }

        public List<OpID> OpIDList()
        {
            lock (m_monitor)
            {
                List<OpID> copy = new List<OpID>();

                // Only the list is new. The OpID objects inside are the stored instances, so
                // editing one through the returned list alters the stored entry without any change
                // notice.
                foreach (OpID opID in m_opIDList)
                {
                    copy.Add(opID);
                }

                return copy;
            }
        }

        #endregion OpID

        #region Legacy SES Enabled

        public bool SESEnabled
        {
            get
            {
                lock (m_monitor)
                {
                    return m_sesEnabled;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    // The flag is written and the notice raised only on an actual change; setting
                    // the current value again is silent.
                    if (m_sesEnabled != value)
                    {
                        m_sesEnabled = value;
                        Changed("SES Enabled", true);
                    }
                }
            }
        }
        #endregion Legacy SES Enabled

        #region MS SES Enabled

        public bool MSEncryptionEnabled
        {
            get
            {
                lock (m_monitor)
                {
                    return m_MSEncryptionEnabled;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    // Same change-only rule as SESEnabled, with its own "MSEncryption Enabled"
                    // key.
                    if (m_MSEncryptionEnabled != value)
                    {
                        m_MSEncryptionEnabled = value;
                        Changed("MSEncryption Enabled", true);
                    }
                }
            }
        }

        #endregion MS SES Enabled

        #region Log File Name

        public void UpdateLogFileName(string prefix, string file)
        {
            // The prefix is matched case-insensitively and routed to the matching property.
            // Example: ("user", "u.log") sets UserLogFile. Any other prefix is ignored without
            // error.
            if (String.Compare(prefix, "Log", true) == 0)
            {
                EngineLogFile = file;
            }
            else if (String.Compare(prefix, "User", true) == 0)
            {
                UserLogFile = file;
            }
            else if (String.Compare(prefix, "ZID", true) == 0)
            {
                ZIDLogFile = file;
            }
        }

        public string EngineLogFile
        {
            get
            {
                // The three log file name properties neither read nor write under m_monitor.
                return m_currentLog;
            }
            set
            {
                // A null or empty name is ignored, so a log file name that has been set can't be
                // blanked again. An unchanged name raises nothing. The engine, user and ZID names
                // all report under the same "Log" key with false as the second argument.
                if (value != m_currentLog &&
                    !String.IsNullOrEmpty(value))
                {
                    m_currentLog = value;
                    Changed("Log", false);
                }
            }
        }

        public string UserLogFile
        {
            get
            {
                return m_currentUserLog;
            }
            set
            {
                // Same rules as EngineLogFile: empty or unchanged values are ignored and the
                // notice shares the "Log" key.
                if (value != m_currentUserLog &&
                    !String.IsNullOrEmpty(value))
                {
                    m_currentUserLog = value;
                    Changed("Log", false);
                }
            }
        }

        public string ZIDLogFile
        {
            get
            {
                return m_currentZIDLog;
            }
            set
            {
                // Same rules again; the ZID name can only move from one non-empty value to
                // another.
                if (value != m_currentZIDLog &&
                    !String.IsNullOrEmpty(value))
                {
                    m_currentZIDLog = value;
                    Changed("Log", false);
                }
            }
        }

        #endregion Log File Name

        #region XML

        public bool ValidateXML      
        {
            get
            {
                // ESM Policy
                if (IsActivePolicy((int)DALTALIXModule.ZESM) && XSDPresent && ValidateWithXSD)
                {
                    return true;
                }
                return false;
            }
        } 

        public bool XSDPresent
        {
            get
            {
                lock (m_monitor)
                {
                    return m_xsdPresent;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    // Both XSD flags report under the "XSD" key, but this one passes false as the
                    // second argument to Changed, while ValidateWithXSD passes true.
                    if (m_xsdPresent != value)
                    {
                        m_xsdPresent = value;
                        Changed("XSD", false);
                    }
                }
            }
        }

        public bool ValidateWithXSD
        {
            get
            {
                lock (m_monitor)
                {
                    return m_validateWithXSD;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    // The notice is raised only on an actual change, so reapplying the same
                    // setting is silent.
                    if (m_validateWithXSD != value)
                    {
                        m_validateWithXSD = value;
                        Changed("XSD", true);
                    }
                }
            }
        }

        #endregion XML

        #region External Block 

        public bool IsExternalBlocked(DALTALIXFeature feature)
        {
            lock (m_monitor)
            {
                // True if any external block record carries this feature; the owner and time
                // stored with it play no part in this test.
                foreach (FeatureRecordInfo info in m_externalBlockList)
                {
                    if (info.Feature == feature)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public void ExternalBlockInformation(DALTALIXFeature feature, out DateTime when, out string owner)
        {
            when = DateTime.MinValue;
            owner = String.Empty;

            lock (m_monitor)
            {
                // Same lookup as PreCheckPassedInformation: with no block, the outputs stay
                // DateTime.MinValue and an empty owner.
                foreach (FeatureRecordInfo info in m_externalBlockList)
                {
                    if (info.Feature == feature)
                    {
                        when = info.Recorded;
                        owner = info.Owner;
                    }
                }
            }
        }

        public int SetExternalBlock(DALTALIXFeature feature, string owner)
        {
            lock (m_monitor)
            {
                FeatureRecordInfo foundInfo = null;
                foreach (FeatureRecordInfo info in m_externalBlockList)
                {
                    if (info.Feature == feature)
                    {
                        foundInfo = info;
                        break;
                    }
                }

                // A repeated external block for one feature reuses its record, so the owner is
                // overwritten and Recorded is reset to now. The previous values survive only in
                // the debug log line.
                if (foundInfo == null)
                {
                    foundInfo = new FeatureRecordInfo();
                    m_externalBlockList.Add(foundInfo);
                }
                else
                {
                    // Override what's there already
                    Service.Log.Write(LogSeverity.Debug, this, "Replace an already blocked externally: {0}, orig: {1}/{2}",
                        TagList.Find(Helper.FeatureList, (int)foundInfo.Feature),
                        foundInfo.Owner, foundInfo.Recorded);
                }

                foundInfo.Feature = feature;
                foundInfo.Owner = owner;
                foundInfo.Recorded = DateTime.Now;
                // The notice fires on every set, even if the same owner blocks again, because the
                // timestamp always changes. The method returns 0 on every path.
                Changed("External Block", true);

                return 0;
            }
        }

        public int ClearExternalBlock(DALTALIXFeature feature, string reason)
        {
            lock (m_monitor)
            {
                FeatureRecordInfo foundInfo = null;
                foreach (FeatureRecordInfo info in m_externalBlockList)
                {
                    if (info.Feature == feature)
                    {
                        foundInfo = info;
                        break;
                    }
                }

                // Unknown features are ignored and the method still returns 0. The log records who
                // set the block, when, and the reason given for clearing it.
                if (foundInfo != null)
                {
                    Service.Log.Write(LogSeverity.Debug, this, "Clear External Block ({0}): block by {1} on {2} cleared due to {3}",
                        TagList.Find(Helper.FeatureList, (int)feature),
                        foundInfo.Owner, foundInfo.Recorded, reason);

                    m_externalBlockList.Remove(foundInfo);
                    Changed("External Block", true);
                }

                return 0;
            }
        }

        // return a copy
        public List<FeatureRecordInfo> FeatureExternalBlocks()
        {
            List<FeatureRecordInfo> copy = new List<FeatureRecordInfo>();

            lock (m_monitor)
            {
                foreach (FeatureRecordInfo info in m_externalBlockList)
                {
                    // Records are cloned so that callers can't edit stored block records through
                    // the returned list.
                    copy.Add((FeatureRecordInfo)info.Clone());
                }
            }

            return copy;
        }

        #endregion External Block

        #region Reboot Ready

        public bool RebootReady
        {
            get
            {
                lock (m_monitor)
                {
                    return m_rebootReady;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    // The notice is raised only when the flag flips, and it passes false as the
                    // second argument to Changed.
                    if (m_rebootReady != value)
                    {
                        m_rebootReady = value;
                        Changed("Reboot Ready", false);
                    }
                }
            }
        }

        #endregion Reboot Ready

        #region Reboot Block 

        public bool IsRebootBlocked(DALTALIXFeature feature)
        {
            lock (m_monitor)
            {
                // Checks for a reboot block on this one feature; the no-argument overload below
                // checks for any reboot block at all.
                foreach (FeatureRecordInfo info in m_rebootList)
                {
                    if (info.Feature == feature)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public bool IsRebootBlocked()
        {
            lock (m_monitor)
            {
                // True while any feature at all holds a reboot block, whichever it is.
                if (m_rebootList.Count > 0)
                {
                    return true;
                }
            }

            return false;
        }

        public bool RebootBlockInformation(DALTALIXFeature feature, out DateTime when, out DateTime os_boot_time, out string owner)
        {
            when = DateTime.MinValue;
            os_boot_time = DateTime.MinValue;
            owner = String.Empty;
            bool found = false;

            lock (m_monitor)
            {
                // Unlike the other *Information methods, this one returns whether a record was
                // found, so a caller need not test for DateTime.MinValue. The boot time stored
                // with the block comes back alongside the owner.
                foreach (FeatureRecordInfo info in m_rebootList)
                {
                    if (info.Feature == feature)
                    {
                        when = info.Recorded;
                        owner = info.Owner;
                        os_boot_time = info.OsBootTime;

                        found = true;
                    }
                }
            }

            return found;
        }

        public int SetRebootBlock(DALTALIXFeature feature, string owner)
        {
            lock (m_monitor)
            {
                FeatureRecordInfo foundInfo = null;
                foreach (FeatureRecordInfo info in m_rebootList)
                {
                    if (info.Feature == feature)
                    {
                        foundInfo = info;
                        break;
                    }
                }

                // Only the first block for a feature adds a record and logs "Added reboot block";
                // a repeat replaces owner, time and boot time in place.
                if (foundInfo == null)
                {
                    foundInfo = new FeatureRecordInfo();
                    m_rebootList.Add(foundInfo);
                    Service.Log.Write(LogSeverity.Debug, this, "Added reboot block: {0}, owner: {1}", 
                        TagList.Find(Helper.FeatureList, (int)feature), owner);
                }
                else
                {
                    // Override what's there already
                    Service.Log.Write(LogSeverity.Debug, this, "Replace an already blocked until next reboot: {0}, orig: {1}/{2}/{3}",
                        TagList.Find(Helper.FeatureList, (int)foundInfo.Feature),
                        foundInfo.Owner, foundInfo.Recorded, foundInfo.OsBootTime);
                }

                foundInfo.Feature = feature;
                foundInfo.Owner = owner;
                foundInfo.Recorded = DateTime.Now;
                // The OS boot time in effect when the block is set is stored with the record and
                // reported back by RebootBlockInformation and the clear log line.
                foundInfo.OsBootTime = OS.BootTime;
                Changed("Reboot Block", true);

                return 0;
            }
        }

        public int ClearRebootBlock(DALTALIXFeature feature, string reason)
        {
            lock (m_monitor)
            {
                FeatureRecordInfo foundInfo = null;
                foreach (FeatureRecordInfo info in m_rebootList)
                {
                    if (info.Feature == feature)
                    {
                        foundInfo = info;
                        break;
                    }
                }

                if (foundInfo != null)
                {
                    // The format places {4} before {1}, but its argument is the fifth one: the
                    // stored boot time converted to UTC, listed after the reason.
                    Service.Log.Write(LogSeverity.Debug, this, "Clear Reboot Block ({0}), {4}: block by {1} on {2} cleared due to {3}",
                        TagList.Find(Helper.FeatureList, (int)feature), foundInfo.Owner, foundInfo.Recorded, reason, foundInfo.OsBootTime.ToUniversalTime());

                    // Clearing a feature with no reboot block is silent and still returns 0.
                    m_rebootList.Remove(foundInfo);
                    Changed("Reboot Block", true);
                }

                return 0;
            }
        }

        public void ClearRebootBlockList()
        {
            lock (m_monitor)
            {
                if (m_rebootList.Count > 0)
                {
                    // The list is replaced rather than cleared in place, and no notice is raised
                    // when it is already empty. Copies already handed out by FeatureRebootBlocks
                    // are unaffected either way, because they hold clones.
                    m_rebootList = new List<FeatureRecordInfo>();
                    Changed("Reboot Block", true);
                }
            }
        }

        // return a copy
        public List<FeatureRecordInfo> FeatureRebootBlocks()
        {
            List<FeatureRecordInfo> copy = new List<FeatureRecordInfo>();

            lock (m_monitor)
            {
                foreach (FeatureRecordInfo info in m_rebootList)
                {
                    // Records are cloned, so the returned boot times and owners stay fixed even if
                    // a later SetRebootBlock overwrites the stored record.
                    copy.Add((FeatureRecordInfo)info.Clone());
                }
            }

            return copy;
        }

        #endregion Reboot Block

        #region Driver Block

        public bool IsDriverBlocked(DALTALIXFeature feature)
        {
            lock (m_monitor)
            {
                // True if this feature holds a driver block; the owner and time play no part in
                // the test.
                foreach (FeatureRecordInfo info in m_driverBlockList)
                {
                    if (info.Feature == feature)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public bool IsDriverBlocked()
        {
            lock (m_monitor)
            {
                // True while any feature holds a driver block; this is the value to check after
                // ClearDriverBlock to see whether a ZESM or Firewall block really went away.
                if (m_driverBlockList.Count > 0)
                {
                    return true;
                }
            }

            return false;
        }

        public void DriverBlockInformation(DALTALIXFeature feature, out DateTime when, out string owner)
        {
            when = DateTime.MinValue;
            owner = String.Empty;

            lock (m_monitor)
            {
                // With no driver block for the feature, the outputs stay DateTime.MinValue and an
                // empty owner.
                foreach (FeatureRecordInfo info in m_driverBlockList)
                {
                    if (info.Feature == feature)
                    {
                        when = info.Recorded;
                        owner = info.Owner;
                    }
                }
            }
        }

        public int SetDriverBlock(DALTALIXFeature feature, string owner) 
        {
            lock (m_monitor)
            {
                FeatureRecordInfo foundInfo = null;
                foreach (FeatureRecordInfo info in m_driverBlockList)
                {
                    if (info.Feature == feature)
                    {
                        foundInfo = info;
                        break;
                    }
                }

                if (foundInfo == null)
                {
                    foundInfo = new FeatureRecordInfo();
                    // Only the first driver block for a feature adds a record; a repeat reuses the
                    // record and overwrites owner and time.
                    m_driverBlockList.Add(foundInfo);

                    Service.Log.Write(LogSeverity.Debug, this, "Added driver block: {0}, orig: {1}/{2}",
                        TagList.Find(Helper.FeatureList, (int)feature),
                        owner, DateTime.Now);
                }
                else
                {
                    // Override what's there already
                    Service.Log.Write(LogSeverity.Debug, this, "Replace an already existing driver block: {0}, orig: {1}/{2}",
                        TagList.Find(Helper.FeatureList, (int)foundInfo.Feature),
                        foundInfo.Owner, foundInfo.Recorded);
                }

                foundInfo.Feature = feature;
                foundInfo.Owner = owner;
                foundInfo.Recorded = DateTime.Now;
                // The notice fires on every set, new or repeated, and the method returns 0 on
                // every path.
                Changed("Driver Block", true);

                return 0;
            }
        }
        public int ClearDriverBlock(DALTALIXFeature feature, string reason)
        {
            lock (m_monitor)
            {
                FeatureRecordInfo foundInfo = null;
                foreach (FeatureRecordInfo info in m_driverBlockList)
                {
                    // For ZESM and Firewall, the block is removed only if both the firewall and
                    // WiFi drivers report responding. If either is not ready, foundInfo stays
                    // null, the block remains, and 0 is still returned. Example: clearing Firewall
                    // while WiFi is not responding leaves the Firewall block in place. Other
                    // features are cleared unconditionally.
                    if (info.Feature == feature)
                    {
                        //--For ZESM/Firewall. Need to make sure both drivers are responding before unblocking. 
                        if (info.Feature == DALTALIXFeature.ZESM ||
                            info.Feature == DALTALIXFeature.Firewall)
                        {
                            // Each driver is polled and its IsResponding flag read while m_monitor
                            // is held, so every other member of this class waits until both calls
                            // return.
                            DriverIO.Firewall.FirewallDriver.FirewallDriverResponding();
                            bool firewallDriverReady = DriverIO.Firewall.FirewallDriver.IsResponding;

                            DriverIO.WiFi.WiFiDriver.WiFiDriverIsResponding();
                            bool wifiDriverReady = DriverIO.WiFi.WiFiDriver.IsResponding;

                            if (firewallDriverReady && wifiDriverReady)
                            {
                                foundInfo = info;
                                break;
                            }
                        }
                        else
                        {
                            foundInfo = info;
                            break;
                        }
                    }
                }

                if (foundInfo != null)
                {
                    Service.Log.Write(LogSeverity.Debug, this, "Clear Driver Block ({0}): block by {1} on {2} cleared due to {3}",
                        TagList.Find(Helper.FeatureList, (int)feature),
                        foundInfo.Owner, foundInfo.Recorded, reason);

                    // Removal and notice happen only when a record was found and, for ZESM and
                    // Firewall, both drivers responded; otherwise nothing is logged or changed.
                    m_driverBlockList.Remove(foundInfo);
                    Changed("Driver Block", true);
                }

                return 0;
            }
        }

        public void ClearDriverBlockList()
        {
            lock (m_monitor)
            {
                if (m_driverBlockList.Count > 0)
                {
                    // Clearing the whole list skips the firewall and WiFi responsiveness check
                    // that ClearDriverBlock applies to ZESM and Firewall. The list is replaced
                    // rather than emptied, and nothing is raised when it is already empty.
                    m_driverBlockList = new List<FeatureRecordInfo>();
                    Changed("Driver Block", true);
                }
            }
        }

        // return a copy
        public List<FeatureRecordInfo> FeatureDriverBlocks()
        {
            List<FeatureRecordInfo> copy = new List<FeatureRecordInfo>();

            lock (m_monitor)
            {
                foreach (FeatureRecordInfo info in m_driverBlockList)
                {
                    // Records are cloned, so callers can't edit stored driver block records
                    // through the returned list.
                    copy.Add((FeatureRecordInfo)info.Clone());
                }
            }

            return copy;
        }
        #endregion Driver Block
    }
}
