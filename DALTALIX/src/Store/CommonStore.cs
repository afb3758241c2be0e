/*
 * Sets up the encrypted "Common" store on top of EncStore, the store that the service and the
 * other DALTALIX programs share. A path given to the constructor is the store folder itself (the
 * upgrade moves the store there); without one the store lies beside the others. The static helpers
 * read and write the upgrade version under that same store name.
 */
namespace DALTALIX.Store
{
    public class CommonStore : EncStore
    {
        /// <summary>
        /// Read each time an instance is constructed, so set both tags before creating a store.
        /// </summary>
        public static int AccessTag1 { get; set; }
        public static int AccessTag2 { get; set; }
        public const string STORE_NAME = "Common";
        public const string ENCRYPTION_EXT = "ENC";

        public CommonStore(string description, bool canCreateStore, bool useDriverStore, string path)
            : base(AccessTag1, AccessTag2, description, canCreateStore, useDriverStore, path, STORE_NAME, "Store", ENCRYPTION_EXT,
                  "ENCRYPTION_KEY_PLACEHOLDER", "SIGNING_KEY_PLACEHOLDER")
        {
        }

        public override object Clone()
        {
            return new CommonStore(m_description, m_canCreateStore, m_useDriverStore, m_path);
        }

        public static string UpgradeVersionFilePath()
        {
            return EncStore.UpgradeVersionFilePath(STORE_NAME);
        }

        public static int UpgradeVersion()
        {
            return EncStore.UpgradeVersion(STORE_NAME, 0);
        }

        public static void WriteUpgradeVersion(int version)
        {
            EncStore.WriteUpgradeVersion(STORE_NAME, version);
        }
    }
}
