/*
 * Holds the shared names for sessions: session tags and kinds, the internal session ids that end
 * in -999, the session file name, and the XML element and attribute names used when sessions are
 * saved. SessionToFeature maps a session to a feature by comparing its id with the ids of the
 * internal FDE, Location, ZSettings and Admin sessions. Session is a small read-only record of
 * type, tag and id.
 */
using DALTALIX.Log;

namespace DALTALIX
{
    public static class SessionConst
    {
        public const string TAG_INTERNAL = "Internal";
        public const string TAG_SID = "SID";
        public const string TAG_USER_NAME = "UserName";
        public const string TAG_ZENWORKS = "ZENworks";

        public const string ALL = "All";
        public const string ZONE = "Zone";
        public const string DEVICE = "Device";
        public const string ZSETTINGS = "ZSettings";
        public const string ADMIN = "Admin";
        public const string LOCATION = "Location";
        public const string SYSTEM = "System";
        public const string FDE = "FDE";

        public const string ZAGENT_DEVICE = "999";
        public const string ZAGENT_ADMIN = "Admin-999";
        public const string ZAGENT_ZSETTINGS = "ZSettings-999";
        public const string ZAGENT_ZONE = "Zone-999";
        public const string ZAGENT_LOCATION = "Location-999";
        public const string ZAGENT_FDE = "FDE-999";
        public const string USER = "User";


        // Current version
        public const  int VERISON_1 = 1;
        public const int VERISON_MUTLI_TRANSACTION = 2;
        /// <summary>
        /// CurrentVersion equals the multi-transaction format, which has the value 2.
        /// </summary>
        public const int CurrentVersion = VERISON_MUTLI_TRANSACTION;

        public const string PREFIX = "Session";
        public const string POSTFIX = ".xml";
        /// <summary>
        /// This constant evaluates to "Session.xml".
        /// </summary>
        public const string SESSION_FILE = PREFIX + POSTFIX;

        /// <summary>
        /// Each check asks Service.SessionMgr for an internal session id and compares it with
        /// Helper.IdEqual, and the first match wins. The internal FDE session maps to FDE; the
        /// Location, ZSettings and Admin sessions map to Framework; every other session maps to
        /// ZESM.
        /// </summary>
        public static DALTALIXFeature SessionToFeature(ISessionSettings session) 
        {
            if( Helper.IdEqual(Service.SessionMgr.FindSessionId(TAG_INTERNAL, FDE), session.SessionId) )
            {
                return DALTALIXFeature.FDE;
            }
            if (Helper.IdEqual(Service.SessionMgr.FindSessionId(TAG_INTERNAL, LOCATION), session.SessionId))
            {
                return DALTALIXFeature.Framework;
            }
            if (Helper.IdEqual(Service.SessionMgr.FindSessionId(TAG_INTERNAL, ZSETTINGS), session.SessionId))
            {
                return DALTALIXFeature.Framework;
            }
            if (Helper.IdEqual(Service.SessionMgr.FindSessionId(TAG_INTERNAL, ADMIN), session.SessionId))
            {
                return DALTALIXFeature.Framework;
            }
            return DALTALIXFeature.ZESM;
        }

        public const string XML_SETTINGS = "Settings";
        public const string XML_ATTR_AUTH_NAME = "AuthName";
        public const string XML_ATTR_AUTH_TYPE = "AuthType";
        public const string XML_GENERAL = "General";
        public const string XML_ATTR_SESSION_ID = "SessionId";
        public const string XML_ATTR_IS_COMPUTER = "IsComputer";
        public const string XML_ATTR_LAST_ACCESS = "LastAccess";
        public const string XML_ATTR_AUTH_ID = "AuthID";
        public const string XML_ATTR_ORDER_COUNT = "OrderCount"; 
        public const string XML_ATTR_REPORTED_EFFECTIVE_ID = "ReportEffectiveReferenceID";
        public const string XML_ATTR_REPORTED_BOOT_ID = "ReportedBootID";

        public const string XML_WINDOWS = "Windows";
        public const string XML_ATTR_SID = "SID";

        public const string XML_ZENWORKS = "ZENworks";


        public const string XML_LOCK = "Lock";
        public const string XML_ATTR_LOCK_ON_UPDATE = "LockOnUpdate";

        public const string XML_EXTERNAL_BLOCK = "ExternalBlock";

        public const string XML_DRIVER_BLOCK = "DriverBlock";

        public const string XML_REBOOT_BLOCK = "RebootBlock";
        public const string XML_ATTR_OS_BOOT_TIME = "OSBootTime";

        /// <summary>
        /// int.MaxValue marks an order count that has not been assigned; the field is static but
        /// not const, so its value can be changed at run time.
        /// </summary>
        public static int ORDER_NOT_SET = int.MaxValue;
    }

    public class Session
    {
        public Session(string type, string tag, string sessionId)
        {
            SessionType = type;
            Tag = tag;
            // An empty id is reported through Service.Assert, but the constructor still stores it.
            Service.Assert(!string.IsNullOrEmpty(sessionId), LogCat.Session, "Empty Session Id");
            SessionId = sessionId;
        }

        public string SessionType { get; private set; }
        public string Tag { get; private set; }
        public string SessionId { get; private set; }
    }


}
