// Stand-in for the signing service's client library (see ABOUT.md): the HTTP client of the signing-service stand-in server.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SigningService.Client
{
	/// <summary>
	/// HTTP client of the signing service (routes under customers/{customer}/...).
	/// </summary>
	public class Client : IDisposable
	{
		private readonly HttpClient m_http;

		public Client()
		{
			string sUrl = ConfigurationManager.AppSettings["SigningServiceUrl"];
			if (string.IsNullOrEmpty(sUrl))
				sUrl = Environment.GetEnvironmentVariable("SIGNINGSERVICE_URL");
			if (string.IsNullOrEmpty(sUrl))
				sUrl = "http://127.0.0.1:5046/";
			m_http = new HttpClient { BaseAddress = new Uri(sUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(60) };
		}

		public Task<Status> Status_GetAsync(Guid customerId, bool bRefresh)
		{
			return GetAsync<Status>($"customers/{customerId}/status" + (bRefresh ? "?refresh=true" : ""), CancellationToken.None);
		}

		public Task<Transaction> Transactions_GetAsync(Guid customerId, Guid transactionId, CancellationToken token)
		{
			return GetAsync<Transaction>($"customers/{customerId}/transactions/{transactionId}", token);
		}

		public Task<Document> Documents_GetAsync(Guid customerId, Guid transactionId, Guid documentId)
		{
			return GetAsync<Document>($"customers/{customerId}/transactions/{transactionId}/documents/{documentId}", CancellationToken.None);
		}

		/// <summary>
		/// Saves the signed PDF of the document to the path; false when the service has none.
		/// </summary>
		public Task<bool> DownloadFileAsync(Guid customerId, Guid transactionId, Guid documentId, string sPath, CancellationToken token)
		{
			return DownloadAsync($"customers/{customerId}/transactions/{transactionId}/documents/{documentId}/file", sPath, token);
		}

		/// <summary>
		/// Saves the audit log (PDF) of the document to the path; false when the service has none.
		/// </summary>
		public Task<bool> DownloadAuditLogAsync(Guid customerId, Guid transactionId, Guid documentId, string sPath, CancellationToken token)
		{
			return DownloadAsync($"customers/{customerId}/transactions/{transactionId}/documents/{documentId}/auditlog", sPath, token);
		}

		private async Task<T> GetAsync<T>(string sPath, CancellationToken token) where T : class
		{
			using (HttpResponseMessage resp = await m_http.GetAsync(sPath, token).ConfigureAwait(false))
			{
				if (resp.StatusCode == HttpStatusCode.NotFound)
					return null;
				resp.EnsureSuccessStatusCode();
				return JsonConvert.DeserializeObject<T>(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
			}
		}

		private async Task<bool> DownloadAsync(string sPath, string sTarget, CancellationToken token)
		{
			using (HttpResponseMessage resp = await m_http.GetAsync(sPath, token).ConfigureAwait(false))
			{
				if (resp.StatusCode == HttpStatusCode.NotFound)
					return false;
				resp.EnsureSuccessStatusCode();
				using (FileStream fs = new FileStream(sTarget, FileMode.Create, FileAccess.Write))
					await resp.Content.CopyToAsync(fs).ConfigureAwait(false);
				return true;
			}
		}

		public void Dispose()
		{
			m_http.Dispose();
		}
	}
}
