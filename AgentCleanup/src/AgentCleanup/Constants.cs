/*
 * Shared values: a wait time, switch names, the HKLM hive name and the log file path.
 */
namespace AgentCleanup
{
    class Constants
    {
        internal const int WAIT_TIME = 5;

        internal const string ZAV_SWITCH = "zav";
        internal const string CASA_SWITCH = "casa";

        internal const string HKLM = "HKLM";
        internal static string logpath = @"C:\ZCMagentcleanup.txt";
    }
}
