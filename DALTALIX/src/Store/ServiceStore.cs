/*
 * Sets up the encrypted "Service" store on top of EncStore, the store of the service's own
 * documents (settings, configuration, tagged data ...). The constructor hands the base the static
 * access tags, fixed names, extension and key strings. The static helpers read and write the
 * upgrade version under that same store name.
 */
namespace DALTALIX.Store
{
    public class ServiceStore : EncStore
    {
        /// <summary>
        /// Read each time an instance is constructed, so set both tags before creating a store.
        /// </summary>
        public static int AccessTag1 { get; set; }
        public static int AccessTag2 { get; set; }
        public const string STORE_NAME = "Service";
        public const string ENCRYPTION_EXT = "ENC";

        public ServiceStore(string description, bool canCreateStore = false, bool useDriverStore = false)
            : base(AccessTag1, AccessTag2, description, canCreateStore, useDriverStore, "", STORE_NAME, "Store", ENCRYPTION_EXT,
                  "ENCRYPTION_KEY_PLACEHOLDER", "SIGNING_KEY_PLACEHOLDER")
        {
        }

        public override object Clone()
        {
            return new ServiceStore(m_description, m_canCreateStore, m_useDriverStore);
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
