/*
 * Describes the state kept for one session, which IsComputer marks as a user or the computer. It
 * holds identity and directory names, a lock, blocking flags, the current policy list, pending
 * lists and in-progress markers keyed by transaction id, the effective list with its tags, and
 * operation IDs per policy version. Changed and Store are read-only flags beside the two Write
 * overloads, which take a force flag and return an int. AddXml writes the state under a node the
 * caller supplies.
 */
using System.Collections.Generic;
using System.Xml;

namespace DALTALIX
{
    public interface ISessionSettings
    {
        int Version { get; }
        bool Changed { get; }
        bool Store { get; }
        string SessionId { get; }

        string AuthID { get; set; }
        bool IsComputer { get; set; }
        System.DateTime LastAccess { get; set; }
        string SID { get; set; }

        string Name { get; set; }
        string Domain { get; set; }
        string NDAPName { get; set; }
        string LDAPName { get; set; }
        string ZENID { get; set; }
        string ZENName { get; set; }
        
        DALTALIXFeature Feature { get; set; }

        bool LockOnUpdate { get; set; }
        bool IsLocked { get; }
        /// <summary>
        /// Locking is keyed by a locker string: SetLock and ClearLock both take it and return an
        /// int, and LockInformation returns the time and the locker through out parameters.
        /// </summary>
        void LockInformation(out System.DateTime when, out string locker);
        int SetLock(string locker);
        int ClearLock(string locker, bool bforce);

        bool IsExternallyBlocked { get; }
        bool IsDriverBlocked { get; }
        bool IsRebootBlocked { get; }

        int NextPolicyOrderCount { get; }

        // snapshot info
        System.DateTime PolicyTransactionStartTime { get; set; }
        System.DateTime PolicyTransactionEndTime { get; set; }
        string PolicyTransactionId { get; set; }
        string CallerTransactionId { get; set; }

        // management points
        bool PolicyInList(string id, string version, PolicyConflictResolution pcr);
        void PolicyAdd(PolicyName pn);
        void PolicyRemove(string id, string version);
        void PolicyClear();
        List<PolicyName> PolicyList();
        bool GetKeepPolicyOrderOnApply(string transId);
        void SetKeepPolicyOrderOnApply(string transId);
        IList<string> CurrentUpdatesInProgress();
        void SetUpdateInProgress(string transId, string policyTransId);
        void ClearUpdateInProgress(string transId);
        void ClearAllUpdatesInProgress();
        bool IsUpdateInProgress(string transId);
        System.DateTime UpdateInProgressStartTime(string transId);

        // join nextlist to list for every element in the ownlist if not exists
        string NextPolicyTransactionId(string transId);
        void RemoveNextPolicyTransaction(string transId);
        bool PolicyInNextList(string transId, string id, string version, PolicyConflictResolution pcr);
        void NextPolicyAdd(string transId, PolicyName pn);
        void NextPolicyRemove(string transId, string id, string version);
        void NextPolicyClear(string transId);
        List<PolicyName> NextPolicyList(string transId);

        string EffectiveReferenceID { get; set; }
        System.DateTime EffectiveTime { get; set; }
        
        string ReportedEffectiveReferenceID { get; set; }
        string ReportedEffectiveBootID { get; set; }

        void EffectiveListAdd(PolicyName pn);
        void EffectiveListClear();
        List<PolicyName> EffectiveList();
        void EffectiveAddTag(TaggedVersion tv);
        void EffectiveClearTags();
        List<TaggedVersion> EffectiveTagList();

        /// <summary>
        /// Operation IDs are addressed by the triple of policy ID, policy version and ID, and
        /// OpIDList returns them as one flat list of OpID values.
        /// </summary>
        bool OpIDInList(string policyID, string policyVersion, string id);
        void OpIDAdd(string policyID, string policyVersion, string id);
        void OpIDRemove(string policyID, string policyVersion, string id);
        List<OpID> OpIDList();
        void AdjustOpIDList();

        void AddXml(XmlNode parentNode);
        int Write(bool force);
        int Write(Event.IEventProducer producer, bool force);
        string SessionFileName();
    }
}
