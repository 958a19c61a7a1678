using System;
using System.Threading;
using Dorneno.Post.Client.Http;
using Dorneno.Post.Messaging;
using Dorneno.Post.MessageModel;
using Dorneno.Post.PublicQueue;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Queue;
using Newtonsoft.Json;

namespace Examples
{
    // J36: a caller of 008 creates the Post API client and the receiver, initializes it, waits for
    // the public queue and dequeues a TransactionEventMessage. The message is put on the queue first,
    // as the Post service would. Set up with examples/data/postqueue/setup.sh.
    // Args: [postApiUrl=http://127.0.0.1:5036] [apiKey] [tenantId]
    public static class PostQueue
    {
        public static void Run(string[] args)
        {
            string postApi = args.Length > 0 ? args[0] : "http://127.0.0.1:5036";
            string apiKey = args.Length > 1 ? args[1] : "post-demo-key-7f3a";
            var tenantId = args.Length > 2 ? Guid.Parse(args[2]) : Guid.Parse("3f1c2a4e-8b7d-4c1a-9e2f-0a1b2c3d4e5f");
            var publicQueueId = Guid.NewGuid();

            var api = new DornenoPostClient(postApi, apiKey);
            var creds = api.GetQueueCredentialsAsync(tenantId, CancellationToken.None).Result;
            Console.WriteLine($"Post API: account {creds.AccountName}, suffix {creds.EndpointSuffix}, expires {creds.ExpiresOnUtc:u}");
            Console.WriteLine($"  encrypted account key: {creds.EncryptedAccountKey.Substring(0, 30)}...");

            // The sender's side: the Post service creates the tenant's public queue and puts an event on it.
            string accountKey = QueueCredentialsCrypto.DecryptAccountKeyOrThrow(creds.EncryptedAccountKey, apiKey);
            var sender = CloudStorageAccount.Parse($"DefaultEndpointsProtocol=https;AccountName={creds.AccountName};AccountKey={accountKey};EndpointSuffix={creds.EndpointSuffix}")
                .CreateCloudQueueClient().GetQueueReference(PublicQueueNaming.BuildName(publicQueueId));
            sender.CreateIfNotExists();
            var sent = new TransactionEventMessage
            {
                TenantId = tenantId,
                TransactionId = Guid.NewGuid(),
                Status = "Delivered",
                LastProviderEvent = "delivery.completed",
                LastProviderEventReceived = DateTimeOffset.UtcNow,
                CreatedUtc = DateTimeOffset.UtcNow,
            };
            sender.AddMessage(new CloudQueueMessage(JsonConvert.SerializeObject(sent)));
            Console.WriteLine($"put on queue {sender.Name}: transaction {sent.TransactionId}");

            // The receiver, as a caller of 008 uses it.
            var receiver = new PublicQueueReceiver(api, tenantId, publicQueueId);
            receiver.InitializeAsync().Wait();
            bool exists = receiver.WaitUntilExistsAsync(TimeSpan.FromSeconds(10)).Result;
            Console.WriteLine($"queue exists: {exists} ({sender.Uri})");
            var msg = receiver.TryDequeueAsync().Result;
            Console.WriteLine(msg == null ? "no message" :
                $"dequeued: tenant {msg.TenantId}, transaction {msg.TransactionId}, status {msg.Status}, event {msg.LastProviderEvent}, schema {msg.SchemaVersion}");
            var again = receiver.TryDequeueAsync().Result;
            Console.WriteLine($"second dequeue: {(again == null ? "null (queue empty, message was deleted)" : "a message")}");

            sender.DeleteIfExists();
        }
    }
}
