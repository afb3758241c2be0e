/*
 * Builds and reads override keys whose feature list carries, in order, the expiry, the flags, the
 * override duration and the use limit as lowercase hex strings, followed by caller ids. To
 * generate a key, CreateFeatureList feeds the base class GenerateHash and then BuildKey, and both
 * calls rebuild the list from the same arguments. The readers split a key through SplitKey, parse
 * one slot by its index constant and turn any failure into 0. ValidateKey checks the hash against
 * four machine and user combinations. It then requires the expiry, counted in minutes from
 * expireBase, to be no earlier than now.
 */
using System;
using System.Collections.Generic;

namespace DALTALIX.Auth
{
    public class OverridePassword : KeyedPassword
    {
        /// <summary>
        /// Both members name the same bit 1, so setting either one sets the other, and a flags
        /// value cannot tell them apart.
        /// </summary>
        [Flags]
        public enum Features
        {
            FullOverride = 1,
            disengageWhNotInAC = FullOverride,
        }

        /// <summary>
        /// These are indexes into the list that SplitKey returns, and they match the order in which
        /// CreateFeatureList adds the four numbers. Changing one side without the other makes every
        /// key read the wrong slot.
        /// </summary>
        const int EXPIRE_MINUTE_SLOT = 0;
        const int FLAGS_SLOT = 1;
        const int OVERRIDE_MINUTE_SLOT = 2;
        const int MAX_USE_SLOT = 3;
        /// <summary>
        /// This is the zero point for the expiry minutes: ExpireTime(string) adds the stored
        /// minutes to it and OffsetMinutes measures from it, so the expiry of every key depends on
        /// this exact instant.
        /// </summary>
        private static DateTime expireBase = new DateTime(2009, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public OverridePassword(IKeyHelper h)
            : base(h)
        { }

        /// <summary>
        /// Each number is formatted with {0:x}, so 90 minutes becomes "5a" and -1 becomes
        /// "ffffffff". A null idList gives just the four numeric entries.
        /// </summary>
        public List<string> CreateFeatureList(List<string> idList, int exMinutes, int oMinutes, int flags, int maxUses)
        {
            List<string> list;

            list = new List<string>();
            list.Add(String.Format("{0:x}", exMinutes));
            list.Add(String.Format("{0:x}", flags));
            list.Add(String.Format("{0:x}", oMinutes));
            list.Add(String.Format("{0:x}", maxUses));
            if (idList != null)
            {
                foreach (string key in idList)
                    list.Add(key);
            }
            return list;
        }

        public string GenerateHash(string pwd, string clientId, List<string> idList, int exMinutes, int oMinutes, int flags, int maxUses, List<string> addList)
        {
            List<string> list = CreateFeatureList(idList, exMinutes, oMinutes, flags, maxUses);

            return GenerateHash(pwd, clientId, list, addList);
        }

        /// <summary>
        /// Wraps the three strings into a list in the order additional, machine, user, and passes
        /// that list on as the additional data for the hash.
        /// </summary>
        public string GenerateHash(string pwd, string clientId, List<string> idList, int exMinutes, int oMinutes, int flags, int maxUses, string additional, string machineName, string userName)
        {
            List<string> list = new List<string>();
            list.Add(additional);
            list.Add(machineName);
            list.Add(userName);

            return GenerateHash(pwd, clientId, idList, exMinutes, oMinutes, flags, maxUses, list);
        }

        /// <summary>
        /// Needs the same ids and numbers as the GenerateHash call that produced hash, because each
        /// method builds its own feature list.
        /// </summary>
        public string BuildKey(string hash, List<string> idList, int exMinutes, int oMinutes, int flags, int maxUses)
        {
            List<string> list = CreateFeatureList(idList, exMinutes, oMinutes, flags, maxUses);

            return BuildKey(hash, list);
        }

        /// <summary>
        /// Unlike the support key split, this keeps every entry, including the four numeric slots,
        /// so callers index it with the slot constants. A list with fewer than four entries throws
        /// ArgumentException.
        /// </summary>
        public override void SplitKey(string key, out string hash, out List<string> idList)
        {
            idList = new List<string>();
            List<string> list;

            hash = null;
            base.SplitKey(key, out hash, out list);

            if (list.Count < 4)
                throw new ArgumentException("Key: List count incorrect");

            for (int i = 0; i < list.Count; i++)
                idList.Add(list[i]);

        }

        public List<string> SubFeatureList(string key)
        {
            string hash;
            List<string> idList = null;
            List<string> subList = new List<string>();

            try
            {
                // split the full key into Hash and FeatureList
                SplitKey(key, out hash, out idList);

                // Starting at 4 skips the numeric slots and returns only the caller ids. Any error
                // leaves the returned list empty.
                for (int i = 4; i < idList.Count; i++)
                    subList.Add(idList[i]);
            }
            catch { }
            return subList;
        }

        public int UseCount(string key)
        {
            string hash;
            List<string> idList;
            int count = 0;

            try
            {
                // split the full key into Hash and FeatureList
                SplitKey(key, out hash, out idList);
                // Slot text such as "a" parses as 10. A key that cannot be split, a missing slot
                // or text that is not hex all yield 0 through the empty catch.
                count = Int32.Parse(idList[MAX_USE_SLOT], System.Globalization.NumberStyles.HexNumber);
            }
            catch { }
            return count;
        }

        public int OverrideMinutes(string key)
        {
            string hash;
            List<string> idList;
            int overMinutes = 0;

            try
            {
                // split the full key into Hash and FeatureList
                SplitKey(key, out hash, out idList);
                overMinutes = Int32.Parse(idList[OVERRIDE_MINUTE_SLOT], System.Globalization.NumberStyles.HexNumber);
            }
            catch { }

            return overMinutes;
        }

        public int Flags(string key)
        {
            string hash;
            List<string> idList;
            int flags = 0;

            try
            {
                // split the full key into Hash and FeatureList
                SplitKey(key, out hash, out idList);
                flags = Int32.Parse(idList[FLAGS_SLOT], System.Globalization.NumberStyles.HexNumber);
            }
            catch { }

            return flags;
        }

        public int ExpireMinutes(string key)
        {
            string hash;
            List<string> idList;
            int minutes = 0;

            try
            {
                // split the full key into Hash and FeatureList
                SplitKey(key, out hash, out idList);
                // Slot 0 holds minutes counted from expireBase, not a duration from when the key
                // was issued.
                minutes = Int32.Parse(idList[EXPIRE_MINUTE_SLOT], System.Globalization.NumberStyles.HexNumber);
            }
            catch { }

            return minutes;
        }

        /// <summary>
        /// A stored 0, or any unreadable key, gives DateTime.MinValue. Otherwise 1440 minutes, for
        /// example, gives one day after expireBase.
        /// </summary>
        public DateTime ExpireTime(string key)
        {
            int minutes = 0;
            DateTime expires = DateTime.MinValue;

            minutes = ExpireMinutes(key);
            if (minutes != 0)
                expires = expireBase.AddMinutes(minutes);

            return expires;
        }

        /// <summary>
        /// Returns the current UTC time plus the minutes, cut to whole minutes by a format and
        /// parse round trip: 10:07:45 plus 30 gives 10:37:00. ParseExact without styles returns
        /// Kind Unspecified, so the result no longer carries the UTC marking.
        /// </summary>
        public DateTime ExpireTime(int minutes)
        {
            DateTime curDate = DateTime.Now;
            DateTime outDate;

            curDate = curDate.ToUniversalTime();
            outDate = curDate.AddMinutes(minutes);
            return DateTime.ParseExact(outDate.ToString("yyyyMMddHHmm"), "yyyyMMddHHmm", null);
        }

        /// <summary>
        /// Casting the total minutes to int drops any partial minute. This is the value to store in
        /// slot 0 so that ExpireTime(string) can rebuild the expiry from expireBase.
        /// </summary>
        public int OffsetMinutes(DateTime expireTime)
        {
            return (int)(Helper.TimeDiff(expireTime.ToUniversalTime(), expireBase).TotalMinutes);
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
        /// Tries the hash with no machine or user, then machine only, then user only, then both, so
        /// a key bound to either, both or neither passes. additionals is part of every attempt.
        /// </summary>
        public bool ValidateKey(int flags, string key, string password, string client, string additionals, string machineName, string userName)
        {
            string hash;
            List<string> keyList;
            List<TagList> compareList = new List<TagList>();

            compareList.Add(new TagList((int)AdditionalData.ExtraData, additionals));
            compareList.Add(new TagList((int)AdditionalData.MachineData, String.Empty));
            compareList.Add(new TagList((int)AdditionalData.UserData, String.Empty));
            bool isValid = ValidateKeyBase(flags, key, password, client, compareList);

            // Machine Name
            if (!isValid)
            {
                compareList = new List<TagList>();
                compareList.Add(new TagList((int)AdditionalData.ExtraData, additionals));
                compareList.Add(new TagList((int)AdditionalData.MachineData, machineName));
                compareList.Add(new TagList((int)AdditionalData.UserData, String.Empty));
                isValid = ValidateKeyBase(flags, key, password, client, compareList);

                if (!isValid)
                {
                    compareList = new List<TagList>();
                    compareList.Add(new TagList((int)AdditionalData.ExtraData, additionals));
                    compareList.Add(new TagList((int)AdditionalData.MachineData, String.Empty));
                    compareList.Add(new TagList((int)AdditionalData.UserData, userName));
                    isValid = ValidateKeyBase(flags, key, password, client, compareList);

                    if (!isValid)
                    {
                        compareList = new List<TagList>();
                        compareList.Add(new TagList((int)AdditionalData.ExtraData, additionals));
                        compareList.Add(new TagList((int)AdditionalData.MachineData, machineName));
                        compareList.Add(new TagList((int)AdditionalData.UserData, userName));
                        isValid = ValidateKeyBase(flags, key, password, client, compareList);
                    }
                }
            }

            // SplitKey throws ArgumentException on fewer than four entries, so a matching hash
            // over a short list raises an exception instead of returning false.
            if (isValid)
            {
                // Let's see if it has expired
                SplitKey(key, out hash, out keyList);

                DateTime expires = ExpireTime(key);
                // An expiry equal to now still counts as valid.
                if (helper.DateCompare(expires, DateTime.Now) >= 0)
                    return true;
            }
            return false;
        }
    }
}
