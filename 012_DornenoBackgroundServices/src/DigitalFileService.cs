using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Dorneno.DornenoApp;
using Dorneno.GaltaNias;
using Newtonsoft.Json.Linq;

namespace Dorneno.BackgroundServices
{
	/// <summary>
	/// Converts a file to PDF (DFPPDF.DornenoFilePrinter.SaveAsPDF fits): true when the PDF was written.
	/// </summary>
	public delegate bool SaveAsPdfHandler(string sSourceFile, string sTargetFile);

	/// <summary>
	/// Progress of a request: a status (START, FILE, CONVERTED, SENT, ERROR) and its data.
	/// </summary>
	public delegate void RequestProgressHandler(string sStatus, string sEventData);

	/// <summary>
	/// What Anonymization and SendDocumentsDigitally share: the files of BLOB items read (mails
	/// first converted to PDF through the SaveAsPdf event) and a JSON request posted to an outside
	/// service, which answers {"transactionId": "..."}.
	/// </summary>
	public abstract class DigitalFileService : IDisposable
	{
		protected readonly App m_App;
		private readonly List<string> m_lstTempFiles = new List<string>();

		protected DigitalFileService(App app)
		{
			m_App = app;
		}

		public event SaveAsPdfHandler SaveAsPdf;

		protected abstract void Progress(string sStatus, string sEventData);

		/// <summary>
		/// The file entries for the request: name and base64 content of each file; .msg and .eml
		/// files as PDF. Throws when a file is missing or cannot be converted.
		/// </summary>
		protected JArray ReadFiles(IEnumerable<FileInformation> files, CancellationToken token)
		{
			JArray result = new JArray();
			foreach (FileInformation file in files)
			{
				token.ThrowIfCancellationRequested();
				if (file == null || string.IsNullOrEmpty(file.FileKey))
					throw new ArgumentException("A file entry without FileKey.");
				OGaltaNiaBlob blob = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(file.FileKey, m_App) as OGaltaNiaBlob;
				if (blob == null || !File.Exists(blob.FileName))
					throw new FileNotFoundException("No file for item " + file.FileKey, blob?.FileName);
				string sPath = blob.FileName;
				string sName = DornenoDoc.DornenoGlobal.ConvertNullAndTrim(blob.ItemDataRow["TITLE"]);
				if (sName.Length == 0)
					sName = Path.GetFileName(sPath);
				string sExtension = Path.GetExtension(sPath).ToLowerInvariant();
				if (sExtension == ".msg" || sExtension == ".eml")
				{
					string sPdf = System.IO.DornenoTempFile.GetTempFileName(m_App.Config.TempPath, ".pdf");
					m_lstTempFiles.Add(sPdf);
					if (SaveAsPdf == null || !SaveAsPdf(sPath, sPdf) || new FileInfo(sPdf).Length == 0)
						throw new InvalidOperationException("Could not convert " + sPath + " to PDF.");
					Progress("CONVERTED", file.FileKey);
					sPath = sPdf;
					sName = Path.GetFileNameWithoutExtension(sName) + ".pdf";
				}
				result.Add(new JObject { ["fileKey"] = file.FileKey, ["name"] = sName, ["content"] = Convert.ToBase64String(File.ReadAllBytes(sPath)) });
				Progress("FILE", file.FileKey);
			}
			return result;
		}

		/// <summary>
		/// Posts the request to the service (URL from the setting, e.g. http://127.0.0.1:5062/)
		/// + route; the transaction id it answers.
		/// </summary>
		protected Guid Post(string sUrlSetting, string sDefaultUrl, string sRoute, JObject request)
		{
			string sUrl = m_App.Config.GetGlobalVar(sUrlSetting, sDefaultUrl).TrimEnd('/') + "/" + sRoute;
			using (WebClient wc = new WebClient())
			{
				wc.Encoding = Encoding.UTF8;
				wc.Headers[HttpRequestHeader.ContentType] = "application/json";
				string sAnswer = wc.UploadString(sUrl, request.ToString(Newtonsoft.Json.Formatting.None));
				return Guid.Parse((string)JObject.Parse(sAnswer)["transactionId"]);
			}
		}

		public void Dispose()
		{
			foreach (string sFile in m_lstTempFiles)
			{
				try { File.Delete(sFile); }
				catch (Exception e) { Trace.WriteLine("Temp file " + sFile + ": " + e.Message, "WARNING"); }
			}
			m_lstTempFiles.Clear();
		}
	}
}
