using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Newtonsoft.Json.Linq;

namespace Dorneno.BackgroundServices
{
	public class SendDigitallyFile : FileInformation
	{
	}

	public class SendDigitallyAddress
	{
		/// <summary>
		/// Key of an ADDRESS item (name in TITLE/TEXT1, e-mail in EMAIL1).
		/// </summary>
		public string AddressKey { get; set; }
	}

	public class SendDigitallyRequest
	{
		public SendDigitallyRequest(App app)
		{
		}

		public string MainItemKey { get; set; }
		public List<SendDigitallyFile> Files { get; set; }
		public List<SendDigitallyAddress> Addresses { get; set; }
		public string Company { get; set; }
		public string UserItemKey { get; set; }
		/// <summary>
		/// Set when the service accepted the request.
		/// </summary>
		public DateTimeOffset? SubmittedOn { get; set; }
		internal Guid? TransactionId { get; set; }
	}

	/// <summary>
	/// Sends the files of a case to its addresses through the sending service (setting
	/// SENDDIGITALLYSERVICEURL, route api/send).
	/// </summary>
	public class SendDocumentsDigitally : DigitalFileService
	{
		public SendDocumentsDigitally(App app) : base(app)
		{
		}

		public event RequestProgressHandler OnSendDocumentsDigitallyProgress;

		protected override void Progress(string sStatus, string sEventData)
		{
			OnSendDocumentsDigitallyProgress?.Invoke(sStatus, sEventData);
		}

		/// <summary>
		/// True when the service accepted the request (SubmittedOn is then set); false when files
		/// or addresses are missing (an address item without e-mail too) or the service fails.
		/// </summary>
		public bool RequestSendDocumentsDigitally(SendDigitallyRequest request, CancellationToken token)
		{
			try
			{
				if (request == null || string.IsNullOrEmpty(request.MainItemKey) || request.Files == null || request.Files.Count == 0)
					throw new ArgumentException("Sending digitally needs a main item and files.");
				if (request.Addresses == null || request.Addresses.Count == 0)
					throw new ArgumentException("Sending digitally needs addresses.");
				Progress("START", request.MainItemKey);
				JArray addresses = new JArray();
				foreach (SendDigitallyAddress address in request.Addresses)
				{
					ReadAddress(address?.AddressKey, out string sName, out string sEmail);
					addresses.Add(new JObject { ["addressKey"] = address.AddressKey, ["name"] = sName, ["email"] = sEmail });
				}
				JObject body = new JObject
				{
					["mainItemKey"] = request.MainItemKey,
					["company"] = request.Company ?? "",
					["userItemKey"] = request.UserItemKey ?? "",
					["addresses"] = addresses,
					["files"] = ReadFiles(request.Files, token),
				};
				token.ThrowIfCancellationRequested();
				request.TransactionId = Post("SENDDIGITALLYSERVICEURL", "http://127.0.0.1:5063/", "api/send", body);
				request.SubmittedOn = DateTimeOffset.Now;
				Progress("SENT", request.TransactionId.ToString());
				return true;
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
				Progress("ERROR", e.Message);
				return false;
			}
		}

		private void ReadAddress(string sAddressKey, out string sName, out string sEmail)
		{
			System.Data.DataRow dr = string.IsNullOrEmpty(sAddressKey) ? null
				: m_App.DataConn.SqlParamQuery("SELECT TITLE, TEXT1, EMAIL1 FROM ITEM WHERE ITEM_KEY = @p0 AND ITEM_DELETED IS NULL", sAddressKey).Rows.Cast<System.Data.DataRow>().FirstOrDefault();
			if (dr == null)
				throw new ArgumentException("No address item " + sAddressKey);
			sName = DornenoGlobal.ConvertNullAndTrim(dr["TITLE"]);
			if (sName.Length == 0)
				sName = DornenoGlobal.ConvertNullAndTrim(dr["TEXT1"]);
			sEmail = DornenoGlobal.ConvertNullAndTrim(dr["EMAIL1"]);
			if (sEmail.Length == 0)
				throw new ArgumentException("Address " + sAddressKey + " has no e-mail address");
		}

		/// <summary>
		/// The audit text of a send: when, the transaction, the files and the addresses.
		/// </summary>
		public static string SendDigitallyAuditMemo(SendDigitallyRequest request, DateTime dtSubmitted)
		{
			return string.Format("Sent digitally on {0:yyyy-MM-dd HH:mm:ss} (transaction {1}): {2} file(s) [{3}] to {4} address(es) [{5}]",
				dtSubmitted, request.TransactionId, request.Files?.Count ?? 0, string.Join(", ", (request.Files ?? new List<SendDigitallyFile>()).Select(f => f?.FileKey)),
				request.Addresses?.Count ?? 0, string.Join(", ", (request.Addresses ?? new List<SendDigitallyAddress>()).Select(a => a?.AddressKey)));
		}
	}
}
