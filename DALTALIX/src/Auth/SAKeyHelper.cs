using System;
using System.Collections.Generic;
using System.Resources;
using System.Security.Cryptography;
using System.Text;

namespace DALTALIX.Auth
{
    public class SAKeyHelper : IKeyHelper
    {
        // this is the character table we'll be using
        private static char[] radix32Table = { '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'J', 'K', 'L', 'M', 'N', 'P', 'Q', 'R', 'S', 'T', 'U', 'V', 'W', 'X', 'Y', 'Z' };

        public int HexValue(char c)
        {
            if (c >= '0' && c <= '9')
                return c - '0';

            if (c >= 'a' && c <= 'f')
                return 10 + (c - 'a');

            if (c >= 'A' && c <= 'F')
                return 10 + (c - 'A');

            throw new ArgumentOutOfRangeException("c", "not a hexidecimal value");
        }

        public int DateCompare(DateTime date1, DateTime date2)
        {
            DateTime newDate1;
            DateTime newDate2;

            if (date1.Kind == date2.Kind)
            {
                // They are the same
                newDate1 = date1;
                newDate2 = date2;
            }
            else
            {
                // They are different
                if( date1.Kind == DateTimeKind.Utc)
                {
                    // No need to change Date1
                    newDate1 = date1;
                }
                else
                {
                    // if local or unspecified... - convert it to UTC
                    newDate1 = date1.ToUniversalTime();
                }

                // Now check date2
                if (date2.Kind == DateTimeKind.Utc)
                {
                    // No need to change Date2
                    newDate2 = date2;
                }
                else
                {
                    // if local or unspecified... - convert it to UTC
                    newDate2 = date2.ToUniversalTime();
                }
            }

            return DateTime.Compare(newDate1, newDate2);
        }

        public string GenerateHash(string item1, string item2, string item3)
        {
            return GeneratePasswordHash(item1, item2, item3);
        }

        public string Generate35OverridePassword(string userId, string password, int minutes)
        {
            string hash;

            DateTime rightNow = DateTime.Now;
            string timeString = rightNow.ToString("yyyy'-'MM'-'dd")+minutes.ToString();

            hash = GeneratePasswordHash(userId, password, timeString);
            string rndStr = RandomString(4, 4, false);
            return hash + rndStr + minutes.ToString();
        }

        public string Generate110OverridePassword(string userId, string machineName, string password, int flags, int exMinutes, int oMinutes, int maxUses)
        {
            OverridePassword oPassword = new OverridePassword(this);
            List<string> idList = new List<string>();
            string rndStr = RandomString(2, 6, false);
            idList.Add(rndStr);
            string hash = oPassword.GenerateHash(password, null, idList, exMinutes, oMinutes, flags, maxUses, null, machineName, userId);
            string key = oPassword.BuildKey(hash, idList, exMinutes, oMinutes, flags, maxUses);

            return key;
        }

        private string RandomString(int minSize, int maxSize, bool upperOnly)
        {
            StringBuilder builder = new StringBuilder();
            RandomNumberGenerator random = new RNGCryptoServiceProvider();
            int maxChar = upperOnly == true ? 26 : 52;
            int ch;
            int cSize;

            if (maxSize == minSize)
                cSize = minSize;
            else
                cSize = Convert.ToInt32(Math.Floor((double)(maxSize - minSize) * NextDouble(random))) + minSize;

            for (int i = 0; i < cSize; i++)
            {
                ch = Convert.ToInt32(Math.Floor(maxChar * NextDouble(random)));
                if (ch > 25)
                    builder.Append(Convert.ToChar(ch - 26 + 97));
                else
                    builder.Append(Convert.ToChar(ch + 65));
            }

            return builder.ToString();
        }

        private static double NextDouble(RandomNumberGenerator random)
        {
            byte[] bytes = new byte[4];
            random.GetBytes(bytes);
            return BitConverter.ToUInt32(bytes, 0) / ((double)uint.MaxValue + 1);
        }

        private string GeneratePasswordHash(string item1, string item2, string item3)
        {
            SHA1Managed sha = new SHA1Managed();
            StringBuilder builder = new StringBuilder();
            byte[] data;
            byte[] hashValue;

            builder.Append(item1);
            builder.Append(item2);
            builder.Append(item3);
            data = System.Text.Encoding.Unicode.GetBytes(builder.ToString());
            hashValue = sha.ComputeHash(data);
            return MakeReadableString(hashValue, 10);
        }

        private string MakeReadableString(byte[] buffer, int destLen)
        {
            uint temp;

            // holds a few bytes until we have enough to output.
            uint spare32 = 0;

            // counts bits in spare32
            int sparebits = 0;

            int srcIndex = 0;
            int srcLen;
            int i;

            char[] outBuffer = new char[destLen];

            srcLen = buffer.Length;
            // encode through entire length of destination
            // checking for end of source as we go
            for (i = 0; i < destLen; i++)
            {
                // first, make sure there are at least 5 bits to read
                // in our spare32 buffer, or read to the end of the source.

                if (srcIndex < srcLen && sparebits < 5)
                {
                    temp = buffer[srcIndex];
                    srcIndex++;
                    spare32 |= temp << sparebits;
                    sparebits += 8;
                }

                // now that we have enough bits in our spare32 buffer,
                // transfer 5 bits to the output encoding
                // and shift spare32 buffer accordingly
                outBuffer[i] = radix32Table[spare32 & 0x1F];
                spare32 >>= 5;
                if (sparebits > 5) sparebits -= 5;

                // if enough bits remain, encode one more character
                if (sparebits >= 5 && i < (destLen - 1))
                {
                    i++;

                    outBuffer[i] = radix32Table[spare32 & 0x1f];
                    spare32 >>= 5;
                    if (sparebits > 5) sparebits -= 5;
                    else sparebits = 0;
                }
            }

            return new string(outBuffer);
        }
    }
}
