/*
 * Forwards queued folder and document item events to a ZGW notification (NRC) API as notification
 * messages. Work keeps polling the item events table and deduplicates by item and event type
 * within each fetched batch. It hands each new event to ProcessNotificationEvents, deletes every
 * handled row, then sleeps between polls until the service stops. For each event the matching
 * channel is looked up or created in the NRC and cached, and a message with kenmerken and URLs is
 * built. For folder updates, separate status and resultaat notifications may be sent before, or
 * instead of, the case notification. Failed events are copied to a failed events table, and
 * running counters feed ProcessData.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using Dorneno.Zgw.Base.Clients;
using Dorneno.Zgw.Base.Services;
using Dorneno.Zgw.Common;
using Dorneno.Zgw.Events;
using Dorneno.Zgw.Zrc.Mappers;
using DornenoZgwEvents = Dorneno.Zgw.Events;

namespace Dorneno.BackgroundServices.ContinuousBackgroundServices
{
    public class DornenoContinuousProcessZgwNotifications : DornenoContinuousBackgroundProcess
    {
        /// <summary>
        /// The token service, NRC client and item service are created only in Initialize when the
        /// ZGW API is licensed; the methods that use the first two throw if they are still null.
        /// </summary>
        private ITokenService m_tokenSvc = default(ITokenService);
        private INrcClient m_nrcClient = default(INrcClient);
        private IZgwItemService m_zgwItemSvc = default(IZgwItemService);
        /// <summary>
        /// Action name sent for create events; every other event type sends its enum name.
        /// </summary>
        private const string CREATEEVENT = "Create";
        /// <summary>
        /// These counters accumulate across every batch and Work call for the life of the process,
        /// and ProcessData reports them.
        /// </summary>
        private int m_iProcessedEvents = 0;
        private int m_iFailedEvents = 0;
        private int m_iTotalEvents = 0;
        private int m_iSkippedEvents = 0;
        private Dorneno.Zgw.Base.ServiceContext m_serviceContext;
        /// <summary>
        /// Reused by ProcessData, which clears and refills it on every read.
        /// </summary>
        private SortedDictionary<string, string> m_sdProcessData = default(SortedDictionary<string, string>);
        /// <summary>
        /// Version segment placed in the ZRC, DRC and ZTC URLs built for messages and kenmerken.
        /// </summary>
        private string m_sApiVersionPrefix = "v1";

        private Dorneno.Zgw.Base.ServiceContext ServiceContext
        {
            get
            {
                // Built lazily on first use with this application and API version 1.0, then kept
                // for the item service and any later caller.
                if (m_serviceContext == null)
                {
                    m_serviceContext = new Dorneno.Zgw.Base.ServiceContext();
                    m_serviceContext.App = Application;
                    m_serviceContext.ApiVersion = new Microsoft.Web.Http.ApiVersion(1, 0);
                }
                return m_serviceContext;
            }
        }

        public override string GetName()
        {
            return "DECOSZGWNOTIFICATIONSERVICE";
        }

        public override string DisplayName
        {
            get
            {
                return "Send ZGW Notifications";
            }
        }

        public override void Initialize()
        {
            Trace.WriteLine("Initializing send ZGW notifications process");
            // The NRC, ZTC and item service clients are wired up only under licence, while
            // Interval is set either way.
            CanAddService = Application.Config.ZGWAPIIsLicensed;
            if (CanAddService)
            {
                m_tokenSvc = new TokenService();
                var httpService = new HttpService();
                m_nrcClient = new NrcClient(Application.Config, httpService);
                var ztcClient = new ZtcClient(httpService, m_tokenSvc);
                m_zgwItemSvc = new ZgwItemService(ztcClient);
                // The item service receives the lazily created service context here, which fixes
                // its application and API version.
                m_zgwItemSvc.InitServiceFromController(this.ServiceContext);
                Trace.WriteLine("Initialized send ZGW notifications process successfully");
            }
            Interval = 2;
        }

        public override void Work()
        {
            try
            {
                Trace.WriteLine("Work - Start process of Sending ZGW notifications task");
                if (Application.Config.ZGWAPIIsLicensed)
                {
                    Trace.WriteLine($"ZGW notifications - Last run: {LastRun.ToString()}");

                    // Process events until all have been processed or until the service is no longer running.
                    do
                    {
                        // Each pass re-queries the events table, so rows added while a batch was
                        // being processed are picked up on the next pass after the sleep.
                        var itemEventMgr = new DornenoZgwEvents.ItemEvent(Application);
                        DataTable tbZGWEvents = itemEventMgr.GetItemEvents();
                        // A null or empty result skips straight to the stop check and the sleep.
                        if (tbZGWEvents != null && tbZGWEvents.Rows.Count > 0)
                        {
                            // Holds the item and event type keys already handled in this batch. A
                            // new list is made per batch, so a repeat in a later batch is
                            // processed again.
                            ArrayList arr_Event = new ArrayList();

                            // Take all available events from query and process them
                            m_iTotalEvents += tbZGWEvents.Rows.Count;
                            // The logged count is the running total since the process started, not
                            // this batch's row count.
                            Trace.WriteLine(string.Format("ZGW notifications - Found {0} notification events to be process.", m_iTotalEvents));
                            foreach (DataRow drZGWEvent in tbZGWEvents.Rows)
                            {
                                // Exit whenever the service is about to be closed
                                if (ServiceIsStopping)
                                    return;

                                // Each row has its own try block, so one failing row is traced and
                                // the loop moves on to the next.
                                try
                                {
                                    string itemKey = DornenoGlobal.ConvertNullAndTrim(drZGWEvent["ITEM_KEY"]);
                                    string eventTypeKey = DornenoGlobal.ConvertNullAndTrim(drZGWEvent["EVENTTYPE_KEY"]);
                                    // Example: two rows for item A with event type U share the key
                                    // A|U, so the second is counted as skipped and only deleted.
                                    if (!arr_Event.Contains($"{itemKey}|{eventTypeKey}"))
                                    {
                                        // send Event notification to NRC API
                                        WriteToProfiler($"ZGW notifications - Processing '{itemKey}', event type '{eventTypeKey}'.", "ProcessZGWNotifications");
                                        // ProcessNotificationEvents catches its own errors and
                                        // records failures, so a false result here has already
                                        // been written to the failed events table.
                                        bool bProccessZGWNotificationsStatus = ProcessNotificationEvents(drZGWEvent);
                                        arr_Event.Add($"{itemKey}|{eventTypeKey}"); // let's store itemkey and event type combination so that we don't process multiple notifications ("FOLDER_UPDATED"/"DOCUMENT_UPDATED") for the same item and table update in the same event processing cycle
                                        if (bProccessZGWNotificationsStatus == true)
                                        {
                                            ++m_iProcessedEvents;
                                        }
                                        else 
                                        {
                                            // Failed rows are still deleted below; the copy
                                            // written by RegisterItemEventFailed is all that
                                            // remains of them.
                                            ++m_iFailedEvents;
                                        }
                                    }
                                    else
                                    {
                                        ++m_iSkippedEvents;
                                    }

                                    // Remove the event from events table once it is processed
                                    itemEventMgr.Delete(DornenoGlobal.ConvertNullAndTrim(drZGWEvent["ITEMEVENT_KEY"]));
                                }
                                catch (System.Exception ex)
                                {
                                    // An exception here, including one from Delete, leaves the row
                                    // in the events table, so a later pass fetches it again.
                                    Trace.WriteLine(ex);
                                }
                            }
                            Trace.WriteLine(string.Format("ZGW notifications - ProcessedEvents: {0}, FailedEvents: {1}, SkippedEvents (Redundant events): {2} ", m_iProcessedEvents, m_iFailedEvents, m_iSkippedEvents));
                        }
                        // Checked again before sleeping so a stop request does not wait out a full
                        // interval; otherwise the thread sleeps EventForwardingInterval seconds,
                        // converted to milliseconds.
                        if (ServiceIsStopping)
                            return;
                        //Sleep for some time before checking the event again.
                        Thread.Sleep(Application.Config.EventForwardingInterval * 1000);
                    }
                    while (!ServiceIsStopping);
                    // Reached only when a stop request arrives during the sleep; a stop noticed
                    // earlier returns before this line.
                    Trace.WriteLine($"ZGW notifications - Probable Next run: {NextRun.ToString()}");
                }
            }
            catch (System.Exception ex)
            {
                // Any error outside the per-row handler, such as one while fetching events, is
                // traced and ends this Work call.
                Trace.Write(ex);
            }
        }

        public override SortedDictionary<string, string> ProcessData
        {
            get
            {
                try
                {
                    if (m_sdProcessData == null) m_sdProcessData = new SortedDictionary<string, string>();
                    m_sdProcessData.Clear();
                    m_sdProcessData.Add("DECOSCONNECT_EVENTSTOTAL", $"{m_iTotalEvents}");
                    m_sdProcessData.Add("DECOSCONNECT_EVENTSPROCESSED", $"{m_iProcessedEvents}");
                    m_sdProcessData.Add("DECOSCONNECT_EVENTSFAILED", $"{m_iFailedEvents}");
                    // Skipped rows are not subtracted, so they count as remaining: a total of 10
                    // with 6 processed, 1 failed and 3 skipped reports 3 remaining.
                    m_sdProcessData.Add("DECOSCONNECT_EVENTSREMAINING", $"{m_iTotalEvents - (m_iProcessedEvents + m_iFailedEvents)}");
                    return m_sdProcessData;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                    // A failure while filling the dictionary returns null instead of a partial
                    // set.
                    return null;
                }
            }
        }

        private bool ProcessNotificationEvents(DataRow drItemEventData)
        {
            // Starts false, so an event succeeds only when the channel exists and any send that is
            // attempted also succeeds.
            bool bStatus = false;
            string sFailedReason = $"";
            try
            {
                string sItemEventKey = DornenoGlobal.ConvertNullAndTrim(drItemEventData["ITEMEVENT_KEY"]);
                string sItemType = DornenoGlobal.ConvertNullAndTrim(drItemEventData["ITEMTYPE_KEY"]);
                // Item types other than FOLDER and DOCUMENT give an empty channel.
                // RegisterChannelIfNotExist then throws, and the event fails with that message.
                string sChannel = ChannelNameFromEventItemType(sItemType);
                bStatus = RegisterChannelIfNotExist(sChannel, sItemType);
                if (bStatus)
                {
                    var itemEvent = new DornenoZgwEvents.ItemEvent(Application, sItemEventKey);
                    Message oMessage = PrepareNotificationMessage(itemEvent, sChannel);
                    if (oMessage != null)
                    {
                        // Defaults to true, so every event other than a folder update sends the
                        // case or document notification.
                        bool bSendCaseChangedNotification = true;

                        // Send resultaat and status notification
                        if (string.Equals(sItemType, "FOLDER", StringComparison.OrdinalIgnoreCase) && itemEvent.Type == DornenoZgwEvents.ItemEvent.EventType.Update)
                        {
                            // For folder updates the helper decides whether the case notification
                            // is still needed. If it says no, bStatus keeps its true value from
                            // channel registration and the event counts as processed.
                            SendNotificationForStatusOrResultIfChanged(itemEvent, oMessage, out bSendCaseChangedNotification);
                        }
                        
                        // Send zaak notification
                        if (bSendCaseChangedNotification)
                        {
                            bStatus = SendNotificationMessageToNRC(oMessage);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Trace.Write(ex);
                sFailedReason = ex.Message;
                bStatus = false;
            }
            // Every false outcome, including caught exceptions, is recorded as a failed event
            // before the caller deletes the row.
            if (!bStatus) RegisterItemEventFailed(drItemEventData, sFailedReason);
            return bStatus;
        }

        private void RegisterItemEventFailed(DataRow drItemEventData, string sExceptionMessage)
        {
            try
            {
                // Log item event into failed events table before deleting it from item events
                string sItemEventKey = DornenoGlobal.ConvertNullAndTrim(drItemEventData["ITEMEVENT_KEY"]);
                var itemEvent = new DornenoZgwEvents.ItemEvent(Application, sItemEventKey);
                // A false send result with no exception gets this generated reason.
                if (string.IsNullOrEmpty(sExceptionMessage)) sExceptionMessage = $"Failed Processing of {itemEvent.ItemEventKey}. The status returned by SendNotificationMessageToNRC is false.";
                itemEvent.FailedReason = sExceptionMessage;
                itemEvent.InsertFailedEvents();
                Trace.WriteLine($"ZGW notifications - Failed Processing of '{itemEvent.ItemKey}', event type '{itemEvent.Type}'.", "RegisterZGWItemEventFailed");
            }
            catch (System.Exception ex)
            {
                // Errors while recording the failure are traced and swallowed, so the caller still
                // deletes the row.
                Trace.WriteLine(ex);
            }
        }

        private string ChannelNameFromEventItemType(string sEventItemType)
        {
            // Matching is case-insensitive: folder maps to the zaken channel, document to
            // enkelvoudiginformatieobjecten, and anything else to an empty string.
            string sChannel = $"";
            switch (sEventItemType.ToUpper()) // Convert to upper case alternative is to iterate over upperCaseStrings collection using LINQ. 
            {
                case "FOLDER":
                    sChannel = "zaken";
                    break;
                case "DOCUMENT":
                    sChannel = "enkelvoudiginformatieobjecten";
                    break;
            }
            return sChannel;
        }

        private bool RegisterChannelIfNotExist(string sChannel, string sItemType)
        {
            if (string.IsNullOrEmpty(sChannel)) throw new System.Exception("RegisterChannelIfNotExist --> Channel name is null or empty");

            bool bStatus;
            // One cache entry per channel name, shared across all events for that channel.
            string cacheKey = "ZGWNOTIFICATIONS_CHANNELREGISTERED_" + sChannel;

            //Check Cache 
            Object cacheObject = Application.Cache.ExpiringCache[cacheKey];
            // A cached true returns at once. A cached false converts to false, skips the NRC
            // lookup below and goes straight to channel creation.
            bStatus = DornenoGlobal.ConvertNullToBool(cacheObject);
            if (bStatus)
                return true;
            
            if (m_nrcClient == null) throw new System.Exception($"NRC Client is not set");
            if (m_tokenSvc == null) throw new System.Exception($"Token service is not set");

            // The NRC is asked whether the channel exists only when nothing is cached, using a
            // fresh token; any non-empty list counts as existing.
            if (cacheObject == null)
            {
                string sKeycloakToken = m_tokenSvc.GetToken(Application.Config.ZgwNrcExternalApi.ClientId, Application.Config.ZgwNrcExternalApi.ClientSecret);
                m_nrcClient.SecurityToken = sKeycloakToken;
                WriteToProfiler("ZGW notifications - Security token retrieved", "RegisterChannelIfNotExist");

                Task<ICollection<Kanaal>> kanaalProxy = m_nrcClient.GetChannelListAsync(sChannel);
                // GetAwaiter().GetResult() blocks this worker thread until the call finishes and
                // rethrows its exception directly rather than wrapped in an AggregateException.
                ICollection<Kanaal> kanaalCollection = kanaalProxy.GetAwaiter().GetResult();
                bStatus = kanaalCollection != null && kanaalCollection.Any();
            }

            // We'll try to register the channel if it does not exist
            if (!bStatus)
            {
                WriteToProfiler($"ZGW notifications - '{sChannel}' Channel is not registered with NRC, so creating channel'", "RegisterChannelIfNotExist");
                var kanaal = new Kanaal();
                kanaal.Naam = sChannel;
                kanaal.Filters = GetChannelFilters(sItemType);
                Task<Kanaal> nrcCreateChannelAsyncProxy = m_nrcClient.CreateChannelAsync(kanaal);
                Kanaal retKanaal = nrcCreateChannelAsyncProxy.GetAwaiter().GetResult();
                // Creation counts as success only when the NRC returns a channel with the same
                // name.
                bStatus = (retKanaal != null && retKanaal.Naam == sChannel);
            }

            // Cache if Channel is registered, caching the bStatus resulting in negative cache if bStatus is false
            Application.Cache.ExpiringCache.Insert(cacheKey, bStatus, null, System.Web.Caching.Cache.NoAbsoluteExpiration, new TimeSpan(0, 15, 0));

            // The result stays cached with no absolute expiry and a 15-minute sliding window.
            // While a false result is cached, later events skip the lookup and try creation again.
            return bStatus;
        }

        private List<string> GetChannelFilters(string sEventItemType)
        {
            // Example: FOLDER gives zaaktype and vertrouwelijkheidaanduiding, while any other type
            // gives only vertrouwelijkheidaanduiding.
            List<string> Filters = new List<string>();
            switch (sEventItemType.ToUpper()) // Convert to upper case alternative is to iterate over upperCaseStrings collection using LINQ. 
            {
                case "FOLDER":
                    Filters.Add("zaaktype");
                    break;
                case "DOCUMENT":
                    Filters.Add("informatieobjecttype");
                    break;
            }
            Filters.Add("vertrouwelijkheidaanduiding");
            return Filters;
        }

        private bool SendNotificationMessageToNRC(Message message)
        {
            if (message == null) throw new System.Exception($"Notification message is not set");
            if (m_nrcClient == null) throw new System.Exception($"NRC Client is not set");
            if (m_tokenSvc == null) throw new System.Exception($"Token service is not set");

            WriteToProfiler($"ZGW notifications - Sending notification message to NRC, message = {message.ToString()}", "SendNotificationMessageToNRC");
            // A new token is fetched for every send, and the client keeps it for later calls.
            string sKeycloakToken = m_tokenSvc.GetToken(Application.Config.ZgwNrcExternalApi.ClientId, Application.Config.ZgwNrcExternalApi.ClientSecret);
            m_nrcClient.SecurityToken = sKeycloakToken;
            Task<Message> response = m_nrcClient.CreateNotificationAsync(message);
            // Any non-null response counts as sent; errors from the call propagate to the caller.
            return response.GetAwaiter().GetResult() != null;
        }

        private Message PrepareNotificationMessage(DornenoZgwEvents.ItemEvent oItemEvent, string sChannel)
        {
            // The ?. operator yields a null base URL when AspxSite is null.
            string zrcServiceUrl = Application.Config.AspxSite?.BuildUrl(m_sApiVersionPrefix, "zrcapi");
            string drcServiceUrl = Application.Config.AspxSite?.BuildUrl(m_sApiVersionPrefix, "drcapi");

            var message = new Message();
            message.Kenmerken = GetKenmerken(oItemEvent.ItemType, oItemEvent.ItemKey);
            message.Kanaal = sChannel;

            // Example: a Create event sends Create, and an Update event sends its enum name,
            // Update.
            message.Actie = (oItemEvent.Type == DornenoZgwEvents.ItemEvent.EventType.Create) ? CREATEEVENT : oItemEvent.Type.ToString();
            message.Resource = ChannelNameFromEventItemType(oItemEvent.ItemType);

            // Folders point at the ZRC zaken resource, and every other item type points at the DRC
            // document resource; ItemKey must parse as a Guid or this throws.
            if (string.Equals(oItemEvent.ItemType, "FOLDER", StringComparison.OrdinalIgnoreCase))
            {
                message.ResourceUrl = Utility.BuildEntityUrl(zrcServiceUrl, new Guid(oItemEvent.ItemKey), "zaken");
            }
            else
            {
                message.ResourceUrl = Utility.BuildEntityUrl(drcServiceUrl, new Guid(oItemEvent.ItemKey), "enkelvoudiginformatieobjecten");
            }

            // The creation date is the event's UTC timestamp moved back one day.
            message.Aanmaakdatum = DornenoGlobal.TimestampToDateUTC(oItemEvent.EventTimeStamp).AddDays(-1);
            if (string.Equals(oItemEvent.ItemType, "FOLDER", StringComparison.OrdinalIgnoreCase))
            {
                message.HoofdObject = Utility.BuildEntityUrl(zrcServiceUrl, new Guid(oItemEvent.ItemKey), "zaken");
            }
            else if (string.Equals(oItemEvent.ItemType, "DOCUMENT", StringComparison.OrdinalIgnoreCase))
            {
                var oDornenoDoc = GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(oItemEvent.ItemKey, Application, "DOCUMENT") as IGaltaNiaDocument;
                // A document in the configured root exclusive book with a non-empty memo is its
                // own main object. Otherwise the first folder linked by the FOLDER-DOCUMENT
                // relation type is used, and with no linked folder HoofdObject stays unset.
                if (string.Equals(Application.Config.ZtcRootExclusiveDocumentBookKey, oDornenoDoc.ContainerItemKey, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(oDornenoDoc.Memo))
                {
                    message.HoofdObject = Utility.BuildEntityUrl(drcServiceUrl, new Guid(oItemEvent.ItemKey), "enkelvoudiginformatieobjecten");
                }
                else
                {
                    string dornenoRelDef = Application.Item.GetRelType("FOLDER", "DOCUMENT");
                    var folderItemKeys = oDornenoDoc.GetRelItemKeys("FOLDER", dornenoRelDef, false);
                    if (folderItemKeys != null && folderItemKeys.Any())
                    {
                        message.HoofdObject = Utility.BuildEntityUrl(zrcServiceUrl, new Guid(folderItemKeys[0]), "zaken");
                    }    
                }
            }
            return message;
        }

        private void SendNotificationForStatusOrResultIfChanged(DornenoZgwEvents.ItemEvent oItemEvent, Message oMessage, out bool bSendCaseChangedNotification)
        {
            // Set false first, so every early return, including one for empty or single-segment
            // event data, suppresses the case notification.
            bSendCaseChangedNotification = false;
            try
            {
                if (oItemEvent == null || oMessage == null) return;

                string sEventData = oItemEvent.EventData;
                if (sEventData.Length == 0) return;

                // Segments are separated by character 2, and a field is recognised by its name
                // followed by character 3; the first segment is skipped below.
                string[] strFieldData = sEventData.Split((char)2);
                if (strFieldData == null || strFieldData.Length == 0) return;

                if (strFieldData.Length > 1)
                {
                    bool bFoundCaseChanged = false;
                    bool bFoundStatusChanged = false;
                    bool bFoundResultChanged = false;
                    bool bSendResultStatusNotification = false;
                    strFieldData = sEventData?.Split((char)2);
                    if (strFieldData == null || strFieldData.Length == 0) return;
                    strFieldData = strFieldData.Skip(1).ToArray();

                    string sResource = string.Empty;
                    string sResourceUrl = string.Empty;


                    IGaltaNia oGaltaNia = GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(oItemEvent.ItemKey, Application, "FOLDER");
                    // These are the item fields that the folder's field map links to the ZGW
                    // status and resultaat properties.
                    string dornenoFieldForStatus = MappersCommon.GetDornenoFieldFromFieldMap(oGaltaNia, "status");
                    string dornenoFieldForResultaat = MappersCommon.GetDornenoFieldFromFieldMap(oGaltaNia, "resultaat");

                    foreach (string strField in strFieldData)
                    {
                        // Timestamp fields are ignored. The first field naming the status field
                        // sets status changed, and the first naming the resultaat field sets
                        // result changed. Any other field, including a repeat of either, marks the
                        // case changed.
                        if (!strField.Contains("ITEM_TIMESTAMP" + "\u0003"))
                        {
                            if (strField.Contains(dornenoFieldForStatus + "\u0003") && !bFoundStatusChanged)
                            {
                                bFoundStatusChanged = true;
                            }
                            else if (strField.Contains(dornenoFieldForResultaat + "\u0003") && !bFoundResultChanged) 
                            {
                                bFoundResultChanged = true;
                            }
                            else
                            {
                                // The expression is always true, so this line simply sets the
                                // flag.
                                bFoundCaseChanged = (!bFoundCaseChanged || bFoundCaseChanged);
                            }   
                        }
                    }

                    if (bFoundStatusChanged)
                    {
                        sResource = "status";
                        // Status and result notifications reuse the case message, with the
                        // resource URL's /zaken/ segment swapped for /statussen/ or /resultaten/.
                        sResourceUrl = oMessage.ResourceUrl.ToString().Replace("/zaken/", "/statussen/");

                        bSendResultStatusNotification = SendNotificationToNRC(sResource, sResourceUrl, oMessage);
                    }

                    if (bFoundResultChanged)
                    {
                        sResource = "resultaat";
                        sResourceUrl = oMessage.ResourceUrl.ToString().Replace("/zaken/", "/resultaten/");

                        // When both are sent, only the result send's outcome is kept in the flag.
                        bSendResultStatusNotification = SendNotificationToNRC(sResource, sResourceUrl, oMessage);
                    }

                    // Length counts the fields left after the first segment was skipped. Example:
                    // a status field plus a timestamp field gives two with no case change, so the
                    // case notification goes out only if the status send failed. A single field
                    // never triggers it.
                    if (strFieldData.Length > 1 && (!bSendResultStatusNotification || bFoundCaseChanged))
                    {
                        bSendCaseChangedNotification = true;
                    }

                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
                // Rethrown after tracing, so ProcessNotificationEvents records the event as
                // failed.
                throw;
            }
        }
        
        private bool SendNotificationToNRC(string resource, string resourceUrl, Message oMessage)
        {
            if (!string.IsNullOrEmpty(resource))
            {
                // The new message is built from the case message with only the resource and its
                // URL replaced, so the case message's own values are not reassigned.
                var message = new Message(oMessage);
                message.Resource = resource;
                message.ResourceUrl = new Uri(resourceUrl);
                return SendNotificationMessageToNRC(message);
            }
            // An empty resource sends nothing and reports failure.
            return false;
        }
        private Dictionary<string, string> GetKenmerken(string sEventItemType, string sEventItemKey)
        {
            Dictionary<string, string> message = new Dictionary<string, string>();
            string proxyUrl;
            sEventItemType = sEventItemType.ToUpper();

            var oGaltaNia = GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(sEventItemKey, Application, sEventItemType);
            var args = new Dictionary<string, string>();
            // Both names refer to one dictionary, which carries the ZTC root URL plus version as
            // zaaktypenUrl for the type URL lookups.
            Dictionary<string, string> uitwisselprofiel = args;
            var apiRootUrl = Application.Config.ZgwZtcExternalApi.ApiRootUrl;
            var apiRootUrlAndVersion = apiRootUrl?.BuildUrl(m_sApiVersionPrefix);
            uitwisselprofiel.Add("zaaktypenUrl", apiRootUrlAndVersion);
            switch (sEventItemType)
            {
                case "FOLDER":
                    proxyUrl = (ZaakMapper.GetZaakTypeUrl((IGaltaNiaFolder)oGaltaNia, uriDict: uitwisselprofiel, app: Application));
                    if (!string.IsNullOrEmpty(proxyUrl))
                    {
                        message.Add("zaaktype", proxyUrl);
                    }

                    {
                        // This inner block uses break to leave the switch early when the folder
                        // has no container metadata item or no confidentiality value.
                        if ((((oGaltaNia as IGaltaNiaFolder)?.Container)?.MetaDataItem) == null)
                        {
                            break;
                        }

                        // Confidentiality comes from the container metadata's TEXT9 column with
                        // spaces turned into underscores, so "zeer geheim" becomes "zeer_geheim".
                        var key = DornenoGlobal.ConvertNullAndTrim(oGaltaNia.Container.MetaDataItem.ItemDataRow["TEXT9"])?.Replace(' ', '_');
                        if (string.IsNullOrEmpty(key))
                        {
                            break;
                        }

                        message.Add("vertrouwelijkheidaanduiding", key);
                    }
                    break;

                case "DOCUMENT":
                    // The document type URL and confidentiality come from the item service, and
                    // the type URL, possibly empty, is passed into the confidentiality lookup.
                    proxyUrl = m_zgwItemSvc.GetInformatieobjectTypeUrl((IGaltaNiaDocument)oGaltaNia, Application, uitwisselprofiel);
                    if (!string.IsNullOrEmpty(proxyUrl))
                    {
                        message.Add("informatieobjecttype", proxyUrl);
                    }

                    {
                        string sVertrouwelijkheidaanduiding = m_zgwItemSvc.GetInformatieobjectConfidentiality((IGaltaNiaDocument)oGaltaNia, new Guid(sEventItemKey), proxyUrl);
                        if (!string.IsNullOrEmpty(sVertrouwelijkheidaanduiding))
                        {
                            message.Add("vertrouwelijkheidaanduiding", sVertrouwelijkheidaanduiding);
                        }
                        break;
                    }
            }

            // Item types other than FOLDER and DOCUMENT return an empty dictionary.
            return message;
        }

        public override void OnServiceStop()
        {
            base.OnServiceStop();
        }
    }
}
