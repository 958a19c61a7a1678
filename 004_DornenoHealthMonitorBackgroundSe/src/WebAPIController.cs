/*
 * Wraps the HTTP calls the background service makes to a web API through the shared client exposed
 * as WebAPIClient.Client. Each method builds a relative route, sends a GET or a JSON POST, and
 * deserializes the response body only when the status code signals success. The product list is
 * the only shared state: it is cached in a static field after the first successful download. The
 * save and lookup methods log an exception and rethrow it, while DownloadProducts logs it and
 * carries on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dorneno.HealthMonitor.Models;
using Dorneno.HealthMonitorService.Common;
using log4net;

namespace Dorneno.HealthMonitor.BackgroundService
{
    public static class WebAPIController
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(WebAPIController));
        /// <summary>
        /// Process-wide cache filled by DownloadProducts and never cleared here, so the list is
        /// fetched at most once per process after a success.
        /// </summary>
        private static IList<Product>  Products = null;

        /// <summary>
        /// Downloads all products from HealthMonitornWebApp
        /// </summary>
        public static async Task<IList<Product>> DownloadProducts()
        {
            // A failed or non-success request leaves the cache null, so the next call tries the
            // download again.
            if (Products == null)
            {
                try
                {
                    _logger.Info("Downloading all master product list");
                    var response = await WebAPIClient.Client.GetAsync("api/products");
                    if (response.IsSuccessStatusCode)
                    {
                        var result = await response.Content.ReadAsAsync<IEnumerable<Product>>();
                        Products = result.ToList();
                    }
                }
                catch (Exception ex)
                {
                    // The exception is not rethrown, so callers see a null result instead of an
                    // error and must check for it.
                    _logger.Error(ex); 
                }
                // Logs 0 when nothing was cached, for example after a 404 or a thrown exception.
                _logger.InfoFormat("Retrieved {0} products", Products == null ? 0 : Products.Count);
            }
            // Returns the cached list or null, so every caller must handle null.
            return Products;
        }

        public static async Task<IList<ProductInstance>> SaveProductInstances(IList<ProductInstance> productInstances)
        {
            // A null or empty list skips the request and is returned unchanged.
            if (productInstances != null && productInstances.Any())
            {
                try
                {
                    _logger.Info("Saving product instances");
                    var response = await WebAPIClient.Client.PostAsJsonAsync("api/ProductInstance", productInstances);

                    if (response.IsSuccessStatusCode)
                    {
                        var result = await response.Content.ReadAsAsync<IEnumerable<ProductInstance>>();
                        // The list the server returns replaces the caller's list, so items can
                        // carry values the server assigned. On a non-success status the original
                        // list is returned as it was sent.
                        productInstances = result.ToList();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                    throw ex;
                }
                // This and the return below give the same result; the list is either the server's
                // copy or the input.
                return productInstances;
            }
            return productInstances;
        }

        public static async Task SaveComponentInstances(IList<ComponentInstance> componentInstances)
        {
            if (componentInstances != null && componentInstances.Any())
            {
                try
                {
                    _logger.Info("Saving component instances");
                    // The response is not inspected, so a non-success status completes without
                    // error; only transport or serialization failures reach the catch.
                    var response = await WebAPIClient.Client.PostAsJsonAsync("api/ComponentInstance", componentInstances);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                    throw ex;
                }
            }
        }

        public static async Task SavePerformanceCounters(IList<Counter> performanceCounters)
        {
            if (performanceCounters != null && performanceCounters.Any())
            {
                try
                {
                    _logger.Info("Saving performance counters");
                    // As with component instances, only exceptions are reported; an HTTP error
                    // status passes silently.
                    var response = await WebAPIClient.Client.PostAsJsonAsync("api/Counter", performanceCounters);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                    throw ex;
                }
            }
        }

        public static async Task SaveWindowEventLogs(IList<Event> events)
        {
            if (events != null && events.Any())
            {
                try
                {
                    _logger.Info("Saving events");
                    // Posts the events as one JSON array in a single request; an empty or null
                    // list sends nothing.
                    var response = await WebAPIClient.Client.PostAsJsonAsync("api/Events", events);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Registers the server if not registered already. Server name and ipaddress are used to identify a unique server
        /// </summary>
        /// <returns>Returns server, if server isn't registered then assigns an unique id to server and returns the same server</returns>
        public static async Task<Server> RegisterServer(Server server)
        {
            // A null server skips the request and null is returned.
            if (server != null)
            {
                try
                {
                    _logger.Info("Saving server");
                    var response = await WebAPIClient.Client.PostAsJsonAsync("api/server", server);
                    if (response.IsSuccessStatusCode)
                    {
                        // The server's copy replaces the argument, which carries the id the server
                        // assigned or already held.
                        server = await response.Content.ReadAsAsync<Server>();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                    throw ex;
                }
            }
            // On a non-success status the caller gets back the object it passed in, unchanged.
            return server;
        }

        /// <summary>
        /// Gets Customer Id from CloudConfigurator.
        /// </summary>
        /// <returns>Customer Id</returns>
        public static async Task<string> GetCustomerIdFromInstanceId(string instanceId)
        {
            // Stays empty when the status is not a success, so an empty string means not found or
            // rejected rather than a thrown error.
            var customerId = string.Empty;
            try
            {
                _logger.DebugFormat("Fetching CustomerId for InstanceId");
                // The id is appended to the path without URL-encoding, so it must already be a
                // valid path segment.
                var response = await WebAPIClient.Client.GetAsync("api/CloudConfig/" + instanceId);
                if (response.IsSuccessStatusCode)
                {
                    customerId = await response.Content.ReadAsAsync<string>();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                throw ex;
            }

            return customerId;
        }

        /// <summary>
        /// Gets IDP CustomerId from license name
        /// </summary>
        /// <returns>Customer Id</returns>
        public static async Task<string> GetCustomerIdFromLicenseName(string licenseName)
        {
            var customerId = string.Empty;
            try
            {
                _logger.Info("Fetching CustomerId for licenseName");
                // The license name is appended to the path as given; as with the instance lookup,
                // a non-success status yields an empty string.
                var response = await WebAPIClient.Client.GetAsync("api/idpcustomer/GetCustomerId/" + licenseName);
                if (response.IsSuccessStatusCode)
                {
                    customerId = await response.Content.ReadAsAsync<string>();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                throw ex;
            }

            return customerId;
        }

        public static async Task<string> GetServerName(Guid serverId)
        {
            Server server = null;
            var description = string.Empty;
            try
            {
                _logger.DebugFormat("Fetching CustomerId for InstanceId");
                // The Guid becomes its default hyphenated string form in the path.
                var response = await WebAPIClient.Client.GetAsync("api/server/" + serverId);
                if (response.IsSuccessStatusCode)
                {
                    server = await response.Content.ReadAsAsync<Server>();
                    // A successful response whose body is null leaves the description empty rather
                    // than throwing.
                    if (server != null)
                    {
                        description = server.Description;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                throw ex;
            }

            // Returns the server's Description, not a separate name field; empty on a non-success
            // status or a null body.
            return description;
        }
    }
}
