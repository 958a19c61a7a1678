/*
 * One performance-counter reading: its category, name and value, tagged with the component
 * instance, product instance and server ids and the time it was taken.
 */
using System;

namespace Dorneno.HealthMonitor.Models
{
    public class Counter
    {
        public string CategoryName { get; set; }
        public string Name { get; set; }
        public double Value { get; set; }
        public Guid ComponentInstanceId { get; set; }
        public Guid ProductInstanceId { get; set; }
        public Guid ServerId { get; set; }
        public DateTime TimeStamp { get; set; }
    }
}
