/*
 * One server: its id, its customer's id, a description, its private IP address and its fully
 * qualified domain name.
 */
using System;

namespace Dorneno.HealthMonitor.Models
{
    public class Server
    {
        public Guid Id { get; set; }
        public Guid CustomerId { get; set; }
        public string Description { get; set; }
        public string PrivateIpAddress { get; set; }
        public string FullDomainName { get; set; }
    }
}
