using System;
using System.Collections.Generic;

namespace Dorneno.HealthMonitor.Models
{
    /// <summary>A product that the HealthMonitor API knows, with the components to look for.</summary>
    public class Product
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>Performance-counter categories to send for this product, joined by '|'.</summary>
        public string CategoryGroup { get; set; }
        public IEnumerable<Component> Components { get; set; }
    }
}
