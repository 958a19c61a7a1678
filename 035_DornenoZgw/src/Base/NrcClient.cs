/*
 * Maps the notification API's channels and notifications to JSON classes and sends them. NrcClient
 * builds each URL from the configured root, passes SecurityToken as the bearer token, and leaves
 * sending and error raising to HttpService. If SecurityToken is not set before a call, the request
 * goes without an Authorization header.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Dorneno.DornenoApp;
using Dorneno.Zgw.Common;
using Newtonsoft.Json;

namespace Dorneno.Zgw.Base.Clients
{
    /// <summary>
    /// A channel (kanaal) of the notification API.
    /// </summary>
    public class Kanaal
    {
        [JsonProperty("naam")] public string Naam { get; set; }
        /// <summary>
        /// The list starts empty, so a channel built in code serialises an empty filters list
        /// rather than null.
        /// </summary>
        [JsonProperty("filters")] public List<string> Filters { get; set; } = new List<string>();
    }

    /// <summary>
    /// A notification (kennisgeving) of the notification API.
    /// </summary>
    public class Message
    {
        public Message()
        {
        }

        /// <summary>
        /// A copy (its own kenmerken dictionary).
        /// </summary>
        public Message(Message source)
        {
            Kanaal = source.Kanaal;
            HoofdObject = source.HoofdObject;
            Resource = source.Resource;
            ResourceUrl = source.ResourceUrl;
            Actie = source.Actie;
            Aanmaakdatum = source.Aanmaakdatum;
            // A new dictionary is made, so changing the copy's kenmerken leaves the source's
            // untouched; the Uri values are shared, and Uri is immutable.
            Kenmerken = (source.Kenmerken == null) ? null : new Dictionary<string, string>(source.Kenmerken);
        }

        [JsonProperty("kanaal")] public string Kanaal { get; set; }
        [JsonProperty("hoofdObject")] public Uri HoofdObject { get; set; }
        [JsonProperty("resource")] public string Resource { get; set; }
        [JsonProperty("resourceUrl")] public Uri ResourceUrl { get; set; }
        [JsonProperty("actie")] public string Actie { get; set; }
        /// <summary>
        /// This is not nullable, so a notification without aanmaakdatum deserialises as
        /// DateTime.MinValue and is serialised back that way.
        /// </summary>
        [JsonProperty("aanmaakdatum")] public DateTime Aanmaakdatum { get; set; }
        [JsonProperty("kenmerken")] public Dictionary<string, string> Kenmerken { get; set; } = new Dictionary<string, string>();

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// The calls to the notification API (NRC).
    /// </summary>
    public interface INrcClient
    {
        string SecurityToken { get; set; }
        Task<ICollection<Kanaal>> GetChannelListAsync(string naam);
        Task<Kanaal> CreateChannelAsync(Kanaal kanaal);
        Task<Message> CreateNotificationAsync(Message message);
    }

    /// <summary>
    /// The NRC at Config.ZgwNrcExternalApi.ApiRootUrl: GET/POST kanaal, POST notificaties, with
    /// SecurityToken as bearer token.
    /// </summary>
    public class NrcClient : INrcClient
    {
        private readonly Config m_Config;
        private readonly HttpService m_Http;

        public NrcClient(Config config, HttpService httpService)
        {
            m_Config = config;
            m_Http = httpService;
        }

        public string SecurityToken { get; set; }

        private string Url(string path)
        {
            string root = m_Config.ZgwNrcExternalApi.ApiRootUrl;
            if (string.IsNullOrEmpty(root))
                throw new InvalidOperationException("No NRC API root URL (setting ZGWNRCAPIROOTURL).");
            // An empty root fails here, on each call, rather than when the client is built.
            return root.BuildUrl(path);
        }

        public async Task<ICollection<Kanaal>> GetChannelListAsync(string naam)
        {
            // The name is escaped and null is sent as an empty naam; for example "zaken x" becomes
            // ?naam=zaken%20x. The call is awaited because a Task<List<Kanaal>> is not a
            // Task<ICollection<Kanaal>>.
            return await m_Http.SendJsonAsync<List<Kanaal>>(HttpMethod.Get, Url("kanaal") + "?naam=" + Uri.EscapeDataString(naam ?? string.Empty), SecurityToken, null).ConfigureAwait(false);
        }

        public Task<Kanaal> CreateChannelAsync(Kanaal kanaal)
        {
            return m_Http.SendJsonAsync<Kanaal>(HttpMethod.Post, Url("kanaal"), SecurityToken, kanaal);
        }

        public Task<Message> CreateNotificationAsync(Message message)
        {
            // The API's answer is deserialised into a new Message; the message passed in is not
            // changed.
            return m_Http.SendJsonAsync<Message>(HttpMethod.Post, Url("notificaties"), SecurityToken, message);
        }
    }
}
