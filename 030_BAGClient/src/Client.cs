namespace BAG.Client
{
#pragma warning disable 1591

    using System;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using System.Dynamic;
    using System.Net.Http.Headers;
    using Newtonsoft.Json;

    /// <summary>
    /// Client for the nl.BAG.Api API.
    /// </summary>
    /// <remarks>
    /// The thread safety of this class has not been established.
    /// </remarks>
    public class Client : IDisposable
    {
        private readonly HttpClientHandler _hch;
        private readonly HttpClient _hc;
        private readonly _Client _client;

        /// <summary>
        /// This sets the TLS protocol for the whole process, not only for this client.
        /// </summary>
        static Client()
        {
            // Need this to connect via SSL/TLS.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        private static bool _proxyMsgTraced;

        /// <summary>
        /// Initialize this instance of the client class.
        /// </summary>
        public Client()
        {
            _hch = new HttpClientHandler();

            // https://stackoverflow.com/questions/5302428/using-httpwebrequest-from-behind-proxy/5313473#5313473
            var proxy = WebRequest.DefaultWebProxy;
            string proxyMsg;
            if ( proxy != null )
            {
                // This is only used to ask whether the default proxy would be bypassed for this
                // host. No request is sent to it.
                var schemaUri = new Uri( "https://address-registry.example" );
                if ( !proxy.IsBypassed( schemaUri ) )
                {
                    // The proxy gets the current user's credentials, for proxies that require
                    // authentication.
                    _hch.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
                    _hch.UseProxy = true;
                    _hch.Proxy = proxy;
                    proxyMsg = "BAG.Client using web proxy.";
                }
                else
                    proxyMsg = "BAG.Client: not using web proxy.";
            }
            else
                proxyMsg = "BAG.Client: no default proxy is set.";

            // Don't spam the trace dump with a trace msg on every request.
            if ( !_proxyMsgTraced )
            {
                // A static flag, so the proxy message is traced once per process, not once per
                // instance.
                _proxyMsgTraced = true;
                System.Diagnostics.Trace.WriteLine( proxyMsg );
            }

            _hc = new HttpClient( _hch );
            _client = new _Client( _hc );
        }

        /// <summary>
        /// Dispose this instance of the client class.
        /// </summary>
        public void Dispose()
        {
            // The HttpClient is disposed before the handler it was built on.
            _hc.Dispose();
            _hch.Dispose();
        }

        /// <summary>
        /// The base Url of the Api to use.
        /// </summary>
        public string BaseUrl
        {
            get { return _client.BaseUrl; }
            set { _client.BaseUrl = value; }
        }

        /// <summary>
        /// Get address and city name by postal code and house number.
        /// </summary>
        public async Task<PostcodeResult> PostcodeAsync( string postalCode, int houseNumber, CancellationToken cancellationToken = default( CancellationToken ) )
        {
            PostcodeResult result = null;

            try
            {
                // A pending mock takes priority over both the cache and the service. A mock set
                // with an error status throws here, before the cache is looked at.
                if ( !ProcessMockResponse( out result ) )
                {
                    if ( !ClientCache.Get( out result, postalCode, houseNumber ) )
                    {
                        // Only reached on a cache miss. A new token is generated for every service
                        // call.
                        result = await _client.PostcodeAsync( BAG.Shared.Token.Generate( default ), postalCode, houseNumber, cancellationToken );
                        ClientCache.Set( result, postalCode, houseNumber );
                    }
                }
            }
            catch ( ApiException ex )
            {
                if ( ex.StatusCode == 404 )
                {
                    System.Diagnostics.Trace.WriteLine( string.Format( "Not found: postalCode {0} / houseNumber {1}", postalCode, houseNumber ) );
                    // A 404 caches null, which the cache stores as string.Empty. Repeat lookups of
                    // the same postcode and house number then return null from the cache until the
                    // entry expires. A mocked 404 has the same effect.
                    ClientCache.Set( result, postalCode, houseNumber );
                }
                else
                    throw ex;
            }

            return result;
        }

        /// <summary>
        /// Get a BAG object by id.
        /// </summary>
        public async Task<AdresseerbaarObject> GetAdresseerbaarObjectByIdAsync( long id, CancellationToken cancellationToken = default( CancellationToken ) )
        {
            AdresseerbaarObject result = null;

            try
            {
                if ( !ProcessMockResponse( out result ) )
                {
                    if ( !ClientCache.Get( out result, id ) )
                    {
                        result = await _client.GetAdresseerbaarObjectByIdAsync( BAG.Shared.Token.Generate( default ), id, cancellationToken );
                        ClientCache.Set( result, id );
                    }
                }
            }
            catch ( ApiException ex )
            {
                // A 404 returns null without caching it, so the next call for this id queries the
                // service again.
                if ( ex.StatusCode == 404 )
                    System.Diagnostics.Trace.WriteLine( string.Format( "Not found: BAG Object {0}", id ) );
                else
                    throw ex;
            }

            return result;
        }

        /// <summary>
        /// Find BAG objects by search query. 
        /// </summary>
        public async Task<AdresseerbaarObjectResponse> FindBAGObjectsAsync( BAGObjectQuery query, int? pageNumber = null, int? pageSize = null, CancellationToken cancellationToken = default( CancellationToken ) )
        {
            AdresseerbaarObjectResponse result;
            
            // The cache key uses 1 and 10 when no page values are given, so omitted values share
            // an entry with an explicit page 1 of size 10. The service still receives the nulls.
            // There is no 404 handling here, so every ApiException reaches the caller.
            if ( !ProcessMockResponse( out result ) && !ClientCache.Get( out result, query, pageNumber ?? 1, pageSize ?? 10 ) )
            {
                result = await _client.FindBAGObjectsAsync( BAG.Shared.Token.Generate( default ), pageNumber, pageSize, query, cancellationToken );
                ClientCache.Set( result, query, pageNumber ?? 1, pageSize ?? 10 );
            }

            return result;
        }

        /// <summary>
        /// Find location by BAG ID.
        /// </summary>
        public async Task<BAGPoint> FindLocationAsync( BAGLocationQuery query, CancellationToken cancellationToken = default( CancellationToken ) )
        {
            BAGPoint result = null;

            try
            {
                if ( !ProcessMockResponse( out result ) )
                {
                    if ( !ClientCache.Get( out result, query ) )
                    {
                        result = await _client.FindLocationAsync( BAG.Shared.Token.Generate( default ), query, cancellationToken );
                        ClientCache.Set( result, query );
                    }
                }
            }
            catch ( ApiException ex )
            {
                if ( ex.StatusCode == 404 )
                {
                    System.Diagnostics.Trace.WriteLine( "Not found: " + JsonConvert.SerializeObject( query ) );
                    // As in PostcodeAsync, a 404 caches null for this query.
                    ClientCache.Set( result, query );
                }
                else
                    throw ex;
            }

            return result;
        }

        /// <summary>
        /// Get a geo object by id.
        /// </summary>
        public async Task<GeoObjectResponse> GetGeoObjectByIdAsync( long id, CancellationToken cancellationToken = default( CancellationToken ) )
        {
            GeoObjectResponse result = null;

            try
            {
                if ( !ProcessMockResponse( out result ) )
                {
                    if ( !ClientCache.Get( out result, id ) )
                    {
                        result = await _client.GetGeoObjectByIdAsync( BAG.Shared.Token.Generate( default ), id, cancellationToken );
                        ClientCache.Set( result, id );
                    }
                }
            }
            catch ( ApiException ex )
            {
                // Not cached, so a missing id is asked for again on every call.
                if ( ex.StatusCode == 404 )
                    System.Diagnostics.Trace.WriteLine( string.Format( "Not found: BAG object {0}", id ) );
                else
                    throw ex;
            }

            return result;
        }

        /// <summary>
        /// Get pand by id.
        /// </summary>
        public async Task<Pand> GetPandByIdAsync( long id, CancellationToken cancellationToken = default( CancellationToken ) )
        {
            Pand result = null;

            try
            {
                if ( !ProcessMockResponse( out result ) )
                {
                    if ( !ClientCache.Get( out result, id ) )
                    {
                        result = await _client.GetPandByIdAsync( BAG.Shared.Token.Generate( default ), id, cancellationToken );
                        ClientCache.Set( result, id );
                    }
                }
            }
            catch ( ApiException ex )
            {
                // Not cached, so a missing pand is asked for again on every call.
                if ( ex.StatusCode == 404 )
                    System.Diagnostics.Trace.WriteLine( string.Format( "Not found: pand {0}", id ) );
                else
                    throw ex;
            }

            return result;
        }

        /// <summary>
        /// Specify a lists of BAG objects including the last time the full BAG object 
        /// was downloaded. The result of this call will contain the updated objects and 
        /// all the ID's that no longer exist.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>BAG objects updated + no longer existing.</returns>
        public async Task<BAGSyncQueryResult> FindUpdatedAsync( IEnumerable<BAGSyncQuery> list, CancellationToken cancellationToken = default( CancellationToken ) )
        {
            BAGSyncQueryResult result;
            
            // Sync results depend on the UpdatedSince times, so they always come from the service
            // and are never cached.
            if ( !ProcessMockResponse( out result ) )
            {
                result = await _client.FindUpdatedAsync( BAG.Shared.Token.Generate( default ), list );
            }

            return result;
        }


        #region Mock Response

        /// <summary>
        /// By setting this, the next service call will return this object (instead of doing a http get).
        /// It is reset after that call. This does NOT 
        /// represent any entity in the service.
        /// </summary>
        public static object MockResponseObject;

        /// <summary>
        /// Set a mock response for the next called method of any BAG.Client instance.
        /// </summary>
        public static void SetMockResponse<T>( T mockResponseObject, int httpErrorStatusCode = 0, string httpErrorStatusMsg = null )
        {
            // An error status discards any response object. The next call then throws the
            // ApiException instead of returning data.
            if ( httpErrorStatusCode == 0 )
            {
                MockResponseObject = mockResponseObject;
            }
            else
            {
                MockResponseObject = null;
                MockApiException = new ApiException( httpErrorStatusMsg, httpErrorStatusCode, null, null, null );
            }
        }

        /// <summary>
        /// OPTIONAL: By setting this in addition to MockResponseObject, a subsequent service call will 
        /// return the specified HTTP error response code. 
        /// </summary>
        public static ApiException MockApiException;

        /// <summary>
        /// Result is true if a mock response is defined.
        /// </summary>
        private bool ProcessMockResponse<T>( out T result )
        {
            // Both mock values are read and reset before anything is thrown, so a mock affects
            // exactly one call on any instance. If the mock object is not a T, the cast throws,
            // and the mock is already cleared by then.
            result = (T)MockResponseObject;
            var apiex = MockApiException;
            ResetMockResponse();
            if ( apiex != null ) throw apiex;
            // Null means no mock was set, so the caller falls through to the cache and the
            // service.
            return result != null;
        }

        /// <summary>
        /// Reset the mock response for the next service call.
        /// </summary>
        private static void ResetMockResponse()
        {
            MockResponseObject = null;
            MockApiException = null;
        }

        #endregion // Mock Response
    }
}
