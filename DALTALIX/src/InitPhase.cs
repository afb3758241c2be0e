/*
 * Holds the names of initialization phases as string constants, declared in order from Init
 * through settings, driver, policy and final setup to Complete.
 */
namespace DALTALIX
{
    /// <summary>
    /// Initialization phase values
    /// </summary>
    public class InitPhase
    {
        public const string INIT = "Init";
        public const string BASE_STARTED = "Base_Started";
        public const string SETTINGS = "Settings";
        public const string SESSION = "Session";
        public const string INSTALL_PRE_CHECK = "Install PreCheck";
        public const string DRIVER = "Driver";
        public const string DRIVER_COMPLETE = "Driver Complete";
        public const string POLICY = "Policy";
        public const string FINAL = "Final";
        public const string COMPLETE = "Complete";
    }
}
