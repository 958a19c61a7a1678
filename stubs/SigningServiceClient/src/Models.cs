// Stand-in for the signing service's client library (see ABOUT.md): the models its client returns.
using System;
using System.Collections.Generic;

namespace SigningService.Client
{
	/// <summary>
	/// The service's answer about a customer.
	/// </summary>
	public class Status
	{
		public string CustomerName { get; set; }
	}

	/// <summary>
	/// A signing request: its documents, who signs, and the requester's id and data.
	/// </summary>
	public class Transaction
	{
		public Guid? ExternalId { get; set; }
		public string AdditionalData { get; set; }
		public ICollection<Document> Documents { get; set; } = new List<Document>();
		public ICollection<Signature> Signatures { get; set; } = new List<Signature>();
	}

	public class Document
	{
		public Guid Id { get; set; }

		/// <summary>
		/// When the document was signed by all; null while it is not.
		/// </summary>
		public DateTimeOffset? Signed { get; set; }

		/// <summary>
		/// Set when the service holds an audit log (PDF) of the document.
		/// </summary>
		public Guid? AuditLogBlobStorageKey { get; set; }
	}

	public class Signature
	{
		public string EmailAddress { get; set; }
		public string Name { get; set; }
	}
}
