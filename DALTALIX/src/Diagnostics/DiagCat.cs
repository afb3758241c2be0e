/*
 * Lists the diagnostic collection categories, numbered from zero without gaps, so Count equals 15,
 * the number of categories before it.
 */
namespace DALTALIX.Diagnostics
{
    public enum DiagCat
    {
        WiFi = 0,
        Policy,
        ClientStatus,
        Registry,
        GPO,
        Logs,
        Network,
        Reports,
        EventLogs,
        SystemInformation,
        Session,
        MemoryDump,
        Framework,
        Store,
        RegKeyList,

        // Count is to know how many settings this structure needs
        Count,

        // The names the command line uses for the same categories
        Secure = Store,
        Local = Framework,
        Net = Network,
        Event = EventLogs,
        Msinfo32 = SystemInformation,
        ProcDump = MemoryDump
    };
}
