/*
 * Settable data holder for a storage account's name, encrypted key, endpoint suffix and expiry,
 * with no validation or behavior.
 */
using System;

namespace Dorneno.Post.Messaging
{
    public sealed class QueueCredentialsResponse
    {
        public string AccountName { get; set; }
        public string EncryptedAccountKey { get; set; }
        public string EndpointSuffix { get; set; }
        public DateTimeOffset ExpiresOnUtc { get; set; }
    }
}
