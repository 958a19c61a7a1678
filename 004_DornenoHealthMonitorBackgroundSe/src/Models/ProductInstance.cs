/*
 * One product installed on one server: the product and server ids, a description, the version, an
 * active flag and its component instances.
 */
using System;
using System.Collections.Generic;

namespace Dorneno.HealthMonitor.Models
{
    public class ProductInstance
    {
        public Guid Id { get; set; }
        public Guid ProductId { get; set; }
        public Guid ServerId { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
        public bool IsActive { get; set; }
        public IList<ComponentInstance> ComponentInstances { get; set; }
    }
}
