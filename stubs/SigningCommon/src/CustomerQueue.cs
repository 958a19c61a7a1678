// Stand-in for the signing service's common library (see ABOUT.md): a customer's Azure storage queue (azurite here).
using System;
using System.Configuration;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Queue;
using Newtonsoft.Json;

namespace Dorneno.Signing.Common
{
	public enum CustomerQueueType
	{
		Incoming,
		Outgoing
	}

	/// <summary>
	/// A customer's queue of the signing service (an Azure Storage queue). The constructor does
	/// not throw: a queue that cannot be reached gives LastError.
	/// </summary>
	public class CustomerQueue : IDisposable
	{
		private readonly CloudQueue m_queue;

		public CustomerQueue(string sPrefix, Guid queueId, CustomerQueueType type)
		{
			try
			{
				string sConnection = ConfigurationManager.AppSettings["SigningQueueConnectionString"];
				if (string.IsNullOrEmpty(sConnection))
					sConnection = Environment.GetEnvironmentVariable("SIGNING_QUEUE_CONNECTION");
				if (string.IsNullOrEmpty(sConnection))
					sConnection = "UseDevelopmentStorage=true";
				m_queue = CloudStorageAccount.Parse(sConnection).CreateCloudQueueClient().GetQueueReference(BuildName(sPrefix, queueId, type));
				m_queue.CreateIfNotExists();
			}
			catch (Exception ex)
			{
				LastError = ex.Message;
			}
		}

		/// <summary>
		/// The error of the last call; null or "" when it went well.
		/// </summary>
		public string LastError { get; private set; }

		public CloudQueue CloudQueue
		{
			get { return m_queue; }
		}

		/// <summary>
		/// Takes the next signed-document message off the queue; null when the queue is empty or
		/// an error happened (LastError). Messages that are no signed-document message are removed
		/// and skipped, at most iMaxMessages messages are read in one call.
		/// </summary>
		/// <param name="iVisibilitySeconds">how long a read message stays hidden from other readers until it is removed</param>
		public SignedDocumentMessage GetNextSignedDocument(int iMaxMessages, int iVisibilitySeconds, CancellationToken token)
		{
			LastError = null;
			if (m_queue == null)
			{
				LastError = "The queue could not be opened.";
				return null;
			}
			try
			{
				for (int i = 0; i < Math.Max(1, iMaxMessages) && !token.IsCancellationRequested; i++)
				{
					CloudQueueMessage msg = m_queue.GetMessageAsync(TimeSpan.FromSeconds(Math.Max(1, iVisibilitySeconds)), null, null, token).GetAwaiter().GetResult();
					if (msg == null)
						return null;
					string sText = msg.AsString;
					SignedDocumentMessage message = null;
					try
					{
						message = JsonConvert.DeserializeObject<SignedDocumentMessage>(sText);
					}
					catch (JsonException)
					{
					}
					m_queue.DeleteMessage(msg);
					if (message != null && message.TransactionId != Guid.Empty && message.DocumentId != Guid.Empty)
						return message;
					Trace.WriteLine("Removed a message that is no signed-document message from " + m_queue.Name + ": " + sText, "WARNING");
				}
			}
			catch (Exception ex)
			{
				LastError = (ex is AggregateException && ex.InnerException != null) ? ex.InnerException.Message : ex.Message;
			}
			return null;
		}

		/// <summary>
		/// Puts a message (back) on the queue.
		/// </summary>
		public void AddMessage(SignedDocumentMessage message, CancellationToken token)
		{
			m_queue.AddMessageAsync(new CloudQueueMessage(JsonConvert.SerializeObject(message)), null, null, null, null, token).GetAwaiter().GetResult();
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// prefix + queue id (32 hex) + "-in"/"-out", lower case; characters a queue name cannot
		/// hold are left out of the prefix.
		/// </summary>
		private static string BuildName(string sPrefix, Guid queueId, CustomerQueueType type)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in (sPrefix ?? "").ToLowerInvariant())
				if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || (c == '-' && sb.Length > 0 && sb[sb.Length - 1] != '-'))
					sb.Append(c);
			if (sb.Length > 24)
				sb.Length = 24;
			return sb + queueId.ToString("N") + (type == CustomerQueueType.Incoming ? "-in" : "-out");
		}
	}
}
