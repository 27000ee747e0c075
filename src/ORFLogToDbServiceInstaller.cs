/*
 * Registers the service with Windows at install time: the process installer runs it under the
 * LocalSystem account, and the service installer registers it under the same name the service sets
 * in its constructor and sets it to start automatically.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;

namespace ORFLogToDBService
{
    /// <summary>
    /// Service installer for the ORF Log store service.
    /// </summary>
    [RunInstaller(true)]
    public class ORFLogToDbServiceInstaller : Installer
    {
        private ServiceInstaller _serviceInstaller;
        private ServiceProcessInstaller _serviceProcessInstaller;

        public ORFLogToDbServiceInstaller()
        {
            _serviceProcessInstaller = new ServiceProcessInstaller();
            _serviceProcessInstaller.Account = ServiceAccount.LocalSystem;

            _serviceInstaller = new ServiceInstaller();
            _serviceInstaller.Description = "Example service for the Vamsoft OLEDB Provider for ORF Log Files";
            _serviceInstaller.DisplayName = "Example ORF Log Service";
            _serviceInstaller.ServiceName = ORFLogToDbService.LogStoreServiceName;
            _serviceInstaller.StartType = ServiceStartMode.Automatic;

            // Both installers must be added to Installers for the install tool to apply them.
            Installers.Add(_serviceProcessInstaller);
            Installers.Add(_serviceInstaller);
        }
    }
}
