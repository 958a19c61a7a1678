using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Dorneno.DornenoApp;
using Newtonsoft.Json.Linq;

namespace Dorneno.BackgroundServices
{
	public class AnonymizationFile : FileInformation
	{
	}

	public class AnonymizationRequest
	{
		public string MainItemKey { get; set; }
		public string Remarks { get; set; }
		public List<AnonymizationFile> Files { get; set; }
	}

	/// <summary>
	/// Hands the files of a case to the anonymization service (setting ANONYMIZATIONSERVICEURL,
	/// route api/anonymization) with the case key, the remarks and the requesting user.
	/// </summary>
	public class Anonymization : DigitalFileService
	{
		public Anonymization(App app) : base(app)
		{
		}

		public event RequestProgressHandler OnAnonymizationProgress;

		protected override void Progress(string sStatus, string sEventData)
		{
			OnAnonymizationProgress?.Invoke(sStatus, sEventData);
		}

		/// <summary>
		/// The service's transaction id; null when the request has no files, a file is missing or
		/// cannot be converted, or the service fails (reported as ERROR progress).
		/// </summary>
		public Guid? RequestAnonymization(AnonymizationRequest request, CancellationToken token)
		{
			try
			{
				if (request == null || string.IsNullOrEmpty(request.MainItemKey) || request.Files == null || request.Files.Count == 0)
					throw new ArgumentException("An anonymization request needs a main item and files.");
				Progress("START", request.MainItemKey);
				JObject body = new JObject
				{
					["mainItemKey"] = request.MainItemKey,
					["remarks"] = request.Remarks ?? "",
					["user"] = m_App.User.UserName,
					["files"] = ReadFiles(request.Files, token),
				};
				token.ThrowIfCancellationRequested();
				Guid transaction = Post("ANONYMIZATIONSERVICEURL", "http://127.0.0.1:5062/", "api/anonymization", body);
				Progress("SENT", transaction.ToString());
				return transaction;
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
				Progress("ERROR", e.Message);
				return null;
			}
		}
	}
}
