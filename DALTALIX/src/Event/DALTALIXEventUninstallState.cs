/*
 * Holds one process-wide static flag that any code can read or set.
 */
namespace DALTALIX.Event
{
    public static class DALTALIXEventUninstallState
    {
        public static bool uninstallingComponent { get; set; }
    }
}
