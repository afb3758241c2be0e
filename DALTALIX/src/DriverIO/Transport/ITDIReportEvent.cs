/*
 * Callbacks for transport driver events. Query asks about a process by pid and name, with a client
 * context, a tag and a driver-context pointer. Three reports share one shape that gives the action
 * taken, the access count and the first and last access times. Timeouts and unrecognized event
 * types, with their raw buffer and length, have their own members. Every member returns a bool.
 */
using System.Runtime.CompilerServices;
using System;
namespace DALTALIX.DriverIO.Transport
{
    //
    // The interface to callback into the host after a TDI event happens
    // that we need to alert the local host 
    //
    public interface ITDIReportEvent
    {
        /// <summary>
        /// Query takes clientContext before tag, while the reports take tag first, so these two
        /// uint arguments must be placed by position with care.
        /// </summary>
        bool Query( uint clientContext, uint tag, int pid, string process, IntPtr driverContext );

        /// <summary>
        /// NetworkAccessReport update the tray with the type of zone access
        /// between a local process and remote host
        /// </summary>
        bool NetworkAccessReport(uint tag, uint clientContext, int pid, string applicationName, uint actionTaken, uint timesAccessed, long firstAccessTime, long lastAccessTime);

        /// <summary>
        /// QueryAccessReport Reports back to the local system the action taken about
        /// a local process.  Also contains # times accessed and timestamps on 
        /// </summary>
        bool QueryAccessReport(uint tag, uint clientContext, int pid, string applicationName, uint actionTaken, uint timesAccessed, long firstAccessTime, long lastAccessTime);

        /// <summary>
        /// A process that has been queried has terminated
        /// </summary>
        bool ProcessTerminated(uint tag, uint clientContext, int pid, string applicationName, uint actionTaken, uint timesAccessed, long firstAccessTime, long lastAccessTime);

        /// <summary>
        /// Indicates that a timeout occurred
        /// </summary>
        bool TimeOutReport();


        /// <summary>
        /// Unhandled type of event from the driver
        /// </summary>
        bool Unknown( uint eventType, int dataLen, byte[] buffer );
    }
}
