using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dorneno.Post.Messaging;
using Newtonsoft.Json;

namespace Dorneno.Post.Client.Http
{
    /// <summary>
    /// HTTP client of the Post API. Sends the API key in the "X-Api-Key" header; the account key in
    /// the answer is encrypted for that key (see QueueCredentialsCrypto).
    /// </summary>
    public class DornenoPostClient
    {
        private readonly HttpClient _http;

        public DornenoPostClient(string baseUrl, string apiKey)
        {
            if (string.IsNullOrWhiteSpace(baseUrl)) throw new ArgumentNullException(nameof(baseUrl));
            ApiKey = apiKey ?? throw new ArgumentNullException(nameof(apiKey));
            _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
        }

        public string ApiKey { get; }

        /// <summary>GET api/tenants/{tenantId}/queue-credentials; a non-2xx answer throws HttpRequestException.</summary>
        public async Task<QueueCredentialsResponse> GetQueueCredentialsAsync(Guid tenantId, CancellationToken ct)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, $"api/tenants/{tenantId:D}/queue-credentials"))
            {
                request.Headers.Add("X-Api-Key", ApiKey);
                using (var response = await _http.SendAsync(request, ct).ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException($"Post API answered {(int)response.StatusCode} {response.ReasonPhrase}: {body}");
                    return JsonConvert.DeserializeObject<QueueCredentialsResponse>(body);
                }
            }
        }
    }
}
