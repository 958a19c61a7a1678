namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The settings of the signing service that 012's signed-documents process reads.
	/// </summary>
	public partial class Config
	{
		/// <summary>
		/// Documents are signed through the signing service (setting SIGNINGSERVICEENABLED = 1).
		/// </summary>
		public bool SigningServiceEnabled
		{
			get { return GetGlobalVar("SIGNINGSERVICEENABLED", "0") == "1"; }
		}

		/// <summary>
		/// This installation's customer id at the signing service, a Guid (setting
		/// SIGNINGSERVICECUSTOMERID; "" when none).
		/// </summary>
		public string SigningServiceCustomerId
		{
			get { return GetGlobalVar("SIGNINGSERVICECUSTOMERID", ""); }
		}

		/// <summary>
		/// Id (a Guid) of the customer queue that the service puts signed-document messages on
		/// (setting SIGNINGSERVICEQUEUEID; "" when none).
		/// </summary>
		public string SigningServiceQueueId
		{
			get { return GetGlobalVar("SIGNINGSERVICEQUEUEID", ""); }
		}

		/// <summary>
		/// Prefix of the customer queue's name (setting SIGNINGSERVICEQUEUEPREFIX, default "signing-").
		/// </summary>
		public string SigningServiceQueuePrefix
		{
			get { return GetGlobalVar("SIGNINGSERVICEQUEUEPREFIX", "signing-"); }
		}

		/// <summary>
		/// Field of the document that is set once its signing transaction is complete (setting
		/// SIGNINGSERVICECOMPLETIONFIELD; null when none).
		/// </summary>
		public string SigningServiceCompletionField
		{
			get
			{
				string s = GetGlobalVar("SIGNINGSERVICECOMPLETIONFIELD", null);
				return string.IsNullOrEmpty(s) ? null : s.Trim().ToUpperInvariant();
			}
		}

		/// <summary>
		/// The signed PDF takes the place of the original file (setting
		/// SIGNEDPDFREPLACESORIGINALFILE = 1) instead of being stored beside it as "-signed.pdf".
		/// </summary>
		public bool SignedPdfReplacesOriginalFile
		{
			get { return GetGlobalVar("SIGNEDPDFREPLACESORIGINALFILE", "0") == "1"; }
		}
	}
}
