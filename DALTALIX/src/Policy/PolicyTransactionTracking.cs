/*
 * Keeps an in-memory, process-wide table of the policy transactions the server asks this client to
 * work on, so each Start, Update, Stop and Cancel can be checked against earlier calls and logged.
 * Each call splits the transaction id into a session and a transaction part, maps the session
 * through a fixed table, and builds a key from both. Every read or change of the table happens
 * under one lock. Start adds an entry, Update refreshes it, and Stop or Cancel removes it; all
 * report numeric status codes instead of throwing. TransactionList writes a snapshot of the open
 * entries as XML.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;

using DALTALIX.Interfaces;
using DALTALIX.SCServices.DataAccess;
using DALTALIX.Interfaces.Config;
using DALTALIX.Collections.Generic;

namespace DALTALIX.Policy
{
    public static class PolicyTransactionTracking
    {
        #region tracking

        /// <summary>
        /// Guards g_trackingList; Start, Update, Stop, Cancel and TransactionList all take it, so
        /// lookups and changes on the same key never interleave.
        /// </summary>
        private static object g_monitor = new object();
        
        /// <summary>
        /// Open transactions keyed by CreateKey; the code treats a null result from the indexer as
        /// no entry.
        /// </summary>
        private static NoThrowDictionary<string, Tracker> g_trackingList
                = new NoThrowDictionary<string, Tracker>();
        /// <summary>
        /// Shared log source passed to every Service.Log.Write here, supplying the object name,
        /// categories and sensitivity of each entry.
        /// </summary>
        private static TransactionLogger logger = new TransactionLogger();

        [DebuggerDisplay("{Key}, {LastOperation}, {FirstSeen}, {LastSeen}")]
        internal class Tracker
        {
            /// <summary>
            /// original is the full transaction id as passed to Start and is kept for logs and
            /// TransactionList; tag and transId are the normalized session and the transaction
            /// part. FirstSeen and LastSeen start equal, in local time.
            /// </summary>
            public Tracker(string key, int threadId, string tag, string transId, string original )
            {
                LastThreadId        = threadId;
                this.Session        = tag;
                this.TransID        = transId;
                this.Key            = key;
                this.orignalSession = original;
                this.FirstSeen      = DateTime.Now;
                this.LastSeen       = this.FirstSeen;
            }
            /// <summary>
            /// Set only in the constructor, so it always reports the thread that called Start, even
            /// in the Update, Stop and Cancel log lines.
            /// </summary>
            public int LastThreadId { get; private set; }
            public string Key       { get; private set; }
            public string Session   { get; private set; } // what is being tracked: copy of session variable tag
            public string TransID   { get; private set; }

            public string orignalSession  { get; private set; }
            public DateTime FirstSeen     { get; private set; }
            /// <summary>
            /// Update moves LastSeen and LastOperation forward; the other properties stay as Start
            /// set them.
            /// </summary>
            public DateTime LastSeen      { get; set; }

            public string LastOperation   { get; set; }
        }
        /// <summary>
        /// Fixed metadata that tags every transaction log line; it holds no state.
        /// </summary>
        internal class TransactionLogger : ILogSource
        {
            public string ObjectName
            {
                get { return "Policy Transactions"; }
            }
            public DALTALIXFeature Feature
            {
                get 
                { 
                    return DALTALIXFeature.ZidPortal; 
                }
            }
            public Log.LogCat LCat
            {
                get 
                {
                    return Log.LogCat.PolicyTransaction;
                }
            }
            public Log.LogCat LCat2
            {
                get
                {
                    return Log.LogCat.Policy;
                }
            }
            public eSensitivity Sensitivity
            {
                get 
                {
                    return eSensitivity.eSENSITISED;
                }
            }
        }
        #endregion tracking
        
        // These are a subset of what the SC supports
        static private List<TaggedString> internalSessionMap = new List<TaggedString>()
        {
            new TaggedString("Zone-999", "Zone"),
            new TaggedString("999", "Device"),
            new TaggedString("Device-999","Device"),

            new TaggedString("ZSettings-999","ZSettings"),
            new TaggedString("Admin-999","Admin"),

            new TaggedString("Location-999","Location-999"),
            new TaggedString("FDE-999", "FDE"),
        };
        /// <summary>
        /// Returns the Value of the entry that TaggedString.FindWithDefault picks from
        /// internalSessionMap, falling back to the session itself, so a session that is not listed
        /// is used unchanged. Update depends on this mapping producing "ZSettings" for its settings
        /// exemption.
        /// </summary>
        static private string NormalizeSession( string session)
        {
            TaggedString t = TaggedString.FindWithDefault(internalSessionMap, session, session);
            // return the value of the tag as a string
            return t.Value;
        }
        // needs to be unique such that portal will not map same transactionid to
        //  different sessions.  So ZSettings-999, Admin-999, Device-999, Device, Zone-999
        //  may map to same internal session var.  NOT UNIQUE ENOUGH!
        static private string CreateKey(string session, string transId )
        {
            // concatenate session and transaction id
            string key = session + "::" + transId;
            // For example, session "Zone" and part "42" give "Zone::42"; Start, Update, Stop and
            // Cancel must all build the key this same way to reach the same entry.
            return key; 
        }
        /// <summary>
        /// Returned when Update, Stop or Cancel finds no entry, and when Start finds one already
        /// open. Any other nonzero status comes straight from Helper.SplitTransactionID.
        /// </summary>
        const int START_ERROR_NO_CURRENT_ENTRY = 1168;
        const int START_ERROR_DUPLICATE = 183;
        
        // A transactionId is created by the Central Server when it starts a transaction and
        // is requesting the client to work on something
        // There are 3 requestors: starter, updater, finisher in EPLMachine.cs which are analogous
        //      to Start, Update, Stop
        // if any just return (treat as NO-OP), the http transactionId is incorrect and
        // the app will crash:  the message gets back to the Central Server, but the Central Server
        // does not find the transaction.
        // if no transactionId is found, no transaction will be seen either!
        // so just to be safe, return what is supporting this fragile arrangement:  not expecting any errors

        public static int Start(int threadId, string transactionId, string operation)
        {

// transactionId is In Form: "XXXXZone-999" instead of Zone-999
            string session;
            string transPart;
            // A nonzero split status ends the call before any lookup or logging and is returned
            // unchanged.
            int status = Helper.SplitTransactionID(transactionId, out session, out transPart);
            if (status != 0)
                return status;

            // NOTE: for loading settings, the session  under which the transaction
            // is created does NOT match the session under which on the device
            // the zh client is running.
            //       - Admin has an active transaction called ZSettings-999...
            //       - the session name in this case is Zone-999
            //       - note the transid is something generated by CSettings on
            //        the device as a tag, not generated by a policy
            //       - so the only way to track the whole thing is to remap the session
            //       into a standard form -- for settings
            string session2     = NormalizeSession(session);
            // Normalizing before building the key lets a transaction started under one session
            // name be found by a later call that uses another name mapped to the same value.
            string key          = CreateKey(session2, transPart);
            
            lock (g_monitor)
            {
                // The lookup, check and insert all run inside one lock, so two Starts with the
                // same key cannot both add an entry.
                Tracker t = g_trackingList[key];
                if(t != null)
                {
                    // this ended up being hardly useful, though it has caught
                    // pathological situations where the tag is created
                    // but the transaction never finished or was canceled. Message is
                    // received later
                    // If this happens, do we want the app to just continue and try again?
                    // it would seem so... but we cannot let it do this or
                    // we loose quite a bit of debug information..mostly just for
                    // developer benefit though.
                    Service.Log.Write( Log.LogSeverity.Error, logger,
                        "Start transaction FAILED: Already Started: threadId: {0}, operation: '{1}', transactionId: {2}, started: {3}, last seen: {4}",
                        threadId, operation, t.orignalSession, t.FirstSeen.ToLocalTime(), t.LastSeen.ToLocalTime());

                    // The old entry is removed and not replaced. This call fails with
                    // START_ERROR_DUPLICATE, but the next Start with the same id finds no entry
                    // and succeeds.
                    g_trackingList.Remove(key);
                    return START_ERROR_DUPLICATE;
                }
                // Stores the normalized session and the full original id; the tracker's timestamps
                // are taken here, inside the lock.
                t = new Tracker(key, threadId, session2, transPart, transactionId);
                t.LastOperation = operation;

                g_trackingList[key] = t;

                Service.Log.Write( Log.LogSeverity.Verbose, logger, "Start transaction: threadId: {0}, operation: '{1}', transactionId: {2}, started: {3}",
                    t.LastThreadId, t.LastOperation, t.orignalSession, t.FirstSeen.ToLocalTime());
            }
            return 0;
        }

        public static int Update(int threadId, string transactionId, string operation)
        {
            string session;
            string transPart;
            int status = Helper.SplitTransactionID(transactionId, out session, out transPart);
            if (status != 0)
                return status;

            string session2 = NormalizeSession(session);
            string key = CreateKey(session2, transPart);
            
            lock (g_monitor)
            {
                Tracker t = g_trackingList[key];
                if (t == null)
                {

// Detect Admin Window Application when it end, and we have exited due to losing
//   connection with the central server!  It sends operation applypolicy
//    with transid 0000000 -- will cause this return right after IPC out...

// only block when the session makes sense

                    if ((string.Compare("ApplyPolicy", operation) == 0) &&
                        (string.Compare(session2, "ZSettings") == 0))
                    {
                        // The exemption needs both an operation of exactly "ApplyPolicy"
                        // (string.Compare is case-sensitive) and a session that normalizes to
                        // "ZSettings". It returns success without creating an entry, so a later
                        // Stop for the same id still fails.
                        Service.Log.Write(Log.LogSeverity.Verbose, logger,
                                     "Operation: {0} on ZSettings: No current transaction for zsetting (ok): threadId: {1}, transactionId: {2}",
                                      operation, threadId, transactionId);
                        return 0;
                    }
                    Service.Log.Write(Log.LogSeverity.Error, logger,
                        "Update transaction WITHOUT a start: threadId: {0}, operation: '{1}', transactionId: {2}",
                        threadId, operation, transactionId);
                    // Any other missing entry returns an error and leaves the table unchanged;
                    // Update never creates an entry.
                    return START_ERROR_NO_CURRENT_ENTRY;
                }
                Service.Log.Write( Log.LogSeverity.Verbose, logger, "Update transaction: threadId: {0}, operation: '{1}' -> '{2}', transactionId: {3}, started: {4}, last seen: {5}",
                    t.LastThreadId, t.LastOperation, operation, t.orignalSession, t.FirstSeen.ToLocalTime(), t.LastSeen.ToLocalTime());
                // Only LastSeen and LastOperation change, and only after the log line, so the log
                // shows the previous operation and time next to the new operation.
                t.LastSeen      = DateTime.Now;
                t.LastOperation = operation;
            }
            return 0;
        }
        public static int Stop(int threadId, string transactionId, string operation)
        {
            string session;
            string transPart;
            int status = Helper.SplitTransactionID(transactionId, out session, out transPart);
            if (status != 0)
                return status;

            string session2 = NormalizeSession(session);
            string key = CreateKey(session2, transPart);
            
            lock (g_monitor)
            {
                Tracker t = g_trackingList[key];
                if (t == null)
                {
                    Service.Log.Write( Log.LogSeverity.Error, logger,
                        "Stop transaction WITHOUT a start: threadId: {0}, transactionId: {1}",
                        threadId, transactionId);
                    return START_ERROR_NO_CURRENT_ENTRY;
                }

                // Removal happens before the log write, still under the lock, so a second Stop for
                // the same id returns START_ERROR_NO_CURRENT_ENTRY.
                g_trackingList.Remove(key);

                Service.Log.Write( Log.LogSeverity.Verbose, logger, "Stop transaction: threadId: {0}, operation: '{1}' -> '{2}', transactionId: {3}, started: {4}, last seen: {5}",
                    t.LastThreadId, t.LastOperation, operation, t.orignalSession, t.FirstSeen.ToLocalTime(), t.LastSeen.ToLocalTime());
            }
            return 0;
        }
        /// <summary>
        /// Ends an entry exactly as Stop does and differs only in its log text; after either call,
        /// an Update for the id fails.
        /// </summary>
        public static int Cancel(int threadId, string transactionId, string operation)
        {
            string session;
            string transPart;
            int status = Helper.SplitTransactionID(transactionId, out session, out transPart);
            if (status != 0)
                return status;

            string session2 = NormalizeSession(session);
            string key = CreateKey(session2, transPart);
            
            lock (g_monitor)
            {
                Tracker t = g_trackingList[key];
                if (t == null)
                {
                    Service.Log.Write(Log.LogSeverity.Error, logger, "Cancel without a start: Transaction: threadId: {0}, transactionId: {1}", threadId, transactionId);
                    return START_ERROR_NO_CURRENT_ENTRY;
                }
                Service.Log.Write( Log.LogSeverity.Verbose, logger, "Cancel transaction: threadId: {0}, operation: '{1}' -> '{2}', transactionId: {3}, started: {4}, last seen: {5}",
                    t.LastThreadId, t.LastOperation, operation, t.orignalSession, t.FirstSeen.ToLocalTime(), t.LastSeen.ToLocalTime());

                g_trackingList.Remove(key);
            }
            return 0;
        }

        /// <summary>
        /// Adds a TransactionList element under parent with one Item per open entry, read under the
        /// lock so the snapshot is consistent; an empty table gives an empty TransactionList.
        /// </summary>
        public static XmlNode TransactionList(XmlNode parent )
        {
            XmlNode root = XmlHelper.AddElement("TransactionList", string.Empty, parent);
            
            lock (g_monitor)
            {
                foreach(var pair in g_trackingList)
                {
                    XmlNode child = XmlHelper.AddElement("Item", string.Empty, root);
                    XmlHelper.AddAttribute("SessionTag", pair.Value.Session, child);
                    
                    XmlHelper.AddAttribute("TransID", pair.Value.TransID, child);
                    XmlHelper.AddAttributeAsInt("LastThread", pair.Value.LastThreadId, child);
                    XmlHelper.AddAttribute("Original", pair.Value.orignalSession, child);
                    // Each time is written twice: once through AddAttributeAsDate and once as a
                    // local-time string from DateTime.ToString, whose format follows the current
                    // culture.
                    XmlHelper.AddAttributeAsDate("FirstSeen", pair.Value.FirstSeen, child);
                    XmlHelper.AddAttribute("FirstSeen_Local",pair.Value.FirstSeen.ToLocalTime().ToString(), child);
                    XmlHelper.AddAttributeAsDate("LastSeen", pair.Value.LastSeen, child );
                    XmlHelper.AddAttribute("LastSeen_Local", pair.Value.LastSeen.ToLocalTime().ToString(), child);
                    
                    XmlHelper.AddAttribute("LastOperation",pair.Value.LastOperation, child);
                }
            }
            return root;
        }
    }
}
