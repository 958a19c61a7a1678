/*
 * Runs the public-queue receiver against a live Post API and a storage queue emulator over HTTPS.
 * Each test builds a PublicQueueReceiver from a DornenoPostClient, a tenant and a queue id, and
 * calls InitializeAsync before waiting on the queue or dequeuing from it. SenderQueue is the
 * sending side: it fetches the tenant's queue credentials from the same API, decrypts the account
 * key with the API key and opens the queue named by PublicQueueNaming.BuildName, so sender and
 * receiver meet on one queue. Tests block with Wait and Result, so failures reach them wrapped in
 * AggregateException.
 */
using System;
using System.Threading;
using Dorneno.Post.Client.Http;
using Dorneno.Post.MessageModel;
using Dorneno.Post.Messaging;
using Dorneno.Post.PublicQueue;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Queue;
using Newtonsoft.Json;
using Xunit;

namespace Backend.Tests.DornenoPostPublicQueue
{
    // Post API stand-in on 127.0.0.1:5036 and azurite behind https://devstoreaccount1.queue.azurite.test
    // (.ci/services/postapi.sh and azurite-https.sh, which runs examples/data/postqueue/setup.sh).
    public class ReceiverTests
    {
        private const string PostApi = "http://127.0.0.1:5036", ApiKey = "post-demo-key-7f3a";
        private static readonly Guid Tenant = Guid.Parse("3f1c2a4e-8b7d-4c1a-9e2f-0a1b2c3d4e5f");

        private static CloudQueue SenderQueue(Guid publicQueueId)
        {
            // The account key arrives encrypted and is decrypted with the API key that fetched it
            // before it goes into the connection string.
            var creds = new DornenoPostClient(PostApi, ApiKey).GetQueueCredentialsAsync(Tenant, CancellationToken.None).Result;
            string key = QueueCredentialsCrypto.DecryptAccountKeyOrThrow(creds.EncryptedAccountKey, ApiKey);
            return CloudStorageAccount.Parse($"DefaultEndpointsProtocol=https;AccountName={creds.AccountName};AccountKey={key};EndpointSuffix={creds.EndpointSuffix}")
                .CreateCloudQueueClient().GetQueueReference(PublicQueueNaming.BuildName(publicQueueId));
        }

        [Fact] // J36
        public void ReceivesATransactionEventFromThePublicQueue()
        {
            // A fresh queue id for each test keeps the queue free of messages from other runs.
            var queueId = Guid.NewGuid();
            var sender = SenderQueue(queueId);
            sender.CreateIfNotExists();
            var sent = new TransactionEventMessage { TenantId = Tenant, TransactionId = Guid.NewGuid(), Status = "Delivered", LastProviderEvent = "delivered" };
            sender.AddMessage(new CloudQueueMessage(JsonConvert.SerializeObject(sent)));

            var receiver = new PublicQueueReceiver(new DornenoPostClient(PostApi, ApiKey), Tenant, queueId);
            receiver.InitializeAsync().Wait();
            Assert.True(receiver.WaitUntilExistsAsync(TimeSpan.FromSeconds(10)).Result);
            Assert.Equal(sent.TransactionId, receiver.TryDequeueAsync().Result.TransactionId);
            // The first dequeue took the only message, so the second finds the queue empty and
            // returns null.
            Assert.Null(receiver.TryDequeueAsync().Result);
            sender.DeleteIfExists();
        }

        [Fact]
        public void WaitForAMissingQueueEndsFalseAtTheTimeout()
        {
            var receiver = new PublicQueueReceiver(new DornenoPostClient(PostApi, ApiKey), Tenant, Guid.NewGuid());
            receiver.InitializeAsync().Wait();
            // A random queue id names a queue nobody created, so the wait runs out its 1.5 seconds
            // and gives false.
            Assert.False(receiver.WaitUntilExistsAsync(TimeSpan.FromSeconds(1.5)).Result);
        }

        [Fact]
        public void UnknownApiKeyOrForeignTenantStopsInitialize()
        {
            var e = Assert.Throws<AggregateException>(() => new PublicQueueReceiver(new DornenoPostClient(PostApi, "unknown-key"), Tenant, Guid.NewGuid()).InitializeAsync().Wait());
            // The HTTP failure is the inner exception of the AggregateException thrown by Wait,
            // and its message carries the status code.
            Assert.Equal("HttpRequestException", e.InnerException.GetType().Name);
            Assert.Contains("401", e.InnerException.Message);
            e = Assert.Throws<AggregateException>(() => new PublicQueueReceiver(new DornenoPostClient(PostApi, "post-other-key-91c2"), Tenant, Guid.NewGuid()).InitializeAsync().Wait());
            Assert.Contains("403", e.InnerException.Message);
        }

        [Fact]
        public void UndeserializableMessageStaysOnTheQueue()
        {
            var queueId = Guid.NewGuid();
            var sender = SenderQueue(queueId);
            sender.CreateIfNotExists();
            sender.AddMessage(new CloudQueueMessage("not json"));
            var receiver = new PublicQueueReceiver(new DornenoPostClient(PostApi, ApiKey), Tenant, queueId);
            receiver.InitializeAsync().Wait();
            Assert.Throws<AggregateException>(() => receiver.TryDequeueAsync().Wait());
            // ApproximateMessageCount is filled in only by FetchAttributes; a count of 1 shows the
            // failed dequeue left the message on the queue.
            sender.FetchAttributes();
            Assert.Equal(1, sender.ApproximateMessageCount);
            sender.DeleteIfExists();
        }
    }
}
