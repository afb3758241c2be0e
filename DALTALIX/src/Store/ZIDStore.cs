/*
 * Sets up the encrypted "Interface" store on top of EncStore. The constructor hands the base the
 * static access tags, fixed names, extension and key strings. The static helpers read and write
 * the upgrade version under that same store name.
 */
using System.IO;
using System.Security;
using System.Security.Cryptography;
namespace DALTALIX.Store
{
	public class ZIDStore : EncStore
	{
        /// <summary>
        /// Read each time an instance is constructed, so set both tags before creating a store.
        /// </summary>
        public static int AccessTag1 { get; set; }
        public static int AccessTag2 { get; set; }
        public const string OP_PREFIX = "ZIDOP";
		public const string STORE_NAME = "Interface";
        // increment this when the store goes into the next version.  
        public const int CURRENT_VERSION = 1;
        public const int MOVED_VERSION = 1;

        public ZIDStore(string description, bool canCreateStore = false, bool useDriverStore = false, string encExt = "ENC")
            : base(AccessTag1, AccessTag2, description, canCreateStore, useDriverStore, "", STORE_NAME, "Store", encExt,
                  "ENCRYPTION_KEY_PLACEHOLDER", "SIGNING_KEY_PLACEHOLDER")
        {
        }

		public override object Clone()
		{
            // The access tags are read again here, so a clone gets the current tag values, not
            // necessarily the original's.
            return new ZIDStore(m_description, m_canCreateStore, m_useDriverStore, EncryptionExt);
		}

        /// Before you decide to use this method think about the name of the store. 
        /// The store name should be used as the key to all the store access. 
		public static string DefaultStorePath()
        {
            // With WindowsPath C:\Windows the parent is C:\, which gives a fixed folder name
            // directly under C:\.
            string parent = Path.GetDirectoryName(Directories.Instance.WindowsPath);
            string current = "{4bb8218c-aebf-4113-882f-b10ae15c8218}";
            return Path.Combine(parent, current);
        }

        public static string UpgradeVersionFilePath()
        {
            return EncStore.UpgradeVersionFilePath(STORE_NAME);
        }

        public static int UpgradeVersion() {
           return EncStore.UpgradeVersion(STORE_NAME, 0);
        }
        public static void WriteUpgradeVersion(int version)
        {
            EncStore.WriteUpgradeVersion(STORE_NAME, version);
        }
    }
}
