/*
 * Plain record of one installed copy of a component inside a product instance, linking the
 * component id to the product instance id, with its name, version, state text, install date and
 * active flag.
 */
using System;

namespace Dorneno.HealthMonitor.Models
{
    public class ComponentInstance
    {
        public enum ComponentState
        {
            Running,
            Stopped
        }

        public Guid Id { get; set; }
        public Guid ComponentId { get; set; }
        public Guid ProductInstanceId { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        /// <summary>A ComponentState name, or the IIS pool state.</summary>
        public string State { get; set; }
        public DateTime InstalledDate { get; set; }
        public bool IsActive { get; set; }
    }
}
