/*
 * Detection results: the base holds name, version, state, file path, last write time and whether
 * the component was found; the web form adds its application pool and the service form its process
 * id.
 */
using System;

namespace Dorneno.HealthMonitor.Common
{
    /// <summary>What detection found of one component on this server.</summary>
    public class ComponentInfo
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string State { get; set; }
        public string Path { get; set; }
        public DateTime LastModified { get; set; }
        public bool Exists { get; set; }
    }

    public class WebComponentInfo : ComponentInfo
    {
        public WebComponentInfo(string name)
        {
            Name = name;
        }

        public string ApplicationPoolName { get; set; }
    }

    public class WindowsServiceInfo : ComponentInfo
    {
        /// <summary>
        /// Stays -1 while no running process was matched, as GetServiceInfo starts it there.
        /// </summary>
        public int ProcessId { get; set; }
    }
}
