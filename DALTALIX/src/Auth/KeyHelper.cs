/*
 * Implements IKeyHelper by handing hex parsing, date comparison and keyed hashing to library
 * helpers, and builds two kinds of override password. The first hashes user, password, today's
 * local date and a minute count into 10 readable characters, then appends four random letters and
 * the minutes. The second gives a random letter string, time limits, flags and a use count to
 * OverridePassword, which hashes them and assembles the key. Random letters come from a
 * cryptographic generator.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using DALTALIX.Primitives;
using DALTALIX.Crypto;
using DALTALIX.Interfaces;
using DALTALIX.Interfaces.Config;

namespace DALTALIX.Auth
{
    public class KeyHelper : IKeyHelper
    {
        public int HexValue(char c)
        {
            return Primitive.HexValue(c);
        }

        public int DateCompare(DateTime date1, DateTime date2)
        {
            return Helper.DateCompare(date1, date2);
        }

        public string GenerateHash(string item1, string item2, string item3)
        {
            string digest;
            Secure.CreateOverrideKey(item1, item2, item3, out digest);
            return digest;
        }

        public string Generate35OverridePassword(string userId, string password, int minutes)
        {
            string text;
            string key;
            string salt;
            DateTime date = DateTime.Now;
            // The date part follows the local day, so the same inputs give a different key on
            // another day; the minutes are appended in decimal.
            text = string.Format("{0}{1}", date.ToString("yyyy'-'MM'-'dd"), minutes);
            key = GeneratePasswordHash(userId, password, text);
            salt = RandomString(4, 4, false);
            // The result is the 10-character hash, then 4 random letters, then the minutes; with
            // minutes 30 it ends in "30", so the minutes can be read back from everything after
            // the first 14 characters.
            return string.Format("{0}{1}{2}", key, salt, minutes);
        }


        public string Generate110OverridePassword(string userId, string machineName, string password,
                                                   int flags, int exMinutes, int oMinutes, int maxUses)
        {
            var op = new OverridePassword(this);
            string key;
            List<string> features = new List<string>();

            // Create the adds
            string add = RandomString(2, 6, false); //  The RandomString length are the minimum and maximum

            features.Add(add);

            // Create the hash
            key = op.GenerateHash(password, null,
                                  features, exMinutes, oMinutes,
                                  flags, maxUses, null, machineName, userId);


            // Build the key
            return op.BuildKey(key, features, exMinutes, oMinutes, flags, maxUses);
        }


        private string RandomString(int minSize, int maxSize, bool upperOnly)
        {
            StringBuilder builder = new StringBuilder();
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                int numberOfCharacters = upperOnly ? 26 : 52;

                char ch;
                int size;

                if (maxSize == minSize)
                {
                    size = minSize;
                }
                else
                {
                    // size is floor((maxSize - minSize) * r) + minSize with r in [0, 1); for
                    // bounds 2 and 6 that is floor(4r) + 2, at most 5.
                    size = Convert.ToInt32(Math.Floor((maxSize - minSize) * NextRandomDouble(random))) + minSize;
                }

                for (int i = 0; i < size; i++)
                {
                    // pos runs from 0 to 51, or 0 to 25 when upperOnly. Values 0 to 25 map to 'A'
                    // through 'Z' and 26 to 51 to 'a' through 'z', so pos 27 gives 'b'.
                    int pos = Convert.ToInt32(Math.Floor(numberOfCharacters * NextRandomDouble(random)));
                    if (pos > 25)
                    {
                        ch = Convert.ToChar(pos - 26 + 97);
                    }
                    else
                    {
                        ch = Convert.ToChar(pos + 65);
                    }
                    builder.Append(ch);
                }
            }
            return builder.ToString();
        }

        private static double NextRandomDouble(RandomNumberGenerator random)
        {
            byte[] bytes = new byte[4];
            random.GetBytes(bytes);
            // Four random bytes read as a UInt32 and divided by 4294967296 give a value in [0, 1)
            // that never reaches 1, so the floors in RandomString stay below their multipliers.
            return BitConverter.ToUInt32(bytes, 0) / 4294967296.0;
        }

        /// <summary>
        /// Holds 32 entries, so any 5-bit value indexes it.
        /// </summary>
        private static char[] radix32Table = new char[] 
                { '2','3','4','5','6','7','8','9',
                  'A','B','C','D','E','F','G','H','J','K','L','M',
                  'N','P','Q','R','S','T','U','V','W','X','Y','Z' };

        /// <summary>
        /// Emits one table character per 5 bits, taking bytes lowest bit first and loading a new
        /// byte only when fewer than 5 bits are held. With 10 output characters and a digest of at
        /// least 7 bytes, it reads exactly the first 7 bytes.
        /// </summary>
        private string MakeReadableString(byte[] buffer, int destLen)
        {
            uint v;
            uint bitChunk = 0;
            int numBits = 0;
            int cspos = 0;
            int inLen = buffer.Length;
            char[] output = new char[destLen];

            for (int i = 0; i < destLen; i++)
            {
                // extract more bits if less than 5 bits
                if ((cspos < inLen) && numBits < 5)
                {
                    v = buffer[cspos];
                    cspos++;
                    bitChunk |= (v << numBits);
                    numBits += 8;
                }
                output[i] = KeyHelper.radix32Table[bitChunk & 0x1F];
                bitChunk >>= 5;
                if (numBits > 5)
                {
                    numBits -= 5;
                }

                // A second character can come out in the same pass when 5 or more bits remain,
                // which is why i is advanced inside the loop.
                if (numBits >= 5)
                {
                    if (i < destLen - 1)
                    {
                        i++;
                        output[i] = KeyHelper.radix32Table[bitChunk & 0x1F];
                        bitChunk >>= 5;
                        if (numBits > 5)
                        {
                            numBits = numBits - 5;
                        }
                        else
                        {
                            numBits = 0;
                        }
                    }
                }
            }
            return new string(output);
        }

      

        /// <summary>
        /// The three items are joined with no separator and encoded as UTF-16 little-endian before
        /// Secure.GetBufferHash digests them, so "ab" with "c" and "a" with "bc" give the same
        /// hash.
        /// </summary>
        private string GeneratePasswordHash(string item1, string item2, string item3)
        {
            byte[] digest;
            StringBuilder input = new StringBuilder();
            input.Append(item1);
            input.Append(item2);
            input.Append(item3);

            //Note that item2 needs to be set up as a private member here that the client also
            // has information for (i.e.: a machine name for both client and server?)...
            Secure.GetBufferHash(System.Text.Encoding.Unicode.GetBytes(input.ToString()), out digest);

            return MakeReadableString(digest, 10);
        }
    }
}
