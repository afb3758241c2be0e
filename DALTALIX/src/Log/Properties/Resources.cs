/*
 * The strings of the logging part (DALTALIX.Base.Properties): the Windows event log and the source
 * that ObserverLogToEventlog writes system entries under.
 */
namespace DALTALIX.Base.Properties
{
    internal static class Resources
    {
        /// <summary>
        /// The event log of the product.
        /// </summary>
        internal static string Event_Log_Name
        {
            get { return "DALTALIX"; }
        }

        /// <summary>
        /// The event source: the service.
        /// </summary>
        internal static string Event_Log_Source_Name
        {
            get { return "DALTALIXService"; }
        }
    }
}
