/*
 * Shares one HttpClient for calls to the monitor web API, with its base address taken from the
 * MonitorWebApiUrl app setting, a JSON Accept header, and a ServerId header from
 * CommonGlobal.ServerId.
 */
using Dorneno.HealthMonitor.Common;
using log4net;
using System;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Dorneno.HealthMonitorService.Common
{
    public static class WebAPIClient
    {
        private const string HEADER = "application/json";
        /// <summary>
        /// Volatile, so a thread passing the outer null check sees a fully published reference.
        /// </summary>
        private static volatile HttpClient client;
        private static readonly object clientLock = new object();
        /// <summary>
        /// Read once, when the type is first used; a missing setting makes the Uri constructor
        /// throw, and that exception is logged below.
        /// </summary>
        private static string WEBAPIURL = ConfigurationManager.AppSettings["MonitorWebApiUrl"];
        private static readonly ILog _logger = LogManager.GetLogger(typeof(WebAPIClient));
        public static HttpClient Client
        {
            get
            {
                // The client is built lazily on first access, under a lock around creation.
                if (client == null)
                {
                    lock (clientLock)
                    {
                        // Checked again because another thread may have built the client while
                        // this one waited for the lock.
                        if (client == null)
                        {
                            HttpClient newClient = null;
                            try
                            {
                                newClient = new HttpClient();
                                _logger.InfoFormat("WebApi base address : '{0}'", WEBAPIURL);
                                newClient.BaseAddress = new Uri(WEBAPIURL);
                                newClient.DefaultRequestHeaders.Accept.Clear();
                                newClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADER));
                                _logger.InfoFormat("Request header server id : '{0}'", CommonGlobal.ServerId);
                                newClient.DefaultRequestHeaders.Add("ServerId", CommonGlobal.ServerId.ToString());
                            }
                            catch (Exception ex)
                            {
                                _logger.Error(ex);
                            }
                            // Stored even after a logged failure, so callers may get null or a
                            // client without every default set.
                            client = newClient;
                        }
                    }
                }
                return client;
            }

            // Replaces the client without taking the lock.
            set { client = value; }
        }

    }
}
