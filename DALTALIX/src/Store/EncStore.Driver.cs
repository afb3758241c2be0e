/*
 * The part of EncStore that needs the file-system filter driver: the choice of DriverStore when
 * the driver runs, and the stores that the command process opens on a driver it already holds.
 */
using DALTALIX.DriverIO.FileSystem;

namespace DALTALIX.Store
{
    public partial class EncStore
    {
        partial void OpenDriverStore(ref ISubStore store)
        {
            DriverStore driver = new DriverStore(m_description, m_accessTag1, m_accessTag2);
            if (driver.IsAvailable())
                store = driver;
            else
                driver.Dispose();
        }

        public static EncStore GetCommonStore(FSFD fsfd, string description)
        {
            return new CommonStore(description, false, fsfd.IsRunning(), "");
        }

        public static EncStore GetInterfaceStore(FSFD fsfd, string description)
        {
            return new ZIDStore(description, false, fsfd.IsRunning());
        }

        public static EncStore GetServiceStore(FSFD fsfd, string description)
        {
            return new ServiceStore(description, false, fsfd.IsRunning());
        }
    }
}
