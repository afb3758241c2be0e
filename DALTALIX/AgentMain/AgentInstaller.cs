/*
 * What InstallService registers: the service DALTALIXService, started automatically as LocalSystem.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace DALTALIX.AgentMain
{
    [RunInstaller(true)]
    public class AgentInstaller : Installer
    {
        public AgentInstaller()
        {
            ServiceProcessInstaller process = new ServiceProcessInstaller();
            process.Account = ServiceAccount.LocalSystem;
            ServiceInstaller service = new ServiceInstaller();
            service.ServiceName = AgentService.DALTALIXServiceName;
            service.StartType = ServiceStartMode.Automatic;
            Installers.Add(process);
            Installers.Add(service);
        }
    }
}
