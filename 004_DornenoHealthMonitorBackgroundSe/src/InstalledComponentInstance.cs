using System;
using System.Linq;
using Dorneno.HealthMonitor.Common;
using Dorneno.HealthMonitor.Models;
using log4net;

namespace Dorneno.HealthMonitor.BackgroundService
{
    /// <summary>
    /// While monitoring a computer or server, monitored component instances are detected for each component. 
    /// For each of these component instances an InstalledComponentInstance instance is created to keep track
    /// of the component details installed on the computer or server being monitored.
    /// </summary>
    public class InstalledComponentInstance : ComponentInstance
    {
        public Guid ProductId { get; set; }

        public string ProcessName { get; set; }

        public string Type { get; set; }

        public string AssemblyName { get; set; }

        public string ApplicationPoolName { get; set; }

        public string EventSourceName { get; set; }

        public string Path { get; set; }

        /// <summary>
        /// Create an InstalledComponentInstance object from a Component object
        /// </summary>
        /// <param name="component"></param>
        /// <returns></returns>
        public static InstalledComponentInstance CreateFromComponent(Component component)
        {
            // Name, Version, Path, State, IsActive and ApplicationPoolName are left unset here.
            // The callers fill them in.
            return new InstalledComponentInstance()
            {
                ProductId = component.ProductId,
                ProcessName = component.ProcessName,
                ComponentId = component.Id,
                AssemblyName = component.AssemblyName,
                EventSourceName = component.EventSourceName,
                Type = component.Type
            };
        }
    }
}
