/*
 * Implements password-based and RSA-based encryption, SHA-1 hashing, RSA signing,
 * challenge-response and license strings behind integer status returns, where 0 is success and
 * most failures return the static LastError set by the helper that failed. Password keys come from
 * an iterated SHA-1 derivation that seeds an AES keystream (FillBlock) and chained AES-CBC passes;
 * CompressAndEncryptBlock and DecryptAndDecompressBlock define the block format beneath the
 * buffer, file and public-key calls. RSA keys travel as hex text of hand-built DER, and private
 * keys are further wrapped under a fixed internal password. LastError, HashAlgTable and the
 * per-thread AES provider are shared static state.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Runtime;

using DALTALIX.Primitives;
using DALTALIX.Log;
using DALTALIX.Auth;

namespace DALTALIX.SecureImpl
{
    /// <summary>
    /// The class holds no instance fields: every field is static or const, so all instances share
    /// the same error status and hashing slot, and Init hands back this same object for both the
    /// ISecure and ISecureFile interfaces.
    /// </summary>
    public class Net : ISecure, ISecureFile, ISecureInit
    {
        /* Indicate the presence of the byte order mark at the start of a Unicode file or character array */
        public const char UNICODE_BOM = (char)0xFEFF;

        /// <summary>
        /// Written as the first four bytes of files built by EncryptBufferToFile; Decrypt reads
        /// them back with ReadUInt32, which is little-endian, and compares the result with
        /// DIAG_CRYPT_VERSION_1, so these bytes must be kept as the little-endian byte order of
        /// that value and both constants changed together.
        /// </summary>
        public static byte[] DIAG_CRYPT_VERSION_1_BYTES = { 0xca, 0xca, 0xac, 0xac };
        /// <summary>
        /// Leads the output of EncryptWithPublicKey; DecryptWithPrivateKey reads it back through
        /// the little-endian BytesToInt32 and compares it with RSA_CRYPT_VERSION_1, so these bytes
        /// and that constant must stay in step.
        /// </summary>
        public static byte[] RSA_CRYPT_VERSION_1_BYTES = { 0x31, 0xba, 0x1e, 0xf0 };

        public static UInt32 DIAG_CRYPT_VERSION_1 = 0xACACCACA;
        public static UInt32 RSA_CRYPT_VERSION_1 = 0xF01EBA31;

        /// <summary>
        /// Serves both as the password handed to PasswordToByteArrays by GeneratePassword and as
        /// the start of OldShortPassword, so changing it changes the registration bytes that
        /// protect every license and every default-password file.
        /// </summary>
        private static string OldDefaultPrefix = "C:\\";
        /// <summary>
        /// Delimits the license fields (separator, expiry, separator, name, separator) and is also
        /// part of OldShortPassword; GetLicenseData splits on it, so neither the expiry nor the
        /// name may contain it.
        /// </summary>
        private static string OldSeparator = ":ESS30:";
        /// <summary>
        /// Fixed password given to MakeKeyAndEncryptData and MakeKeyAndDecryptData to wrap the
        /// private-key file written by CreateRSAKeys and to unwrap private keys before signing or
        /// RSA decryption; the writer and every reader must use the same value.
        /// </summary>
        private static string InternalEncryptionPassword = "PASSWORD_PLACEHOLDER";
        /// <summary>
        /// Password input of MakeRegistrationByteArray; the bytes derived from it become the
        /// license password, so it must stay unchanged for already issued licenses to remain
        /// readable.
        /// </summary>
        private static string OldShortPassword = OldDefaultPrefix + OldSeparator + ".tmp";
        /// <summary>
        /// Symbol set for MakeReadableString2, which indexes it with the low 5 bits of its bit
        /// accumulator, so it must keep exactly 32 entries; changing their order changes every
        /// generated key and override key string.
        /// </summary>
        private static char[] Radix32Table = { '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'J', 'K', 'L', 'M', 'N', 'P', 'Q', 'R', 'S', 'T', 'U', 'V', 'W', 'X', 'Y', 'Z' };
        /*
                These salts are used for a Hash256() based key generation scheme in which the final hash is computed as A|B where:
                    A := first 16 bytes of SHA1(msg|Hash256Salt1)
                    B := first 16 bytes of SHA1(Hash256Salt2|msg)
         */
        private static byte[] Hash256Salt1 = new byte[SHA256_HASH_BYTES]; /* salt placeholder */
        /// <summary>
        /// Both salts are SHA256_HASH_BYTES long, and GetBufferHash256 and HashBuf256 copy exactly
        /// that many bytes from each, so their length must not shrink; Salt2 goes in front of the
        /// message while Salt1 goes after it.
        /// </summary>
        private static byte[] Hash256Salt2 = new byte[SHA256_HASH_BYTES]; /* salt placeholder */
        /// <summary>
        /// Single static slot holding the hasher between InitHash, UpdateHash and FinalizeHash;
        /// because every instance and thread shares it, only one incremental hash can be in
        /// progress at a time, and a second InitHash replaces the first.
        /// </summary>
        private static HashAlgorithm[] HashAlgTable = new HashAlgorithm[1];
        /// <summary>
        /// The only two HashType values InitHash accepts; any other value gives ERR_HASH_INIT with
        /// a zero handle.
        /// </summary>
        public const uint ZESM_HASHTYPE_MD5 = 0x8003;
        public const uint ZESM_HASHTYPE_SHA1 = 0x8004;

        /// <summary>
        /// Fixed salt passed to DeriveKeyFromPassword by GeneratePasswordBasedKey; every
        /// password-derived key in this class depends on it, so changing it makes all earlier
        /// cipher texts and licenses unreadable.
        /// </summary>
        private static byte[] EMSMSalt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER\0"); /* salt placeholder */

        /* DER encoded rsaEncryption algorithm identifier */
        private static byte[] OidSequence = { 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x01, 0x05, 0x00 };

        /// <summary>
        /// Size of a SHA-1 digest; DeriveKeyFromPassword takes at most this many key bytes per
        /// round, and the block and challenge code slice hashes by it.
        /// </summary>
        public const int SHA1_HASH_BYTES = 20;
        public const int SHA256_HASH_BYTES = 32;
        public const int AES_KEY_BYTES = 32;
        public const int AES128_KEY_BYTES = 16;
        public const int AES_BLOCK_BYTES = 16;
        /// <summary>
        /// DeriveKeyFromPassword rounds salt and password up to multiples of this and adds to them
        /// in 64-byte chunks; MakeRegistrationByteArray also uses it as its output length.
        /// </summary>
        public const int SHA1_BLOCK_BYTES = 64;
        /// <summary>
        /// Length in characters of keys from GenerateNewKey; MakeReadableString2 yields 5 bits per
        /// character, so 51 characters carry 255 bits, just under the 256 bits of the 32-byte array
        /// it encodes.
        /// </summary>
        public const int KEY_STRING_SIZE = 51;
        /// <summary>
        /// Size of the FillBlock keystream buffer; each refill encrypts the whole 1024 bytes in
        /// place (64 AES blocks), and CompressedFSize adds this amount as slack.
        /// </summary>
        private const int FILL_BLOCK_STORED_BUF_SIZE = 1024;
        public const int DIAG_FILE_CHUNK_SIZE = 0x80000;
        /// <summary>
        /// Largest wrapped-password length Decrypt accepts before it allocates and reads that
        /// field; a 2048-bit RSA block in hex needs 512.
        /// </summary>
        public const int DIAG_FILE_WRAPPED_KEY_SIZE = 4096;
        /// <summary>
        /// Authenticate reads this many 16-byte GUIDs from its 64-byte input block (4 × 16 = 64).
        /// </summary>
        private const int UUID_CNT = 4;
        /// <summary>
        /// Equals the challenge plain text length 16 × 2 + 1 that GenerateChallenge builds and
        /// ChallengeResponse checks.
        /// </summary>
        public const int CHALL_P_TEXT_SIZE = 33;

        /// <summary>
        /// Status codes returned by the public methods and stored in LastError; all share the high
        /// 16 bits 0xA00E, and callers compare against them, so the values must stay stable.
        /// </summary>
        private const int ERR_SECURE = unchecked((int)0xA00E0001);
        private const int ERR_INVALID_ARGUMENT = unchecked((int)0xA00E0002);
        private const int ERR_FILL_BLOCK = unchecked((int)0xA00E0003);
        private const int ERR_BAD_PADDING = unchecked((int)0xA00E0004);
        private const int ERR_BAD_HEX = unchecked((int)0xA00E0005);
        private const int ERR_HASH = unchecked((int)0xA00E0007);
        private const int ERR_KEY_FILE_MISSING = unchecked((int)0xA00E0008);
        private const int ERR_OPEN_FILE = unchecked((int)0xA00E0012);
        private const int ERR_WRITE = unchecked((int)0xA00E0013);
        private const int ERR_READ = unchecked((int)0xA00E0014);
        private const int ERR_ENCRYPT = unchecked((int)0xA00E0104);
        private const int ERR_DECRYPT = unchecked((int)0xA00E0105);
        private const int ERR_SIGN = unchecked((int)0xA00E0106);
        private const int ERR_INVALID_SIGNATURE = unchecked((int)0xA00E0107);
        private const int ERR_BAD_SEPARATOR = unchecked((int)0xA00E0108);
        private const int ERR_CIPHER_INIT = unchecked((int)0xA00E010C);
        private const int ERR_FILE_WRITE = unchecked((int)0xA00E010D);
        private const int ERR_RSA_ENCRYPT = unchecked((int)0xA00E010E);
        private const int ERR_RSA_DECRYPT = unchecked((int)0xA00E010F);
        private const int ERR_FILE_READ = unchecked((int)0xA00E0111);
        private const int ERR_BAD_VERSION = unchecked((int)0xA00E0112);
        private const int ERR_BAD_FORMAT = unchecked((int)0xA00E0113);
        private const int ERR_COMPRESS = unchecked((int)0xA00E0115);
        private const int ERR_DECOMPRESS = unchecked((int)0xA00E0116);
        private const int ERR_HASH_INIT = unchecked((int)0xA00E0120);
        private const int ERR_PUBLIC_KEY_FORMAT = unchecked((int)0xA00E0130);
        private const int ERR_PRIVATE_KEY_FORMAT = unchecked((int)0xA00E0131);

        /// <summary>
        /// Static status shared by all instances and threads: helpers set it before returning null
        /// or false, and the public wrappers return it, so its value is only meaningful right after
        /// a helper reports failure.
        /// </summary>
        private static int LastError { get; set; }

        /// <summary>
        /// Widens each byte to one char, the inverse of GetLowBytesFromUnicodeString for chars
        /// below 256; used to turn the Public_Key resource bytes into the hex key string.
        /// </summary>
        private static string MakeUnicodeStringFromLowBytes(byte[] Bytes)
        {
            string Result = "";
            for (int i = 0; i < Bytes.Length; i++)
            {
                Result += ((char)Bytes[i]).ToString();
            }
            return Result;
        }

        /// <summary>
        /// Reads little-endian UTF-16 code units from Offset on, so the byte count after Offset
        /// must be even. With SuppressTrailingNul a NUL is dropped only when it is the final pair,
        /// so embedded NULs remain; e.g. bytes 41 00 00 00 give "A". A null array gives an empty
        /// string.
        /// </summary>
        private static string MakeUnicodeStringFromBytePairs(byte[] Bytes, int Offset, bool SuppressTrailingNul)
        {
            string Result = "";
            if (Bytes != null)
            {
                for (int i = Offset; i < Bytes.Length; i += 2)
                {
                    char Chr = (char)(Bytes[i] | (Bytes[i + 1] << 8));
                    if (!SuppressTrailingNul || Chr != '\0' || i < Bytes.Length - 2)
                        Result += Chr.ToString();
                }
            }
            return Result;
        }

        /// <summary>
        /// Keeps only the low byte of each char, so it is lossless only for chars up to U+00FF; it
        /// turns hex key and challenge strings into the byte form that Hex8ToBinary and the RSA
        /// routines parse.
        /// </summary>
        private static byte[] GetLowBytesFromUnicodeString(string S)
        {
            byte[] Bytes = new byte[S.Length];
            for (int i = 0; i < S.Length; i++)
            {
                Bytes[i] = (byte)(S[i] & 0xFF);
            }
            return Bytes;
        }

        /// <summary>
        /// Encodes as little-endian UTF-16; with AddBOM it first writes FF FE, which Read looks
        /// for. A null string gives an empty array, or just the mark, never null; e.g. "A" with
        /// AddBOM gives FF FE 41 00.
        /// </summary>
        private static byte[] GetUnicodeBytePairs(string S, bool AddBOM)
        {
            int Start = AddBOM ? 2 : 0;
            int Len = (S ?? "").Length;
            byte[] Bytes = new byte[Len * 2 + Start];
            if (AddBOM)
            {
                Bytes[0] = 0xff;
                Bytes[1] = 0xfe;
            }
            if (S != null)
            {
                for (int i = 0; i < Len; i++)
                {
                    Bytes[Start + i * 2] = (byte)(S[i] & 0xFF);
                    Bytes[Start + i * 2 + 1] = (byte)(S[i] >> 8);
                }
            }
            return Bytes;
        }

        /// <summary>
        /// Feeds input bytes least-significant bit first into a bit accumulator and maps each 5-bit
        /// group through Radix32Table until exactly Len characters exist; once the input runs out
        /// the remaining characters come from leftover and then zero bits. Example: a first byte
        /// 0x25 (00100101) yields index 5 from its bits 0–4 first.
        /// </summary>
        private static string MakeReadableString2(byte[] Bin, int Len)
        {
            uint Bits = 0;
            int BitCount = 0;
            string Result = "";
            int Pos = 0;
            while (Result.Length < Len)
            {
                // A new byte is loaded only when fewer than 5 bits are buffered, so the
                // accumulator never holds more than 12 live bits.
                if (Pos < Bin.Length && BitCount < 5)
                {
                    uint Next = Bin[Pos++];
                    Bits |= Next << BitCount;
                    BitCount += 8;
                }
                Result += Radix32Table[(int)(Bits & 0x1f)].ToString();
                Bits >>= 5;
                if (BitCount > 5)
                    BitCount -= 5;
                // A second group is emitted in the same pass when at least 5 bits remain and at
                // least two characters are still wanted, so whole buffered groups are used before
                // the next byte is loaded.
                if (BitCount >= 5 && Result.Length < Len - 1)
                {
                    Result += Radix32Table[(int)(Bits & 0x1f)].ToString();
                    Bits >>= 5;
                    if (BitCount > 5)
                        BitCount -= 5;
                    else
                        BitCount = 0;
                }
            }
            return Result;
        }

        /// <summary>
        /// Uppercase hex, two characters per byte, high nibble first; e.g. 0x3A gives "3A". Used
        /// for RSA cipher text in challenges and wrapped passwords.
        /// </summary>
        private static string BinaryToHex(byte[] Binary)
        {
            string Result = "";
            for (int i = 0; i < Binary.Length; i++)
            {
                uint High = (uint)Binary[i] >> 4;
                uint Low = Binary[i] & 0xFu;
                Result += ((char)(High < 10 ? High + '0' : High + 'A' - 10)).ToString();
                Result += ((char)(Low < 10 ? Low + '0' : Low + 'A' - 10)).ToString();
            }
            return Result;
        }

        /// <summary>
        /// Same encoding as BinaryToHex, but as ASCII bytes: the form written to key and signature
        /// files and read back by Hex8ToBinary.
        /// </summary>
        private static byte[] BinaryToHex8(byte[] Binary)
        {
            byte[] Result = new byte[Binary.Length * 2];
            for (int i = 0; i < Binary.Length; i++)
            {
                uint High = (uint)Binary[i] >> 4;
                uint Low = Binary[i] & 0xFu;
                Result[i * 2] = (byte)(High < 10 ? High + '0' : High + 'A' - 10);
                Result[i * 2 + 1] = (byte)(Low < 10 ? Low + '0' : Low + 'A' - 10);
            }
            return Result;
        }

        /// <summary>
        /// Accepts 0-9, A-F and a-f: values outside '0'..'f' fail at once, values from 0x60 up are
        /// folded to upper case by subtracting 0x20, then digits and A–F are mapped. Example: 'c'
        /// (0x63) becomes 'C' (0x43) and gives 12; ':' or 'G' clears Valid and returns 0.
        /// </summary>
        private static uint HexDigitValue(uint Value, out bool Valid)
        {
            Valid = true;
            if (Value < '0' || Value > 'f')
            {
                Valid = false;
                return 0;
            }
            if (Value >= 0x60)
                Value -= 0x20;
            if (Value <= '9')
                return Value - '0';
            if (Value < 'A' || Value > 'F')
            {
                Valid = false;
                return 0;
            }
            return Value - ('A' - 10);
        }

        /// <summary>
        /// Decodes pairs of hex characters, so the string length is expected to be even; a NUL
        /// character ends decoding early and returns the array as filled so far, and a bad digit
        /// returns null with ERR_BAD_HEX.
        /// </summary>
        private static byte[] HexToBinary(string Hex)
        {
            byte[] Binary = new byte[Hex.Length / 2];
            uint[] Nibbles = new uint[2];
            for (int i = 0; i < Hex.Length; i += 2)
            {
                for (int j = 0; j < 2; j++)
                {
                    uint Value = Hex[i + j];
                    if (Value == 0)
                        return Binary;
                    bool Valid;
                    Nibbles[j] = HexDigitValue(Value, out Valid);
                    if (!Valid)
                    {
                        LastError = ERR_BAD_HEX;
                        return null;
                    }
                }
                Binary[i / 2] = (byte)((Nibbles[0] << 4) | Nibbles[1]);
            }
            return Binary;
        }

        /// <summary>
        /// Byte-array twin of HexToBinary used for hex key, signature and cipher text files; the
        /// output is half the input length, and a zero byte ends decoding with the later output
        /// bytes left unset.
        /// </summary>
        private static byte[] Hex8ToBinary(byte[] Hex)
        {
            byte[] Binary = new byte[Hex.Length / 2];
            uint[] Nibbles = new uint[2];
            for (int i = 0; i < Hex.Length; i += 2)
            {
                for (int j = 0; j < 2; j++)
                {
                    uint Value = Hex[i + j];
                    if (Value == 0)
                        return Binary;
                    bool Valid;
                    Nibbles[j] = HexDigitValue(Value, out Valid);
                    if (!Valid)
                    {
                        LastError = ERR_BAD_HEX;
                        return null;
                    }
                }
                Binary[i / 2] = (byte)((Nibbles[0] << 4) | Nibbles[1]);
            }
            return Binary;
        }

        /// <summary>
        /// Maps '0'–'9' to 0–9 and letters from 'A' (10), in either case, upward; any other
        /// character quietly becomes 0 rather than failing, e.g. 'K' gives 20 and '-' gives 0.
        /// </summary>
        private static uint Binary5Bits(char Chr)
        {
            if (Chr >= '0' && Chr <= '9')
                return (uint)(Chr - '0');
            if (Chr >= 'A' && Chr <= 'W')
                return (uint)(Chr - 'A' + 10);
            if (Chr >= 'a' && Chr <= 'w')
                return (uint)(Chr - 'a' + 10);
            return 0;
        }

        /// <summary>
        /// Inverse of MakeReadableString: shifts 5-bit groups in most-significant first and emits a
        /// byte each time 8 or more bits are buffered; the output length is Src.Length * 5 / 8
        /// rounded down, e.g. 8 characters give 40 bits and 5 bytes.
        /// </summary>
        private static byte[] ReadableStringToBinary(string Src)
        {
            uint Bits = 0;
            uint BitCount = 0;
            int SrcPos = 0;
            byte[] Result = new byte[Src.Length * 5 / 8];
            int Pos = 0;
            while (Pos < Result.Length)
            {
                while (BitCount < 8 && SrcPos < Src.Length)
                {
                    uint Value = Binary5Bits(Src[SrcPos++]);
                    Bits <<= 5;
                    Bits |= Value;
                    BitCount += 5;
                }
                // Exactly 8 bits buffered: the byte is the low 8 bits of the accumulator.
                if (BitCount == 8)
                {
                    Result[Pos] = (byte)(Bits & 0xff);
                    BitCount -= 8;
                }
                else if (BitCount > 8)
                {
                    // More than 8 bits buffered: take the top 8 and keep the lowest BitCount - 8
                    // for the next byte; e.g. 10 buffered bits shift right by 2.
                    Result[Pos] = (byte)((Bits >> ((int)BitCount - 8)) & 0xff);
                    BitCount -= 8;
                }
                else
                {
                    // The source ran out with fewer than 8 bits: the remaining low bits become the
                    // final byte.
                    Result[Pos] = (byte)(Bits & (0xffu >> (8 - (int)BitCount)));
                    BitCount = 0;
                }
                Pos++;
            }
            return Result;
        }

        /// <summary>
        /// Little-endian, matching BytesToInt32 and BinaryWriter; used for length fields in the RSA
        /// envelope and stream files, e.g. 300 gives 2C 01 00 00.
        /// </summary>
        private static byte[] Int32ToBytes(int Value)
        {
            return new byte[] { (byte)(Value & 0xff), (byte)((Value >> 8) & 0xff), (byte)((Value >> 16) & 0xff), (byte)((Value >> 24) & 0xff) };
        }

        /// <summary>
        /// Little-endian read of the 4 bytes at Offset; the caller must make sure Offset + 3 lies
        /// inside the array.
        /// </summary>
        private static int BytesToInt32(byte[] Bytes, int Offset)
        {
            return (Bytes[Offset + 3] << 24) | (Bytes[Offset + 2] << 16) | (Bytes[Offset + 1] << 8) | Bytes[Offset];
        }

        /// <summary>
        /// Equal only when lengths and every byte match; stops at the first difference.
        /// </summary>
        private static bool CompareBytes(byte[] Array1, byte[] Array2)
        {
            if (Array1.Length != Array2.Length)
                return false;
            for (int i = 0; i < Array1.Length; i++)
            {
                if (Array1[i] != Array2[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Compares Len bytes at two offsets, which may lie in the same array; ChallengeResponse
        /// uses it to check that both 16-byte nonce copies agree.
        /// </summary>
        private static bool CompareBytes(byte[] Array1, int Offset1, byte[] Array2, int Offset2, int Len)
        {
            for (int i = 0; i < Len; i++)
            {
                if (Array1[Offset1 + i] != Array2[Offset2 + i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// SHA-1 of the whole buffer (20 bytes); returns 0, or the status HashBuf left in LastError
        /// with Hash null.
        /// </summary>
        public int GetBufferHash(byte[] Buffer, out byte[] Hash)
        {
            Hash = HashBuf(Buffer, 0, Buffer.Length);
            if (Hash == null)
            {
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "GetBufferHash, full buffer, hash computation failed");
                return LastError;
            }
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// Same as above over Len bytes starting at Offset; an out-of-range slice fails inside
        /// HashBuf and returns ERR_HASH.
        /// </summary>
        public int GetBufferHash(byte[] Buffer, int Offset, int Len, out byte[] Hash)
        {
            Hash = HashBuf(Buffer, Offset, Len);
            if (Hash == null)
            {
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "GetBufferHash, with offset: hash computation failed");
                return LastError;
            }
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// Builds a 32-byte value from two salted SHA-1 digests, keeping the first 16 bytes of
        /// each, so it is not SHA-256; it must give the same result as HashBuf256 for the same
        /// input.
        /// </summary>
        public int GetBufferHash256(byte[] Buffer, out byte[] Hash)
        {
            Hash = null;
            try
            {
                // One buffer of input length + 32 serves both layouts: first message then Salt1,
                // then Salt2 then message, and the second layout overwrites every byte of the
                // first.
                byte[] data = new byte[Buffer.Length + SHA256_HASH_BYTES];
                Array.Copy(Buffer, 0, data, 0, Buffer.Length);
                Array.Copy(Hash256Salt1, 0, data, Buffer.Length, SHA256_HASH_BYTES);
                byte[] Hash1 = new byte[SHA1_HASH_BYTES];
                int Status = GetBufferHash(data, out Hash1);
                if (Status != 0)
                    return Status;
                Array.Copy(Hash256Salt2, 0, data, 0, SHA256_HASH_BYTES);
                Array.Copy(Buffer, 0, data, SHA256_HASH_BYTES, Buffer.Length);
                byte[] Hash2 = new byte[SHA1_HASH_BYTES];
                Status = GetBufferHash(data, out Hash2);
                if (Status != 0)
                    return Status;
                // Bytes 0–15 come from the hash with the salt appended, bytes 16–31 from the hash
                // with the salt prepended.
                Hash = new byte[SHA256_HASH_BYTES];
                Array.Copy(Hash1, 0, Hash, 0, SHA256_HASH_BYTES / 2);
                Array.Copy(Hash2, 0, Hash, SHA256_HASH_BYTES / 2, SHA256_HASH_BYTES / 2);
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, e, "GetBufferHash256: memory copy failed - ");
                return ERR_HASH;
            }
            return 0;
        }
        /// <summary>
        /// Starts an incremental MD5 or SHA-1 hash in the static HashAlgTable slot and returns
        /// Handle 1 as its token; Context is set to zero and ignored by UpdateHash and
        /// FinalizeHash.
        /// </summary>
        public int InitHash(uint HashType, out IntPtr Handle, out IntPtr Context)
        {
            Context = new IntPtr();
            try
            {
                if (HashType == ZESM_HASHTYPE_MD5)
                {
                    MD5CryptoServiceProvider md5csp = new MD5CryptoServiceProvider();
                    HashAlgTable[0] = md5csp;
                    Handle = (IntPtr)1;
                } else if (HashType == ZESM_HASHTYPE_SHA1)
                {
                    SHA1CryptoServiceProvider sha1csp = new SHA1CryptoServiceProvider();
                    HashAlgTable[0] = sha1csp;
                    Handle = (IntPtr)1;
                } else
                {
                    HashAlgTable[0] = null;
                    Handle = IntPtr.Zero;
                    Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "InitHash: unrecognized hash type");
                    // Thrown only to reach the catch below, which clears the slot and turns it
                    // into ERR_HASH_INIT, so the caller gets a status rather than an exception.
                    throw new ArgumentException("unrecognized hash type");
                }
            }
            catch (Exception e)
            {
                HashAlgTable[0] = null;
                Handle = IntPtr.Zero;
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, e, "InitHash: failed to get hash provider - ");
                return ERR_HASH_INIT;
            }
            return 0;
        }
        /// <summary>
        /// Feeds Data into the hasher started by InitHash; a handle other than 1, or a slot already
        /// cleared by FinalizeHash, throws InvalidOperationException instead of returning a status.
        /// </summary>
        public int UpdateHash(IntPtr Handle, IntPtr Context, byte[] Data)
        {
            if ((int)Handle != 1 || HashAlgTable[0] == null)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "UpdateHash: InitHash not called");
                throw new InvalidOperationException("InitHash not called");
            }
            HashAlgorithm Hasher = HashAlgTable[0];
            try
            {
                // A null output buffer makes TransformBlock only add Data to the running hash
                // state.
                Hasher.TransformBlock(Data, 0, Data.Length, null, 0);
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "UpdateHash: update failed - ");
                return ERR_HASH;
            }
            return 0;
        }
        /// <summary>
        /// Ends the hash with an empty final block and returns its digest (16 bytes for MD5, 20 for
        /// SHA-1); the slot is cleared before finishing, so any further Update or Finalize throws
        /// until InitHash runs again, even when finishing fails.
        /// </summary>
        public int FinalizeHash(IntPtr Handle, IntPtr Context, out byte[] Hash)
        {
            if ((int)Handle != 1 || HashAlgTable[0] == null)
            {
                Hash = null;
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "FinalizeHash: InitHash not called");
                throw new InvalidOperationException("InitHash not called");
            }
            HashAlgorithm Hasher = HashAlgTable[0];
            HashAlgTable[0] = null;
            try
            {
                Hash = new byte[Hasher.HashSize];
                Hasher.TransformFinalBlock(new byte[0], 0, 0);
                Hash = Hasher.Hash;
                Hasher.Clear();
            }
            catch (Exception e)
            {
                Hash = null;
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "FinalizeHash: hash failed - ");
                return ERR_HASH;
            }
            return 0;
        }

        /// <summary>
        /// One-shot SHA-1 over Len bytes from Offset, giving 20 bytes; any exception, including a
        /// range that runs past the array, is logged, stored as ERR_HASH and turned into null.
        /// Almost every derivation and integrity check in this class goes through it.
        /// </summary>
        private static byte[] HashBuf(byte[] Buff, int Offset, int Len)
        {
            try
            {
                byte[] Hash = null;
                using (SHA1CryptoServiceProvider Sha = new SHA1CryptoServiceProvider())
                {
                    Hash = Sha.ComputeHash(Buff, Offset, Len);
                }
                return Hash;
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "HashBuf: generation failed - ");
                LastError = ERR_HASH;
                return null;
            }
        }

        /// <summary>
        /// Static twin of GetBufferHash256 that returns the 32-byte salted double SHA-1 directly,
        /// or null with LastError from HashBuf.
        /// </summary>
        private static byte[] HashBuf256(byte[] Buffer)
        {
            byte[] data = new byte[Buffer.Length + SHA256_HASH_BYTES];
            Array.Copy(Buffer, data, Buffer.Length);
            Array.Copy(Hash256Salt1, 0, data, Buffer.Length, SHA256_HASH_BYTES);
            byte[] Hash1 = HashBuf(data, 0, data.Length);
            if (Hash1 == null)
                return null;
            Array.Copy(Hash256Salt2, 0, data, 0, SHA256_HASH_BYTES);
            Array.Copy(Buffer, 0, data, SHA256_HASH_BYTES, Buffer.Length);
            byte[] Hash2 = HashBuf(data, 0, data.Length);
            if (Hash2 == null)
                return null;
            byte[] Hash = new byte[SHA256_HASH_BYTES];
            Array.Copy(Hash1, Hash, SHA256_HASH_BYTES/2);
            Array.Copy(Hash2, 0, Hash, SHA256_HASH_BYTES/2, SHA256_HASH_BYTES/2);
            return Hash;
        }
        /// <summary>
        /// Gives a 16-byte password key from the iterated derivation and a 20-byte check value:
        /// SHA-1 over the 32-byte HashBuf256 of the UTF-16 password followed by that key. A failure
        /// leaves both outputs null.
        /// </summary>
        public int DeriveKeyAndHash(string Password, out byte[] Key, out byte[] Hash)
        {
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, "Begin DeriveKeyAndHash(...).");
            Key = GeneratePasswordBasedKey(Password, AES128_KEY_BYTES);
            if (Key == null)
            {
                Hash = null;
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "DeriveKeyAndHash: GeneratePasswordBasedKey failed with status = 0x{0:X08}", LastError);
                return LastError;
            }

            try
            {
                byte[] PwHash = HashBuf256(GetUnicodeBytePairs(Password, false));
                if (PwHash == null)
                {
                    Hash = null;
                    Service.Log.Write(LogSeverity.Error, LogCat.Secure, "DeriveKeyAndHash: hash computation failed");
                    return LastError;
                }
                // 48-byte digest input: bytes 0–31 the salted password hash, bytes 32–47 the
                // derived key.
                byte[] MsgDgst = new byte[AES_KEY_BYTES + AES128_KEY_BYTES];
                Array.Copy(PwHash, MsgDgst, AES_KEY_BYTES);
                Array.Copy(Key, 0, MsgDgst, AES_KEY_BYTES, AES128_KEY_BYTES);
                Hash = HashBuf(MsgDgst, 0, MsgDgst.Length);
                if (Hash == null)
                {
                    Hash = null;
                    Service.Log.Write(LogSeverity.Error, LogCat.Secure, "DeriveKeyAndHash: hash failed");
                    return LastError;
                }
            }
            catch (Exception e)
            {
                Hash = null;
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "DeriveKeyAndHash: hash failed - ");
                return ERR_HASH;
            }
            Service.Log.WriteBuffer(LogSeverity.Verbose, LogCat.Crypto, eSensitivity.Verbose, Key, "End DeriveKeyAndHash. {0}", "Key =");
            Service.Log.WriteBuffer(LogSeverity.Verbose, LogCat.Crypto, eSensitivity.Verbose, Hash, "                     Hash =", Hash);
            return 0;
        }

        /// <summary>
        /// Example: 70 with base 64 gives 70 % 64 = 6 and returns 70 + 58 = 128; exact multiples
        /// and 0 come back unchanged, and Base must be nonzero.
        /// </summary>
        private static int RoundUpToMultipleOf(int Value, int Base)
        {
            int Temp = Value % Base;
            if (Temp == 0)
                return Value;
            else
                return Value + (Base - Temp);
        }

        /* Get 256-bit AES key from kernel CSRNG */
        private static byte[] GenerateAES256Key()
        {
            try
            {
                // Returns null with ERR_SECURE if the provider throws; EncryptWithPublicKey uses
                // the result as the one-time data key that RSA then wraps.
                RNGCryptoServiceProvider KeyGen = new RNGCryptoServiceProvider();
                byte[] NewKey = new byte[AES_KEY_BYTES];
                KeyGen.GetBytes(NewKey);
                return NewKey;
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "GenerateAZES256Key: generation failed - ");
                LastError = ERR_SECURE;
                return null;
            }
        }

        /// <summary>
        /// Iterated SHA-1 derivation: a 64-byte block of Purpose bytes, then salt and password each
        /// repeated to a multiple of 64 bytes, is hashed Iterations times; each round yields up to
        /// 20 key bytes and then adds (hash repeated to 64 bytes, plus 1) to every 64-byte salt and
        /// password block so the next round differs. An empty salt or password rounds to zero bytes
        /// and is simply left out.
        /// </summary>
        private static byte[] DeriveKeyFromPassword(int KeyLen, byte Purpose, byte[] Password, byte[] Salt, int Iterations)
        {
            /* Round salt and password up to next multiple of SHA1_BLOCK_BYTES */
            int RndSalty = RoundUpToMultipleOf(Salt.Length, SHA1_BLOCK_BYTES);
            // HashArray layout: bytes 0–63 Purpose, then RndSalty salt bytes, then RndPasswd
            // password bytes; RIpos is where the per-round addition starts and RIAPpos the
            // salt-plus-password length it covers. Example: a 34-byte password rounds to 64.
            int RndPasswd = RoundUpToMultipleOf(Password.Length, SHA1_BLOCK_BYTES);
            int RIAPpos = RndSalty + RndPasswd;
            byte[] HashArray = new byte[SHA1_BLOCK_BYTES + RndSalty + RndPasswd];
            int Spos = SHA1_BLOCK_BYTES;
            int Ppos = SHA1_BLOCK_BYTES + RndSalty;
            int RIpos = Spos;
            int i;

            for (i = 0; i < SHA1_BLOCK_BYTES; i++)
            {
                HashArray[i] = Purpose;
            }

            for (i = 0; i < RndSalty; i++)
            {
                // Repeating the salt cyclically fills the rounded length, e.g. a 20-byte salt in a
                // 64-byte area repeats three times and then once more partly.
                HashArray[Spos + i] = Salt[i % Salt.Length];
            }

            for (i = 0; i < RndPasswd; i++)
            {
                HashArray[Ppos + i] = Password[i % Password.Length];
            }

            byte[] PrevBytes = new byte[SHA1_BLOCK_BYTES];

            int LastDerivedPos = 0;
            byte[] Key = new byte[KeyLen];

            while (KeyLen > 0)
            {
                // The first hash of each round covers the whole array, so the additions made at
                // the end of the previous round change this round's output.
                byte[] Hash = HashBuf(HashArray, 0, HashArray.Length);
                if (Hash == null)
                    return null;
                // The other Iterations - 1 passes rehash only the 20-byte digest; with the 1000
                // iterations used here that is 999 rehashes per round.
                for (i = 1; i < Iterations; i++)
                {
                    /* Calculate the iterated SHA1 without the concatenated elements */
                    Hash = HashBuf(Hash, 0, SHA1_HASH_BYTES);
                    if (Hash == null)
                        return null;
                }

                /* Replicate the hash to a full block, add one, and add it to each block of salt and password */
                for (i = 0; i < SHA1_BLOCK_BYTES; i++)
                    PrevBytes[i] = Hash[i % SHA1_HASH_BYTES];

                // PrevBytes is wrapped without copying, so the ++ below increments PrevBytes
                // itself as a 64-byte big-endian number.
                UnsignedVariablePrecisionInteger Ivalue = new UnsignedVariablePrecisionInteger(PrevBytes);
                Ivalue++;

                for (i = 0; i < RIAPpos; i += SHA1_BLOCK_BYTES)
                {
                    // Each 64-byte block is read as a big-endian integer, added to Ivalue modulo
                    // 2^512 (the carry out of the top byte is dropped) and written back in place.
                    UnsignedVariablePrecisionInteger Result = new UnsignedVariablePrecisionInteger(HashArray, RIpos + i, SHA1_BLOCK_BYTES) + Ivalue;
                    Result.Encode(HashArray, RIpos + i);
                }

                /* Take at most one hash worth of key bytes per round */
                int NumDerivedKeyBytes = KeyLen;
                if (NumDerivedKeyBytes > SHA1_HASH_BYTES)
                    NumDerivedKeyBytes = SHA1_HASH_BYTES;

                // Example: KeyLen 48 takes 20, 20 and then 8 bytes over three rounds, and KeyLen
                // 16 needs a single round.
                Array.Copy(Hash, 0, Key, LastDerivedPos, NumDerivedKeyBytes);
                LastDerivedPos += NumDerivedKeyBytes;
                KeyLen -= NumDerivedKeyBytes;
            }

            return Key;
        }
        /// <summary>
        /// Derives 48 bytes from the password, a 32-byte AES key followed by a 16-byte IV as
        /// FillBlock reads them, and marks the block NewKey so the first FillBlock keys its
        /// generator from it; if derivation fails NewKey stays false and the data stays null.
        /// </summary>
        private static KeyAndDataBlock GenerateKeyAndDataBlock(string Password)
        {
            KeyAndDataBlock Block = new KeyAndDataBlock();
            byte[] Key = GeneratePasswordBasedKey(Password, AES_KEY_BYTES + AES128_KEY_BYTES);
            if (Key == null)
            {
                Block.NewKey = false;
            }
            else
            {
                Block.NewKey = true;
                Block.KeyAndDataBlockData = Key;
            }
            return Block;
        }
        /// <summary>
        /// Produces two 32-byte arrays from a password by XORing FillBlock keystream into them and
        /// AES-256-CBC encrypting each with the other as key and its first 16 bytes as IV; 37 to 73
        /// further rounds follow. With RandomAlgorithm the keystream is re-seeded from the RNG
        /// midway, making the output random; without it the output depends only on the password.
        /// Any failure returns false and may leave partly filled arrays.
        /// </summary>
        private static bool PasswordToByteArrays(string Password, bool RandomAlgorithm, out byte[] Array1, out byte[] Array2)
        {
            KeyAndDataBlock Key = GenerateKeyAndDataBlock(Password);
            if (!Key.NewKey)
            {
                Array1 = null;
                Array2 = null;
                return false;
            }
            
            // Both arrays start zeroed, so after the first FillBlock calls they hold only
            // keystream-derived bytes.
            Array1 = new byte[2 * AES128_KEY_BYTES];
            Array2 = new byte[2 * AES128_KEY_BYTES];

            // One generator serves every FillBlock call below, so their order decides which
            // keystream bytes land where; reordering or inserting any call changes every derived
            // result, including license keys.
            FillBlockParams FillBlock_Params = InitializeFillBlock();
            // Fills Array1 bytes 16–31, then all of Array2, then Array1 bytes 0–15.
            if (!FillBlock(ref FillBlock_Params, ref Key, ref Array1, AES128_KEY_BYTES, 16))
                return false;
            if (!FillBlock(ref FillBlock_Params, ref Key, ref Array2, 0, 16 * 2))
                return false;
            if (!FillBlock(ref FillBlock_Params, ref Key, ref Array1, 0, AES128_KEY_BYTES))
                return false;

            using (AesProvider Provider = AesProvider.GetAesProvider())
            {
                // Array2 is the AES key and Array1's first 16 bytes the IV; the 32 bytes of Array2
                // are encrypted and replace Array1.
                using (ICryptoTransform Encryptor = SetAES256CBCKeyAndIV(Provider.Aes, false, Array2, 0, Array1, 0))
                {
                    if (Encryptor == null)
                        return false;
                    Array1 = EncryptWithAES256CBC(Encryptor, Array2, AES128_KEY_BYTES * 2);
                    if (Array1 == null)
                        return false;
                }

                // Re-keying FillBlock from random bytes makes all later keystream, and therefore
                // GeneratePassword's output, unpredictable rather than password-determined.
                if (RandomAlgorithm)
                {
                    Key = RandomizeKeyAndDataBlock();
                    if (!Key.NewKey)
                        return false;
                    if (!FillBlock(ref FillBlock_Params, ref Key, ref Array2, 0, AES128_KEY_BYTES))
                        return false;
                    if (!FillBlock(ref FillBlock_Params, ref Key, ref Array1, 0, AES128_KEY_BYTES * 2))
                        return false;
                    if (!FillBlock(ref FillBlock_Params, ref Key, ref Array2, AES128_KEY_BYTES, AES128_KEY_BYTES))
                        return false;
                }

                // Roles swap: Array1 is now the key, Array2's first 16 bytes the IV, and Array2 is
                // replaced by the cipher text of Array1.
                using (ICryptoTransform Encryptor = SetAES256CBCKeyAndIV(Provider.Aes, false, Array1, 0, Array2, 0))
                {
                    if (Encryptor == null)
                        return false;
                    Array2 = EncryptWithAES256CBC(Encryptor, Array1, AES128_KEY_BYTES * 2);
                    if (Array2 == null)
                        return false;
                }

                // Byte 16 of the new cipher text chooses 37 to 73 extra rounds; e.g. 200 % 37 = 15
                // gives 52 rounds.
                Int32 Rounds = ((int)Array2[16] % 37) + 37;

                // Each round repeats both fill-and-encrypt steps above, continuing the same
                // keystream.
                while ((Rounds--) != 0)
                {
                    if (!FillBlock(ref FillBlock_Params, ref Key, ref Array1, AES128_KEY_BYTES, AES128_KEY_BYTES))
                        return false;
                    if (!FillBlock(ref FillBlock_Params, ref Key, ref Array2, 0, 2 * AES128_KEY_BYTES))
                        return false;
                    if (!FillBlock(ref FillBlock_Params, ref Key, ref Array1, 0, AES128_KEY_BYTES))
                        return false;

                    using (ICryptoTransform Encryptor = SetAES256CBCKeyAndIV(Provider.Aes, false, Array2, 0, Array1, 0))
                    {
                        if (Encryptor == null)
                            return false;
                        Array1 = EncryptWithAES256CBC(Encryptor, Array2, AES128_KEY_BYTES * 2);
                        if (Array1 == null)
                            return false;
                    }

                    if (!FillBlock(ref FillBlock_Params, ref Key, ref Array2, 0, AES128_KEY_BYTES))
                        return false;

                    if (!FillBlock(ref FillBlock_Params, ref Key, ref Array1, 0, AES128_KEY_BYTES * 2))
                        return false;

                    if (!FillBlock(ref FillBlock_Params, ref Key, ref Array2, AES128_KEY_BYTES, AES128_KEY_BYTES))
                        return false;

                    using (ICryptoTransform Encryptor = SetAES256CBCKeyAndIV(Provider.Aes, false, Array1, 0, Array2, 0))
                    {
                        if (Encryptor == null)
                            return false;
                        Array2 = EncryptWithAES256CBC(Encryptor, Array1, AES128_KEY_BYTES * 2);
                        if (Array2 == null)
                            return false;
                    }

                }
            }
            return true;
        }

        /* OldShortPassword = "C:\:ESS30:.tmp" */
        private static byte[] MakeRegistrationByteArray()
        {
            // Builds 64 bytes from the two 32-byte arrays of the fixed OldShortPassword; the
            // result depends only on constants, so every call returns the same bytes, which serve
            // as the license password and the default file password.
            byte[] Temp1;
            byte[] Temp2;
            if (!PasswordToByteArrays(OldShortPassword, false, out Temp1, out Temp2))
                return null;
            byte[] Key = new byte[SHA1_BLOCK_BYTES];
            Array.Copy(Temp1, Key, AES_KEY_BYTES);
            Array.Copy(Temp2, 0, Key, AES_KEY_BYTES, AES_KEY_BYTES);
            // Zero bytes are replaced by 0x3F minus their index, e.g. a zero at index 10 becomes
            // 0x35, so none of the 32 chars later built from byte pairs is NUL.
            for (int i = 0; i < SHA1_BLOCK_BYTES; i++)
            {
                if (Key[i] == '\0')
                {
                    Key[i] = (byte)(0x3f - i);
                }
            }
            return Key;
        }

        /// <summary>
        /// UTF-16 little-endian password bytes, purpose byte 172, the fixed EMSMSalt and 1000
        /// iterations; changing any of these inputs changes every password-derived key. Null comes
        /// back when hashing fails.
        /// </summary>
        private static byte[] GeneratePasswordBasedKey(string Password, int KeyMaxLen)
        {
            byte[] Key = GetUnicodeBytePairs(Password, false);
            return DeriveKeyFromPassword(KeyMaxLen, 172, Key, EMSMSalt, 1000);
        }

        /// <summary>
        /// Turns arbitrary key material into 48 bytes: a 32-byte AES key from HashBuf256 and a
        /// 16-byte IV from the first 16 bytes of the plain SHA-1. Null or empty input throws; a
        /// hash failure returns the block with NewKey false.
        /// </summary>
        private static KeyAndDataBlock MakeKeyAndIVBlockFromBinaryArray(byte[] Array)
        {
            KeyAndDataBlock Block = new KeyAndDataBlock();
            Block.NewKey = false;
            if (Array == null || Array.Length == 0)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "MakeKeyAndIVBlockFromBinaryArray: null or empty argument");
                throw new ArgumentException("null or empty argument");
            }
            Block.KeyAndDataBlockData = new byte[AES128_KEY_BYTES * 3];
            byte[] Hash1 = HashBuf256(Array);
            if (Hash1 == null)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "MakeKeyAndIVBlockFromBinaryArray: hash computation failed");
                return Block;
            }
            System.Array.Copy(Hash1, Block.KeyAndDataBlockData, AES_KEY_BYTES);
            byte[] Hash2 = HashBuf(Array, 0, Array.Length);
            if (Hash2 == null)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "MakeKeyAndIVBlockFromBinaryArray: hash computation failed");
                return Block;
            }
            System.Array.Copy(Hash2, 0, Block.KeyAndDataBlockData, AES_KEY_BYTES, AES128_KEY_BYTES);
            Block.NewKey = true;
            return Block;
        }

        /// <summary>
        /// 48 random bytes (key then IV) with NewKey set, used to re-seed FillBlock with
        /// unpredictable keystream; unlike GenerateAES256Key there is no catch, so RNG exceptions
        /// reach the caller.
        /// </summary>
        private static KeyAndDataBlock RandomizeKeyAndDataBlock()
        {
            RNGCryptoServiceProvider Rng = new RNGCryptoServiceProvider();
            KeyAndDataBlock Block = new KeyAndDataBlock();
            Block.KeyAndDataBlockData = new byte[AES128_KEY_BYTES * 3];
            Rng.GetBytes(Block.KeyAndDataBlockData);
            Block.NewKey = true;
            return Block;
        }
        /// <summary>
        /// XORs password keystream into the 32-byte Key, then AES-256-CBC encrypts Key under itself
        /// with Pad as IV and encrypts that result again through the same transform. Because one
        /// CBC transform keeps its chain across TransformBlock calls, the second pass continues
        /// from the first pass's last cipher block, so this variant and ModifyKeyUsingPasswordB
        /// give different keys for the same password.
        /// </summary>
        private static bool ModifyKeyUsingPassword(string Password, ref byte[] Key)
        {
            KeyAndDataBlock Block = GenerateKeyAndDataBlock(Password);
            if (!Block.NewKey)
                return false;

            byte[] Pad = new byte[AES_BLOCK_BYTES];
            FillBlockParams FillBlockP = InitializeFillBlock();
            // FillBlock mixes 2 × 32 keystream bytes into Key in place before it is used as the
            // AES key.
            if (!FillBlock(ref FillBlockP, ref Block, ref Key, 0, AES_KEY_BYTES))
                return false;

            using (AesProvider Provider = AesProvider.GetAesProvider())
            {
                using (ICryptoTransform Encryptor = SetAES256CBCKeyAndIV(Provider.Aes, false, Key, 0, Pad, 0))
                {
                    if (Encryptor == null)
                        return false;
                    byte[] Cipher = EncryptWithAES256CBC(Encryptor, Key, AES_KEY_BYTES);
                    if (Cipher == null)
                        return false;
                    Key = EncryptWithAES256CBC(Encryptor, Cipher, AES_KEY_BYTES);
                }
            }
            if (Key == null)
                return false;
            return true;
        }
        /// <summary>
        /// Same steps as ModifyKeyUsingPassword, but the second encryption uses a freshly created
        /// transform, so it restarts from the IV instead of continuing the first pass's chain; data
        /// encrypted with one variant cannot be read with the other.
        /// </summary>
        private static bool ModifyKeyUsingPasswordB(string Password, ref byte[] Key)
        {
            KeyAndDataBlock Block = GenerateKeyAndDataBlock(Password);
            if (!Block.NewKey)
                return false;

            byte[] Pad = new byte[AES_BLOCK_BYTES];
            byte[] Cipher = new byte[AES_KEY_BYTES];
            FillBlockParams FillBlockP = InitializeFillBlock();
            if (!FillBlock(ref FillBlockP, ref Block, ref Key, 0, AES_KEY_BYTES))
                return false;

            using (AesProvider Provider = AesProvider.GetAesProvider())
            {
                using (ICryptoTransform Encryptor = SetAES256CBCKeyAndIV(Provider.Aes, false, Key, 0, Pad, 0))
                {
                    if (Encryptor == null)
                        return false;

                    Cipher = EncryptWithAES256CBC(Encryptor, Key, AES_KEY_BYTES);
                    if (Cipher == null)
                        return false;
                }

                // New transform with the same key and IV: CBC chaining starts over here.
                using (ICryptoTransform Encryptor = SetAES256CBCKeyAndIV(Provider.Aes, false, Key, 0, Pad, 0))
                {
                    if (Encryptor == null)
                        return false;

                    Key = EncryptWithAES256CBC(Encryptor, Cipher, AES_KEY_BYTES);
                    if (Key == null)
                        return false;
                }

            }

            return true;
        }

        /* Exported */
        public static byte[] DeriveKeyFromPassword2(string Password)
        {
            // Starts from a new 32-byte array and applies ModifyKeyUsingPassword twice; each pass
            // re-derives the password keystream from the start, so the result depends only on the
            // password.
            byte[] Key = new byte[AES_KEY_BYTES];
            if (!ModifyKeyUsingPassword(Password, ref Key))
                return null;
            if (!ModifyKeyUsingPassword(Password, ref Key))
                return null;
            return Key;
        }
        /* Exported */
        public static byte[] DeriveKeyFromPassword2B(string Password)
        {
            // Same as DeriveKeyFromPassword2 using the B variant, whose keys differ from it for
            // every password.
            byte[] Key = new byte[AES_KEY_BYTES];
            if (!ModifyKeyUsingPasswordB(Password, ref Key))
                return null;
            if (!ModifyKeyUsingPasswordB(Password, ref Key))
                return null;
            return Key;
        }

        /// <summary>
        /// Random key text: PasswordToByteArrays with RandomAlgorithm set, whose second 32-byte
        /// array becomes KEY_STRING_SIZE characters through MakeReadableString2; null on failure.
        /// </summary>
        private static string GeneratePassword()
        {
            byte[] Temp1, Temp2;
            if (!PasswordToByteArrays(OldDefaultPrefix, true, out Temp1, out Temp2))
                return null;
            return MakeReadableString2(Temp2, KEY_STRING_SIZE);
        }

        /* Exported */
        public int GenerateNewKey(out string KeyString)
        {
            // On failure KeyString is null and the status is the LastError of the step that
            // failed.
            KeyString = GeneratePassword();
            if (KeyString == null)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "GenerateNewKey: password generation failed with status = 0x{0:X08}", LastError);
                return LastError;
            }
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// Joins user id, admin password and date, hashes their UTF-16 bytes with one unsalted
        /// SHA-1 and keeps 10 readable characters, i.e. the first 50 bits of the 160-bit hash. A
        /// null argument throws inside the try and returns ERR_HASH with an empty key.
        /// </summary>
        public int CreateOverrideKey(string UserID, string AdminPwd, string Date, out string UserOverrideKey)
        {
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, eSensitivity.Verbose, "Begin CreateOverrideKey(\"{0}\",\"{1}\",\"{2}\").", UserID, AdminPwd, Date);
            try
            {
                int Len = UserID.Length + AdminPwd.Length + Date.Length;
                string Password = UserID + AdminPwd + Date;
                // Same layout as GetUnicodeBytePairs without a mark: low byte, then high byte, for
                // each char.
                byte[] PwdString = new byte[Len * 2];
                for (int i = 0; i < Len; i++)
                {
                    PwdString[i * 2] = (byte)Password[i];
                    PwdString[i * 2 + 1] = (byte)(Password[i] >> 8);
                }
                byte[] Hash = HashBuf(PwdString, 0, PwdString.Length);
                if (Hash == null)
                {
                    UserOverrideKey = null;
                    Service.Log.Write(LogSeverity.Error, LogCat.Secure, "CreateOverrideKey: hash computation failed");
                    return LastError;
                }
                UserOverrideKey = MakeReadableString2(Hash, 10);
            }
            catch (Exception e)
            {
                UserOverrideKey = "";
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "CreateOverrideKey: hash failed - ");
                return ERR_HASH;
            }
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, eSensitivity.Verbose, "End CreateOverrideKey. UserOverrideKey = \"{0}\".", UserOverrideKey);
            return 0;
        }

        /// <summary>
        /// Encrypts into the caller's array at OutputOffset, continuing the transform's CBC chain;
        /// InputBytes must be a whole number of 16-byte blocks since padding is off, and a failure
        /// sets Output to null.
        /// </summary>
        private static bool EncryptWithAES256CBCUpdate(ICryptoTransform AesEncryptor, byte[] Input, int InputPos, int InputBytes, 
            ref byte[] Output, int OutputOffset)
        {
            try
            {
                AesEncryptor.TransformBlock(Input, InputPos, InputBytes, Output, OutputOffset);
            }
            catch (Exception e)
            {
                Output = null;
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "EncryptWithAES256CBCUpdate: encryption failed - ");
                LastError = ERR_ENCRYPT;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Allocates Len bytes and encrypts the first Len bytes of Input; repeated calls on one
        /// transform keep chaining, which ModifyKeyUsingPassword depends on. Len must be a multiple
        /// of 16.
        /// </summary>
        private static byte[] EncryptWithAES256CBC(ICryptoTransform AesEncryptor, byte[] Input, int Len)
        {
            try
            {
                byte[] Cipher = new byte[Len];
                AesEncryptor.TransformBlock(Input, 0, Len, Cipher, 0);
                return Cipher;
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "EncryptWithAES256CBC: encryption failed - ");
                LastError = ERR_ENCRYPT;
                return null;
            }
        }

        /// <summary>
        /// Sets the shared provider to a 256-bit key, 128-bit blocks, CBC and no padding, and
        /// returns a new encryptor or decryptor; returns null with ERR_CIPHER_INIT if too few key
        /// or IV bytes remain or the provider rejects them.
        /// </summary>
        private static ICryptoTransform SetAES256CBCKeyAndIV(AesCryptoServiceProvider Aes, bool Decrypt, byte[] Key, int KeyOffset,
            byte[] IV, int IVOffset)
        {
            ICryptoTransform Encryptor;
            try
            {
                Aes.KeySize = AES_KEY_BYTES * 8;
                Aes.BlockSize = AES128_KEY_BYTES * 8;
                Aes.Padding = PaddingMode.None;
                Aes.Mode = CipherMode.CBC;
                // Exact-size arrays at offset 0 are used directly; otherwise 32 key bytes and 16
                // IV bytes are copied from the offsets, which lets a 48-byte key block or a
                // 20-byte hash supply them.
                if (KeyOffset == 0 && Key.Length == AES_KEY_BYTES && IVOffset == 0 && IV.Length == AES128_KEY_BYTES)
                {
                    Aes.Key = Key;
                    Aes.IV = IV;
                    if (Decrypt)
                        Encryptor = Aes.CreateDecryptor(Key, IV);
                    else
                        Encryptor = Aes.CreateEncryptor(Key, IV);
                    return Encryptor;
                }
                else
                {
                    byte[] TrimKey = new byte[AES_KEY_BYTES];
                    Array.Copy(Key, KeyOffset, TrimKey, 0, AES_KEY_BYTES);
                    Aes.Key = TrimKey;
                    byte[] TrimIV = new byte[AES128_KEY_BYTES];
                    Array.Copy(IV, IVOffset, TrimIV, 0, AES128_KEY_BYTES);
                    Aes.IV = TrimIV;
                    if (Decrypt)
                        Encryptor = Aes.CreateDecryptor(TrimKey, TrimIV);
                    else
                        Encryptor = Aes.CreateEncryptor(TrimKey, TrimIV);
                    return Encryptor;
                }
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "SetAES256CBCKeyAndIV: encryptor creation failed - ");
                LastError = ERR_CIPHER_INIT;
                Encryptor = null;
            }
            return Encryptor;
        }

        /// <summary>
        /// Each call gets its own 1024-byte buffer and its own AES provider set to CBC without
        /// padding; FillBlock must first be called with a NewKey block, since until then no
        /// encryptor exists and the call fails with ERR_FILL_BLOCK.
        /// </summary>
        private static FillBlockParams InitializeFillBlock()
        {
            FillBlockParams Params = new FillBlockParams();
            Params.FillBlockBuffer = new byte[FILL_BLOCK_STORED_BUF_SIZE];
            Params.FillBlockBufferPos = 0;

            if (Params.FillBlockAes == null)
            {
                Params.FillBlockAes = new AesCryptoServiceProvider();
            }

            Params.FillBlockAes.KeySize = AES_KEY_BYTES * 8;
            Params.FillBlockAes.BlockSize = AES128_KEY_BYTES * 8;
            Params.FillBlockAes.Mode = CipherMode.CBC;
            Params.FillBlockAes.Padding = PaddingMode.None;
            return Params;
        }

        /// <summary>
        /// Keystream generator: each requested byte is XORed with the next buffer byte, first front
        /// to back and then back to front, so a call consumes 2 × BufferLength keystream bytes.
        /// Example: 16 bytes at position 1020 use 4 old bytes, refill, 12 new ones, then 16 more on
        /// the way back.
        /// </summary>
        private static bool FillBlock(ref FillBlockParams Params, ref KeyAndDataBlock KeyAndDataBlock, ref byte[] Buffer, int BufferPosition, int BufferLength)
        {
            int i;
            if (KeyAndDataBlock.NewKey)
            {
                // Forcing the position to the end makes the first byte request trigger a refill,
                // so the keystream starts with the encryption of the zeroed buffer.
                Params.FillBlockBufferPos = FILL_BLOCK_STORED_BUF_SIZE;
                byte[] Key = new byte[AES_KEY_BYTES];
                Array.Copy(KeyAndDataBlock.KeyAndDataBlockData, Key, AES_KEY_BYTES);
                Params.FillBlockAes.Key = Key;
                byte[] IV = new byte[AES128_KEY_BYTES];
                Array.Copy(KeyAndDataBlock.KeyAndDataBlockData, AES_KEY_BYTES, IV, 0, AES128_KEY_BYTES);
                // The encryptor keeps its CBC chain across refills, so each 1024-byte refill
                // depends on all earlier ones.
                Params.FillBlockAesEncryptor = Params.FillBlockAes.CreateEncryptor(Key, IV);
                Params.FillBlockAes.IV = IV;
                Array.Clear(Params.FillBlockBuffer, 0, FILL_BLOCK_STORED_BUF_SIZE);
                // Clearing NewKey on the shared block object makes later calls with it continue
                // the stream instead of restarting it.
                KeyAndDataBlock.NewKey = false;
            }
            try
            {
                i = 0;
                while (i < BufferLength)
                {
                    if (Params.FillBlockBufferPos == FILL_BLOCK_STORED_BUF_SIZE)
                    {
                        // A refill encrypts the spent buffer in place; the new contents become the
                        // next 1024 keystream bytes.
                        Params.FillBlockAesEncryptor.TransformBlock(Params.FillBlockBuffer, 0, FILL_BLOCK_STORED_BUF_SIZE,
                            Params.FillBlockBuffer, 0);
                        Params.FillBlockBufferPos = 0;
                    }
                    Buffer[BufferPosition + i] ^= Params.FillBlockBuffer[(Params.FillBlockBufferPos)++];
                    i++;
                }
                // The second pass walks the same range backwards from BufferLength - 1 to 0,
                // XORing in further keystream bytes.
                while ((i--) != 0)
                {
                    if (Params.FillBlockBufferPos == FILL_BLOCK_STORED_BUF_SIZE)
                    {
                        Params.FillBlockAesEncryptor.TransformBlock(Params.FillBlockBuffer, 0, FILL_BLOCK_STORED_BUF_SIZE,
                            Params.FillBlockBuffer, 0);
                        Params.FillBlockBufferPos = 0;
                    }
                    Buffer[BufferPosition + i] ^= Params.FillBlockBuffer[(Params.FillBlockBufferPos)++];
                }
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "FillBlock: transformation failed - ");
                LastError = ERR_FILL_BLOCK;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Example: n = 5000 gives 5000 + 12 + 6 + 4 + 1024 = 6046 bytes.
        /// </summary>
        private static int CompressedFSize(int n)
        {
            /* Upper bound on the compressed size: 0.1% larger than the source plus 12 bytes, with room for the trailer. */
            return n + 12 + (n + 1000) / 1000 + 4 + FILL_BLOCK_STORED_BUF_SIZE;
        }

        /// <summary>
        /// Adler-32 with modulus 65521, reduced after every byte; e.g. the single byte 0x61 gives
        /// s1 = 0x62, s2 = 0x62 and the result 0x00620062.
        /// </summary>
        private static UInt32 Adler32(byte[] Buf)
        {
            UInt32 s1 = 1;
            UInt32 s2 = 0;
            const UInt32 Adler = (UInt32)65521;
            for (int i = 0; i < Buf.Length; i++)
            {
                s1 = (s1 + (byte)Buf[i]) % Adler;
                s2 = (s2 + s1) % Adler;
            }
            return (s2 << 16) + s1;
        }

        /// <summary>
        /// Output: a 16-byte random IV, then AES-256-CBC of two header bytes, raw deflate data,
        /// big-endian Adler-32 of the clear text, big-endian clear-text length, SHA-1 of all those,
        /// and padding whose last byte records the size. Null or empty key or data throws; other
        /// failures return null with LastError. DecryptAndDecompressBlock reverses it.
        /// </summary>
        public static byte[] CompressAndEncryptBlock(byte[] Key, byte[] ClearText)
        {
            if (Key == null || Key.Length == 0 || ClearText == null || ClearText.Length == 0)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "CompressAndEncryptBlock: null or empty argument");
                throw new ArgumentException("null or empty argument");
            }

            int CompressedBlockSize;
            // Twice the CompressedFSize bound; the header, checksum, length, hash and padding are
            // all written into this one buffer after the deflate data.
            byte[] CompressedBlock = new byte[CompressedFSize(ClearText.Length) * 2];
            try
            {
                MemoryStream MemStream = new MemoryStream();
                // DeflateStream writes raw deflate with no zlib header or checksum, so both are
                // added by hand below; the stream must be closed before ToArray so its final block
                // is flushed.
                DeflateStream DefStream = new DeflateStream(MemStream, CompressionMode.Compress);
                DefStream.Write(ClearText, 0, ClearText.Length);
                DefStream.Close();
                byte[] CompressedText = MemStream.ToArray();
                CompressedBlockSize = CompressedText.Length;
                // Two bytes written where a zlib header would be; DecryptAndDecompressBlock checks
                // them by the zlib rules (big-endian value divisible by 31, bit 3 of the first
                // byte set, dictionary bit clear) and then skips them.
                CompressedBlock[0] = 0x58;
                CompressedBlock[1] = 0x85;
                Array.Copy(CompressedText, 0, CompressedBlock, 2, CompressedBlockSize);
                // The checksum covers the clear text, not the compressed bytes, and is stored
                // big-endian right after the deflate data.
                UInt32 Crc = Adler32(ClearText);
                CompressedBlock[CompressedBlockSize + 2] = (byte)((Crc >> 24) & 0xFF);
                CompressedBlock[CompressedBlockSize + 3] = (byte)((Crc >> 16) & 0xFF);
                CompressedBlock[CompressedBlockSize + 4] = (byte)((Crc >> 8) & 0xFF);
                CompressedBlock[CompressedBlockSize + 5] = (byte)(Crc & 0xFF);
                CompressedBlockSize+= 2 + 4;
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "CompressAndEncryptBlock: compression failed - ");
                LastError = ERR_COMPRESS;
                return null;
            }
            CompressedBlock[CompressedBlockSize++] = (byte)((ClearText.Length >> 24) & 0xFF); /* 4 byte unencrypted length */
            CompressedBlock[CompressedBlockSize++] = (byte)((ClearText.Length >> 16) & 0xFF);
            CompressedBlock[CompressedBlockSize++] = (byte)((ClearText.Length >> 8) & 0xFF);
            CompressedBlock[CompressedBlockSize++] = (byte)((ClearText.Length >> 0) & 0xFF);

            // The SHA-1 covers header, deflate data, checksum and length, and is checked after
            // decryption before anything is inflated.
            byte[] Sha1Block = HashBuf(CompressedBlock, 0, CompressedBlockSize);
            if (Sha1Block == null)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "CompressAndEncryptBlock: hash computation failed");
                return null;
            }
            Array.Copy(Sha1Block, 0, CompressedBlock, CompressedBlockSize, SHA1_HASH_BYTES);   // append hash block to compressed data block
            CompressedBlockSize += SHA1_HASH_BYTES;                                             // update length of compressed block
            // Padding adds 1 to 16 bytes and the last byte stores size mod 16: e.g. 70 bytes gives
            // pad 6 and padlen 70 + 16 - 6 = 80; a size already a multiple of 16 gets a whole
            // extra block ending in 0. DecryptedFSize turns this back into the exact size.
            int pad = CompressedBlockSize % AES_BLOCK_BYTES;
            int padlen = (CompressedBlockSize + AES_BLOCK_BYTES) - pad;
            /* Zero out block padding */
            Array.Clear(CompressedBlock, CompressedBlockSize, padlen - CompressedBlockSize);
            /* Set pad amount */
            CompressedBlock[padlen - 1] = (byte)pad;
            // CBTransform starts zeroed and receives keystream from a randomly keyed FillBlock,
            // becoming a random IV that travels in the clear as the first 16 bytes.
            byte[] CBTransform = new byte[AES_BLOCK_BYTES];
            KeyAndDataBlock KeyBlock = RandomizeKeyAndDataBlock();   // Get a new random key and data block
            if (!KeyBlock.NewKey)
                return null;
            FillBlockParams FillBlock_Params = InitializeFillBlock();
            if (!FillBlock(ref FillBlock_Params, ref KeyBlock, ref CBTransform, 0, AES_BLOCK_BYTES))
                return null;
            byte[] Cipher = null;
            using (AesProvider Provider = AesProvider.GetAesProvider())
            {
                // Key must supply at least 32 bytes; a shorter key makes SetAES256CBCKeyAndIV fail
                // and this method return null.
                using (ICryptoTransform Encryptor = SetAES256CBCKeyAndIV(Provider.Aes, false, Key, 0, CBTransform, 0))
                {
                    if (Encryptor == null)
                        return null;
                    // padlen is a multiple of 16, as required with padding off.
                    Cipher = EncryptWithAES256CBC(Encryptor, CompressedBlock, padlen);
                    if (Cipher == null)
                        return null;
                }
            }
            // Total length is 16 + padlen, always a multiple of 16 and at least 32, which
            // DecryptAndDecompressBlock checks first.
            byte[] FinalProduct = new byte[AES_BLOCK_BYTES + padlen];
            Array.Copy(CBTransform, FinalProduct, AES_BLOCK_BYTES);   // final preamble is transform block
            Array.Copy(Cipher, 0, FinalProduct, AES_BLOCK_BYTES, Cipher.Length);
            return FinalProduct;
        }

        /// <summary>
        /// Password path: key from DeriveKeyFromPassword2, then the shared block format; the B
        /// version below uses DeriveKeyFromPassword2B, and blocks must be read back with the
        /// matching variant.
        /// </summary>
        private static byte[] MakeKeyAndEncryptData(string Password, byte[] ClearText)
        {
            byte[] Key = DeriveKeyFromPassword2(Password);
            if (Key == null)
                return null;
            return CompressAndEncryptBlock(Key, ClearText);
        }
        private static byte[] MakeKeyAndEncryptDataB(string Password, byte[] ClearText)
        {
            byte[] Key = DeriveKeyFromPassword2B(Password);
            if (Key == null)
                return null;
            return CompressAndEncryptBlock(Key, ClearText);
        }

        /// <summary>
        /// From the total input length n (IV plus cipher text) and the stored byte m, returns the
        /// size before padding; e.g. n = 96 and m = 6 give 96 - 16 - 10 = 70, matching the padding
        /// example in CompressAndEncryptBlock.
        /// </summary>
        private static int DecryptedFSize(int n, int m)
        {
            return n - AES_BLOCK_BYTES - (AES_BLOCK_BYTES - m);
        }
        /// <summary>
        /// Inverse of CompressAndEncryptBlock: decrypts with the first 16 bytes as IV, finds the
        /// SHA-1 from the last byte, verifies it, checks the two header bytes, inflates exactly the
        /// stored length and compares Adler-32. Each failure returns null with its own LastError:
        /// padding, signature or decompression.
        /// </summary>
        public static byte[] DecryptAndDecompressBlock(byte[] Key, byte[] IVAndCipherText)
        {
            int CipherTextLength = IVAndCipherText.Length;
            // Needs the IV plus at least one cipher block, in whole blocks only.
            if (CipherTextLength < (AES_BLOCK_BYTES * 2) || CipherTextLength % AES_BLOCK_BYTES != 0)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "DecryptAndDecompressBlock: invalid input buffer size");
                LastError = ERR_SECURE;
                return null;
            }
            byte[] Buffer = null;
            int CipherBufferLength;
            using (AesProvider Provider = AesProvider.GetAesProvider())
            {
                // The IV is taken from the first 16 bytes of the input through the offset copy in
                // SetAES256CBCKeyAndIV.
                Provider.Aes.Padding = PaddingMode.None;
                using (ICryptoTransform Encryptor = SetAES256CBCKeyAndIV(Provider.Aes, true, Key, 0, IVAndCipherText, 0))
                {
                    if (Encryptor == null)
                        return null;
                    // Skip the 16 byte IV that precedes the encrypted data
                    CipherBufferLength = CipherTextLength - AES_BLOCK_BYTES;
                    // Decryption starts after the IV, and the clear bytes are placed from index 0
                    // of Buffer, so all indexes below are relative to the clear block.
                    Buffer = DecryptWithAES256CBC(Encryptor, IVAndCipherText, AES_BLOCK_BYTES, CipherBufferLength);
                    if (Buffer == null)
                        return null;
                }
            }

            /*
             * At this point the buffer contains the compressed data, its Adler-32 checksum, the clear text length,
             * the SHA-1 hash of all of these, and the padding.
             */
            int CompressedDataBytes = CipherBufferLength;
            // The last clear byte is the stored size mod 16; a value over 16 is rejected as bad
            // padding.
            int padlen = Buffer[CompressedDataBytes-1];
            if (padlen > AES_BLOCK_BYTES)
            {
                LastError = ERR_BAD_PADDING;
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "DecryptAndDecompressBlock: invalid decrypted buffer");
                return null;
            }

            // Index is where the SHA-1 starts: e.g. 96 input bytes with stored byte 6 give size
            // 70, so Index = 50 and the clear-text length sits in bytes 46–49.
            int Index = DecryptedFSize(IVAndCipherText.Length, padlen) - SHA1_HASH_BYTES;
            // At least 10 bytes must come before the hash: 2 header bytes, 4 checksum bytes and 4
            // length bytes.
            if (Index < 10)
            {
                LastError = ERR_BAD_PADDING;
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "DecryptAndDecompressBlock: invalid decrypted buffer");
                return null;
            }
            // The length is big-endian, as CompressAndEncryptBlock writes it.
            uint UncompressedDataLength = Buffer[Index - 1];
            UncompressedDataLength += ((uint)Buffer[Index - 2]) << 8;
            UncompressedDataLength += ((uint)Buffer[Index - 3]) << 16;
            UncompressedDataLength += ((uint)Buffer[Index - 4]) << 24;
            // PrefixDataEnd marks the end of the Adler-32 field, which is where the length field
            // starts.
            int PrefixDataEnd = Index - 4;
            // The hash covers bytes 0 to Index - 1 and is compared byte by byte with the 20 bytes
            // at Index; a mismatch gives ERR_INVALID_SIGNATURE, one of the ways a wrong password
            // or key shows up.
            byte[] hash = HashBuf(Buffer, 0, Index);
            if (hash == null)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "DecryptAndDecompressBlock: hash computation failed");
                return null;
            }
            int i = 0;
            foreach (byte num in hash)
            {
                if (num != Buffer[Index + i])
                {
                    LastError = ERR_INVALID_SIGNATURE;
                    Service.Log.Write(LogSeverity.Error, LogCat.Secure, "DecryptAndDecompressBlock: hash mismatch");
                    return null;
                }
                i++;
            }

            byte[] UncBuffer;
            try
            {
                // zlib-style header check on the two prefix bytes: big-endian value divisible by
                // 31, bit 3 of the first byte set, preset-dictionary bit clear.
                UInt32 CheckValue = (UInt32)((Buffer[0] << 8) | Buffer[1]);
                if ((CheckValue % 31) != 0  || (Buffer[0] & 0x08) == 0 || (Buffer[1] & 0x20) != 0)
                {
                    Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "DecryptAndDecompressBlock: bad compression block header");
                    LastError = ERR_DECOMPRESS;
                    return null;
                }
                // The deflate data runs from byte 2 for PrefixDataEnd - 6 bytes, i.e. everything
                // before the length field minus 2 header bytes and 4 checksum bytes.
                MemoryStream MemStream = new MemoryStream(Buffer, 2, PrefixDataEnd - 6);
                DeflateStream InflStream = new DeflateStream(MemStream, CompressionMode.Decompress);
                MemStream.Position = 0;
                using (MemoryStream UncStream = new MemoryStream())
                {
                    byte[] Chunk = new byte[0x10000];
                    long Remaining = UncompressedDataLength;
                    // Reads 64 KB chunks up to the stored length, so data that inflates to more is
                    // cut off there, while data that ends early leaves Remaining above zero and is
                    // rejected.
                    while (Remaining > 0)
                    {
                        int Count = InflStream.Read(Chunk, 0, (int)Math.Min((long)Chunk.Length, Remaining));
                        if (Count <= 0)
                            break;
                        UncStream.Write(Chunk, 0, Count);
                        Remaining -= Count;
                    }
                    InflStream.Close();
                    if (Remaining != 0)
                    {
                        LastError = ERR_DECOMPRESS;
                        Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "DecryptAndDecompressBlock: bad uncompressed data length");
                        return null;
                    }
                    UncBuffer = UncStream.ToArray();
                }
                // The stored checksum is read big-endian from the four bytes before PrefixDataEnd
                // and compared with Adler-32 of the inflated data.
                UInt64 BlockAdler32 = (UInt32)((Buffer[PrefixDataEnd - 4] << 24) | (Buffer[PrefixDataEnd - 3] << 16) |
                                               (Buffer[PrefixDataEnd - 2] << 8) | Buffer[PrefixDataEnd - 1]);
                UInt64 Adler32 = DALTALIX.SecureImpl.Net.Adler32(UncBuffer);
                if (BlockAdler32 != Adler32)
                {
                    LastError = ERR_DECOMPRESS;
                    Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "DecryptAndDecompressBlock: bad compression block CRC");
                    return null;
                }
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, e, "DecryptAndDecompressBlock: decompression failed - ");
                LastError = ERR_DECOMPRESS;
                return null;
            }
            return UncBuffer;
        }

        /// <summary>
        /// Must use the same key variant as the encrypting side: MakeKeyAndEncryptData pairs with
        /// this, the B versions with each other.
        /// </summary>
        private static byte[] MakeKeyAndDecryptData(string Password, byte[] CipherText)
        {
            byte[] Key = DeriveKeyFromPassword2(Password);
            if (Key == null)
                return null;
            return DecryptAndDecompressBlock(Key, CipherText);
        }
        private static byte[] MakeKeyAndDecryptDataB(string Password, byte[] CipherText)
        {
            byte[] Key = DeriveKeyFromPassword2B(Password);
            if (Key == null)
                return null;
            return DecryptAndDecompressBlock(Key, CipherText);
        }

        /// <summary>
        /// Raw AES-256-CBC with caller key and IV and padding of 1 to 16 bytes, each equal to the
        /// pad count, so the output is always 1–16 bytes longer than the input; e.g. 20 bytes get
        /// 12 bytes of 0x0C and give 32. Key and IV must supply 32 and 16 bytes.
        /// </summary>
        public int AESEncryption(byte[] Key, byte[] IV, byte[] ClearText, out byte[] CipherText)
        {
            /* Encrypt any large amount of data with AES-256 */
            int cipherlen = ClearText.Length;
            int pad = ClearText.Length % AES_BLOCK_BYTES;
            int padlen = AES_BLOCK_BYTES - pad;

            byte[] Buffer = new byte[cipherlen+padlen];
            Array.Copy(ClearText, Buffer, ClearText.Length);
            for (int i = 0; i < padlen; i++)
            {
                Buffer[ClearText.Length + i] = (byte)padlen;    /* pad on hex byte value and add full block */
            }
            using (AesProvider Provider = AesProvider.GetAesProvider())
            {
                // The memory pressure added here is removed again on every return path below.
                GC.AddMemoryPressure(Buffer.Length);
                using (ICryptoTransform Encryptor = SetAES256CBCKeyAndIV(Provider.Aes, false, Key, 0, IV, 0))
                {
                    if (Encryptor == null)
                    {
                        CipherText = null;
                        Service.Log.Write(LogSeverity.Error, LogCat.Secure, "AESEncryption: cannot load encryptor; status = 0x{0:X08}", LastError);
                        GC.RemoveMemoryPressure(Buffer.Length);
                        return LastError;
                    }

                    CipherText = EncryptWithAES256CBC(Encryptor, Buffer, Buffer.Length);
                    if (CipherText == null)
                    {
                        Service.Log.Write(LogSeverity.Error, LogCat.Secure, "AESEncryption: cannot encrypt; status = 0x{0:X08}", LastError);
                        GC.RemoveMemoryPressure(Buffer.Length);
                        return LastError;
                    }
                }
                GC.RemoveMemoryPressure(Buffer.Length);
            }
            return 0;
        }

        /// <summary>
        /// Reads the pad count from the final byte and checks that the pad - 1 bytes before it
        /// repeat it; returns -1 with ERR_BAD_PADDING above 16 or on a mismatch, and a final byte
        /// of 0 is accepted as no padding.
        /// </summary>
        private static int GetPadLength(byte[] Buf)
        {
            int pad = Buf[Buf.Length - 1];
            if (pad > AES_BLOCK_BYTES)
            {
                LastError = ERR_BAD_PADDING;
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "GetPadLength: bad padding length");
                return -1;
            }
            for (int i = 1; i < pad; i++)
            {
                if (Buf[Buf.Length - 1 - i] != pad)
                {
                    Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "GetPadLength: bad duplicated padding length");
                    LastError = ERR_BAD_PADDING;
                    return -1;
                }
            }
            return pad;
        }
        /// <summary>
        /// Decrypts Len bytes from Offset into a new array as long as the whole Input, filled from
        /// index 0; callers use only the part they need. Null with ERR_DECRYPT on failure.
        /// </summary>
        private static byte[] DecryptWithAES256CBC(ICryptoTransform AesDecryptor, byte[] Input, int Offset, int Len)
        {
            try
            {
                byte[] ClearText = new byte[Input.Length];
                AesDecryptor.TransformBlock(Input, Offset, Len, ClearText, 0);
                return ClearText;
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, e, "DecryptWithAES256CBC: decryption failed - ");
                LastError = ERR_DECRYPT;
                return null;
            }
        }

        /// <summary>
        /// Decrypting twin of EncryptWithAES256CBCUpdate: writes into the caller's array at
        /// OutputOffset and sets Output to null on failure.
        /// </summary>
        private static bool DecryptWithAES256CBCUpdate(ICryptoTransform AesDecryptor, byte[] Input, int InputPos, int InputBytes,
            ref byte[] Output, int OutputOffset)
        {
            try
            {
                AesDecryptor.TransformBlock(Input, InputPos, InputBytes, Output, OutputOffset);
            }
            catch (Exception e)
            {
                Output = null;
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, e, "DecryptWithAES256CBCUpdate: decryption failed - ");
                LastError = ERR_DECRYPT;
                return false;
            }
            return true;
        }

        /* Decrypt a large block of bytes */
        public int AESDecryption(byte[] Key, byte[] IV, byte[] CipherText, out byte[] ClearText)
        {
            // Inverse of AESEncryption: decrypts the whole cipher text, then removes the padding
            // counted by GetPadLength, returning ERR_INVALID_ARGUMENT when the padding does not
            // check.
            Service.Log.WriteBuffer(LogSeverity.Verbose, LogCat.Secure, eSensitivity.Verbose, Key, "Begin AESDecryption. {0}", "Key =");
            Service.Log.WriteBuffer(LogSeverity.Verbose, LogCat.Secure, eSensitivity.Verbose, IV, "                     IV =", IV);
            byte[] Buffer = null;
            using (AesProvider Provider = AesProvider.GetAesProvider())
            {
                GC.AddMemoryPressure(CipherText.Length);
                using (ICryptoTransform Decryptor = SetAES256CBCKeyAndIV(Provider.Aes, true, Key, 0, IV, 0))
                {
                    if (Decryptor == null)
                    {
                        ClearText = null;
                        Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "AESDecryption: cannot load decryptor; status = 0x{0:X08}", LastError);
                        GC.RemoveMemoryPressure(CipherText.Length);
                        return LastError;
                    }
                    Buffer = DecryptWithAES256CBC(Decryptor, CipherText, 0, CipherText.Length);
                    if (Buffer == null)
                    {
                        ClearText = null;
                        Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "AESDecryption: DecryptWithAES256CBC failed with status = 0x{0:X08}", LastError);
                        GC.RemoveMemoryPressure(CipherText.Length);
                        return LastError;
                    }
                    GC.RemoveMemoryPressure(CipherText.Length);
                }
            }

            int padlen = GetPadLength(Buffer);
            if (padlen < 0)
            {
                ClearText = null;
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "AESDecryption: bad outer padding length");
                return ERR_INVALID_ARGUMENT; /* padding length not right */
            }

            // Example: 32 cipher bytes ending in twelve 0x0C bytes give 20 bytes of clear text.
            int OutLen = CipherText.Length - padlen;
            ClearText = new byte[OutLen];
            Array.Copy(Buffer, ClearText, OutLen);
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, "End AESDecryption.");
            return 0;
        }

        /* Encrypt a string */
        public int BufferEncryption(string Password, string ClearTextString, out byte[] CipherText)
        {
            // The string is encoded as UTF-16 without a mark, so BufferDecryption(string) maps it
            // straight back.
            byte[] ClearText = GetUnicodeBytePairs(ClearTextString, false);
            CipherText = MakeKeyAndEncryptData(Password, ClearText);
            if (CipherText == null)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "BufferEncryption(string): MakeKeyAndEncryptData failed with status = 0x{0:X08}", LastError);
                return LastError;
            }
            else
            {
                return 0;
            }
        }
        /* Encrypt a buffer of data using byte arrays */
        public int BufferEncryption(string Password, byte[] ClearText, out byte[] CipherText)
        {
            // The password and byte[] overloads share one format; the result is the block from
            // CompressAndEncryptBlock, IV first.
            CipherText = MakeKeyAndEncryptData(Password, ClearText);
            if (CipherText == null)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "BufferEncryption(byte[]): MakeKeyAndEncryptData failed with status = 0x{0:X08}", LastError);
                return LastError;
            }
            else
            {
                return 0;
            }
        }

        /* Encrypt a string */
        public int BufferEncryptionB(string Password, string ClearTextString, out byte[] CipherText)
        {
            // B variant: readable only through BufferDecryptionB, since its key comes from
            // DeriveKeyFromPassword2B.
            byte[] ClearText = GetUnicodeBytePairs(ClearTextString, false);
            CipherText = MakeKeyAndEncryptDataB(Password, ClearText);
            if (CipherText == null)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "BufferEncryptionB(string): MakeKeyAndEncryptData failed with status = 0x{0:X08}", LastError);
                return LastError;
            }
            else
            {
                return 0;
            }
        }
        /* Encrypt a buffer of data using byte arrays */
        public int BufferEncryptionB(string Password, byte[] ClearText, out byte[] CipherText)
        {
            CipherText = MakeKeyAndEncryptDataB(Password, ClearText);
            if (CipherText == null)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "BufferEncryptionB(byte[]): MakeKeyAndEncryptData failed with status = 0x{0:X08}", LastError);
                return LastError;
            }
            else
            {
                return 0;
            }
        }

        /* Decrypt a buffer of data into a string */
        public int BufferDecryption(string Password, byte[] CipherText, out string ClearTextString)
        {
            // Decrypts through the byte[] overload and reads the result as UTF-16, dropping one
            // trailing NUL char if there is one.
            ClearTextString = null;
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, "Begin BufferDecryption(string)(...");
            byte[] ClearText;
            int Status = BufferDecryption(Password, CipherText, out ClearText);
            if (Status != 0) {
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "BufferDecryption(string): MakeKeyAndDecryptData failed with status = 0x{0:X08}", Status);
                return Status;
            }
            ClearTextString = MakeUnicodeStringFromBytePairs(ClearText, 0, true);  // never return non-NULL terminated strings
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, "End BufferDecryption(string). 0x{0:X08}", Status);
            return Status;
        }
        /* Decrypt a buffer of data using byte arrays */
        public int BufferDecryption(string Password, byte[] CipherText, out byte[] ClearText)
        {
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, "Begin BufferDecryption(byte[])(...");
            ClearText = null;
            // Null or empty cipher text throws rather than returning a status; a wrong password
            // returns the LastError set during decryption.
            if (CipherText == null || CipherText.Length == 0)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "BufferDecryption(byte[]): null or empty argument");
                throw new ArgumentException("null or empty argument");
            }
            ClearText = MakeKeyAndDecryptData(Password, CipherText);
            if (ClearText == null)
                return LastError;
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, "End BufferDecryption(byte[]).");
            return 0;
        }

        /* Decrypt a buffer of data into a string */
        public int BufferDecryptionB(string Password, byte[] CipherText, out string ClearTextString)
        {
            ClearTextString = null;
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, "Begin BufferDecryption(string)(...");
            byte[] ClearText;
            int Status = BufferDecryptionB(Password, CipherText, out ClearText);
            if (Status != 0)
            {
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "BufferDecryption(string): MakeKeyAndDecryptData failed with status = 0x{0:X08}", Status);
                return Status;
            }
            ClearTextString = MakeUnicodeStringFromBytePairs(ClearText, 0, true);  /* never return non-NULL terminated strings */
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, "End BufferDecryption(string). 0x{0:X08}", Status);
            return Status;
        }
        /* Decrypt a buffer of data using byte arrays */
        public int BufferDecryptionB(string Password, byte[] CipherText, out byte[] ClearText)
        {
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, eSensitivity.Verbose, "Begin BufferDecryption(byte[])(\"{0}\",...", Password);
            ClearText = null;
            // Same checks as BufferDecryption, with the key from the B derivation.
            if (CipherText == null || CipherText.Length == 0)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "BufferDecryption(byte[]): null or empty argument");
                throw new ArgumentException("null or empty argument");
            }
            ClearText = MakeKeyAndDecryptDataB(Password, CipherText);
            if (ClearText == null)
                return LastError;
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, "End BufferDecryption(byte[]).");
            return 0;
        }

        /* AES-256-CBC with cipher text stealing, so that the cipher text has the same length as the clear text. */
        private static byte[] AESEncryptWithCipherTextStealing(byte[] Key, int KeyOffset, byte[] IV, int IVOffset, byte[] ClearText,
            int ClearTextOffset, int ClearTextLength)
        {
            // Null or empty key or IV throws; ClearTextLength must be at least 16, which
            // BufferStreamEncryption guarantees, because stealing needs a whole block to borrow
            // from.
            if (Key == null || Key.Length == 0 || IV == null || IV.Length == 0)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "AESEncryptWithCipherTextStealing: null or empty argument");
                throw new ArgumentException("null or empty argument");
            }

            if ((ClearTextOffset + ClearTextLength) > ClearText.Length)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "AESEncryptWithCipherTextStealing: bad input length or offset");
                LastError = ERR_INVALID_ARGUMENT;
                return null;
            }

            // Example: 40 bytes give pad 8 and AESEncryptPortionSize 32: two CBC blocks, then 8
            // stolen bytes.
            int pad = ClearTextLength % AES_BLOCK_BYTES;
            int AESEncryptPortionSize = ClearTextLength - pad;

            byte[] CipherText = new byte[ClearTextLength];
            using (AesProvider Provider = AesProvider.GetAesProvider())
            {
                // AES-256 encrypt a large amount of ClearText using CBC mode
                using (ICryptoTransform Encryptor = SetAES256CBCKeyAndIV(Provider.Aes, false, Key, KeyOffset, IV, IVOffset))
                {
                    if (Encryptor == null)
                        return null;
                    if (!EncryptWithAES256CBCUpdate(Encryptor, ClearText, ClearTextOffset, AESEncryptPortionSize, ref CipherText, 0))
                        return null;
                }

                if (pad != 0)
                {
                    /* The trailing partial block is combined with the tail of the last full cipher block and encrypted
                     * again; the IV for this block is the hash of the cipher text before the last full block.
                     * The two last blocks are then swapped. */
                    byte[] IVXorCipherTextSecondToLastBlock = HashBuf(CipherText, 0, AESEncryptPortionSize - AES_BLOCK_BYTES);
                    if (IVXorCipherTextSecondToLastBlock == null)
                    {
                        Service.Log.Write(LogSeverity.Error, LogCat.Secure, "AESEncryptWithCipherTextStealing: hash computation failed");
                        return null;
                    }
                    byte[] TempPad = new byte[AES_BLOCK_BYTES];      // final data to encrypt
                    // TempPad = the pad clear-text tail bytes followed by the last 16 - pad bytes
                    // of the final full cipher block.
                    Array.Copy(ClearText, ClearTextOffset + ClearTextLength - pad, TempPad, 0, pad);
                    Array.Copy(CipherText, AESEncryptPortionSize + pad - AES_BLOCK_BYTES, TempPad, pad, AES_BLOCK_BYTES - pad);

                    using (ICryptoTransform Encryptor = SetAES256CBCKeyAndIV(Provider.Aes, false, Key, KeyOffset, IVXorCipherTextSecondToLastBlock, 0))
                    {
                        if (Encryptor == null)
                            return null;

                        byte[] CipherTextTemp = EncryptWithAES256CBC(Encryptor, TempPad, AES_BLOCK_BYTES);
                        if (CipherTextTemp == null)
                            return null;

                        // Swap: the first pad bytes of the last full cipher block move to the
                        // tail, and the encrypted TempPad takes that block's place; in the 40-byte
                        // example bytes 16–23 go to 32–39 and bytes 16–31 are overwritten.
                        Array.Copy(CipherText, AESEncryptPortionSize - AES_BLOCK_BYTES, CipherText, AESEncryptPortionSize, pad);
                        Array.Copy(CipherTextTemp, 0, CipherText, AESEncryptPortionSize - AES_BLOCK_BYTES, AES_BLOCK_BYTES);
                    }
                }
            }
            return CipherText;
        }
        /// <summary>
        /// Encrypts Data in place from key material: hashes it into a 48-byte key and IV block,
        /// then uses AES with cipher text stealing for 16 bytes or more, or XORs each byte of
        /// shorter buffers with the sum of key bytes i and i + 32 (mod 256). Length never changes,
        /// so the same region can be decrypted in place.
        /// </summary>
        private static int BufferStreamEncryption(byte[] BinaryArray, byte[] Data, int Offset, int Len)
        {
            if (BinaryArray == null || BinaryArray.Length == 0 || Data == null)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "BufferStreamEncryption: null or empty argument");
                throw new ArgumentException("null or empty argument");
            }
            // A range past the end of Data returns ERR_INVALID_ARGUMENT instead of throwing.
            if ((Offset + Len) > Data.Length)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "BufferStreamEncryption: bad offset or length");
                return ERR_INVALID_ARGUMENT;
            }
            KeyAndDataBlock Key = MakeKeyAndIVBlockFromBinaryArray(BinaryArray);
            if (!Key.NewKey)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "BufferStreamEncryption: MakeKeyAndIVBlockFromBinaryArray failed with status = 0x{0:X08}", LastError);
                return LastError;
            }
            /* Buffers shorter than one block are XORed with the key block */
            if (Len >= AES_BLOCK_BYTES)
            {
                // Key block bytes 0–31 are the AES key and bytes 32–47 the IV.
                byte[] Temp = AESEncryptWithCipherTextStealing(Key.KeyAndDataBlockData, 0, Key.KeyAndDataBlockData,
                    AES_KEY_BYTES, Data, Offset, Len);
                if (Temp == null)
                {
                    Service.Log.Write(LogSeverity.Error, LogCat.Secure, "BufferStreamEncryption: AESEncryptWithCipherTextStealing failed with status = 0x{0:X08}", LastError);
                    return LastError;
                }
                Array.Copy(Temp, 0, Data, Offset, Len);
            }
            else
            {
                for (int i = 0; i < Len; i++)
                {
                    Data[Offset + i] ^= (byte)(Key.KeyAndDataBlockData[i] + Key.KeyAndDataBlockData[i + AES_KEY_BYTES]);
                }
            }
            return 0;
        }

        public int BufferStreamEncryption(byte[] Array, byte[] Data)
        {
            return BufferStreamEncryption(Array, Data, 0, Data.Length);
        }
        /// <summary>
        /// Joins the three arrays in order into one key source, so the same arrays in another order
        /// give a different key.
        /// </summary>
        public int BufferStreamEncryption(byte[] Array1, byte[] Array2, byte[] Array3, byte[] Data, int Offset, int Len)
        {
            byte[] Key = new byte[Array1.Length + Array2.Length + Array3.Length];
            Array.Copy(Array1, Key, Array1.Length);
            Array.Copy(Array2, 0, Key, Array1.Length, Array2.Length);
            Array.Copy(Array3, 0, Key, Array1.Length + Array2.Length, Array3.Length);
            return BufferStreamEncryption(Key, Data, Offset, Len);
        }
        public int BufferStreamEncryption(byte[] Array1, byte[] Array2, byte[] Array3, byte[] Data)
        {
            return BufferStreamEncryption(Array1, Array2, Array3, Data, 0, Data.Length);
        }

        /* Comments relevant to cipher text stealing apply here as well. */
        private static byte[] AESDecryptWithCipherTextStealing(byte[] Key, int KeyOffset, byte[] IV, int IVOffset, byte[] CipherText,
            int CipherTextOffset, int CipherTextLength)
        {
            // Example: 40 bytes give pad 8 and a 32-byte CBC portion, matching the encrypting
            // side.
            int pad = CipherTextLength % AES_BLOCK_BYTES;
            int AESDecryptPortionSize = CipherTextLength - pad;

            byte[] ClearText = new byte[CipherTextLength];

            using (AesProvider Provider = AesProvider.GetAesProvider())
            {
                // The stolen block is undone before CBC decryption because it restores the last
                // full cipher block; this rewrites the caller's CipherText array in place.
                if (pad != 0)
                {
                    // The hash of the cipher text before the last full block is the IV for the stolen block
                    byte[] IVXORCipherTextSecondToLastBlock = HashBuf(CipherText, CipherTextOffset, AESDecryptPortionSize - AES_BLOCK_BYTES);
                    if (IVXORCipherTextSecondToLastBlock == null)
                    {
                        Service.Log.Write(LogSeverity.Error, LogCat.Secure, "AESEncryptWithCipherTextStealing: hash computation failed");
                        return null;
                    }

                    using (ICryptoTransform Decryptor = SetAES256CBCKeyAndIV(Provider.Aes, true, Key, KeyOffset, IVXORCipherTextSecondToLastBlock, 0))
                    {
                        if (Decryptor == null)
                            return null;
                        // Decrypting the block now at the last full position gives TempPad: its
                        // first pad bytes are the clear tail and the rest are the stolen cipher
                        // bytes.
                        byte[] CipherTextTemp = DecryptWithAES256CBC(Decryptor, CipherText, CipherTextOffset + AESDecryptPortionSize - AES_BLOCK_BYTES, AES_BLOCK_BYTES);
                        if (CipherTextTemp == null)
                            return null;

                        // The clear tail goes straight to its final position at
                        // AESDecryptPortionSize.
                        Array.Copy(CipherTextTemp, 0, ClearText, AESDecryptPortionSize, pad);
                        // Restores the original last full cipher block: the tail bytes go back to
                        // its start and the stolen bytes from CipherTextTemp fill its end.
                        Array.Copy(CipherText, CipherTextOffset + AESDecryptPortionSize, CipherText, CipherTextOffset + AESDecryptPortionSize - AES_BLOCK_BYTES, pad);
                        Array.Copy(CipherTextTemp, pad, CipherText, CipherTextOffset + AESDecryptPortionSize + pad - AES_BLOCK_BYTES, AES_BLOCK_BYTES - pad);
                    }
                }
                // AES-256 decrypt a large amount of CipherText using CBC mode
                using (ICryptoTransform Decryptor = SetAES256CBCKeyAndIV(Provider.Aes, true, Key, KeyOffset, IV, IVOffset))
                {
                    if (Decryptor == null)
                        return null;
                    // With that block restored, plain CBC decryption of the whole-block portion
                    // gives the leading clear text.
                    if (!DecryptWithAES256CBCUpdate(Decryptor, CipherText, CipherTextOffset, AESDecryptPortionSize, ref ClearText, 0))
                        return null;
                }
            }
            return ClearText;
        }
        /// <summary>
        /// Mirror of BufferStreamEncryption with the same key block and 16-byte threshold; the
        /// short-buffer XOR undoes itself. Unlike the encrypting side, empty Data throws here.
        /// </summary>
        private static int BufferStreamDecryption(byte[] BinaryArray, byte[] Data, int Offset, int Len)
        {
            Service.Log.WriteBuffer(LogSeverity.Verbose, LogCat.Secure, eSensitivity.Verbose, BinaryArray, "Begin BufferStreamDecryption. {0}", "BinaryArray =");
            if (BinaryArray == null || BinaryArray.Length == 0 || Data == null || Data.Length == 0)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "BufferStreamDecryption: null or empty argument");
                throw new ArgumentException("null or empty argument");
            }
            if ((Offset + Len) > Data.Length)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "BufferStreamDecryption: bad offset or length");
                return ERR_INVALID_ARGUMENT;
            }
            KeyAndDataBlock Key = MakeKeyAndIVBlockFromBinaryArray(BinaryArray);
            if (!Key.NewKey)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "BufferStreamEncryption: MakeKeyAndIVBlockFromBinaryArray failed with status = 0x{0:X08}", LastError);
                return LastError;
            }
            /* Buffers shorter than one block are XORed with the key block */
            if (Len >= AES_BLOCK_BYTES)
            {
                byte[] Temp = AESDecryptWithCipherTextStealing(Key.KeyAndDataBlockData, 0, Key.KeyAndDataBlockData,
                    AES_KEY_BYTES, Data, Offset, Len);
                if (Temp == null)
                {
                    Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "BufferStreamEncryption: AESDecryptWithCipherTextStealing failed with status = 0x{0:X08}", LastError);
                    return LastError;
                }
                Array.Copy(Temp, 0, Data, Offset, Len);
            }
            else
            {
                for (int i = 0; i < Len; i++)
                {
                    Data[Offset + i] ^= (byte)(Key.KeyAndDataBlockData[i] + Key.KeyAndDataBlockData[i + AES_KEY_BYTES]);
                }
            }
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, "End BufferStreamDecryption.");
            return 0;
        }

        public int BufferStreamDecryption(byte[] Array, byte[] Data)
        {
            return BufferStreamDecryption(Array, Data, 0, Data.Length);
        }
        /// <summary>
        /// Must join the three arrays in the same order as the matching BufferStreamEncryption call
        /// to get the same key.
        /// </summary>
        public int BufferStreamDecryption(byte[] Array1, byte[] Array2, byte[] Array3, byte[] Data, int Offset, int Len)
        {
            byte[] Key = new byte[Array1.Length + Array2.Length + Array3.Length];
            Array.Copy(Array1, Key, Array1.Length);
            Array.Copy(Array2, 0, Key, Array1.Length, Array2.Length);
            Array.Copy(Array3, 0, Key, Array1.Length + Array2.Length, Array3.Length);
            return BufferStreamDecryption(Key, Data, Offset, Len);
        }
        public int BufferStreamDecryption(byte[] Array1, byte[] Array2, byte[] Array3, byte[] Data)
        {
            return BufferStreamDecryption(Array1, Array2, Array3, Data, 0, Data.Length);
        }

        /// <summary>
        /// Creates or truncates the file and writes the bytes unchanged; any I/O error gives false
        /// with ERR_WRITE.
        /// </summary>
        private static bool Write8BitStringToFile(string File, byte[] Data)
        {
            try
            {
                using (FileStream stream = new FileStream(File, FileMode.Create))
                {
                    stream.Write(Data, 0, Data.Length);
                }
            }
            catch (Exception e)
            {
                LastError = ERR_WRITE;
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "Write8BitStringToFile: write failed - ");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Whole-file read; the length is cast to int, which limits files to int.MaxValue bytes.
        /// Null with ERR_READ on failure.
        /// </summary>
        private static byte[] ReadBytesFromFile(string File)
        {
            try
            {
                using (BinaryReader Reader = new BinaryReader(new FileStream(File, FileMode.Open, FileAccess.Read)))
                {
                    return Reader.ReadBytes((int)Reader.BaseStream.Length);
                }
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "ReadBytesFromFile: read failed");
                LastError = ERR_READ;
                return null;
            }
        }

        /// <summary>
        /// Reads the whole file as UTF-16 little-endian text; null with ERR_READ on failure.
        /// </summary>
        private static string Read16BitStringFromFile(string File)
        {
            try
            {
                using (StreamReader Reader = new StreamReader(File, Encoding.Unicode))
                {
                    return Reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "Read16BitStringFromFile: read failed - ");
                LastError = ERR_READ;
                return null;
            }
        }
        /// <summary>
        /// Same whole-file read as ReadBytesFromFile, used for hex key and signature text.
        /// </summary>
        private static byte[] Read8BitStringFromFile(string File)
        {
            try
            {
                using (BinaryReader Reader = new BinaryReader(new FileStream(File, FileMode.Open, FileAccess.Read)))
                {
                    return Reader.ReadBytes((int)Reader.BaseStream.Length);
                }
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "Read8BitStringFromFile: read failed - ");
                LastError = ERR_READ;
                return null;
            }
        }

        /// <summary>
        /// Reads a hex file written by Write8BitStringToEncryptedFile and decrypts it with the
        /// internal password; for a CreateRSAKeys private key file the result is the hex text of
        /// the DER key.
        /// </summary>
        private static byte[] ReadFromEncryptedFile(string File)
        {
            byte[] HexData = Read8BitStringFromFile(File);
            if (HexData == null)
                return null;
            byte[] Data = Hex8ToBinary(HexData);
            byte[] Text = MakeKeyAndDecryptData(InternalEncryptionPassword, Data);
            if (Text == null)
                return null;
            return Text;
        }

        /// <summary>
        /// Encrypts with the internal password and stores the block as uppercase hex ASCII, so the
        /// file is plain text.
        /// </summary>
        private static bool Write8BitStringToEncryptedFile(string File, byte[] ClearText)
        {
            byte[] Data = MakeKeyAndEncryptData(InternalEncryptionPassword, ClearText);
            if (Data == null)
                return false;
            byte[] HexData = BinaryToHex8(Data);
            return Write8BitStringToFile(File, HexData);
        }

        /* RSA Encryption routines
         */

        private static bool WriteTagAndLength(MemoryStream Stream, DerType Type, int Length)
        {
            // DER length: short form below 128, 0x81 plus one byte below 256, otherwise 0x82 plus
            // two big-endian bytes, so lengths must stay below 65536; e.g. 270 becomes 82 01 0E.
            try
            {
                Stream.WriteByte((byte)Type);
                if (Length < 128)
                {
                    Stream.WriteByte((byte)(Length & 0x7f));
                }
                else if (Length < 256)
                {
                    Stream.WriteByte(0x81);
                    Stream.WriteByte((byte)(Length & 0xff));
                }
                else
                {
                    Stream.WriteByte(0x82);
                    Stream.WriteByte((byte)((Length >> 8) & 0xff));
                    Stream.WriteByte((byte)(Length & 0xff));
                }
                return true;
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "WriteTagAndLength: write failed - ");
                LastError = ERR_WRITE;
                return false;
            }
        }

        /// <summary>
        /// Writes a small INTEGER in one or two bytes; the shown callers pass only 0, the version
        /// fields of the private key structures.
        /// </summary>
        private static bool WriteTagAndInteger(MemoryStream Stream, DerType Type, UInt32 Value)
        {
            try
            {
                Stream.WriteByte((byte)Type);
                if (Value < 256)
                {
                    Stream.WriteByte(1);
                    Stream.WriteByte((byte)Value);
                }
                else
                {
                    Stream.WriteByte(2);
                    Stream.WriteByte((byte)((Value >> 8) & 0xff));
                    Stream.WriteByte((byte)(Value & 0xff));
                }
                return true;
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "WriteTagAndInteger: write failed - ");
                LastError = ERR_WRITE;
                return false;
            }
        }

        /// <summary>
        /// AddZeroByte writes a leading 0x00 counted in the length, keeping a DER INTEGER with a
        /// high first bit positive; ReadTagAndLength removes one such zero again.
        /// </summary>
        private static bool WriteTagAndBytes(MemoryStream Stream, DerType Type, byte[] Bytes, bool AddZeroByte)
        {
            try
            {
                int Length = Bytes.Length;
                if (AddZeroByte)
                    Length++;
                if (!WriteTagAndLength(Stream, Type, Length))
                    return false;
                if (AddZeroByte)
                    Stream.WriteByte((byte)0);
                Stream.Write(Bytes, 0, Bytes.Length);
                return true;
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "WriteTagAndBytes: write failed - ");
                LastError = ERR_WRITE;
                return false;
            }
        }

        /// <summary>
        /// Builds an X.509 public key structure (algorithm identifier, then a bit string holding
        /// the modulus and exponent sequence) into a fixed buffer. Length counts the modulus with
        /// its zero byte, the exponent and 6 integer header bytes: with a 256-byte modulus and
        /// 3-byte exponent it is 266, and Dest's 294 bytes are filled exactly.
        /// </summary>
        private static byte[] RsaParametersToX509(RSAParameters Parameters)
        {
            int Length = Parameters.Modulus.Length + 1 +
                            Parameters.Exponent.Length + 6;
            byte[] Dest = new byte[Length + 28];
            MemoryStream Stream = new MemoryStream(Dest, true);
            try
            {
                // Outer content is Length + 24: 15 bytes of algorithm identifier, a 4-byte bit
                // string header and Length + 5 bytes of bit string content.
                if (!WriteTagAndLength(Stream, DerType.DER_SEQUENCE, Length + 24))
                    return null;
                if (!WriteTagAndBytes(Stream, DerType.DER_SEQUENCE, OidSequence, false))
                    return null;
                // Bit string content: the unused-bits byte, the 4-byte inner sequence header and
                // the Length-byte sequence.
                if (!WriteTagAndLength(Stream, DerType.DER_BIT_STRING, Length + 5))
                    return null;
                // Zero unused bits in the bit string.
                Stream.WriteByte(0);
                if (!WriteTagAndLength(Stream, DerType.DER_SEQUENCE, Length))
                    return null;
                if (!WriteTagAndBytes(Stream, DerType.DER_INTEGER, Parameters.Modulus, true))
                    return null;
                if (!WriteTagAndBytes(Stream, DerType.DER_INTEGER, Parameters.Exponent, false))
                    return null;
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "RSAParametersToX509: write failed - ");
                LastError = ERR_PUBLIC_KEY_FORMAT;
                return null;
            }
            finally
            {
                Stream.Close();
            }
            return Dest;
        }

        /// <summary>
        /// Builds PKCS#8 private key data: version 0, algorithm identifier, and an OCTET STRING
        /// holding the RSA private key sequence (version 0 and eight components, each but the
        /// exponent with a leading zero). For a 2048-bit key (256-byte modulus and D, 128-byte
        /// primes and CRT values, 3-byte exponent) Length is 1190 and Dest's 1220 bytes are filled
        /// exactly. Exceptions here reach the caller.
        /// </summary>
        private static byte[] RsaParametersToPKCS8(RSAParameters Parameters)
        {
            int Length = Parameters.Modulus.Length + 1 +
                            Parameters.Exponent.Length + Parameters.D.Length + 1 +
                            Parameters.P.Length + 1 + Parameters.Q.Length + 1 +
                            Parameters.DP.Length + 1 + Parameters.DQ.Length + 1 +
                            Parameters.InverseQ.Length + 1 + 28;
            byte[] Dest = new byte[Length + 30];
            MemoryStream Stream = new MemoryStream(Dest, true);
            try
            {
                // Outer content: 3-byte version, 15-byte identifier, 4-byte octet string header
                // and Length + 4 bytes of content, i.e. Length + 26.
                if (!WriteTagAndLength(Stream, DerType.DER_SEQUENCE, Length + 26))
                    return null;
                if (!WriteTagAndInteger(Stream, DerType.DER_INTEGER, 0))
                    return null;
                if (!WriteTagAndBytes(Stream, DerType.DER_SEQUENCE, OidSequence, false))
                    return null;
                // Octet string content: the 4-byte inner sequence header plus Length.
                if (!WriteTagAndLength(Stream, DerType.DER_OCTET_STRING, Length + 4))
                    return null;
                if (!WriteTagAndLength(Stream, DerType.DER_SEQUENCE, Length))
                    return null;
                if (!WriteTagAndInteger(Stream, DerType.DER_INTEGER, 0))
                    return null;
                if (!WriteTagAndBytes(Stream, DerType.DER_INTEGER, Parameters.Modulus, true))
                    return null;
                if (!WriteTagAndBytes(Stream, DerType.DER_INTEGER, Parameters.Exponent, false))
                    return null;
                if (!WriteTagAndBytes(Stream, DerType.DER_INTEGER, Parameters.D, true))
                    return null;
                if (!WriteTagAndBytes(Stream, DerType.DER_INTEGER, Parameters.P, true))
                    return null;
                if (!WriteTagAndBytes(Stream, DerType.DER_INTEGER, Parameters.Q, true))
                    return null;
                if (!WriteTagAndBytes(Stream, DerType.DER_INTEGER, Parameters.DP, true))
                    return null;
                if (!WriteTagAndBytes(Stream, DerType.DER_INTEGER, Parameters.DQ, true))
                    return null;
                if (!WriteTagAndBytes(Stream, DerType.DER_INTEGER, Parameters.InverseQ, true))
                    return null;
            }
            finally
            {
                Stream.Close();
            }
            return Dest;
        }


        /* Exported */
        public int CreateRSAKeys(string PrivateKeyFile, string PublicKeyFile)
        {
            // Generates a key pair; the private key file holds DER, then hex, then a block
            // encrypted with the internal password, then hex again, while the public key file
            // holds DER as hex. Both files are created or overwritten, and a failure on the public
            // side leaves the private file already written.
            try
            {
                // 1024 * 2 asks for a 2048-bit key, the size the fixed header arithmetic in the
                // DER writers is laid out for.
                using (RSACryptoServiceProvider RsaProvider = new RSACryptoServiceProvider(1024 * 2))
                {
                    RSAParameters Parameters = RsaProvider.ExportParameters(true);
                    byte[] PKCS8Key = RsaParametersToPKCS8(Parameters);
                    if (PKCS8Key == null)
                    {
                        Service.Log.Write(LogSeverity.Error, LogCat.Secure, "CreateRSAKeys: RsaParametersToPKCS8 failed with status = 0x{0:X08}", LastError);
                        return LastError;
                    }
                    // The hex text, not the binary DER, is what gets encrypted;
                    // RsaSignStreamWithMemKey and RsaDecryptStreamInMemory expect this double hex
                    // layering.
                    byte[] HexPrivateKey = BinaryToHex8(PKCS8Key);
                    if (!Write8BitStringToEncryptedFile(PrivateKeyFile, HexPrivateKey))
                    {
                        Service.Log.Write(LogSeverity.Error, LogCat.Secure, "CreateRSAKeys: Write8BitStringToEncryptedFile failed with status = 0x{0:X08}", LastError);
                        return LastError;
                    }
                    PKCS8Key = RsaParametersToX509(Parameters);
                    if (PKCS8Key == null)
                    {
                        Service.Log.Write(LogSeverity.Error, LogCat.Secure, "CreateRSAKeys: RsaParametersToX509 failed with status = 0x{0:X08}", LastError);
                        return LastError;
                    }
                    byte[] HexPublicKey = BinaryToHex8(PKCS8Key);

                    if (!Write8BitStringToFile(PublicKeyFile, HexPublicKey))
                    {
                        Service.Log.Write(LogSeverity.Error, LogCat.Secure, "CreateRSAKeys: Write8BitStringToFile failed with status = 0x{0:X08}", LastError);
                        return LastError;
                    }
                }
                return 0;
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "RSAParametersToX509: parameter export failed - ");
                return ERR_WRITE;
            }
        }

        /// <summary>
        /// Reads the tag and first length byte as one little-endian UInt16, so the low byte is the
        /// tag and the high byte the length or long-form marker; e.g. 30 82 01 22 gives tag 0x30
        /// and length 0x0122 = 290. Longer than two-byte long forms are rejected, and
        /// EliminateLeadingZero skips one 0x00 and shortens the length.
        /// </summary>
        private static int ReadTagAndLength(BinaryReader Reader, DerType ValidType, bool EliminateLeadingZero)
        {
            try
            {
                UInt16 Code = Reader.ReadUInt16();
                if ((Code & 0xFF) != (UInt16)ValidType)
                {
                    LastError = ERR_PUBLIC_KEY_FORMAT;
                    return -1;
                }
                int Temp;
                int Length = Temp = Code >> 8;
                if (Temp > 0x82)
                {
                    LastError = ERR_PUBLIC_KEY_FORMAT;
                    return -1;
                }
                else if (Temp == 0x81)
                {
                    Length = Reader.ReadByte();
                }
                else if (Temp == 0x82)
                {
                    Length = (Reader.ReadByte() << 8) | Reader.ReadByte();
                }
                if (EliminateLeadingZero)
                {
                    // The readers are created with ASCII encoding, so PeekChar sees a zero byte as
                    // 0; a one-byte element keeps its zero, since that is the value itself.
                    if (Length > 1 && Reader.PeekChar() == 0)
                    {
                        Reader.ReadByte();
                        Length--;
                    }
                }
                return Length;
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "ReadTagAndLength: read failed - ");
                LastError = ERR_PUBLIC_KEY_FORMAT;
                return -1;
            }
        }

        /// <summary>
        /// Reads one element's contents after removing a leading zero byte; null when the tag or
        /// length check fails.
        /// </summary>
        private static byte[] ReadTagAndBytes(BinaryReader Reader, DerType ValidType)
        {
            try
            {
                int Len = ReadTagAndLength(Reader, ValidType, true);
                if (Len < 0)
                    return null;
                byte[] Data = new byte[Len];
                Reader.Read(Data, 0, Len);
                return Data;
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "ReadTagAndBytes: read failed - ");
                LastError = ERR_PUBLIC_KEY_FORMAT;
                return null;
            }
        }
        /// <summary>
        /// Walks the layout written by RsaParametersToPKCS8 in order, checking tags, the algorithm
        /// identifier and the inner version, and fills all eight RSAParameters fields. Most
        /// mismatches give ERR_PRIVATE_KEY_FORMAT, while a wrong identifier or a read exception
        /// gives ERR_PUBLIC_KEY_FORMAT.
        /// </summary>
        private static bool PKCS8ToRsaPrivateKey(byte[] PKCS8Key, ref RSAParameters Parameters)
        {
            BinaryReader Reader = new BinaryReader(new MemoryStream(PKCS8Key), Encoding.ASCII);
            try
            {
                int Len = ReadTagAndLength(Reader, DerType.DER_SEQUENCE, false);
                if (Len < 0)
                    return false;
                Len = ReadTagAndLength(Reader, DerType.DER_INTEGER, false);
                if (Len != 1)
                {
                    LastError = ERR_PRIVATE_KEY_FORMAT;
                    return false;
                }
                // Reads the outer version byte without checking it; the inner version is checked
                // further down.
                byte Code = Reader.ReadByte();
                byte[] Temp = new byte[13];
                Temp = ReadTagAndBytes(Reader, DerType.DER_SEQUENCE);
                if (Temp == null)
                {
                    LastError = ERR_PRIVATE_KEY_FORMAT;
                    return false;
                }
                if (!CompareBytes(Temp, OidSequence))
                {
                    LastError = ERR_PUBLIC_KEY_FORMAT;
                    return false;
                }
                Len = ReadTagAndLength(Reader, DerType.DER_OCTET_STRING, false);
                if (Len < 0)
                {
                    LastError = ERR_PRIVATE_KEY_FORMAT;
                    return false;
                }
                Len = ReadTagAndLength(Reader, DerType.DER_SEQUENCE, false);
                if (Len < 0)
                {
                    LastError = ERR_PRIVATE_KEY_FORMAT;
                    return false;
                }
                Len = ReadTagAndLength(Reader, DerType.DER_INTEGER, false);
                if (Len < 0)
                {
                    LastError = ERR_PRIVATE_KEY_FORMAT;
                    return false;
                }
                // The inner version must be a single zero byte, as RsaParametersToPKCS8 writes it.
                Code = Reader.ReadByte();
                if (Len != 1 || Code != 0)
                {
                    LastError = ERR_PRIVATE_KEY_FORMAT;
                    return false;
                }
                Parameters.Modulus = ReadTagAndBytes(Reader, DerType.DER_INTEGER);
                if (Parameters.Modulus == null)
                {
                    LastError = ERR_PRIVATE_KEY_FORMAT;
                    return false;
                }
                Parameters.Exponent = ReadTagAndBytes(Reader, DerType.DER_INTEGER);
                if (Parameters.Exponent == null)
                {
                    LastError = ERR_PRIVATE_KEY_FORMAT;
                    return false;
                }
                Parameters.D = ReadTagAndBytes(Reader, DerType.DER_INTEGER);
                if (Parameters.D == null)
                {
                    LastError = ERR_PRIVATE_KEY_FORMAT;
                    return false;
                }
                Parameters.P = ReadTagAndBytes(Reader, DerType.DER_INTEGER);
                if (Parameters.P == null)
                {
                    LastError = ERR_PRIVATE_KEY_FORMAT;
                    return false;
                }
                Parameters.Q = ReadTagAndBytes(Reader, DerType.DER_INTEGER);
                if (Parameters.Q == null)
                {
                    LastError = ERR_PRIVATE_KEY_FORMAT;
                    return false;
                }
                Parameters.DP = ReadTagAndBytes(Reader, DerType.DER_INTEGER);
                if (Parameters.DP == null)
                {
                    LastError = ERR_PRIVATE_KEY_FORMAT;
                    return false;
                }
                Parameters.DQ = ReadTagAndBytes(Reader, DerType.DER_INTEGER);
                if (Parameters.DQ == null)
                {
                    LastError = ERR_PRIVATE_KEY_FORMAT;
                    return false;
                }
                Parameters.InverseQ = ReadTagAndBytes(Reader, DerType.DER_INTEGER);
                if (Parameters.InverseQ == null)
                {
                    LastError = ERR_PRIVATE_KEY_FORMAT;
                    return false;
                }
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "PKCS8ToRsaPrivateKey: read failed - ");
                LastError = ERR_PUBLIC_KEY_FORMAT;
                return false;
            }
            finally
            {
                Reader.Close();
            }
            return true;
        }

        /// <summary>
        /// Reads the layout written by RsaParametersToX509: algorithm identifier equal to
        /// OidSequence, bit string, then the modulus and exponent sequence.
        /// </summary>
        private static bool X509ToRsaPublicKey(byte[] X509Key, ref RSAParameters Parameters)
        {
            BinaryReader Reader = new BinaryReader(new MemoryStream(X509Key), Encoding.ASCII);
            try
            {
                int Len = ReadTagAndLength(Reader, DerType.DER_SEQUENCE, false);
                if (Len < 0)
                    return false;
                byte[] Temp = new byte[13];
                Temp = ReadTagAndBytes(Reader, DerType.DER_SEQUENCE);
                if (Temp == null)
                    return false;
                if (!CompareBytes(Temp, OidSequence))
                {
                    LastError = ERR_PUBLIC_KEY_FORMAT;
                    return false;
                }
                Len = ReadTagAndLength(Reader, DerType.DER_BIT_STRING, false);
                if (Len < 0)
                    return false;
                // Skips the bit string's unused-bits byte.
                Reader.ReadByte();
                Len = ReadTagAndLength(Reader, DerType.DER_SEQUENCE, false);
                if (Len < 0)
                    return false;

                Parameters.Modulus = ReadTagAndBytes(Reader, DerType.DER_INTEGER);
                if (Parameters.Modulus == null)
                    return false;
                Parameters.Exponent = ReadTagAndBytes(Reader, DerType.DER_INTEGER);
                if (Parameters.Exponent == null)
                    return false;
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "X509ToRsaPublicKey: read failed - ");
                LastError = ERR_PUBLIC_KEY_FORMAT;
                return false;
            }
            finally
            {
                Reader.Close();
            }
            return true;

        }

        /// <summary>
        /// Parses the DER key into RSAParameters and imports it; an import exception becomes false
        /// with the private or public key format error to match the key kind.
        /// </summary>
        private static bool SetRsaKey(RSACryptoServiceProvider Provider, bool PrivateKey, byte[] Key)
        {
            try
            {
                RSAParameters Parameters = new RSAParameters();
                if (PrivateKey)
                {
                    if (!PKCS8ToRsaPrivateKey(Key, ref Parameters))
                        return false;
                }
                else if (!X509ToRsaPublicKey(Key, ref Parameters))
                    return false;

                Provider.ImportParameters(Parameters);
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "SetRsaKey: parameter import failed - ");
                if (PrivateKey)
                {
                    LastError = ERR_PRIVATE_KEY_FORMAT;
                }
                else
                {
                    LastError = ERR_PUBLIC_KEY_FORMAT;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Verifies an RSA PKCS#1 v1.5 SHA-1 signature over Message, with key and signature given
        /// as hex ASCII; a signature that does not verify sets ERR_INVALID_SIGNATURE, and
        /// exceptions set ERR_READ.
        /// </summary>
        private static bool RsaVerifyStreamWithMemKey(byte[] Hex8PublicKey, byte[] Message, byte[] Hex8Signature)
        {
            try
            {
                bool verified = false;
                // The requested size only sets up the provider; ImportParameters then replaces its
                // key with the imported one.
                using (RSACryptoServiceProvider RsaProvider = new RSACryptoServiceProvider(1024 * 2))
                {
                    byte[] PublicKey = Hex8ToBinary(Hex8PublicKey);
                    if (!SetRsaKey(RsaProvider, false, PublicKey))
                        return false;
                    byte[] Signature = Hex8ToBinary(Hex8Signature);
                    verified = RsaProvider.VerifyData(Message, new SHA1CryptoServiceProvider(), Signature);
                }
                if (!verified)
                {
                    Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "RsaVerifyStreamWithMemKey: signature did not verify");
                    LastError = ERR_INVALID_SIGNATURE;
                }
                return verified;
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, e, "RsaVerifyStreamWithMemKey: verify failed - ");
                LastError = ERR_READ;
                return false;
            }
        }

        public int VerifyRSASignature(byte[] Hex8PublicKey, byte[] Message, byte[] Hex8Signature)
        {
            if (!RsaVerifyStreamWithMemKey(Hex8PublicKey, Message, Hex8Signature))
            {
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "VerifyRSASignature: RsaVerifyStreamWithMemKey failed with status = 0x{0:X08}", LastError);
                return LastError;
            }
            else
            {
                return 0;
            }
        }
        /* Exported */
        public int VerifyRSASignature(string HexPublicKey, byte[] Message, byte[] Hex8Signature)
        {
            // The hex key text is narrowed to one byte per char before parsing.
            return VerifyRSASignature(GetLowBytesFromUnicodeString(HexPublicKey), Message, Hex8Signature);
        }
        private static bool RsaVerifyStream(string PublicKeyFile, byte[] Message, byte[] Hex8Signature)
        {
            byte[] HexPublicKey = Read8BitStringFromFile(PublicKeyFile);
            if (HexPublicKey == null)
                return false;

            return RsaVerifyStreamWithMemKey(HexPublicKey, Message, Hex8Signature);
        }

        /// <summary>
        /// Verifies the message bytes as read; the signature file holds the hex text written by
        /// RsaSignFile.
        /// </summary>
        private static bool RsaVerifyFile(string PublicKeyFile, string MessageFile, string SignatureFile)
        {
            byte[] Message = ReadBytesFromFile(MessageFile);
            if (Message == null)
                return false;

            byte[] HexSignature = Read8BitStringFromFile(SignatureFile);
            if (HexSignature == null)
                return false;

            return RsaVerifyStream(PublicKeyFile, Message, HexSignature);
        }

        /* Verify the RSA signature on a file. */
        public int VerifyRSAFileSignature(string PublicKeyFile, string FileToVerify, string SignatureFile)
        {
            // A missing key or data file gives ERR_KEY_FILE_MISSING; a missing signature file
            // shows up later as ERR_READ from the read helper.
            if (!File.Exists(PublicKeyFile) || !File.Exists(FileToVerify))
            {
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "VerifyRSAFileSignature: key or data file missing");
                return ERR_KEY_FILE_MISSING;
            }

            if (!RsaVerifyFile(PublicKeyFile, FileToVerify, SignatureFile))
            {
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "VerifyRSAFileSignature: RsaVerifyFile failed with status = 0x{0:X08}", LastError);
                return LastError;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Accepts the private key either as the hex content of an encrypted key file
        /// (KeyIsEncrypted: unhex, decrypt with the internal password, unhex again) or as plain hex
        /// DER, then signs Message with SHA-1 and returns the signature as hex ASCII.
        /// </summary>
        private static byte[] RsaSignStreamWithMemKey(byte[] Hex8PrivateKey, byte[] Message, bool KeyIsEncrypted)
        {
            byte[] PrivateKey;
            if (KeyIsEncrypted)
            {
                byte[] ecipher = Hex8ToBinary(Hex8PrivateKey);
                byte[] hexpWrapped = MakeKeyAndDecryptData(InternalEncryptionPassword, ecipher);
                if (hexpWrapped == null)
                {
                    Service.Log.Write(LogSeverity.Error, LogCat.Secure, "RsaSignStreamWithMemKey: MakeKeyAndDecryptData failed with status = 0x{0:X08}", LastError);
                    return null;
                }
                PrivateKey = Hex8ToBinary(hexpWrapped);
                if (PrivateKey == null)
                {
                    Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "RsaSignStreamWithMemKey: Hex8ToBinary failed with status = 0x{0:X08}", LastError);
                    return null;
                }
            }
            else
            {
                PrivateKey = Hex8ToBinary(Hex8PrivateKey);
            }

            try
            {
                using (RSACryptoServiceProvider RsaProvider = new RSACryptoServiceProvider(1024 * 2))
                {
                    if (!SetRsaKey(RsaProvider, true, PrivateKey))
                    {
                        Service.Log.Write(LogSeverity.Error, LogCat.Secure, "RsaSignStreamWithMemKey: SetRsaKey failed with status = 0x{0:X08}", LastError);
                        return null;
                    }
                    return BinaryToHex8(RsaProvider.SignData(Message, new SHA1CryptoServiceProvider()));
                }
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "RsaSignStreamWithMemKey: signing failed - ");
                LastError = ERR_SIGN;
                return null;
            }
        }

        private static byte[] SignStream(string PrivateKeyFile, byte[] Message)
        {
            // ReadFromEncryptedFile already removes the outer hex and encryption, so the key is
            // passed on as plain hex DER.
            byte[] HexB = ReadFromEncryptedFile(PrivateKeyFile);
            if (HexB == null)
                return null;
            return RsaSignStreamWithMemKey(HexB, Message, false);
        }

        private static byte[] RSASignStream(string PrivateKeyFile, byte[] Message)
        {
            // Same steps as SignStream: decrypt the key file, then sign with the plain hex key.
            byte[] HexB = ReadFromEncryptedFile(PrivateKeyFile);
            if (HexB == null)
                return null;
            return RsaSignStreamWithMemKey(HexB, Message, false);
        }
        /// <summary>
        /// Reads the whole file to sign, signs it with the key file and writes the hex signature,
        /// replacing any existing signature file.
        /// </summary>
        private static bool RsaSignFile(string PrivateKeyFile, string MessageFile, string SignatureFile)
        {
            byte[] Message = null;
            try
            {
                using (BinaryReader Reader = new BinaryReader(new FileStream(MessageFile, FileMode.Open, FileAccess.Read)))
                {
                    Message = Reader.ReadBytes((int)Reader.BaseStream.Length);
                }
            }
            catch (Exception e)
            {
                LastError = ERR_READ;
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "RsaSignFile - ");
                return false;
            }
            byte[] HexSignature = RSASignStream(PrivateKeyFile, Message);
            if (HexSignature == null)
                return false;
            return Write8BitStringToFile(SignatureFile, HexSignature);
        }

        public int CreateRSAFileSignature(string PrivateKeyFile, string FileToSign, string SignatureFile)
        {
            // Missing key or input file gives ERR_KEY_FILE_MISSING before any reading starts.
            if (!File.Exists(PrivateKeyFile) || !File.Exists(FileToSign))
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "CreateRSAFileSignature: key or data file missing");
                return ERR_KEY_FILE_MISSING;
            }

            if (!RsaSignFile(PrivateKeyFile, FileToSign, SignatureFile))
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "CreateRSAFileSignature: RsaSignFile failed with status = 0x{0:X08}", LastError);
                return LastError;
            }
            else
            {
                return 0;
            }
        }

        public int CreateRSASignature(byte[] Hex8PrivateKey, byte[] Message, out byte[] Hex8Signature)
        {
            // Hex8PrivateKey must be in the encrypted form, i.e. the bytes of a private key file
            // from CreateRSAKeys.
            Hex8Signature = RsaSignStreamWithMemKey(Hex8PrivateKey, Message, true);
            if (Hex8Signature == null)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "CreateRSASignature: RsaSignStreamWithMemKey failed with status = 0x{0:X08}", LastError);
                return LastError;
            }
            else
            {
                return 0;
            }
        }

        /* RSA-OAEP encryption with a 2048-bit public key given as hex encoded X.509 data */
        private static byte[] RsaEncryptStreamInMemory(byte[] Hex8PublicKey, byte[] ClearText)
        {
            // RSA encryption with OAEP (the true flag); with a 2048-bit key OAEP with SHA-1 limits
            // the clear text to 214 bytes, enough for the 32-byte data key, the 33-byte challenge
            // and the wrapped password.
            byte[] PublicKey = Hex8ToBinary(Hex8PublicKey);
            if (PublicKey == null)
                return null;

            try
            {
                using (RSACryptoServiceProvider RsaProvider = new RSACryptoServiceProvider(1024 * 2))
                {
                    if (!SetRsaKey(RsaProvider, false, PublicKey))
                        return null;
                    return RsaProvider.Encrypt(ClearText, true);
                }
            }
            catch (Exception e)
            {
                LastError = ERR_RSA_ENCRYPT;
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "RsaEncryptStreamInMemory: encryption failed - ");
                return null;
            }
        }

        private static byte[] RsaEncryptStream(string PublicKeyFile, byte[] ClearText)
        {
            // The public key file holds the hex DER written by CreateRSAKeys.
            byte[] HexA = Read8BitStringFromFile(PublicKeyFile);
            if (HexA == null)
                return null;
            return RsaEncryptStreamInMemory(HexA, ClearText);
        }

        /// <summary>
        /// Unwraps the private key from its encrypted-file form (hex, decrypt with the internal
        /// password, hex again) and OAEP-decrypts CipherText; a decryption exception, including one
        /// from a non-matching key, gives ERR_RSA_DECRYPT.
        /// </summary>
        private static byte[] RsaDecryptStreamInMemory(byte[] EncryptedHexPrivateKey, byte[] CipherText)
        {
            byte[] PrivateKey = Hex8ToBinary(EncryptedHexPrivateKey);
            if (PrivateKey == null)
                return null;
            byte[] ClearData = MakeKeyAndDecryptData(InternalEncryptionPassword, PrivateKey);
            if (ClearData == null)
                return null;
            byte[] RawPrivateKey = Hex8ToBinary(ClearData);
            try
            {
                using (RSACryptoServiceProvider RsaProvider = new RSACryptoServiceProvider(1024 * 2))
                {
                    if (!SetRsaKey(RsaProvider, true, RawPrivateKey))
                        return null;
                    return RsaProvider.Decrypt(CipherText, true);
                }
            }
            catch (Exception e)
            {
                LastError = ERR_RSA_DECRYPT;
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, e, "RsaDecryptStreamInMemory: decryption failed - ");
                return null;
            }
        }

        private static byte[] RsaDecryptHexStreamInMemory(byte[] EncryptedHexPrivateKey, byte[] Hex8CipherText)
        {
            // The cipher text arrives as hex ASCII, as GenerateChallenge and EncryptBufferToFile
            // produce it.
            byte[] CipherText = Hex8ToBinary(Hex8CipherText);
            if (CipherText == null)
                return null;
            return RsaDecryptStreamInMemory(EncryptedHexPrivateKey, CipherText);
        }

        private static byte[] RsaDecryptStream(string PrivateKeyFile, byte[] Hex8CipherText)
        {
            byte[] HexA = Read8BitStringFromFile(PrivateKeyFile);
            if (HexA == null)
                return null;
            return RsaDecryptHexStreamInMemory(HexA, Hex8CipherText);
        }

        /* Exported */
        public int EncryptWithPublicKey(string Hex16PublicKey, byte[] ClearData, out byte[] CipherText)
        {
            // Hybrid envelope: a random 32-byte AES key is RSA-OAEP encrypted and the data goes
            // through CompressAndEncryptBlock with it; the output is 4 version bytes, RsaLen and
            // DataLen as little-endian ints, a third int left zero, then the RSA block and the
            // data block. Example: 256 + 96 bytes give 16 + 256 + 96 = 368.
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, "Begin EncryptWithPublicKey(...)");
            byte[] Key = GenerateAES256Key();   // Make a key for the data encryption
            if (Key == null)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "EncryptWithPublicKey: GenerateAES256Key failed with status = 0x{0:X08}", LastError);
                CipherText = null;
                return LastError;
            }
            byte[] KeyEncryptedData = RsaEncryptStreamInMemory(GetLowBytesFromUnicodeString(Hex16PublicKey), Key);

            if (KeyEncryptedData == null)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "EncryptWithPublicKey: RsaEncryptStreamInMemory failed with status = 0x{0:X08}", LastError);
                CipherText = null;
                return LastError;
            }

            byte[] DataEncryptedData = CompressAndEncryptBlock(Key, ClearData);
            if (DataEncryptedData == null)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "EncryptWithPublicKey: CompressAndEncryptBlock failed with status = 0x{0:X08}", LastError);
                CipherText = null;
                return LastError;
            }

            int RsaLen = KeyEncryptedData.Length;
            int DataLen = DataEncryptedData.Length;
            CipherText = new byte[RSA_CRYPT_VERSION_1_BYTES.Length + sizeof(Int32) * 3 + /* 16 bytes header */ RsaLen + DataLen];
            Array.Copy(RSA_CRYPT_VERSION_1_BYTES, 0, CipherText, 0, RSA_CRYPT_VERSION_1_BYTES.Length);
            Array.Copy(Int32ToBytes(RsaLen), 0, CipherText, RSA_CRYPT_VERSION_1_BYTES.Length, sizeof(Int32));
            Array.Copy(Int32ToBytes(DataLen), 0, CipherText, RSA_CRYPT_VERSION_1_BYTES.Length + sizeof(Int32), sizeof(Int32));
            Array.Copy(KeyEncryptedData, 0, CipherText, RSA_CRYPT_VERSION_1_BYTES.Length + sizeof(Int32) * 3, RsaLen);
            Array.Copy(DataEncryptedData, 0, CipherText, RSA_CRYPT_VERSION_1_BYTES.Length +
                sizeof(Int32) * 3 + RsaLen, DataLen);
            return 0;
        }
        /* Exported */
        public int EncryptStringWithPublicKey(string Hex16PublicKey, string ClearTextString, out byte[] CipherText)
        {
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, "Begin EncryptStringWithPublicKey(...)");
            // The string is encoded as UTF-16 without a mark; DecryptStringWithPrivateKey reads it
            // back.
            byte[] ClearData = GetUnicodeBytePairs(ClearTextString, false);
            return EncryptWithPublicKey(Hex16PublicKey, ClearData, out CipherText);
        }

        /* Exported */
        public int DecryptWithPrivateKey(string Hex16PrivateKey, byte[] CipherText, out byte[] ClearText)
        {
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, "Begin DecryptWithPrivateKey(...)");
            // The private key string is the hex of an encrypted key file; the header must hold the
            // version, non-negative lengths and an exact total, then the RSA block is read at
            // offset 16, past the unused third int, and the data block follows it.
            if (CipherText.Length < RSA_CRYPT_VERSION_1_BYTES.Length + sizeof(Int32) * 3)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "DecryptWithPrivateKey: bad encrypted data stream header");
                ClearText = null;
                return ERR_DECRYPT;
            }
            int Version = BytesToInt32(CipherText, 0);
            int RsaLen = BytesToInt32(CipherText, 4);
            int DataLen = BytesToInt32(CipherText, 8);
            // Requiring the lengths to add up exactly to the input size rejects trailing bytes and
            // truncated blocks.
            if (Version != (int)RSA_CRYPT_VERSION_1  || RsaLen < 0 || DataLen < 0 || (RSA_CRYPT_VERSION_1_BYTES.Length + sizeof(Int32) * 3 + RsaLen + DataLen) != CipherText.Length)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "DecryptWithPrivateKey: bad encrypted data stream header");
                ClearText = null;
                return ERR_DECRYPT;
            }
            byte[] CipherKey = GetLowBytesFromUnicodeString(Hex16PrivateKey);
            byte[] DataKey = new byte[RsaLen];
            Array.Copy(CipherText, 16, DataKey, 0, RsaLen);
            byte[] KeyDecryptedData = RsaDecryptStreamInMemory(CipherKey, DataKey);
            if (KeyDecryptedData == null)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "DecryptWithPrivateKey: RsaDecryptStreamInMemory failed with status = 0x{0:X08}", LastError);
                ClearText = null;
                return LastError;
            }
            byte[] ToDecrypt = new byte[DataLen];
            Array.Copy(CipherText, RSA_CRYPT_VERSION_1_BYTES.Length + sizeof(Int32) * 3 + RsaLen, ToDecrypt, 0, DataLen);
            ClearText = DecryptAndDecompressBlock(KeyDecryptedData, ToDecrypt);
            if (ClearText == null)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "DecryptWithPrivateKey: DecryptAndDecompressBlock failed with status = 0x{0:X08}", LastError);
                return LastError;
            }
            return 0;
        }
        /* Exported */
        public int DecryptStringWithPrivateKey(string Hex16PrivateKey, byte[] CipherText, out string ClearTextString)
        {
            // Unlike BufferDecryption(string), a trailing NUL char is kept here because
            // suppression is off.
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, "Begin DecryptStringWithPrivateKey(...)");
            byte[] ClearText;
            int Status = DecryptWithPrivateKey(Hex16PrivateKey, CipherText, out ClearText);
            if (Status != 0)
            {
                ClearTextString = null;
                return Status;
            }
            ClearTextString = MakeUnicodeStringFromBytePairs(ClearText, 0, false);
            return 0;
        }

        private static byte[] GenerateNonce()
        {
            // 16 random bytes, the nonce size ChallengeResponse expects for each copy; null with
            // ERR_SECURE on failure.
            try
            {
                RNGCryptoServiceProvider RngKeyGen = new RNGCryptoServiceProvider();
                byte[] NewKey = new byte[16];
                RngKeyGen.GetBytes(NewKey);
                return NewKey;
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "GenerateNonce: generation failed - ");
                LastError = ERR_SECURE;
                return null;
            }
        }

        /* The challenge plain text is a 16 byte random nonce written twice, followed by a zero byte.
         * The expected response is the Base64 SHA-1 hash of this plain text.
         */
        private static string GenerateChallenge(string PublicKeyFile, out string ExpectedResponse)
        {
            // Builds the 33-byte plain text, sets the expected answer to the Base64 of its SHA-1,
            // and returns its RSA-OAEP encryption under the public key file as uppercase hex;
            // ChallengeResponse recomputes the answer after decrypting.
            byte[] CppBlock = GenerateNonce();
            byte[] FirstCppBlock = new byte[CppBlock.Length * 2 + 1];
            Array.Copy(CppBlock, FirstCppBlock, CppBlock.Length);
            Array.Copy(CppBlock, 0, FirstCppBlock, CppBlock.Length, CppBlock.Length);
            FirstCppBlock[CppBlock.Length * 2] = 0;
            byte[] PlainTextHash = HashBuf(FirstCppBlock, 0, FirstCppBlock.Length);
            if (PlainTextHash == null)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "GenerateChallenge: hash computation failed");
                ExpectedResponse = null;
                return null;
            }
            ExpectedResponse = Convert.ToBase64String(PlainTextHash);
            byte[] Response = RsaEncryptStream(PublicKeyFile, FirstCppBlock);
            if (Response == null)
            {
                ExpectedResponse = null;
                return null;
            }
            return BinaryToHex(Response);
        }

        /* Content provider - Exported */
        public int CreateChallengeResponse(string PublicKeyFile, out string Challenge, out string Response)
        {
            // Challenge is what gets sent; Response is the answer the other side must produce,
            // computed here in advance for comparison.
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, eSensitivity.Verbose, "Begin CreateChallengeResponse(\"{0}\").", PublicKeyFile);
            Challenge = null;
            Response = null;

            if (!File.Exists(PublicKeyFile))
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "CreateChallengeResponse: public key file missing");
                return ERR_KEY_FILE_MISSING;
            }

            Challenge = GenerateChallenge(PublicKeyFile, out Response);
            if (Challenge == null)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "CreateChallengeResponse: GenerateChallenge failed with status = 0x{0:X08}", LastError);
                return LastError;
            }
            else
            {
                Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, eSensitivity.Verbose, "End CreateChallengeResponse. Challenge = \"{0}\"; Response = \"{1}\"", Challenge, Response);
                return 0;
            }
        }

        private static byte[] ChallengeResponse(string PrivateKeyFile, string Challenge)
        {
            // Narrows the hex challenge to bytes, decrypts it with the encrypted private key file
            // and, if it is 33 bytes with matching nonce halves, returns its SHA-1; otherwise it
            // returns the SHA-1 of a fresh random nonce, so a malformed challenge still yields an
            // answer, just one that will not match.
            byte[] ClearText = GetLowBytesFromUnicodeString(Challenge);
            byte[] PlainTextBlock = RsaDecryptStream(PrivateKeyFile, ClearText);
            if (PlainTextBlock == null)
                return null;
            byte[] PlainTextHash;
            /* See GenerateChallenge for a description of the plain text */
            if (PlainTextBlock.Length == (16 * 2 + 1) && CompareBytes(PlainTextBlock, 0, PlainTextBlock, 16, 16))
            {
                PlainTextHash = HashBuf(PlainTextBlock, 0, PlainTextBlock.Length);
                if (PlainTextHash == null)
                {
                    Service.Log.Write(LogSeverity.Error, LogCat.Secure, "ChallengeResponse: hash computation failed");
                    return null;
                }
            }
            else
            {
                // A malformed block gives a random hash instead of an error, so the caller's
                // comparison simply fails.
                byte[] RandomNonce = GenerateNonce();
                PlainTextHash = HashBuf(RandomNonce, 0, RandomNonce.Length);
                if (PlainTextHash == null)
                    return null;
            }
            return PlainTextHash;
        }

        /* Content partner - Exported */
        public int GetResponseFromChallenge(string PrivateKeyFile, string Challenge, out string Response)
        {
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, eSensitivity.Verbose, "Begin GetResponseFromChallenge(\"{0}\").", Challenge);
            Response = null;
            if (!File.Exists(PrivateKeyFile))
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "GetResponseFromChallenge: private key file missing");
                return ERR_KEY_FILE_MISSING;
            }
            byte[] Hash = ChallengeResponse(PrivateKeyFile, Challenge);
            if (Hash == null)
            {
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "GetResponseFromChallenge: ChallengeResponse failed with status = 0x{0:X08}", LastError);
                return LastError;
            }
            // Base64 of the 20-byte hash is 28 characters, compared with the Response from
            // CreateChallengeResponse.
            Response = Convert.ToBase64String(Hash);
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, "End GetResponseFromChallenge. Response = \"{0}\".", Response);
            return 0;
        }

        /// <summary>
        /// Maps 0–9 to digits and 10–31 to 'A'–'V', the alphabet Binary5Bits reads back.
        /// </summary>
        private static char Readable5Bits(uint Value)
        {
            Value &= 0x1f;
            if (Value < 10)
                return (char)(Value + '0');
            else
                return (char)(Value + 'A' - 10);
        }
        /// <summary>
        /// Encodes bytes most-significant bit first as 5-bit characters, SrcLen = ceil(bits / 5),
        /// e.g. 10 bytes give (80 + 4) / 5 = 16 characters; GenerateLicense pads its input to a
        /// multiple of 5 bytes so the bits divide evenly (5 bytes, 40 bits, 8 characters).
        /// </summary>
        private static string MakeReadableString(byte[] Src)
        {
            uint tmpbits = 0;
            uint tmplen = 0;
            string Destination = "";
            int SrcLen = (Src.Length * 8 + 4) / 5;
            int i = 0;
            int j = 0;

            while (j < SrcLen)
            {
                // A byte is loaded only when fewer than 5 bits remain, so at most 12 live bits are
                // buffered.
                if (i < Src.Length && tmplen < 5)
                {
                    tmpbits <<= 8;
                    tmpbits |= Src[i++];
                    tmplen += 8;
                }
                do
                {
                    if (tmplen == 5)
                    {
                        Destination += Readable5Bits(tmpbits).ToString();
                        j++;
                        tmplen -= 5;
                    }
                    else if (tmplen > 5)
                    {
                        Destination += Readable5Bits(tmpbits >> ((int)tmplen - 5)).ToString();
                        j++;
                        tmplen -= 5;
                    }
                    else	/* tmplen < 5 */
                    {
                        // Fewer than 5 bits left at the end of input: they are emitted as the low
                        // bits of one last character.
                        Destination += Readable5Bits(tmpbits & (uint)(0x1f >> (5 - (int)tmplen))).ToString();
                        j++;
                        tmplen = 0;
                    }
                } while (tmplen >= 5 && j < Src.Length);
            }
            return Destination;
        }

        /// <summary>
        /// Builds separator-delimited text of expiry and name plus a NUL, encrypts it as UTF-16
        /// with the fixed registration password, pads the encrypted block to a multiple of 5 bytes
        /// with random bytes and a final byte holding the pad count (1 to 5), and encodes it with
        /// MakeReadableString. GetLicenseData reverses these steps.
        /// </summary>
        public int GenerateLicense(string ExpireDate, string Name, out string License)
        {
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, eSensitivity.Verbose, "Begin GenerateLicense(\"{0}\",\"{1}\").", ExpireDate, Name);
            if (String.IsNullOrEmpty(ExpireDate) || String.IsNullOrEmpty(Name))
            {
                License = null;
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "GenerateLicense: null or empty argument");
                throw new ArgumentException("null or empty argument");
            }
            byte[] Encpass = MakeRegistrationByteArray();
            if (Encpass == null)
            {
                License = null;
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "GenerateLicense: MakeRegistrationByteArray failed with status = 0x{0:X08}", LastError);
                return LastError;
            }
            // Layout: separator, expiry, separator, name, separator, NUL.
            string LicenseString = OldSeparator + ExpireDate + OldSeparator + Name + OldSeparator + '\0';
            // The 64 registration bytes become a 32-char password string, which the key derivation
            // then hashes as UTF-16, so the key is the same on every call.
            string value = MakeUnicodeStringFromBytePairs(Encpass, 0, false);
            byte[] ClearData = GetUnicodeBytePairs(LicenseString, false);
            byte[] Encrypted = MakeKeyAndEncryptData(value, ClearData);
            if (Encrypted == null)
            {
                License = null;
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "GenerateLicense: MakeKeyAndEncryptData failed with status = 0x{0:X08}", LastError);
                return LastError;
            }
            // Example: 96 encrypted bytes give 96 % 5 = 1 and 4 pad bytes (3 random and a final
            // 4), so 100 bytes become 160 characters.
            int LicensePadLen = 5 - Encrypted.Length % 5;
            int LicenseLength = Encrypted.Length + LicensePadLen;
            byte[] FinalEncrypted = new byte[LicenseLength];
            Array.Copy(Encrypted, FinalEncrypted, Encrypted.Length);
            int Diff = LicenseLength - Encrypted.Length;
            if (Diff > 1)
            {
                RNGCryptoServiceProvider Rng = new RNGCryptoServiceProvider();
                byte[] LicenseBytes = new byte[Diff - 1];
                Rng.GetBytes(LicenseBytes);
                Array.Copy(LicenseBytes, 0, FinalEncrypted, Encrypted.Length, Diff - 1);
            }
            FinalEncrypted[LicenseLength - 1] = (byte)Diff;
            License = MakeReadableString(FinalEncrypted);
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, eSensitivity.Verbose, "End GenerateLicense. License = \"{0}\".", License);
            return 0;
        }

        /* Get the attributes (name, expiration date) from a readable license string. */
        public int GetLicenseData(string License, out string Name, out string Expiration)
        {
            // Decodes the readable string to bytes, reads the pad count from the last byte (it
            // must be 1 to 5), decrypts the rest with the registration password and splits the
            // text on OldSeparator into expiry and name. Each step fails with its own status; an
            // exception, such as a text too short for the separator check, gives ERR_DECRYPT.
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, eSensitivity.Verbose, "Begin GetLicenseData(\"{0}\").", License);
            Name = String.Empty;
            Expiration = String.Empty;
            if (String.IsNullOrEmpty(License))
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "GetLicenseData: license string is empty");
                return ERR_INVALID_ARGUMENT;
            }
            try
            {
                // EncLen rounds up while ReadableStringToBinary rounds down; for the multiples of
                // 8 characters that GenerateLicense produces they agree, e.g. 160 characters give
                // 100 bytes.
                int EncLen = (License.Length * 5 + 7) / 8;
                byte[] Encrypted = ReadableStringToBinary(License);
                byte[] Encpass = MakeRegistrationByteArray();
                Expiration = null;
                Name = null;
                int InPad = Encrypted[EncLen - 1];
                if (InPad < 1 || InPad > 5)
                {
                    Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "GetLicenseData: incorrect outer padding value");
                    return ERR_BAD_PADDING;
                }
                // Example: 100 bytes ending in 4 leave a 96-byte encrypted block.
                int LicenseLen = EncLen - InPad;
                byte[] FinalEncrypted = new byte[LicenseLen];
                Array.Copy(Encrypted, 0, FinalEncrypted, 0, LicenseLen);
                byte[] LicenseString = MakeKeyAndDecryptData(MakeUnicodeStringFromBytePairs(Encpass, 0, false), FinalEncrypted);
                if (LicenseString == null)
                    return LastError;
                String LicenseStringString = MakeUnicodeStringFromBytePairs(LicenseString, 0, false);
                // The text must open with a separator; the expiry runs to the next separator and
                // the name to the one after it.
                if (LicenseStringString.Substring(0, OldSeparator.Length) != OldSeparator)
                {
                    Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "GetLicenseData: bad field separator in license");
                    return ERR_BAD_SEPARATOR;
                }
                int LicenseStringIndex = LicenseStringString.IndexOf(OldSeparator, OldSeparator.Length);
                if (LicenseStringIndex < 0)
                {
                    Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "GetLicenseData: missing field separator in license");
                    return ERR_DECRYPT;
                }
                Expiration = LicenseStringString.Substring(OldSeparator.Length, LicenseStringIndex - OldSeparator.Length);
                // Start of the name: two separators plus the expiry length.
                int SeparatorIndex = OldSeparator.Length * 2 + Expiration.Length;
                LicenseStringIndex = LicenseStringString.IndexOf(OldSeparator, SeparatorIndex);
                if (LicenseStringIndex < 0)
                {
                    Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "GetLicenseData: missing field separator in license");
                    return ERR_DECRYPT;
                }
                Name = LicenseStringString.Substring(SeparatorIndex, LicenseStringIndex - SeparatorIndex);
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, e, "GetLicenseData: failed - ");
                return ERR_DECRYPT;
            }
            Service.Log.Write(LogSeverity.Verbose, LogCat.Secure, eSensitivity.Verbose, "End GetLicenseData. Name = \"{0}\"; Expiration = \"{1}\".", Name, Expiration);
            return 0;
        }

        /// <summary>
        /// A null password selects the fixed registration password and forces WrapPassword on, so
        /// that password is stored RSA-wrapped in the file; a given password and flag pass through
        /// unchanged.
        /// </summary>
        private static string GetPassword(string Password, ref bool WrapPassword)
        {
            if (Password == null)
            {
                byte[] Encpass = MakeRegistrationByteArray();
                if (Encpass == null)
                    return null;
                WrapPassword = true;
                Password = MakeUnicodeStringFromBytePairs(Encpass, 0, false);
            }
            return Password;
        }

        /// <summary>
        /// Appends one block to a stream file: encrypts ClearText with the password, optionally
        /// RSA-wraps the password as hex, and writes the version bytes (first block only), a flag
        /// byte, the optional wrapped-password length and hex, the data length and the data. It
        /// writes to OutputStream when one is given, otherwise it opens DestFile (create for the
        /// first block, append later) and closes it again.
        /// </summary>
        private static bool EncryptBufferToFile(BinaryWriter OutputStream, bool FirstBlock, string Password,
            bool WrapPassword, string DestFile, byte[] Hex8PublicKey, byte[] ClearText)
        {
            string Pwd = GetPassword(Password, ref WrapPassword);
            if (Pwd == null)
                return false;

            byte[] CipherText = MakeKeyAndEncryptData(Pwd, ClearText);
            if (CipherText == null)
                return false;

            string CipPwd = null;
            if (WrapPassword)
            {
                // The password is wrapped as UTF-16 with a trailing NUL, which Decrypt drops with
                // suppression on.
                byte[] LicenseString = GetUnicodeBytePairs(Pwd + '\0', false);
                byte[] KeyEncryptedPwd = RsaEncryptStreamInMemory(Hex8PublicKey, LicenseString);
                if (KeyEncryptedPwd == null)
                    return false;
                CipPwd = BinaryToHex(KeyEncryptedPwd);
            }

            BinaryWriter Output = OutputStream;
            if (Output == null)
            {
                try
                {
                    Output = new BinaryWriter(new FileStream(DestFile, FirstBlock ? FileMode.Create : FileMode.Append));
                }
                catch (Exception e)
                {
                    Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "EncryptBufferToFile: open file failed - ");
                    LastError = ERR_OPEN_FILE;
                    return false;
                }
            }

            try
            {
                if (FirstBlock)
                {
                    Output.Write(DIAG_CRYPT_VERSION_1_BYTES);
                    FirstBlock = false;
                }
                // Only bit 0 of the flag byte has meaning (a wrapped password follows); the upper
                // seven bits are filled from the tick count and Decrypt ignores them.
                int tm = Environment.TickCount;
                Byte[] Header = new Byte[1];
                Header[0] = (Byte)(tm << 1);
                if (WrapPassword)
                    Header[0] |= 1;
                Output.Write(Header);
                if (WrapPassword)
                {
                    // The length counts hex characters, which equal bytes after narrowing, so
                    // Decrypt can read it with ReadBytes; a 2048-bit RSA block gives 512
                    // characters, within the 4096 limit Decrypt enforces.
                    Output.Write(Int32ToBytes(CipPwd.Length));
                    byte[] BytesCipPwd = GetLowBytesFromUnicodeString(CipPwd);
                    Output.Write(BytesCipPwd);
                }
                Output.Write(Int32ToBytes(CipherText.Length));
                Output.Write(CipherText);
                Output.Flush();
            }
            catch (Exception e)
            {
                LastError = ERR_WRITE;
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "EncryptBufferToFile: write failed");
                return false;
            }
            finally
            {
                // Only a writer opened here is closed; a stream passed in stays open for the next
                // block.
                if (OutputStream == null)
                {
                    Output.Close();
                    Output.Dispose();
                }
            }
            return true;
        }

        /// <summary>
        /// Encrypts the whole text as UTF-16 with a byte order mark into one block with no header
        /// and overwrites File; Read accepts exactly this format.
        /// </summary>
        public int Write(string File, string Password, string Text)
        {
            if (String.IsNullOrEmpty(File))
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "Write: missing file name");
                throw new ArgumentException("null or empty argument");
            }
            if (String.IsNullOrEmpty(Password))
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "Write: missing password");
                throw new ArgumentException("null or empty argument");
            }
            try
            {
                byte[] ClearText = GetUnicodeBytePairs(Text, true);
                if (ClearText == null)
                {
                    Service.Log.Write(LogSeverity.Error, LogCat.Secure, "Write: GetUnicodeBytePairs failed with status = 0x{0:X08}", LastError);
                    return LastError;
                }
                byte[] CipherText = MakeKeyAndEncryptData(Password, ClearText);
                if (CipherText == null)
                {
                    Service.Log.Write(LogSeverity.Error, LogCat.Secure, "Write: MakeKeyAndEncryptData failed");
                    return LastError;
                }
                using (BinaryWriter Output = new BinaryWriter(new FileStream(File, FileMode.Create)))
                {
                    Output.Write(CipherText);
                }
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "Write: write failed - ");
                return ERR_FILE_WRITE;
            }
            return 0;
        }

        /* This routine reads a file and writes an encrypted copy, block by block. */
        public int Encrypt(string Password, bool WrapPassword, string SrcFileName, string PublicKey, string DestFileName)
        {
            if (String.IsNullOrEmpty(SrcFileName))
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "Encrypt: missing source file name");
                throw new ArgumentException("null or empty argument");
            }
            if (String.IsNullOrEmpty(DestFileName))
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "Encrypt: missing destination file name");
                throw new ArgumentException("null or empty argument");
            }
            // A null password selects the registration password and forces wrapping (see
            // GetPassword); the public key must then be valid hex X.509 text.
            string Pwd = GetPassword(Password, ref WrapPassword);
            if (Pwd == null)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "Encrypt: GetPassword failed with status = 0x{0:X08}", LastError);
                return LastError;
            }
            byte[] Key = GetLowBytesFromUnicodeString(PublicKey);

            try
            {
                using (BinaryReader Input = new BinaryReader(new FileStream(SrcFileName, FileMode.Open, FileAccess.Read)))
                {
                    using (BinaryWriter Output = new BinaryWriter(new FileStream(DestFileName, FileMode.Create)))
                    {
                        bool FirstBlock = true;
                        while (true)
                        {
                            // Reads 0x60000-byte (384 KB) chunks; each becomes an independent
                            // encrypted block, and only the first carries the wrapped password
                            // because WrapPassword is cleared after it. An empty source yields an
                            // empty destination without the version bytes.
                            byte[] Buffer = Input.ReadBytes(0x60000);
                            if (Buffer.Length == 0)
                                return 0;
                            if (!EncryptBufferToFile(Output, FirstBlock, Pwd, WrapPassword, DestFileName, Key, Buffer))
                            {
                                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "Encrypt: EncryptBufferToFile failed with status = 0x{0:X08}", LastError);
                                return LastError;
                            }
                            FirstBlock = false;
                            WrapPassword = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, e, "Encrypt: write failed - ");
                return ERR_FILE_WRITE;
            }
        }

        /* Read an encrypted file; return clear buffer of text, if possible.  Failure to decrypt returns NULL. */
        public int Read(string File, string Password, out string Text)
        {
            if (String.IsNullOrEmpty(File))
            {
                Text = null;
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "Read: missing file name");
                throw new ArgumentException("null or empty argument");
            }
            if (String.IsNullOrEmpty(Password))
            {
                Text = null;
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "Read: missing password");
                throw new ArgumentException("null or empty argument");
            }
            int Len;
            byte[] InBuffer, OutText;
            try
            {
                using (BinaryReader Input = new BinaryReader(new FileStream(File, FileMode.Open, FileAccess.Read)))
                {
                    Len = (int)Input.BaseStream.Length;
                    InBuffer = Input.ReadBytes(Len);
                }
            }
            catch (Exception e)
            {
                Text = null;
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, e, "Read: read failed - ");
                return ERR_FILE_READ;
            }

            // The whole file is one block, as Write produces it.
            OutText = MakeKeyAndDecryptData(Password, InBuffer);
            if (OutText == null)
            {
                Text = null;
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "Read: MakeKeyAndDecryptData failed with status = 0x{0:X08}", LastError);
                return LastError;
            }

            /* Target data consists originally of UNICODE_BOM || 16-bit characters; file may be saved in ANSI format */
            if (OutText.Length >= 2 && OutText[0] == 0xff && OutText[1] == 0xfe)
                Text = MakeUnicodeStringFromBytePairs(OutText, 2, true);
            else if (OutText.Length >= 2 && OutText[1] == '\0')
                Text = MakeUnicodeStringFromBytePairs(OutText, 0, true);
            else
                Text = Encoding.ASCII.GetString(OutText);
            return 0;
        }

        /* Encrypts a block of data and writes or appends it to the destination file. */
        public int WriteEncrypted(bool FirstBlock, string Password, bool WrapPassword, string DestFileName,
            string HexPublicKey, byte[] Data)
        {
            if (String.IsNullOrEmpty(DestFileName))
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "WriteEncrypted: missing destination file name");
                throw new ArgumentException("null or empty argument");
            }
            if (String.IsNullOrEmpty(HexPublicKey))
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "WriteEncrypted: missing source file name");
                throw new ArgumentException("null or empty argument");
            }

            // The public key text is narrowed to bytes; it is used only when the password is
            // wrapped.
            byte[] Key = GetLowBytesFromUnicodeString(HexPublicKey);
            if (!EncryptBufferToFile(null, FirstBlock, Password, WrapPassword, DestFileName, Key, Data))
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "WriteEncrypted: EncryptBufferToFile failed with status = 0x{0:X08}", LastError);
                return LastError;
            }
            else
            {
                return 0;
            }
        }
        /* Converts the text to UTF-16 with a byte order mark and passes it to the routine above. */
        public int WriteEncrypted(bool FirstBlock, string Password, bool WrapPassword, string DestFileName,
            string PublicKey, string Text)
        {
            // Text already starting with U+FEFF is encoded as it stands, so the mark is written
            // once; an empty text gets only the mark.
            byte[] TextBytes;
            if (Text.Length == 0 || Text[0] != UNICODE_BOM)
            {
                TextBytes = GetUnicodeBytePairs(Text, true);
            }
            else
            {
                TextBytes = GetUnicodeBytePairs(Text, false);
            }
            return WriteEncrypted(FirstBlock, Password, WrapPassword, DestFileName, PublicKey, TextBytes);
        }

        /* This routine is exported. */
        public int Encrypt(string Password, bool WrapPassword, string SrcFileName, string DestFileName)
        {
            // Uses the object stored as the Public_Key resource, cast to bytes and widened to a
            // string.
            string Key = MakeUnicodeStringFromLowBytes((byte[])ResourceMgmt.GetObject("Public_Key"));
            return Encrypt(Password, WrapPassword, SrcFileName, Key, DestFileName);
        }
        /* This routine is also exported. */
        public int Decrypt(string Password, string SrcFileName, string HexEncryptedPrivateKey, string DestFileName)
        {
            // Reads the version, then blocks until the end of the file: a flag byte with bit 0 set
            // brings an RSA-wrapped password that replaces Password for this and later blocks, and
            // each data block is decrypted with the current password and appended to DestFileName.
            // End of file at a block boundary ends the loop normally.
            if (String.IsNullOrEmpty(SrcFileName))
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "Decrypt: missing source file name");
                throw new ArgumentException("null or empty argument");
            }
            if (String.IsNullOrEmpty(HexEncryptedPrivateKey))
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "Decrypt: missing private key");
                throw new ArgumentException("null or empty argument");
            }
            if (String.IsNullOrEmpty(DestFileName))
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Secure, "Decrypt: missing destination file name");
                throw new ArgumentException("null or empty argument");
            }
            byte[] Key = null;
            if (HexEncryptedPrivateKey != null)
                Key = GetLowBytesFromUnicodeString(HexEncryptedPrivateKey);
            try
            {
                using (BinaryReader Input = new BinaryReader(new FileStream(SrcFileName, FileMode.Open, FileAccess.Read)))
                {
                    // Little-endian read of the four DIAG_CRYPT_VERSION_1_BYTES.
                    UInt32 Version = Input.ReadUInt32();
                    if (Version != DIAG_CRYPT_VERSION_1)
                        return ERR_BAD_VERSION;
                    using (BinaryWriter Output = new BinaryWriter(new FileStream(DestFileName, FileMode.Create)))
                    {
                        int Len;
                        Byte Flag;
                        bool firstblock = true;
                        while (true)
                        {
                            try
                            {
                                // ReadByte throws at end of file; after at least one block that
                                // exception is the normal way out of the loop, while a file with
                                // no block gives ERR_BAD_FORMAT.
                                Flag = Input.ReadByte();
                            }
                            catch (Exception e)
                            {
                                if (firstblock)
                                {
                                    Service.Log.Write(LogSeverity.Warning, LogCat.Secure, e, "Decrypt: read failed - ");
                                    return ERR_BAD_FORMAT;
                                }
                                break;
                            }
                            firstblock = false;
                            if ((Flag & 1) != 0)
                            {
                                int CipLen = Input.ReadInt32();
                                // Caps the wrapped-password length before allocating and reading
                                // it.
                                if (CipLen > DIAG_FILE_WRAPPED_KEY_SIZE)
                                {
                                    Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "Decrypt: bad encrypted password length");
                                    return ERR_BAD_FORMAT;
                                }
                                byte[] WrappedPassword = Input.ReadBytes(CipLen);
                                byte[] Passwd = RsaDecryptHexStreamInMemory(Key, WrappedPassword);
                                if (Passwd == null)
                                {
                                    Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "Decrypt: RsaDecryptStreamInMemory failed with status = 0x{0:X08}", LastError);
                                    return ERR_DECRYPT;
                                }
                                Password = MakeUnicodeStringFromBytePairs(Passwd, 0, true);
                            }
                            Len = Input.ReadInt32();
                            // Rejects zero, negative or longer-than-remaining lengths before
                            // reading the block.
                            if (Len <= 0 || Len > Input.BaseStream.Length - Input.BaseStream.Position)
                            {
                                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "Decrypt: bad block length");
                                return ERR_BAD_FORMAT;
                            }
                            byte[] DataBlock = Input.ReadBytes(Len);
                            byte[] DecryptedData = MakeKeyAndDecryptData(Password, DataBlock);
                            if (DecryptedData == null)
                            {
                                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, "Decrypt: MakeKeyAndDecryptData failed with status = 0x{0:X08}", LastError);
                                return LastError;
                            }
                            Output.Write(DecryptedData);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Warning, LogCat.Secure, e, "Decrypt: read or write failed - ");
                return ERR_BAD_FORMAT;
            }
            return 0;
        }

        /* The file starts with the 4 bytes DIAG_CRYPT_VERSION_1_BYTES; each encrypted block being appended
         * has the following structure:
         * { Byte wrap flag, { if password wrapped:
         *     { 4 byte length, hex (character) array containing the RSA wrapped password } },
         *   4 byte length, encrypted data }
         */
        public int WriteWithPublicKey(string File, string Text)
        {
            // Writes a new file (FirstBlock true) whose password is the registration password,
            // RSA-wrapped under the Public_Key resource.
            string Key = MakeUnicodeStringFromLowBytes((byte[])ResourceMgmt.GetObject("Public_Key"));
            return WriteEncrypted(true, (string)null, true, File, Key, Text);
        }

        public int WriteWithPublicKey(string File, byte[] Data)
        {
            string Key = MakeUnicodeStringFromLowBytes((byte[])ResourceMgmt.GetObject("Public_Key"));
            return WriteEncrypted(true, (string)null, true, File, Key, Data);
        }

        /// <summary>
        /// Fills a RawGUID from the RNG: 8 bytes assembled big-endian into Data1, Data2 and Data3,
        /// then Data4 filled in place, so Data4 must already be allocated.
        /// </summary>
        private static void UuidCreate(ref RawGUID Uuid)
        {
            RNGCryptoServiceProvider RngKeyGen = new RNGCryptoServiceProvider();
            byte[] RawBytes = new byte[8];
            RngKeyGen.GetBytes(RawBytes);
            Uuid.Data1 = (uint)((RawBytes[0] << 24) | (RawBytes[1] << 16) | (RawBytes[2] << 8) | RawBytes[3]);
            Uuid.Data2 = (ushort)((RawBytes[4] << 8) | RawBytes[5]);
            Uuid.Data3 = (ushort)((RawBytes[6] << 8) | RawBytes[7]);
            RngKeyGen.GetBytes(Uuid.Data4);
        }

        /// <summary>
        /// Reads four 16-byte GUIDs from the 64-byte block behind GuidPtr, one slice at offset i *
        /// 16 per pass, and sums all their fields (Data1, Data2, Data3 and the eight Data4 bytes)
        /// into Hash with uint wraparound; it always returns IntPtr.Zero.
        /// </summary>
        private static IntPtr Authenticate(IntPtr GuidPtr, ref uint Hash)
        {
            byte[] InBytes = new byte[64];
            Hash = 0;
            for (int i = 0; i < UUID_CNT; i++)
            {
                Conversion.IntPtrToBytes(GuidPtr, 64, i * 16, 16, InBytes);
                RawGUID TempUUID = (RawGUID)Conversion.RawDataToObject(InBytes, typeof(RawGUID));
                Hash += TempUUID.Data1;
                Hash += TempUUID.Data2;
                Hash += TempUUID.Data3;
                Hash += TempUUID.Data4[0];
                Hash += TempUUID.Data4[1];
                Hash += TempUUID.Data4[2];
                Hash += TempUUID.Data4[3];
                Hash += TempUUID.Data4[4];
                Hash += TempUUID.Data4[5];
                Hash += TempUUID.Data4[6];
                Hash += TempUUID.Data4[7];
            }
            return IntPtr.Zero;
        }

        private delegate IntPtr AuthenticateProc(IntPtr input, ref uint rdwHash);
        /// <summary>
        /// The static field holds the delegate to Authenticate for as long as the class is loaded.
        /// </summary>
        private static AuthenticateProc auth = new AuthenticateProc(Authenticate);

        public int Init(int WhichLibrary, out string Message)
        {
            Message = null;
            return 0;
        }

        /// <summary>
        /// Hands back this object as both interfaces only when CommonModule reports authentication;
        /// otherwise it throws and both interface outputs stay null.
        /// </summary>
        public int Init(out string Message, out ISecure SecureInterface, out ISecureFile FileInterface)
        {
            SecureInterface = null;
            FileInterface = null;

            if (!CommonModule.Instance.IsAuthenticated())
            {
                throw new ArgumentException("Secure: Common Module is not authenticated");
            }

            Message = "";
            SecureInterface = this;
            FileInterface = this;

            return 0;
        }

        public int Shutdown()
        {
            return 0;
        }

        public int LibraryVersion(out string verString, out string serialNumber)
        {
            verString = "3.5";
            serialNumber = "1";
            return 0;
        }

        public String[] AppFileList()
        {
            return null;
        }

        public String[] DependentAppFileList()
        {
            return null;
        }
    
        public String[] DependentOSFileList()
        {
            return null;
        }

        /// <summary>
        /// Hands out one AesCryptoServiceProvider per thread, created on first use and kept for the
        /// thread's lifetime; Dispose does nothing, so the using blocks only scope its use.
        /// SetAES256CBCKeyAndIV reconfigures that shared object on each call, so settings carry
        /// over between callers on the same thread.
        /// </summary>
        private class AesProvider : IDisposable
        {
            [ThreadStatic]
            private static AesCryptoServiceProvider _aes;

            public AesCryptoServiceProvider Aes
            {
                get { return _aes ?? (_aes = new AesCryptoServiceProvider()); }
            }

            public void Dispose()
            {
            }

            public static AesProvider GetAesProvider()
            {
                return new AesProvider();
            }
        }

        /// <summary>
        /// Big-endian unsigned integer over a byte array, index 0 most significant. The byte[]
        /// constructor wraps the caller's array without copying, so ++ and -- change it, while the
        /// (array, pos, len) constructor copies; + keeps the left length and drops the final carry,
        /// working modulo 256^length.
        /// </summary>
        private class UnsignedVariablePrecisionInteger
        {
            private byte[] m_Int { get; set; }

            public UnsignedVariablePrecisionInteger()
            {
                m_Int = new byte[1];
                m_Int[0] = 0;
            }

            public UnsignedVariablePrecisionInteger(byte[] Array)
            {
                m_Int = Array;
            }

            public UnsignedVariablePrecisionInteger(byte[] Array, int Pos, int Len)
            {
                m_Int = new byte[Len];
                System.Array.Copy(Array, Pos, m_Int, 0, Len);
            }

            /// <summary>
            /// Borrows from the last byte toward the first and stops after the first byte that was
            /// nonzero; decrementing zero wraps to all 0xFF.
            /// </summary>
            public static UnsignedVariablePrecisionInteger operator --(UnsignedVariablePrecisionInteger _op)
            {
                for (int i = _op.m_Int.Length - 1; i >= 0; i--)
                {
                    byte Previous = _op.m_Int[i];
                    _op.m_Int[i]--;
                    if (Previous != 0)
                        break;
                }
                return _op;
            }

            /// <summary>
            /// Example: 00 FF FF becomes 01 00 00, and all 0xFF wraps to all zeros.
            /// </summary>
            public static UnsignedVariablePrecisionInteger operator ++(UnsignedVariablePrecisionInteger _op)
            {
                for (int i = _op.m_Int.Length - 1; i >= 0; i--)
                {
                    _op.m_Int[i]++;
                    if (_op.m_Int[i] != 0)
                        break;
                }
                return _op;
            }

            public static UnsignedVariablePrecisionInteger operator +(UnsignedVariablePrecisionInteger _left, UnsignedVariablePrecisionInteger _right)
            {
                byte[] Sum = new byte[_left.m_Int.Length];
                // Adds only when both lengths match; otherwise the result is a new array of the
                // left length with nothing added.
                if (_left.m_Int.Length == _right.m_Int.Length)
                {
                    ushort Carry = 0;
                    for (int i = _left.m_Int.Length - 1; i >= 0; i--)
                    {
                        // Example: 01 FF + 00 01 gives 02 00, with the carry moved from the last
                        // byte into the first.
                        ushort Total = (ushort)(_left.m_Int[i] + _right.m_Int[i] + Carry);
                        Sum[i] = (byte)Total;
                        Carry = (ushort)(Total >> 8);
                    }
                }
                return new UnsignedVariablePrecisionInteger(Sum);
            }

            public byte[] Extract()
            {
                return m_Int;
            }

            public void Encode(byte[] Array, int Pos)
            {
                System.Array.Copy(m_Int, 0, Array, Pos, m_Int.Length);
            }

            /// <summary>
            /// Shares the byte array with _right rather than copying it.
            /// </summary>
            public void CopyTo(UnsignedVariablePrecisionInteger _right)
            {
                _right.m_Int = m_Int;
            }
        }

        /// <summary>
        /// Used with FillBlock it holds 48 bytes: AES key in bytes 0–31, IV in bytes 32–47; NewKey
        /// makes the next FillBlock re-key from it, after which FillBlock clears it.
        /// </summary>
        private class KeyAndDataBlock
        {
            public bool NewKey;
            public byte[] KeyAndDataBlockData;
        }

        /// <summary>
        /// Per-generator state: keystream buffer, read position (1024 means used up), and the AES
        /// provider and chained encryptor that refill the buffer.
        /// </summary>
        public class FillBlockParams
        {
            public byte[] FillBlockBuffer;
            public int FillBlockBufferPos;
            public AesCryptoServiceProvider FillBlockAes;
            public ICryptoTransform FillBlockAesEncryptor;
        }

        /// <summary>
        /// Values are the DER tag bytes written by WriteTagAndLength and checked by
        /// ReadTagAndLength; SEQUENCE and SET include the constructed bit (48 = 0x30).
        /// </summary>
        private enum DerType : int
        {
            DER_NOTHING = 0,
            DER_BOOLEAN = 1,
            DER_INTEGER = 2,
            DER_BIT_STRING = 3,
            DER_OCTET_STRING = 4,
            DER_NULL = 5,
            DER_OID = 6,
            DER_SEQUENCE = 48,
            DER_SET = 49,
            DER_PRINTABLE_STRING = 19,
            DER_T61_STRING = 20,
            DER_IA5_STRING = 22,
            DER_UTC_TIME = 23,
        }
    }
}
