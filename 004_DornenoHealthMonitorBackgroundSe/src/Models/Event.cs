using System;

namespace Dorneno.HealthMonitor.Models
{
    public class Event
    {
        public string Level { get; set; }
        public string Message { get; set; }
        /// <summary>Null for an event that belongs to no detected component.</summary>
        public Guid? ComponentInstanceId { get; set; }
        public Guid ServerId { get; set; }
        public DateTime TimeStamp { get; set; }
    }
}
