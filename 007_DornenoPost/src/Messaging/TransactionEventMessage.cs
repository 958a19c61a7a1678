/*
 * Settable data holder for a tenant transaction's status, provider event details, timestamps and
 * last error, with a schema version that defaults to 1.
 */
#nullable enable
using System;

namespace Dorneno.Post.Messaging
{
    public sealed class TransactionEventMessage
    {
        public int SchemaVersion { get; set; } = 1;
        public Guid TenantId { get; set; }
        public Guid TransactionId { get; set; }
        /// <summary>
        /// Status and LastProviderEvent are declared non-nullable, but a new instance holds null in
        /// them until they are assigned.
        /// </summary>
        public string Status { get; set; } = null!;
        public string? LastProviderStatus { get; set; }
        public string LastProviderEvent { get; set; } = null!;
        public DateTimeOffset? LastProviderEventReceived { get; set; }
        public string? ProviderTransactionId { get; set; }
        public DateTimeOffset CreatedUtc { get; set; }
        public DateTimeOffset? Processed { get; set; }
        public string? LastError { get; set; }
        public string? JoinOrDcpSourceKey { get; set; }
    }
}
