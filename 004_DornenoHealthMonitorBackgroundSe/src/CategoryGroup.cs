/*
 * Holds counter values keyed by string for one category name of one product instance.
 */
using System;
using System.Collections.Generic;

namespace Dorneno.HealthMonitor.BackgroundService
{
    public class CategoryGroup
    {
        public Guid ProductInstanceId { get; set; }
        public string CategoryName { get; set; }
        public Dictionary<String, Double> CounterValues { get; set; }
    }
}
