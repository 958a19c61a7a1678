// Stand-in for the signing service's common library (see ABOUT.md): the message of a signed document on the queue.
using System;

namespace Dorneno.Signing.Common
{
	/// <summary>
	/// What the signing service puts on a customer's incoming queue when a document of a signing
	/// transaction changed: signed, or still waiting for signers.
	/// </summary>
	public class SignedDocumentMessage
	{
		/// <summary>
		/// The id the requester gave the document (the item key of the file, as a Guid).
		/// </summary>
		public Guid? ExternalId { get; set; }

		/// <summary>
		/// Free text of the requester; an error of the service starts with "SGERR_".
		/// </summary>
		public string AdditionalData { get; set; }

		public DateTimeOffset? SignedOn { get; set; }

		/// <summary>
		/// Number of signers that signed (or did not sign yet) after this message; both 0 once
		/// the document is final.
		/// </summary>
		public int SignedBy { get; set; }
		public int NotSignedBy { get; set; }

		public Guid TransactionId { get; set; }
		public Guid DocumentId { get; set; }
		public bool TransactionCompleted { get; set; }
	}
}
