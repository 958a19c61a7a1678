/*
 * Plain record of one component of a product: its id, its product's id, the process, assembly and
 * event-source names to look for, and its kind as text.
 */
using System;

namespace Dorneno.HealthMonitor.Models
{
    public class Component
    {
        public enum ComponentType
        {
            Windows,
            IIS,
            WebApplication,
            WindowsService
        }

        public Guid Id { get; set; }
        public Guid ProductId { get; set; }
        public string Name { get; set; }
        public string ProcessName { get; set; }
        public string AssemblyName { get; set; }
        public string EventSourceName { get; set; }
        /// <summary>A ComponentType name.</summary>
        public string Type { get; set; }
    }
}
