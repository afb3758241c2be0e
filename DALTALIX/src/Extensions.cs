/*
 * Turns log events into attributes on an XML node and reads them back from an XmlReader. It also
 * converts byte arrays to text in hex, decimal, binary, octal, base64 and three base-32 alphabets,
 * and decodes base-32 text back into bytes. AddXml and ToLogEventArgs mirror each other: every
 * attribute one writes, the other reads under the same name, and values left at a sentinel or
 * false are omitted on write and come back as that same default on read. The byte[] ToString
 * overload picks an encoder from the format string. The base-32 encoders share one bit-packing
 * loop and differ only in alphabet and bit order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace DALTALIX
{
    /// <summary>
    /// Generic class to do static XML serialization/deserialization for LogEventArgs
    /// because neither ACCL nor Presence can be forced to use the same XML I/F as the other
    /// </summary>
    public static class Extensions
    {
        #region LogEventArgs : serialization/deserialization
        /// <summary>
        /// serialize to XML
        /// </summary>
        /// <param name="e"></param>
        /// <param name="node"></param>
        public static void AddXml(
            this Log.LogEventArgs e, 
            XmlNode node)
        {
            // Int32.MaxValue marks an unset thread id, so the attribute is left out;
            // ToLogEventArgs uses the same value as its default, so an omitted attribute reads
            // back as Int32.MaxValue.
            if (e.ThreadId != Int32.MaxValue)
            {
                XmlHelper.AddAttributeAsInt("ThreadId", e.ThreadId, node);
            }
            // The same sentinel scheme uses Int64.MinValue; the attribute is named ID rather than
            // QueueId, and the reader must use that name too.
            if (e.QueueId != Int64.MinValue)
            {
                XmlHelper.AddAttributeAsLong("ID", e.QueueId, node);
            }
            // Date has no sentinel and is always written; if it is absent on read, it becomes
            // DateTime.MinValue.
            XmlHelper.AddAttributeAsDate("Date", e.Date, node, false);
            // Flags are written only when true, so a false flag and a missing attribute both read
            // back as the default false.
            if (e.SystemEvent)
            {
                XmlHelper.AddAttributeAsBool("System", e.SystemEvent, node);
            }
            if (e.CommunicationEvent)
            {
                XmlHelper.AddAttributeAsBool("Communication", e.CommunicationEvent, node);
            }
            // Casting to object forces a reference null test that bypasses any overloaded == on
            // the LogObject type; only the name is stored, and the reader restores it as the
            // LogObjectName string, not as an object.
            if ((object)e.LogObject != null)
            {
                XmlHelper.AddAttribute("Name", e.LogObject.ObjectName, node);
            }
            XmlHelper.AddAttribute("Message", e.Message, node);

            // ExceptionType is always written when an exception exists; message and stack are
            // written only when non-empty.
            if (e.Exception != null)
            {
                bool bExceptionFound = false;
                XmlHelper.AddAttribute("ExceptionType", e.ExceptionType, node);
                if (!String.IsNullOrEmpty(e.Exception.Message))
                {
                    XmlHelper.AddAttribute("ExceptionMessage", e.Exception.Message, node);
                }
                if (!String.IsNullOrEmpty(e.Exception.StackTrace))
                {
                    XmlHelper.AddAttribute("Stack", e.Exception.StackTrace, node);
                    // Only a stack trace sets the flag, so an exception that has a message but no
                    // stack still reaches the fallback below.
                    bExceptionFound = true;
                }
                // ensure something gets in there
                if (!bExceptionFound)
                {
                    // Without a stack trace, the exception's full ToString text is stored so the
                    // record still carries readable detail.
                    XmlHelper.AddAttribute("ExceptionMessage", e.Exception.ToString(), node);
                }
            }

            // These values go through the tag lists of LogEventArgs, and ToLogEventArgs reads them
            // with the same lists, so both sides depend on those lists matching.
            XmlHelper.AddAttributeAsTag(DALTALIX.Log.LogEventArgs.LogCatTagList, "Category", (int)e.Category, node);
            XmlHelper.AddAttributeAsTag(DALTALIX.Log.LogEventArgs.LogCatTagList, "Category2", (int)e.Category2, node);
            XmlHelper.AddAttributeAsTag(DALTALIX.Log.LogEventArgs.LogSeverityTagList, "Severity", (int)e.Severity, node);
            XmlHelper.AddAttributeAsTag(Log.LogEventArgs.SensitivityTags, "Sensitivity", (int)e.Sensitivity, node);

            // Method details are written only for a non-empty method name; a null Location becomes
            // an empty string, which matches the reader's default.
            if ((object)e.LoggingMethod != null && !String.IsNullOrEmpty(e.LoggingMethod.MethodName))
            {
                XmlHelper.AddAttribute("MethodName", e.LoggingMethod.MethodName, node);
                XmlHelper.AddAttribute("Location", e.LoggingMethod.Location ?? "", node);
            }
        }

        /// <summary>
        /// Deserialize from XML of Trust Resolution Server to produce ACCL-appropriate LogEventArgs
        /// </summary>
        /// <param name="reader"></param>
        /// <returns>LogEventArgs</returns>
        /// <remarks>
        /// reader must be positioned so the next node is readable.
        /// i.e. after xmlReader.Read() before you call this.
        /// leaves reader ready to read the next node
        /// </remarks>
        public static Log.LogEventArgs ToLogEventArgs(
            this XmlReader reader)
        {
            // This stays null unless MethodName is present and non-empty, which mirrors the
            // condition AddXml uses when writing, so events logged without a method round-trip
            // with LoggingMethod null.
            DALTALIX.Log.MethodLogged loggingMethod = null;
            string methodName = XmlHelper.ReadAttributeAsString(reader, "MethodName", null);
            if (!String.IsNullOrEmpty(methodName))
            {
                string methodLocation = XmlHelper.ReadAttributeAsString(reader, "Location", "");
                loggingMethod = new DALTALIX.Log.MethodLogged()
                {
                    MethodName = methodName,
                    Location = methodLocation
                };
            }
            // Each default here equals what AddXml omits, so missing attributes restore the
            // original unset values; exception details come back as three plain strings rather
            // than an Exception object, and the tag fields fall back to 0, 0, 1 and 3 when absent.
            Log.LogEventArgs e = new Log.LogEventArgs()
            {
                ThreadId = XmlHelper.ReadAttributeAsInt(reader, "ThreadId", Int32.MaxValue),
                QueueId = XmlHelper.ReadAttributeAsLong(reader, "ID", Int64.MinValue),
                Date = XmlHelper.ReadAttributeAsDate(reader, "Date", DateTime.MinValue),
                CommunicationEvent = XmlHelper.ReadAttributeAsBool(reader, "Communication", false),
                SystemEvent = XmlHelper.ReadAttributeAsBool(reader, "System", false),
                LogObjectName = XmlHelper.ReadAttributeAsString(reader, "Name", String.Empty),
                Message = XmlHelper.ReadAttributeAsString(reader, "Message", String.Empty),
                ExceptionType = XmlHelper.ReadAttributeAsString(reader, "ExceptionType", String.Empty),
                ExceptionMessage = XmlHelper.ReadAttributeAsString(reader, "ExceptionMessage", String.Empty),
                ExceptionStack = XmlHelper.ReadAttributeAsString(reader, "Stack", String.Empty),
                Category = (DALTALIX.Log.LogCat) XmlHelper.ReadAttributeAsTag(reader, Log.LogEventArgs.LogCatTagList, "Category", 0),
                Category2 = (DALTALIX.Log.LogCat) XmlHelper.ReadAttributeAsTag(reader, Log.LogEventArgs.LogCatTagList, "Category2", 0),
                Severity = (DALTALIX.Log.LogSeverity) XmlHelper.ReadAttributeAsTag(reader, Log.LogEventArgs.LogSeverityTagList, "Severity", 1),
                Sensitivity = (eSensitivity) XmlHelper.ReadAttributeAsTag(
                    reader,
                    Log.LogEventArgs.SensitivityTags, 
                    "Sensitivity", 
                    3),
                LoggingMethod = loggingMethod
            };
            return e;
         }
        #endregion

        #region Base32

        private static readonly char[] base32ReadableMap =  
        { 
            '2', '3', '4', '5', '6', '7', '8', '9', 
            'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'J', 'K', 'L', 'M', 'N', 
            'P', 'Q', 'R', 'S', 'T', 'U', 'V', 'W', 'X', 'Y', 'Z' 
        }; // 32 possible values

        /// <summary>
        /// The standard base-32 alphabet from RFC 4648: value 0 is 'A' and value 26 is '2'.
        /// </summary>
        private static readonly char[] base32Map = 
        {  
            'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J', 'K', 'L', 'M', 'N',  
            'O', 'P', 'Q', 'R', 'S', 'T', 'U', 'V', 'W', 'X', 'Y', 'Z', '2', '3', '4', '5', '6', '7' 
        }; // 32 possible values (A-Z, 2-7)

        /// <summary>
        /// The RFC 4648 extended-hex alphabet: digits 0-9 for values 0-9, then letters A-V for
        /// 10-31.
        /// </summary>
        private static readonly char[] base32HexMap =
        { 
            '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F', 
            'G', 'H', 'I', 'J', 'K', 'L', 'M', 'N', 'O', 'P', 'Q', 'R', 'S', 'T', 'U', 'V' 
        }; // 32 possible values

        #region base32readable stuff

        /// <summary>
        /// Converts the value of an array of 8-bit unsigned integers to its equivalent string representation that is encoded with base-32 digits.
        /// When encoding a byte array, this method handles the bytes in little endian order
        /// </summary>
        /// <param name="input"></param>
        /// <param name="maxLength">The maximum desired length of the resulting string - placed here for back-compatibility</param>
        /// <returns></returns>
        public static string ToBase32ReadableString(this byte[] input, int maxLength = 0)
        {
            // This uses little-endian packing, so its output differs from ToBase32String by bit
            // order as well as by alphabet.
            return ToBase32StringMapLittleEndian(input, base32ReadableMap, maxLength);
        }

        #endregion

        /// <summary>
        /// Base32 Conversions
        /// 
        /// Base32 (A-Z, 2-7)
        /// Total bytes:    5
        /// Total Chars:    8
        /// Unpadded:       No
        /// </summary>
        /// <param name="input"></param>
        /// <param name="maxLength"></param>
        /// <returns></returns>
        public static string ToBase32String(this byte[] input, int maxLength = 0)
        {
            // No '=' padding is appended; the result has one character per started 5-bit group,
            // e.g. 1 byte gives 2 characters.
            return ToBase32StringMapBigEndian(input, base32Map, maxLength);
        }
        public static string ToBase32HexString(this byte[] input, int maxLength = 0)
        {
            return ToBase32StringMapBigEndian(input, base32HexMap, maxLength);
        }
        
        /// <summary>
        /// A generalization of ToBase32StringMap to accommodate the Base32 Readable encoding, which 
        /// uses the Base32 algorithm but in Little Endian byte order
        /// </summary>
        /// <param name="input">The bytes</param>
        /// <param name="base32Map">The ordering of the alphabet</param>
        /// <param name="maxLength">The maximum string length</param>
        /// <returns></returns>
        public static string ToBase32StringMapLittleEndian(this byte[] input, char[] base32Map, int maxLength = 0)
        {
            // A null array yields an empty string rather than an exception; an empty array also
            // yields "" because maxChars is then 0.
            if (input == null)
                return ""; // better return a string
            if (base32Map == null)
                throw new ArgumentNullException("base32Map");
            if (base32Map.Length != 32)
                throw new ArgumentOutOfRangeException("base32Map is not 32 elements long");


            uint buffer = 0;
            int count = 0;
            int bytes = 0;
            // Example: 3 bytes are 24 bits, and (24 + 4) / 5 = 5 characters.
            int maxChars = (input.Length * 8 + 4) / 5; // 8 bits per byte, 5 bits per char, add 4 to round up

            // Zero or a negative value means no limit; a positive limit is clamped to maxChars and
            // truncates the output, dropping the remaining bits.
            if (maxLength <= 0)
            {
                maxLength = maxChars;
            }
            else
            {
                maxLength = Math.Min(maxChars, maxLength);
            }

            StringBuilder builder = new StringBuilder(maxLength);

            while (builder.Length < maxLength)
            {
                // concatenate bytes into buffer
                while (bytes < input.Length && count < 5)
                {
                    // Each new byte goes above the bits already waiting, so the lowest bits leave
                    // first; because count is below 5 before a load, the buffer never holds more
                    // than 12 bits.
                    uint index = input[bytes++];
                    buffer |= index << count;
                    count += 8;
                }

                // 5-bit mask for 32 possible values
                while (count >= 5 && builder.Length < maxLength)
                {
                    // The low 5 bits select the character, then shift out.
                    builder.Append(base32Map[buffer & 31]);
                    buffer >>= 5;
                    count -= 5;
                }

                // if we finished with a fractional 5-bit block, pad with zeros
                if (bytes == input.Length)
                {
                    // The 1 to 4 bits left over are emitted as one character whose upper bits are
                    // zero. Example: input {0x01} loads buffer 1 with count 8, emits map[1] and
                    // leaves count 3 with buffer 0, then this step appends map[0], giving 2
                    // characters.
                    if (count <= 0 || builder.Length >= maxLength)
                        break;
                    // mask low 5 bits
                    builder.Append(base32Map[buffer & 31]);
                    break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// A generalization of ToBase32StringMap to accommodate the Base32 Hex encoding, which 
        /// uses the Base32 algorithm but in Big Endian byte order
        /// </summary>
        /// <param name="input">The bytes</param>
        /// <param name="base32Map">The ordering of the alphabet</param>
        /// <param name="maxLength">The maximum string length</param>
        /// <returns></returns>
        public static string ToBase32StringMapBigEndian(this byte[] input, char[] base32Map, int maxLength = 0)
        {
            if (input == null)
                return "";
            if (base32Map == null)
                throw new ArgumentNullException("base32Map");
            if (base32Map.Length != 32)
                throw new ArgumentOutOfRangeException("base32Map is not 32 elements long");
            
            uint buffer = 0;
            int count = 0;
            int curbyte = 0;
            // This is the same length rule as the little-endian version, so both produce equally
            // long strings for the same input.
            int maxChars = (input.Length * 8 + 4) / 5; // 8 bits per byte, 5 bits per char, add 4 to round up
            if (maxLength <= 0)
            {
                maxLength = maxChars;
            }
            else
            {
                maxLength = Math.Min(maxChars, maxLength);
            }

            StringBuilder builder = new StringBuilder(maxLength);

            while (builder.Length < maxLength)
            {
                // encode bytes to 8-bit buffer (while space for more bytes)
                while (curbyte < input.Length && count < 5)
                {
                    uint index = input[curbyte++];
                    // Big-endian: a new byte goes below the waiting bits, so the oldest bits are
                    // the highest; at most 12 bits are ever held.
                    buffer = (buffer << 8) | index;
                    count += 8;
                }

                // 5-bit mask for 32 possible values
                while (count >= 5 && builder.Length < maxLength)
                {
                    // take the upper 5 bits
                    int shift = (count - 5);
                    // Only count bits remain in the buffer, so shifting right by count - 5 leaves
                    // a value below 32 and is a valid map index.
                    uint index = (buffer >> shift); // skip bits from the right
                    builder.Append(base32Map[index]);
                    // XOR clears exactly the 5 bits just emitted, because they are set in the
                    // buffer; count - 5 low bits remain.
                    buffer ^= (index << shift);    // delete (mask off) the skipped bits
                    count = shift;
                }

                // if we finished with a fractional 5-bit block, pad with zeros
                if (curbyte == input.Length)
                {
                    if (count <= 0 || builder.Length >= maxLength)
                        break;
                    // The remainder is shifted left to fill 5 bits, with zeros on the right.
                    // Example: {0xFF} emits index 31, leaves buffer 7 with count 3, then 7 << 2 =
                    // 28 gives index 28; with the standard map that is "74".
                    buffer <<= (5 - count);
                    builder.Append(base32Map[buffer]);
                    break;
                }
            }

            return builder.ToString();
        }

        #endregion

        #region BYTE[] ToString
        /// <summary>
        /// A call with no argument, input.ToString(), binds to object.ToString, because C# prefers
        /// instance methods over extensions; this method is reached only when a format is passed.
        /// </summary>
        public static string ToString(this byte[] input, string format = "x")
        {
            // Null or empty input returns "" for every format, even one that would otherwise raise
            // FormatException.
            if (input == null || input.Length == 0)
            {
                return "";
            }
            // shaveLen counts the trailing separator characters to drop from the end; innerLen is
            // the number of characters per byte and only sizes the builder.
            int shaveLen = 0;
            int innerLen = format.Length;

            int fixedBase = 0;
            switch (format)
            {
                #region shorthand formats
                // lower Hex
                case "x":
                    // BitConverter.ToString yields pairs such as "01-FF"; removing dashes and
                    // lowercasing gives "01ff".
                    return System.BitConverter.ToString(input).Replace("-", ""/*Nothing*/).ToLower();

                // upper Hex
                case "X":
                case "16":
                    return System.BitConverter.ToString(input).Replace("-", "");

                // decimal
                case "d":
                    // D03 pads each byte to three decimal digits, so {1, 255} becomes "001255".
                    format = "{0:D03}";
                    shaveLen = 0;
                    innerLen = 3;
                    break;
                // Each byte gets a trailing dot, so {1, 255} first gives "001.255.", and the final
                // shave leaves "001.255".
                case "d.":
                    format = "{0:D03}.";
                    shaveLen = 1;
                    innerLen = 4;
                    break;

                // *:* groups
                // lower Hex:Hex
                case "x:":
                    // Colons replace the dashes, e.g. "01:ff".
                    return System.BitConverter.ToString(input).Replace("-", ":").ToLower();

                // upper Hex:Hex
                case "X:":
                case "16:":
                    return System.BitConverter.ToString(input).Replace("-", ":");

                // dash - groups
              // lower Hex-Hex
                case "x-":
                    return System.BitConverter.ToString(input).ToLower();

                // upper Hex-Hex
                case "X-":
                case "16-":
                    return System.BitConverter.ToString(input);

                #endregion

                #region ENCODINGS

                // base 64
                case "64":
                    // Base64 uses the framework encoder with its standard '=' padding, unlike the
                    // base-32 forms here.
                    return System.Convert.ToBase64String(input);

                // base 32 readable
                case "32r":
                    // Passing maxLength 0 means the full-length encoding.
                    return ToBase32ReadableString(input, 0);
                // standard base 32
                case "32":
                    return ToBase32String(input, 0);
                // base32 hex
                case "32h":
                    return ToBase32HexString(input, 0);

                #endregion

                #region radix

                // base 2/binary
                case "2":
                    // Binary takes 8 digits per byte.
                    fixedBase = 2;
                    shaveLen = 0;
                    innerLen = 8;
                    break;

                // base 8/octal
                case "8":
                    // Octal takes 3 digits per byte, enough for 255 ("377"); innerLen 4 only
                    // affects capacity.
                    fixedBase = 8;
                    shaveLen = 0;
                    innerLen = 4;
                    break;

                #endregion

                default:
                    // Matching is exact and case-sensitive, so "D" or "x." lands here.
                    throw new FormatException(string.Format("Invalid format specifier : {0}", (format ?? "<null>")));
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder(input.Length * innerLen);
            foreach (byte b in input)
            {
                if (fixedBase == 0)
                {
                    // A fixedBase of zero marks the decimal formats, which go through the
                    // composite format string set above.
                    builder.AppendFormat(format, b);
                }
                else
                {
                    // Seven leading zeros cover the shortest digit string; keeping the last 8
                    // (binary) or 3 (octal) characters pads to a fixed width, e.g. 5 in binary:
                    // "101" becomes "00000101".
                    string foo = "0000000" + System.Convert.ToString(b, fixedBase);
                    int bits = ((fixedBase == 2) ? 8 : 3);
                    foo = foo.Substring(foo.Length - bits, bits);
                    builder.Append(foo);
                }
            }
            string result = builder.ToString();

            // shave off the separator, which caller didn't need and I don't want anyway
            if (shaveLen > 0)
                result = result.Remove(Math.Max(0, result.Length - shaveLen));

            return result;
        }
        #endregion

        #region STRING to Byte[]

        /// <summary>
        /// Decoding is case-sensitive: lowercase letters are not in the map and raise
        /// FormatException.
        /// </summary>
        public static byte[] FromBase32String(this string input) 
        {
            return FromBase32StringMap(input, base32Map); 
        }

        public static byte[] FromBase32HexString(this string input)
        {
            return FromBase32StringMap(input, base32HexMap);
        }

        #region base32readable stuff

        /// <summary>
        /// Converts the specified string, which encodes binary data as base-32 digits, to an equivalent 8-bit unsigned integer array.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static byte[] FromBase32ReadableString(this string input)
        {
            // Decodes with the readable alphabet; any character outside it raises FormatException.
            // Bits are unpacked in the same little-endian order that ToBase32ReadableString packs them.
            if (null == input)
                throw new System.NullReferenceException();
            input = input.Trim().Trim(new char[] { '=' });
            byte[] output = new byte[input.Length * 5 / 8];
            uint buffer = 0;
            int count = 0;
            int bytes = 0;
            foreach (char c in input)
            {
                int value = Array.IndexOf(base32ReadableMap, c);
                if (value < 0)
                    throw new FormatException("invalid character '" + c + "' in base 32 string");
                buffer |= (uint)value << count;
                count += 5;
                if (count >= 8)
                {
                    output[bytes++] = (byte)(buffer & 0xFF);
                    buffer >>= 8;
                    count -= 8;
                }
            }
            return output;
        }
        #endregion

        /// <summary>
        /// A generalization of FromBase32 to decode a base-32 string with the given alphabet
        /// </summary>
        /// <param name="input">The base-32 string</param>
        /// <param name="base32Map">The ordering of the alphabet</param>
        /// <returns></returns>
        public static byte[] FromBase32StringMap(this string input, char[] base32Map)
        {
            // Null input raises NullReferenceException rather than ArgumentNullException.
            if (null == input)
                throw new System.NullReferenceException();
            if (base32Map == null)
                throw new System.ArgumentNullException("base32Map");
            if (base32Map.Length != 32)
                throw new ArgumentOutOfRangeException("base32Map is not 32 elements long");

            // Whitespace and '=' are removed from both ends only; inner whitespace or '=' still
            // fails the character lookup.
            input = input.Trim().Trim(new char[] { '=' });

            // Each character carries 5 bits and the division floors, so an incomplete trailing
            // byte is dropped: "74" gives 10 bits, which is 1 byte.
            byte[] output = new byte[input.Length * 5 / 8];
            uint buffer = 0;
            int count = 0;
            int bytes = 0;

            foreach (char c in input)
            {
                // Lookup is a linear, case-sensitive search; the position in the map is the 5-bit
                // value.
                int value = Array.IndexOf(base32Map, c);
                if (value < 0)
                    throw new FormatException("invalid character '" + c + "' in base 32 string");

                // New bits are appended at the low end, so the first character supplies the
                // highest bits.
                buffer = (buffer << 5) | (uint) value;
                count += 5;

                if (count >= 8)
                {
                    if (bytes == output.Length)
                        Array.Resize(ref output, output.Length + 1);
                    // The top 8 of the count pending bits form the byte, and the cast discards
                    // older bits above them. Example "74": 31 then 28 make buffer 1020 with count
                    // 10, and 1020 >> 2 = 255.
                    output[bytes++] = (byte)(buffer >> (count - 8));
                    count -= 8;
                }
            }

            return output;
        }

        #endregion

    }
}
