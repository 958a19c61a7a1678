/*
 * Entry point that installs or uninstalls its own executable as a service when run from a console,
 * and otherwise hands BackgroundService to the service control manager.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Reflection;

namespace Dorneno.HealthMonitor.BackgroundService
{
    using ServiceBase = System.ServiceProcess.ServiceBase; // the core has a namespace Dorneno.ServiceBase
    static class Program
    {
        private static void Main(string[] args)
        {
            if (Environment.UserInteractive)
            {
                // Arguments are joined without separators, so a single --install or --uninstall
                // argument is matched; any other input does nothing.
                string parameter = string.Concat(args);
                string servicePath = Assembly.GetExecutingAssembly().Location;

                switch (parameter)
                {
                    case "--install":
                        ManagedInstallerClass.InstallHelper(new string[] { servicePath });
                        break;
                    case "--uninstall":
                        // The /u flag makes the same installer helper remove the service instead
                        // of adding it.
                        ManagedInstallerClass.InstallHelper(new string[] { "/u", servicePath });
                        break;
                }
            }
            else
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                    new BackgroundService()
                };
                ServiceBase.Run(ServicesToRun);
            }
        }
    }
}
