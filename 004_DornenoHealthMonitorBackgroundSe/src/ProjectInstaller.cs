/*
 * Installer found by the install helper through RunInstaller; it registers the service and, once
 * installation finishes, starts it by the service name set on serviceInstaller1.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Dorneno.HealthMonitor.BackgroundService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            AfterInstall += ServiceInstaller_AfterInstall;
            InitializeComponent();
        }

        private void ServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            using (var controller = new ServiceController(serviceInstaller1.ServiceName))
            {
                controller.Start();
            }
        }
    }
}
