/*
 * The event types of the diagnostics requests (DataEvents codes): collect a package to a file,
 * display the collected diagnostics or its files, display the client status.
 */
namespace DALTALIX.Diagnostics
{
    public static class eType
    {
        public const long DIAGNOSTICS_EVENT = DALTALIX.Event.DataEvents.DiagnosticsEvent;
        public const long DIAGNOSTICS_DISPLAY_EVENT = DALTALIX.Event.DataEvents.DisplayDiagEvent;
        public const long DIAGNOSTICS_DISPLAY_SINGLE_EVENT = DALTALIX.Event.DataEvents.DisplayDiagFilesEvent;
        public const long DISPLAY_CLIENT_STATUS = DALTALIX.Event.DataEvents.ClientStatusEvent;
    }
}
