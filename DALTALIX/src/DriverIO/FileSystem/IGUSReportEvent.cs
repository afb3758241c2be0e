/*
 * Callbacks that take the FSFD driver, the event type and a driver-context pointer for long file
 * names, application access, timeouts and unrecognized events. Each returns a bool.
 */
using System;
using DALTALIX.Interfaces;
namespace DALTALIX.DriverIO.FileSystem
{
    public interface IGUSReportEvent
    {
        bool LongFileName(FSFD driver, uint type, IntPtr driverContext, string shortFileName);
        bool AppCBEvent(FSFD driver, uint type, IntPtr driverContext, FACAccessEvent apEvent);
        bool TimeOut(FSFD driver, uint op, IntPtr driverContext);
        bool Unknown(FSFD driver, uint type, IntPtr driverContext, byte[] report, int size, string errDescription, int err);
    }

}
