/*
 * The FDE service status as the stand-alone command line reports it: the enforcement status kept
 * in the FDE settings (read by the caller first).
 */
using System;

namespace DALTALIX.FDE
{
    public static class FDEStatus
    {
        public static FDE.FDE_SERVICE_STATUS ServiceStatus()
        {
            return FDESettings.Instance.EnforcementStatus;
        }
    }
}
