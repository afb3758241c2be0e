/*
 * Declares the contract between the service host and the security engine. It covers lifecycle
 * calls from Load through Unload, and per-severity logging helpers that take an optional exception
 * and a format string. It also covers periodic work and list refreshes, and the posting of power,
 * session and device events to the engine. Load receives the hosting service and an Authenticate
 * callback. IZESWsc is a separate contract for authentication and for reading and setting firewall
 * state.
 */
using System;
using System.ServiceProcess;

using DALTALIX.Log;

namespace DALTALIX
{
    /// <summary>
    /// The callback takes an array of GUIDs and hands its uint result back through the out
    /// parameter rather than a return value.
    /// </summary>
    public delegate void Authenticate(System.Guid[] input, out uint rdwHash);

    public interface IZESEngine
    {
        bool Override
        {
            get;
        }
        bool Load(IWindowsService service, Authenticate p);
        void LoadConfiguration();
        bool Start();
        void PreStop(bool bShutdown);
        void Stop();
        void Pause(bool bAllowPause);
        void Continue();
        void Unload();
        ILogger Logger
        {
            get;
        }
        void Debug(Exception e, string format, params object[] arg);
        void Info(Exception e, string format, params object[] arg);
        void Warning(Exception e, string format, params object[] arg);
        void SystemError(Exception e, string format, params object[] arg);
        void SystemFatal(Exception e, string format, params object[] arg);
        void Always(Exception e, string format, params object[] arg);

        bool DoWork(int sleepInterval, int count);
        void UpdateLists(bool force);
        bool ShutdownComplete();

        void PostPowerEvent(PowerBroadcastStatus status);
        void PostSessionEvent(SessionChangeDescription2 change);
        void PostDeviceChangeEvent(DeviceChangeEvent change);

        int ProcessId
        {
            get;
        }
    }

    public interface IZESWsc
    {
        uint Authenticate(ILogger Logger, string path, byte[] input, long random);
        /// <summary>
        /// Returns an int and reports the Windows firewall state that was in effect before the
        /// change through the out parameter.
        /// </summary>
        int SetDALTALIXFirewallState(DALTALIX.Log.ILogger Logger, int State, int NewWindowsFirewallState, out int OldWindowsFirewallState);
        int GetWindowsFirewallState(ILogger engine);
    }

    public enum DeviceChangeReason
    {
        noop,
        Arrival,
        RemovalComplete,
        Changed
    }

}
