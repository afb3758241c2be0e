/*
 * Builds and checks keyed passwords, each made of a 10-character hash followed by length-prefixed
 * identifiers. GenerateHash turns a password, client id, features and extra strings into a hash
 * through IKeyHelper. BuildKey appends identifiers to that hash, and SplitKey takes a key apart
 * again. ValidateKeyBase splits a key, rebuilds the hash from the given password, client and
 * flag-selected additional strings, and compares it with the stored one.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Collections.Generic;
using DALTALIX.Resource;
using DALTALIX.Policy;

namespace DALTALIX.Auth
{
    /// <summary>
    /// The keyed password helper is used to wrap hashing algorithms and output
    /// formatting to function as an identifier having a sequence of bit and non-bit codes.
    /// </summary>
    public class KeyedPassword
    {
        public const int HASH_SIZE = 10;
        internal const string VERSION = "11.0";

        internal IKeyHelper helper;

        public KeyedPassword(IKeyHelper h)
        {
            helper = h;
        }

        
        [FlagsAttribute]
        public enum ValidateWith: int
        {
            /// <summary>
            /// ALWAYS is 0, so it cannot be tested as a bit; ValidateKeyBase instead always adds
            /// the first additional tagged 0.
            /// </summary>
            ALWAYS       = 0, // must always be this value
            MACHINE_NAME = 1,
            USER_NAME    = 2
        };

        // These must be syncrhonized with the powerbroker client and the
        // expected version number
        public const int AllAdditionals = 3;

        /// <summary>Generates an HASH given the required input.</summary>
        /// 
        /// <remarks>
        /// Format is: version,feature[,feature],role[,role],clientid
        /// </remarks>
        public string GenerateHash(string pwd, string clientId, List<string> featureList, List<string> addList)
        {
            
            // Features ["a","b"] with addList ["x"] give "11.0,A,B,X"; with no features the result
            // is "11.0,,X". pwd must not be null, while a null clientId becomes empty. Password
            // and client id are trimmed but not uppercased.
            int fCount = 0;
            System.Text.StringBuilder s = new StringBuilder();

            string p = pwd.Trim();
            string c = "";
            if(clientId != null)
                c = clientId.Trim();

            s.Append(VERSION);
            s.Append(",");
            foreach (string f in featureList)
            {
                if( fCount != 0 )
                    s.Append(",");

                s.Append(f);
                fCount++;
            }

            foreach (string a in addList)
            {
                s.Append(",");
                s.Append(a);
            }

            return helper.GenerateHash(p, c, s.ToString().ToUpper());
        }

        private void AddStringToKey(StringBuilder builder, string item)
        {
            // "ab" becomes "2AB", and null or empty writes "0", which SplitKey reads as the end of
            // the key. SplitKey reads a single hex digit of length, so only items of 1 to 15
            // characters read back.
            if (!string.IsNullOrEmpty(item))
            {
                // Insert the length of the item
                builder.AppendFormat("{0:X}", item.Length);

                // Insert the item
                builder.Append(item.ToUpper());
            }
            else
            {
                builder.Append("0");
            }
        }

        private void AddIntToKey(StringBuilder builder, int item)
        {
            // For example 255 becomes "FF" and then "2FF".
            string k = string.Format("{0:X}", item);
            AddStringToKey(builder, k.ToUpper());
        }

        /// <summary>
        /// Builds a key with the following format:
        ///     hash, then each item as its hex length followed by the item,
        ///     then a terminating 0.
        /// </summary>
        public string BuildKey(string hash, List<string> idList)
        {
            // Insert the hash
            StringBuilder b = new StringBuilder();
            // The hash is written as given and must be HASH_SIZE characters long for SplitKey to
            // find the items after it; a 10-character hash with ["ab"] gives hash + "2AB0".
            b.Append(hash);

            for (int i = 0; i < idList.Count; i++)
                AddStringToKey(b, idList[i]);

            // insert a termination byte (0 = no more items)
            b.Append("0");

            return b.ToString();
        }

        public virtual void SplitKey(string key, out string hash, out List<string> keyId)
        {
            hash = null;
            keyId = new List<string>();

            // Keys under 13 characters are rejected, including a bare hash followed by "0", so a
            // valid key holds at least one item.
            string k = (key ?? "").Trim();
            if (k.Length < 13)
                throw new ArgumentException("Key: too small");

            // get the first 10 chars as a hash
            hash = k.Substring(0, HASH_SIZE).ToUpper();
            k = k.Substring(HASH_SIZE);

            int format = 0;
            // Tracing the tail "2AB0": format 2 gives item "AB" and leaves "0"; format 0 ends the
            // loop with nothing left. Items come back uppercased, as BuildKey wrote them.
            do
            {
                // read the format byte
                format = helper.HexValue(k[0]);
                if (k.Length < format) // don't ask
                    throw new ArgumentException("Key: Identifier is invalid");

                // if there is something to add?
                if (0 != format)
                {
                    string item = k.Substring(1, format);

                    keyId.Add(item);
                }
                k = k.Substring(1 + format);

                // until we see no more elements are needed
            }
            while (format != 0);

            // make sure there is nothing left to pad the hash with chaff
            if (k.Length != 0)
                throw new ArgumentException("Key: Not complete");
        }

        /// <summary>
        /// Exceptions from SplitKey are swallowed, and hash keeps whatever SplitKey assigned before
        /// failing; with the base SplitKey that is null for a key too short to hold a hash.
        /// </summary>
        public string Hash(string key)
        {
            string hash = null;
            try
            {
                List<string> kid;
                SplitKey(key, out hash, out kid);
            }
            catch
            {
            }

            return hash;
        }

        /// <summary>
        /// With the base SplitKey the list is created before parsing, so a failed parse returns the
        /// items read up to the failure rather than null.
        /// </summary>
        public List<string> FeatureList(string key)
        {
            string hash;
            List<string> kid = null;

            try
            {
                SplitKey(key, out hash, out kid);
            }
            catch
            {
            }

            return kid;
        }

        public bool ValidateKeyBase(int flags, string key, string password,
                                    string client, List<TagList> additionals)
        {
            string newHash;
            string oldHash;
            List<string> keyIdOrRole;
            try
            {
                SplitKey(key, out oldHash, out keyIdOrRole);
            }
            catch
            {
                return false;
            }

            List<string> keyExtensions = new List<string>();

            int addHash = 0;

            // Always run through these
            foreach (TagList item in additionals)
            {
                // Only the first additional tagged 0 is used.
                if (item.Tag == 0)
                {
                    addHash++;
                    keyExtensions.Add(item.Description);
                    break;
                }
            }

            // Run through the 32 possibilities
            int position = 1;
            // Bits of flags are visited from lowest to highest. For each set bit, the first
            // additional whose Tag has that bit is appended, and the loop stops once as many
            // strings as additionals were taken. With flags 3 and additionals tagged 0, 1 and 2,
            // all three descriptions are used in that order.
            for (int i = 0; i < 32; i++)
            {
                if ((position & flags) == position)
                {
                    foreach (TagList item in additionals)
                    {
                        if ((item.Tag & position) != 0)
                        {
                            addHash++;
                            keyExtensions.Add(item.Description);
                            break;
                        }
                    }

                    if (addHash >= additionals.Count)
                        break;
                }
                position <<= 1;
            }

            // The identifiers read from the key serve as the feature list, so the key's own items
            // plus the chosen extensions must reproduce the stored hash; the comparison is
            // case-sensitive.
            newHash = GenerateHash(password, client,
                                   keyIdOrRole, keyExtensions);

            if (string.Compare(oldHash, newHash) == 0)
                return true;

            return false;
        }
    }
}
