/*
 * STAND-IN for the Windows service manager's System.ServiceProcess.ServiceController, which Mono
 * does not implement. It takes this type's place inside ZENworksCleanupTool.exe only. The
 * installed services are the keys under HKLM\SYSTEM\CurrentControlSet\Services of the registry
 * (under Mono, the emulated one under MONO_REGISTRY_PATH); each counts as running until Stop,
 * which stops nothing but appends "stop <service>" to the stand-ins' record file.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using ZENworksCleanupTool.Stubs;

namespace System.ServiceProcess
{
    /// <summary>
    /// The states the tool asks about.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    /// <summary>
    /// One service of the registry's service list.
    /// </summary>
    public class ServiceController : IDisposable
    {
        private const string ServicesKey = "SYSTEM\\CurrentControlSet\\Services";

        private ServiceController(string name)
        {
            ServiceName = name;
            Status = ServiceControllerStatus.Running;
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status { get; private set; }

        /// <summary>
        /// The services listed in the registry.
        /// </summary>
        public static ServiceController[] GetServices()
        {
            List<ServiceController> services = new List<ServiceController>();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey))
            {
                if (key != null)
                {
                    foreach (string name in key.GetSubKeyNames())
                    {
                        services.Add(new ServiceController(name));
                    }
                }
            }
            return services.ToArray();
        }

        public void Stop()
        {
            StandInRecord.Write("stop " + ServiceName);
            Status = ServiceControllerStatus.Stopped;
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
        }

        public void Dispose()
        {
        }
    }
}
