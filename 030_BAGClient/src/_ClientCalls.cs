/*
 * Builds the relative URL of each BAG endpoint in a `_Client` method and hands it to `SendAsync`,
 * which joins it to `BaseUrl`, sends it through the caller's `HttpClient` and turns the JSON
 * answer into the requested type. `BaseUrl` is shared by all calls and should be set before the
 * first one. The remaining classes are the JSON shapes that are sent and read. Their Newtonsoft
 * attributes decide which fields may be missing or null, and a breach of those rules surfaces as
 * an `ApiException`.
 */
namespace BAG.Client
{
#pragma warning disable 1591

    using System = global::System;

    /// <summary>
    /// The HTTP calls of the BAG API that <see cref="Client"/> wraps. Every call sends the token in
    /// the "token" header, sends and reads JSON, and throws <see cref="ApiException"/> with the
    /// status code on a non-2xx answer.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NSwag", "13.9.4.0 (NJsonSchema v10.3.1.0 (Newtonsoft.Json v11.0.0.0))")]
    public class _Client
    {
        /// <summary>
        /// Starts empty, so until it is set `SendAsync` produces a root-relative URL such as
        /// "/api/Pand/7", which only works if the `HttpClient` has a `BaseAddress`.
        /// </summary>
        private string _baseUrl = "";
        /// <summary>
        /// Supplied by the caller and never disposed here, so its lifetime, timeout and handlers
        /// belong to the caller.
        /// </summary>
        private System.Net.Http.HttpClient _httpClient;

