/*
 * Builds, splits and validates support keys whose feature list holds the expiry in hours and the
 * feature flags as hex strings, followed by caller ids. To generate a key, CreateFeatureList feeds
 * the base GenerateHash and then BuildKey. HasFlag lets the GenerateBaseKey bit stand in for every
 * feature. The readers split a key, parse one hex slot and fall back to 0 or an empty list on any
 * error. ValidateKey tries four machine and user combinations, or a list from the caller, and then
 * checks the expiry in hours from ExpireBase. An otherwise valid key that is out of date is
 * reported through the expired out parameter.
 */
using System;
using System.Collections.Generic;

namespace DALTALIX.Auth
{
    public class SupportPassword : KeyedPassword
    {
        /// <summary>
        /// This is the zero point for the hour count in keys: ExpireTime(string) and OffsetHours
        /// both measure from it, so changing it moves the expiry of every issued key.
        /// </summary>
        public static DateTime ExpireBase = new DateTime(2009, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Each member up to ClientShowPwd, and each alias-free member after it, is its own power
        /// of two, so values combine with bitwise or. GeneralKey, ForAgent and Local reuse existing
        /// bits and cannot be told apart from their targets.
        /// </summary>
        [Flags]
        public enum Features
        {
            GenerateBaseKey = 1,
            SupportKey = 2,
            SupportOverride = 4,
            SensitiveLogging = 8,
            PrivateLogging = 16,
            Support = 32,
            UsePolicyPassword = 64,
            Developer = 128,
            Testing = 256,
            DeveloperKey = 512,
            TestingKey = 1024,
            UnpackDiagnostics = 2048,
            Support_Tools = 4096,
            Cleanup_Tools = 8192,
            Uninstall = 16384,
            MachineSpecific = 32768,
            UserSpecific = 65536,
            UpperCase = 131072,
            ClientVisible = 262144,
            ClientShowPwd = 524288,

            // The names the command line (cleanup keys) uses: the same features, or bits of
            // their own where no feature above has the meaning.
            GeneralKey = GenerateBaseKey,
            ForAgent = Cleanup_Tools,
            Local = UpperCase,
            HideFromUI = 1048576,
            AllConfig = 2097152,
            Agent = 4194304,
            UpdateCheck = 8388608
        }

        public SupportPassword(IKeyHelper h)
            : base(h)
        { }

        /// <summary>
        /// Any value with the GenerateBaseKey bit passes for every feature. Otherwise the test is
        /// true when supportFlags and flag share at least one bit. With supportFlags 0x28
        /// (SensitiveLogging and Support), Support gives true and SupportKey gives false, and a
        /// combined flag passes if any one of its bits is present.
        /// </summary>
        public static bool HasFlag(int supportFlags, Features flag)
        {
            if ((supportFlags & (int)Features.GenerateBaseKey) != 0)
                return true;

            // Exact match
            if ((supportFlags & (int)flag) != 0)
                return true;

            return false;
        }

        /// <summary>
        /// Applies the same test to a raw int, so a mask of 96 passes when either Support or
        /// UsePolicyPassword is set.
        /// </summary>
        public static bool HasFlag(int supportFlags, int flags)
        {
            if ((supportFlags & (int)Features.GenerateBaseKey) != 0)
                return true;

            // Exact match
            if ((supportFlags & (int)flags) != 0)
                return true;

            return false;
        }

        /// <summary>
        /// Writes hours, then flags, each as lowercase hex, then the ids. For example, 48 hours and
        /// flags 8192 become "30" and "2000".
        /// </summary>
        public List<string> CreateFeatureList(List<string> idList, int hours, int flags)
        {
            List<string> list;

            list = new List<string>();
            list.Add(String.Format("{0:x}", hours));
            list.Add(String.Format("{0:x}", flags));
            if (idList != null)
            {
                foreach (string key in idList)
                    list.Add(key);
            }

            return list;
        }

        public string GenerateHash(string pwd, string clientId, List<string> idList, int hours, int flags, List<string> addList)
        {
            List<string> list;

            list = CreateFeatureList(idList, hours, flags);
            // A Cleanup_Tools key without the GenerateBaseKey bit hashes an upper-cased client id:
            // flags 8192 uppercase the id, while 8193 do not. A null clientId on this path throws
            // NullReferenceException.
            if ((flags & (int)Features.GenerateBaseKey) == 0 && ((flags & (int)Features.Cleanup_Tools) != 0))
                clientId = clientId.ToUpper();

            return GenerateHash(pwd, clientId, list, addList);
        }

        /// <summary>
        /// Needs the same arguments as the GenerateHash call that produced hash, so that the key
        /// carries the same list that was hashed.
        /// </summary>
        public string BuildKey(string hash, List<string> idList, int hours, int flags)
        {
            List<string> list;

            list = CreateFeatureList(idList, hours, flags);
            return BuildKey(hash, list);
        }

        /// <summary>
        /// Needs at least two entries. Slot 0 is the hour text and slot 1 is the flag text, and
        /// only the entries after them go to idList, unlike the override split. Because the out
        /// values are set before the base call, a throw leaves the caller's idList as a new empty
        /// list.
        /// </summary>
        public void SplitKey(string key, out string hash, out List<string> idList, out string features, out string hours)
        {
            idList = new List<string>();
            hash = null;
            List<string> list;

            features = null;
            hours = null;
            base.SplitKey(key, out hash, out list);
            if (list.Count < 2)
                throw new ArgumentException("Key: List count incorrect");

            hours = list[0];
            features = list[1];
            for (int i = 2; i < list.Count; i++)
                idList.Add(list[i]);

        }

        /// <summary>
        /// Parses both texts as hex. Text that is not hex throws FormatException and more than
        /// eight hex digits throws OverflowException, and neither is caught here.
        /// </summary>
        public void SplitKey(string key, out string hash, out List<string> keyId, out int flags, out int hours)
        {
            hash = null;
            keyId = null;
            flags = 0;
            hours = 0;

            // split the full key into Hash and FeatureList
            string featStr;
            string hoursStr;
            SplitKey(key, out hash, out keyId, out featStr, out hoursStr);
            flags = Int32.Parse(featStr, System.Globalization.NumberStyles.HexNumber);
            hours = Int32.Parse(hoursStr, System.Globalization.NumberStyles.HexNumber);
        }

        public List<string> KeyIdList(string key)
        {
            string hash;
            string hoursStr;
            string featStr;
            List<string> keyId = null;
            try
            {
                // split the full key into Hash and FeatureList
                SplitKey(key, out hash, out keyId, out featStr, out hoursStr);
            }
            catch { }

            // SplitKey assigns keyId a new list before it can fail, so an unreadable key returns
            // an empty list rather than null.
            return keyId;
        }

        public int Flags(string key)
        {
            string hash;
            List<string> keyId;
            string hoursStr;
            string featStr;
            int flags = 0;

            try
            {
                // split the full key into Hash and FeatureList
                SplitKey(key, out hash, out keyId, out featStr, out hoursStr);
                flags = Int32.Parse(featStr, System.Globalization.NumberStyles.HexNumber);
            }
            catch { }
            // An unreadable key or flag text gives 0, for which HasFlag returns false for any
            // nonzero flag.
            return flags;
        }

        public int ExpireHours(string key)
        {
            string hash;
            List<string> keyId;
            string hoursStr;
            string featStr;
            int hours = 0;

            try
            {
                // split the full key into Hash and FeatureList
                SplitKey(key, out hash, out keyId, out featStr, out hoursStr);
                hours = Int32.Parse(hoursStr, System.Globalization.NumberStyles.HexNumber);

            }
            catch { }
            // Returns 0 on any failure, and ExpireTime(string) turns that 0 into
            // DateTime.MinValue.
            return hours;
        }

        /// <summary>
        /// A key holding "30" gives 48 hours after ExpireBase, and a 0 gives DateTime.MinValue.
        /// </summary>
        public DateTime ExpireTime(string key)
        {
            int hours = 0;
            DateTime expires = DateTime.MinValue;

            hours = ExpireHours(key);
            if (hours != 0)
                expires = ExpireBase.AddHours(hours);

            return expires;
        }

        /// <summary>
        /// Returns the current UTC time plus the hours, cut to the whole hour: 10:45 plus 2 gives
        /// 12:00. The parsed result has Kind Unspecified.
        /// </summary>
        public DateTime ExpireTime(int hours)
        {
            DateTime curDate;
            DateTime outDate;

            curDate = DateTime.Now;
            curDate = curDate.ToUniversalTime();
            outDate = curDate.AddHours(hours);
            return DateTime.ParseExact(outDate.ToString("yyyyMMddHH"), "yyyyMMddHH", null);
        }

        public int OffsetHours(DateTime expireTime)
        {
            // The cast to int drops any partial hour. The result is the hour count to store in
            // slot 0 of a key.
            return (int)(Helper.TimeDiff(expireTime.ToUniversalTime(), ExpireBase).TotalHours);
        }

        public bool Expired(string key)
        {
            // No text == Expired
            if (String.IsNullOrEmpty(key))
                return true;

            DateTime expires = ExpireTime(key);
            return helper.DateCompare(expires, DateTime.Now) < 0;
        }

        /// <summary>
        /// Makes the same four attempts as the override check (neither, machine only, user only,
        /// both), each with additionals. expired becomes true only when an attempt matched but the
        /// expiry is before now, so a hash that does not match leaves it false.
        /// </summary>
        public bool ValidateKey(int mFlags, string key, string password, string client, string additionals, string machineName, string userName, out bool expired)
        {
            string hash;
            int hours;
            int keyFlags;
            List<string> keyList;
            List<TagList> compareList = new List<TagList>();

            expired = false;
            compareList.Add(new TagList((int)AdditionalData.ExtraData, additionals));
            compareList.Add(new TagList((int)AdditionalData.MachineData, String.Empty));
            compareList.Add(new TagList((int)AdditionalData.UserData, String.Empty));
            bool isValid = ValidateKeyBase(mFlags, key, password, client, compareList);

            // Machine Name
            if (!isValid)
            {
                compareList = new List<TagList>();
                compareList.Add(new TagList((int)AdditionalData.ExtraData, additionals));
                compareList.Add(new TagList((int)AdditionalData.MachineData, machineName));
                compareList.Add(new TagList((int)AdditionalData.UserData, String.Empty));
                isValid = ValidateKeyBase(mFlags, key, password, client, compareList);

                if (!isValid)
                {
                    compareList = new List<TagList>();
                    compareList.Add(new TagList((int)AdditionalData.ExtraData, additionals));
                    compareList.Add(new TagList((int)AdditionalData.MachineData, String.Empty));
                    compareList.Add(new TagList((int)AdditionalData.UserData, userName));
                    isValid = ValidateKeyBase(mFlags, key, password, client, compareList);

                    if (!isValid)
                    {
                        compareList = new List<TagList>();
                        compareList.Add(new TagList((int)AdditionalData.ExtraData, additionals));
                        compareList.Add(new TagList((int)AdditionalData.MachineData, machineName));
                        compareList.Add(new TagList((int)AdditionalData.UserData, userName));
                        isValid = ValidateKeyBase(mFlags, key, password, client, compareList);
                    }
                }
            }

            if (isValid)
            {
                // Let's see if it has expired
                SplitKey(key, out hash, out keyList, out keyFlags, out hours);

                DateTime expires = ExpireTime(key);
                if (helper.DateCompare(expires, DateTime.Now) >= 0)
                    return true;

                expired = true;
            }
            return false;
        }

        /// <summary>
        /// Makes a single attempt with the caller's tag list exactly as given. The expiry rule and
        /// the expired flag work as in the overload above.
        /// </summary>
        public bool ValidateKey(int mFlags, string key, string password, string client, List<TagList> additionals, out bool expired)
        {
            string hash;
            int hours;
            int keyFlags;
            List<string> keyList;

            expired = false;
            if (ValidateKeyBase(mFlags, key, password, client, additionals))
            {
                // Let's see if it has expired
                SplitKey(key, out hash, out keyList, out keyFlags, out hours);

                DateTime expires = ExpireTime(key);
                if (helper.DateCompare(expires, DateTime.Now) >= 0)
                    return true;

                expired = true;
            }
            return false;
        }
    }
}
