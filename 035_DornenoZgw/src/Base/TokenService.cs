using System;
using System.Collections.Generic;
using Dorneno.DornenoApp;
using Newtonsoft.Json.Linq;

namespace Dorneno.Zgw.Base.Services
{
    /// <summary>
    /// Bearer tokens for the ZGW APIs.
    /// </summary>
    public interface ITokenService
    {
        string GetToken(string clientId, string clientSecret);
    }

    /// <summary>
    /// Gets tokens from the token service (an OpenID Connect token endpoint, client-credentials
    /// grant) at the setting ZGWTOKENURL; a token is kept until 30 s before it expires. The URL is
    /// read when the service chain is initialised (ZgwItemService.InitServiceFromController).
    /// </summary>
    public class TokenService : ITokenService
    {
        private readonly Dictionary<string, KeyValuePair<string, DateTime>> m_dicTokens = new Dictionary<string, KeyValuePair<string, DateTime>>();
        private readonly Clients.HttpService m_Http = new Clients.HttpService();
        private string m_sTokenUrl = string.Empty;

        public TokenService()
        {
        }

        internal void Init(Config config)
        {
            m_sTokenUrl = config.GetGlobalVar("ZGWTOKENURL", string.Empty);
        }

        public string GetToken(string clientId, string clientSecret)
        {
            if (string.IsNullOrEmpty(m_sTokenUrl))
                throw new InvalidOperationException("No token service URL (setting ZGWTOKENURL).");
            string cacheKey = clientId + "\u0001" + clientSecret;
            lock (m_dicTokens)
            {
                KeyValuePair<string, DateTime> cached;
                if (m_dicTokens.TryGetValue(cacheKey, out cached) && cached.Value > DateTime.UtcNow)
                    return cached.Key;
            }
            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = clientId ?? string.Empty,
                ["client_secret"] = clientSecret ?? string.Empty
            };
            JObject answer = m_Http.PostFormAsync<JObject>(m_sTokenUrl, form).GetAwaiter().GetResult();
            string token = (string)answer["access_token"];
            if (string.IsNullOrEmpty(token))
                throw new InvalidOperationException("The token service gave no access_token.");
            int seconds = (int?)answer["expires_in"] ?? 300;
            lock (m_dicTokens)
                m_dicTokens[cacheKey] = new KeyValuePair<string, DateTime>(token, DateTime.UtcNow.AddSeconds(Math.Max(0, seconds - 30)));
            return token;
        }
    }
}
