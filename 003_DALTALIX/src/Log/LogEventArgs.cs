/*
 * Defines the severity scale and the category list used to tag log entries. Severities rise
 * numerically from NotSet at zero to Always at seven.
 */
namespace DALTALIX.Log
{
    public enum LogSeverity
    {
        NotSet = 0,
        Debug = 1,
        DebugOnly = 2,
        Info = 3,
        Warning = 4,
        Error = 5,
        Fatal = 6,
        Always = 7,
        /// <summary>
        /// Having no explicit number, this takes the next value after Always, which is 8.
        /// </summary>
        DebugAlways
    }

    public enum LogCat
    {
        None,
        EventBus,
        ReportBus,
        Component,
        Location,
        Volume,
        Policy,
        Adapter,
        General,
        Firewall,
        Reporting,
        BlockedPackets,
        Ses,
        Portal,
        Hardware,
        FirewallDriver,
        FSFDDriver,
        TDIDriver,
        SesDriver,
        WiFiDriver,
        CSD,
        User,
        UserComment,
        WiFi,
        DFAC,
        NAC,
        VPN,
        USB,
        ProcessDriver,
        Process,
        Device,
        Integrity,
        Script,
        WiFiMonitor,
        Session,
        ZidPortal,
        ZID,
        Store,
        Secure,
        UserPortal,
        AppControl,
        ScriptError,
        ScriptTrace,
        AllowedPackets,
        ActivityPackets,
        Threads,
        Transaction,
        Template,
        FDE,
        RegistryWatcher,
        MSEncryption,
        ZESDACDriver,
        /// <summary>
        /// Count equals the number of members before it, None included, so it can size a table
        /// indexed by category.
        /// </summary>
        Count
    }
}
