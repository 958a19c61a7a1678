/*
 * Each run reads the Application event log between the time stored in the registry and now, and
 * turns selected entries into Models.Event records that are uploaded through the web API. From
 * providers whose name lacks the prefix string checked below, only error events are kept. From
 * providers whose name contains it, events of every level are kept and tagged with the installed
 * component instance whose EventSourceName equals the provider name.
 */
using Dorneno.HealthMonitor.Common;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Models = Dorneno.HealthMonitor.Models;
using System.Diagnostics.Eventing.Reader;

namespace Dorneno.HealthMonitor.BackgroundService
{
    public class MonitorWindowsEvents : ContinuousBackgroundProcess
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(MonitorWindowsEvents));

        public MonitorWindowsEvents()
        {
            // 300 is passed as the fallback value for the registry setting.
            Interval = RegistryHelper.TryGetRegistrySetting("WindowsEventsInterval", 300);
        }

        public override void DoWork()
        {
            try
            {
                IList<Models.Event> events = new List<Models.Event>();
                DateTime currentTime = DateTime.Now;
                var lastTime = RegistryHelper.GetRegistryValue("EventlogLastEntryTime");
                // With no stored value, the start time is taken after currentTime was captured.
                // The first run therefore reads no events and only stores the time.
                lastTime = lastTime != null ? lastTime : DateTime.Now;

                Logger.Info("Monitor Windows event for components executed...");
                List<EventRecord> eventLogs = GetAllEventsLogs(Convert.ToDateTime(lastTime), currentTime);
                if (eventLogs.Count() > 0)
                {
                    //gather normal event log data
                    IEnumerable<EventRecord> generalEvents = eventLogs.Where(l => l.Level== (byte)StandardEventLevel.Error && !l.ProviderName.Contains("Dorneno"));
                    foreach (EventRecord data in generalEvents)
                    {
                        events.Add(AddNewEventsInList(data));
                    }

                    //Filter DORNENO data from event logs
                    if (ManageInstalledComponents.InstalledComponentInstances != null && ManageInstalledComponents.InstalledComponentInstances.Any())
                    {
                        IEnumerable<EventRecord> dornenoEvents = eventLogs.Where(l => l.ProviderName.Contains("Dorneno"));
                        foreach (EventRecord data in dornenoEvents)
                        {
                            //Add the dorneno event logs only where event source was found in components.
                            var component = ManageInstalledComponents.InstalledComponentInstances.Where(x => x.EventSourceName != null && x.EventSourceName == data.ProviderName).FirstOrDefault();
                            if (component != null)
                                events.Add(AddNewEventsInList(data, component.Id));
                            else
                                events.Add(AddNewEventsInList(data)); //All the other dorneno error
                        }

                    }
                }

                if (events.Count() > 0)
                {
                    WebAPIController.SaveWindowEventLogs(events).Wait();
                }
                // The new timestamp is stored only after the send. If the upload fails, the next
                // run reads those events again.
                RegistryHelper.SetRegistryValue("EventlogLastEntryTime",currentTime);

            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

        }

        /// <summary>
        /// Maps Error to "Error", Warning to "Warning", and every other level, Critical included,
        /// to "Information". When FormatDescription returns null, the level text becomes the
        /// message. TimeCreated is converted from local time to UTC. If a step throws, the partly
        /// filled event is still returned and sent.
        /// </summary>
        private Models.Event AddNewEventsInList(EventRecord eventDetail, Guid? componentInstanceId = null)
        {
            Models.Event eventLog = new Models.Event();
            try
            {
                eventLog.Level = eventDetail.Level== (byte)StandardEventLevel.Error ? "Error" : eventDetail.Level == (byte)StandardEventLevel.Warning ? "Warning" : "Information";
                eventLog.ComponentInstanceId = componentInstanceId == null ? (Guid?)null : componentInstanceId;
                eventLog.Message = eventDetail.FormatDescription() != null ? eventDetail.FormatDescription() : eventLog.Level;
                eventLog.ServerId = CommonGlobal.ServerId;
                eventLog.TimeStamp = TimeZoneInfo.ConvertTimeToUtc(Convert.ToDateTime(eventDetail.TimeCreated), TimeZoneInfo.Local);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return eventLog;
        }

        private List<EventRecord> GetAllEventsLogs(DateTime startTime, DateTime endTime)
        {
            List<EventRecord> list = new List<EventRecord>();
            string queryStatement = string.Empty;
            try
            {
                // Both bounds are inclusive and are sent as round-trip UTC strings. An event
                // created exactly at the stored time can therefore be read by two consecutive
                // runs.
                queryStatement = string.Format("*[System[TimeCreated[@SystemTime >= '{0}']]] and *[System[TimeCreated[@SystemTime <= '{1}']]]", startTime.ToUniversalTime().ToString("o"), endTime.ToUniversalTime().ToString("o"));
                EventLogQuery queryObj = new EventLogQuery("Application", PathType.LogName, queryStatement);
                EventLogReader eventLogReaderObj = new EventLogReader(queryObj);
                EventRecord eventDetail;
                // ReadEvent returns null at the end of the results. On an error, the events read
                // so far are still returned.
                while ((eventDetail = eventLogReaderObj.ReadEvent()) != null)
                {
                    list.Add(eventDetail);
                }

            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return list;
        }
    }
}
