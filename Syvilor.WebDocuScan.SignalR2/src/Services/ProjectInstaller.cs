/*
 * Registers the service with Windows when run by the installer tool: it runs as LocalSystem,
 * starts automatically at boot, and is started right after installation.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Syvilor.WebDocuScan.SignalR2.Services
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller _process;
        private ServiceInstaller _service;

        public ProjectInstaller()
        {
            _process = new ServiceProcessInstaller
            {
                Account = ServiceAccount.LocalSystem
            };
            _service = new ServiceInstaller
            {
                ServiceName = Resources.WindowsServiceName,
                StartType = ServiceStartMode.Automatic,
                Description = Resources.WindowsServiceDescription
            };

            Installers.Add(_process);
            Installers.Add(_service);
            AfterInstall += OnAfterInstall;
        }

        /// <summary>
        /// Starting it here lets the service run at once instead of waiting for the next boot.
        /// </summary>
        private void OnAfterInstall(object sender, InstallEventArgs e)
        {
            using (var sc = new ServiceController(_service.ServiceName))
                sc.Start();
        }
    }
}
