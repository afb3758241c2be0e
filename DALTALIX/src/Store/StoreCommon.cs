/*
 * What FileStore and DriverStore share: the name an entry has on disk, and the in-place
 * encryption of entry contents with a store's key buffer. A munged name is the hex form of the
 * name's UTF-8 bytes, so the folder does not show what it holds; UnConvertName turns it back, and
 * leaves any name that is not in that form (a lock file, say) as it is. Contents are encrypted
 * through Secure's stream encryption, which keeps the length of the buffer.
 */
using System;
using System.Globalization;
using System.Text;

namespace DALTALIX.Store
{
    public static class StoreCommon
    {
        /// <summary>
        /// The on-disk name of an entry: the name itself, or its munged form.
        /// </summary>
        public static string ConvertName(string name, bool bMunge)
        {
            if (!bMunge)
                return name;

            byte[] bytes = Encoding.UTF8.GetBytes(name);
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// The entry name of an on-disk name made by ConvertName.
        /// </summary>
        public static string UnConvertName(string name, bool bMunge)
        {
            if (!bMunge || name.Length == 0 || name.Length % 2 != 0)
                return name;

            byte[] bytes = new byte[name.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(name.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                    return name;
            }
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Encrypts the buffer in place with the key buffer. Returns 0 or the Secure error code.
        /// </summary>
        public static int Encrypt(byte[] buffer, byte[] key)
        {
            if (buffer == null || buffer.Length == 0)
                return winerror.ERROR_SUCCESS;
            return Secure.BufferStreamEncryption(key, buffer);
        }

        /// <summary>
        /// Decrypts in place a buffer that Encrypt produced with the same key.
        /// </summary>
        public static int Decrypt(byte[] buffer, byte[] key)
        {
            if (buffer == null || buffer.Length == 0)
                return winerror.ERROR_SUCCESS;
            return Secure.BufferStreamDecryption(key, buffer);
        }
    }
}
