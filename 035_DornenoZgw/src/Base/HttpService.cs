/*
 * Sends requests through one shared HttpClient with a 30-second timeout and turns JSON answers
 * into objects. SendJsonAsync and PostFormAsync build the request, and SendAsync sends it, reads
 * the whole body as text and throws on a non-success status. Callers therefore see either a
 * deserialised result or an exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Dorneno.Zgw.Base.Clients
{
    /// <summary>
    /// HTTP calls of the ZGW clients: JSON in and out, a bearer token when one is given. A status
    /// other than 2xx throws HttpRequestException with the status and the answer.
    /// </summary>
    public class HttpService
    {
        /// <summary>
        /// The client is static, so every HttpService instance reuses one client and its
        /// connections; the timeout applies to each request.
        /// </summary>
        private static readonly HttpClient s_client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public HttpService()
        {
        }

        public async Task<T> SendJsonAsync<T>(HttpMethod method, string url, string bearerToken, object body)
        {
            using (var request = new HttpRequestMessage(method, url))
            {
                if (!string.IsNullOrEmpty(bearerToken))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (body != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                // An empty answer body deserialises to null, so callers must allow a null result.
                return JsonConvert.DeserializeObject<T>(await SendAsync(request).ConfigureAwait(false));
            }
        }

        public async Task<T> PostFormAsync<T>(string url, Dictionary<string, string> form)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form) })
                return JsonConvert.DeserializeObject<T>(await SendAsync(request).ConfigureAwait(false));
        }

        private static async Task<string> SendAsync(HttpRequestMessage request)
        {
            using (HttpResponseMessage response = await s_client.SendAsync(request).ConfigureAwait(false))
            {
                // The body is read before the status check so that the error message carries the
                // server's answer, for example "GET <url>: 404 Not Found" followed by the body
                // text.
                string text = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"{request.Method} {request.RequestUri}: {(int)response.StatusCode} {response.ReasonPhrase} {text}");
                return text;
            }
        }
    }
}
