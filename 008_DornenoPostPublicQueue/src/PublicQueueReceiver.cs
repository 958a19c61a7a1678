/*
 * Connects to an Azure Storage queue tied to a public queue id and reads transaction event
 * messages from it. InitializeAsync must run first: it fetches the tenant's storage credentials,
 * decrypts the account key with the client's API key, and builds the queue reference that the
 * other methods share through _queue. WaitUntilExistsAsync then polls for the queue, and
 * TryDequeueAsync takes one message at a time, deserializing its JSON before deleting it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dorneno.Post.Client.Http;
using Dorneno.Post.Messaging;
using Dorneno.Post.MessageModel;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Queue;
using Newtonsoft.Json;

namespace Dorneno.Post.PublicQueue
{
    /// <summary>
    /// Receiver on Azure Queue if it already exists.
    /// </summary>
    public sealed class PublicQueueReceiver                                        
    {
        private readonly DornenoPostClient _api;
        private readonly Guid _tenantId;
        private readonly Guid _publicQueueId;
        /// <summary>
        /// Null until InitializeAsync sets it; both other public methods throw
        /// InvalidOperationException while it is still null.
        /// </summary>
        private CloudQueue _queue;

        public PublicQueueReceiver(DornenoPostClient apiClient, Guid tenantId, Guid publicQueueId)
        {
            _api = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _tenantId = tenantId;
            _publicQueueId = publicQueueId;
        }

        /// <summary>Fetch queue credentials and create the queue client & reference.</summary>
        public async Task InitializeAsync(CancellationToken ct = default)
        {
            var creds = await _api.GetQueueCredentialsAsync(_tenantId, ct).ConfigureAwait(false);

            // The key is decrypted with the API key held by the same client that fetched the
            // credentials.
            var accountKey = QueueCredentialsCrypto.DecryptAccountKeyOrThrow(
                creds.EncryptedAccountKey,
                _api.ApiKey
            );

            var conn =
                $"DefaultEndpointsProtocol=https;AccountName={creds.AccountName};AccountKey={accountKey};EndpointSuffix={creds.EndpointSuffix}";
            var account = CloudStorageAccount.Parse(conn);
            var client = account.CreateCloudQueueClient();

            // Azure queue names must be lowercase, so the built name is lowered before use.
            var queueName = PublicQueueNaming.BuildName(_publicQueueId).ToLowerInvariant();
            _queue = client.GetQueueReference(queueName);
        }

        /// <summary>
        /// Await until the public queue exists (or timeout).
        /// </summary>
        public async Task<bool> WaitUntilExistsAsync(TimeSpan timeout, CancellationToken ct = default)
        {
            if (_queue == null)
                throw new InvalidOperationException("Call InitializeAsync() first.");

            // A zero or negative timeout puts the deadline at or before now, so the loop never
            // runs and false is returned without any check.
            var deadline = DateTimeOffset.UtcNow + timeout;

            while (DateTimeOffset.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();

                // A StorageException from the existence check is swallowed, so polling continues
                // until the deadline.
                try
                {
                    // Cheap & efficient; returns true if exists
                    var attrsExist = await _queue.ExistsAsync(ct).ConfigureAwait(false);
                    if (attrsExist)
                        return true;
                }
                catch (StorageException)
                {
                    // transient — treat as not yet existing
                }

                // Polls about once per second, so a 5-second timeout gives up to about five
                // checks; cancelling during the delay throws rather than returning false.
                await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
            }

            return false; // timed out
        }

        /// <summary>
        /// Dequeue a event (and delete it). Returns null if queue is empty.
        /// Deserializes the JSON payload into a TransactionEventMessage.
        /// </summary>
        public async Task<TransactionEventMessage> TryDequeueAsync(CancellationToken ct = default)
        {
            if (_queue == null)
                throw new InvalidOperationException("Call InitializeAsync() first.");

            // Retrieving a message hides it from other readers for its visibility timeout but does
            // not remove it.
            var msg = await _queue.GetMessageAsync(ct).ConfigureAwait(false);
            if (msg == null)
                return null;

            try
            {
                var payload = msg.AsString;

                var model = JsonConvert.DeserializeObject<TransactionEventMessage>(payload);

                // Deletion only follows a successful parse, so a payload that fails to deserialize
                // throws and stays in the queue, reappearing once its visibility timeout ends.
                await _queue.DeleteMessageAsync(msg, ct).ConfigureAwait(false);
                return model;
            }
            catch
            {
                throw;
            }
        }
    }
}