        /// <summary>
        /// Keeps the given instance as is; every request of this object goes through it.
        /// </summary>
        public _Client(System.Net.Http.HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public string BaseUrl
        {
            get { return _baseUrl; }
            set { _baseUrl = value; }
        }

        public System.Threading.Tasks.Task<PostcodeResult> PostcodeAsync(string token, string postalCode, int houseNumber, System.Threading.CancellationToken cancellationToken)
        {
            // `EscapeDataString` percent-encodes the postal code and a null postal code becomes
            // empty. For example "1234 AB" with 12 gives
            // "api/Postcode?postalCode=1234%20AB&houseNumber=12".
            var url_ = "api/Postcode?postalCode=" + System.Uri.EscapeDataString(postalCode ?? "") + "&houseNumber=" + houseNumber;
            return SendAsync<PostcodeResult>(System.Net.Http.HttpMethod.Get, url_, token, null, cancellationToken);
        }

        public System.Threading.Tasks.Task<AdresseerbaarObject> GetAdresseerbaarObjectByIdAsync(string token, long id, System.Threading.CancellationToken cancellationToken)
        {
            return SendAsync<AdresseerbaarObject>(System.Net.Http.HttpMethod.Get, "api/AdresseerbaarObject/" + id, token, null, cancellationToken);
        }

        /// <summary>
        /// The query goes in the JSON body and the paging values go in the URL; a null query sends
        /// no body.
        /// </summary>
        public System.Threading.Tasks.Task<AdresseerbaarObjectResponse> FindBAGObjectsAsync(string token, int? pageNumber, int? pageSize, BAGObjectQuery query, System.Threading.CancellationToken cancellationToken)
        {
            var url_ = "api/AdresseerbaarObject/find?";
            // Each parameter is followed by "&", and the last one is trimmed away below.
            if (pageNumber != null) url_ += "pageNumber=" + pageNumber + "&";
            if (pageSize != null) url_ += "pageSize=" + pageSize + "&";
            // The trim removes a dangling "&" or a bare "?". With page 2 and no size the URL is
            // "find?pageNumber=2", and with neither it is just "find".
            return SendAsync<AdresseerbaarObjectResponse>(System.Net.Http.HttpMethod.Post, url_.TrimEnd('?', '&'), token, query, cancellationToken);
        }

        public System.Threading.Tasks.Task<BAGPoint> FindLocationAsync(string token, BAGLocationQuery query, System.Threading.CancellationToken cancellationToken)
        {
            return SendAsync<BAGPoint>(System.Net.Http.HttpMethod.Post, "api/Location/find", token, query, cancellationToken);
        }

        public System.Threading.Tasks.Task<GeoObjectResponse> GetGeoObjectByIdAsync(string token, long id, System.Threading.CancellationToken cancellationToken)
        {
            return SendAsync<GeoObjectResponse>(System.Net.Http.HttpMethod.Get, "api/GeoObject/" + id, token, null, cancellationToken);
        }

        public System.Threading.Tasks.Task<Pand> GetPandByIdAsync(string token, long id, System.Threading.CancellationToken cancellationToken)
        {
            return SendAsync<Pand>(System.Net.Http.HttpMethod.Get, "api/Pand/" + id, token, null, cancellationToken);
        }

        /// <summary>
        /// Uses `CancellationToken.None`, so this call runs until the server answers or the
        /// `HttpClient` times out.
        /// </summary>
        public System.Threading.Tasks.Task<BAGSyncQueryResult> FindUpdatedAsync(string token, System.Collections.Generic.IEnumerable<BAGSyncQuery> list)
        {
            return SendAsync<BAGSyncQueryResult>(System.Net.Http.HttpMethod.Post, "api/Sync/findUpdated", token, list, System.Threading.CancellationToken.None);
        }

        private async System.Threading.Tasks.Task<T> SendAsync<T>(System.Net.Http.HttpMethod method, string relativeUrl, string token, object body, System.Threading.CancellationToken cancellationToken)
        {
            // Trailing slashes of `BaseUrl` are stripped, so exactly one slash joins it to the
            // relative path whether or not `BaseUrl` ends in "/".
            var url_ = (BaseUrl ?? "").TrimEnd('/') + "/" + relativeUrl;
            // The request is disposed only after the response has been read, because both using
            // blocks enclose the reading.
            using (var request_ = new System.Net.Http.HttpRequestMessage(method, url_))
            {
                // Added without header validation, so the token value is sent exactly as given.
                request_.Headers.TryAddWithoutValidation("token", token);
                request_.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                // Only calls with a body, such as the POST lookups, get JSON content; GET calls
                // send none.
                if (body != null)
                    request_.Content = new System.Net.Http.StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");

                // `ConfigureAwait(false)` lets the continuation run off the caller's
                // synchronization context, so callers that block on the task do not wait on a
                // context they themselves occupy.
                using (var response_ = await _httpClient.SendAsync(request_, cancellationToken).ConfigureAwait(false))
                {
                    var status_ = (int)response_.StatusCode;
                    // The headers are copied out now because the response is disposed when the
                    // using block ends, and the exception must still carry them.
                    var headers_ = System.Linq.Enumerable.ToDictionary(response_.Headers, h_ => h_.Key, h_ => h_.Value);
                    // The body is read before the status check so that a failing answer still
                    // hands its text to the exception.
                    var responseText_ = response_.Content == null ? null : await response_.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Any status from 200 to 299 counts as success; a 404, for example, throws
                    // with its body text.
                    if (status_ < 200 || status_ > 299)
                        throw new ApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
                    try
                    {
                        // Missing or null fields that the `Required` attributes forbid raise a
                        // `JsonSerializationException`, which is a `JsonException`, so they are
                        // caught and rethrown below as well.
                        return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(responseText_);
                    }
                    catch (Newtonsoft.Json.JsonException exception_)
                    {
                        throw new ApiException("Could not deserialize the response body.", status_, responseText_, headers_, exception_);
                    }
                }
            }
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class AdresseerbaarObject
    {
        /// <summary>
        /// `DisallowNull` lets the key be absent (leaving 0) but rejects a JSON null.
        /// `NullValueHandling.Ignore` omits null members when writing.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("id", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public long Id { get; set; }

        /// <summary>
        /// Read and written as the enum member's name; a name with no matching member fails
        /// deserialization and becomes an `ApiException`.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("type", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public AddresseerbaarObjectType Type { get; set; }

        /// <summary>
        /// `Required.Default`: the key may be absent or null, and then the property stays null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("street", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Street { get; set; }

        [Newtonsoft.Json.JsonProperty("houseNumber", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int HouseNumber { get; set; }

        [Newtonsoft.Json.JsonProperty("postalCode", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string PostalCode { get; set; }

        [Newtonsoft.Json.JsonProperty("city", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string City { get; set; }

        [Newtonsoft.Json.JsonProperty("location", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public BAGPoint Location { get; set; }

        /// <summary>
        /// A `DateTimeOffset`, so the offset given in the JSON is kept.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("lastUpdated", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.DateTimeOffset LastUpdated { get; set; }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class AdresseerbaarObjectResponse
    {
        /// <summary>
        /// Read as the enum member's name, like `Type` above.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("result", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public BAGObjectQueryResult Result { get; set; }

        [Newtonsoft.Json.JsonProperty("totalCount", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int TotalCount { get; set; }

        /// <summary>
        /// Null when the answer has no "objects" key; callers must check before iterating.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("objects", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<AdresseerbaarObject> Objects { get; set; }
    }

    /// <summary>
    /// Either a postal code with a house number, or a city, street and house number.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class BAGObjectQuery
    {
        /// <summary>
        /// Null members are left out of the JSON, so only the fields that were set are sent. For
        /// example, postal code "1234AB" with house number 5 gives
        /// {"postalCode":"1234AB","houseNumber":5}.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("postalCode", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string PostalCode { get; set; }

        /// <summary>
        /// Nullable so that a query by city and street can leave it out entirely.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("houseNumber", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int? HouseNumber { get; set; }

        [Newtonsoft.Json.JsonProperty("city", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string City { get; set; }

        [Newtonsoft.Json.JsonProperty("street", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Street { get; set; }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class BAGLocationQuery
    {
        /// <summary>
        /// A long cannot be null, so the id is always sent, as 0 if it was never set.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("id", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public long Id { get; set; }
    }

    /// <summary>
    /// A point in the Dutch grid (RD): X and Y in metres.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class BAGPoint
    {
        /// <summary>
        /// `Required.Always`: an answer without x, or with x null, fails to deserialize and
        /// surfaces as an `ApiException`.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("x", Required = Newtonsoft.Json.Required.Always)]
        public double X { get; set; }

        /// <summary>
        /// Held to the same rule as X.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("y", Required = Newtonsoft.Json.Required.Always)]
        public double Y { get; set; }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class BAGPolygon
    {
        /// <summary>
        /// Null when the key is absent.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("points", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<BAGPoint> Points { get; set; }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class BAGPolygons
    {
        /// <summary>
        /// Null when the key is absent; each polygon's own points may be null too.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("polygons", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<BAGPolygon> Polygons { get; set; }
    }
}
#pragma warning restore 1591
