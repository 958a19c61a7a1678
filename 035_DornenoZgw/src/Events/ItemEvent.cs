using System;
using System.Data;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace Dorneno.Zgw.Events
{
    /// <summary>
    /// One pending ZGW item event, a row of ZGWITEMEVENT (the queue that 012's ZGW notifications
    /// process empties), loaded lazily by ItemEventKey; the same pattern as 002's ChainsItemEvent
    /// for CHAINSITEMEVENT. EVENT_DATA holds the changed fields: a first part, then per field
    /// U+0002, the field name, U+0003 and the value.
    /// </summary>
    public class ItemEvent
    {
        public enum EventType
        {
            Create,
            Update,
            Delete
        }

        private readonly App m_App;
        private DataRow m_drItemEvent;

        public ItemEvent(App app)
        {
            m_App = app;
        }

        public ItemEvent(App app, string itemEventKey)
        {
            m_App = app;
            ItemEventKey = itemEventKey;
        }

        public string ItemEventKey { get; private set; } = string.Empty;

        /// <summary>
        /// Why handling the event failed; InsertFailedEvents stores it.
        /// </summary>
        public string FailedReason { private get; set; } = string.Empty;

        public string ItemKey { get { return Field("ITEM_KEY"); } }
        public string ItemType { get { return Field("ITEMTYPE_KEY"); } }
        public string EventTimeStamp { get { return Field("EVENT_TIMESTAMP"); } }
        public string EventData { get { return Field("EVENT_DATA"); } }

        /// <summary>
        /// EVENTTYPE_KEY as an EventType (case ignored); an unknown one throws.
        /// </summary>
        public EventType Type
        {
            get { return (EventType)Enum.Parse(typeof(EventType), Field("EVENTTYPE_KEY"), true); }
        }

        private string Field(string column)
        {
            if (m_drItemEvent == null && !string.IsNullOrEmpty(ItemEventKey))
            {
                DataTable dt = m_App.DataConn.SqlParamQuery("SELECT * FROM ZGWITEMEVENT WHERE ITEMEVENT_KEY = @p0", ItemEventKey);
                m_drItemEvent = (dt.Rows.Count > 0) ? dt.Rows[0] : null;
            }
            return (m_drItemEvent == null) ? string.Empty : DornenoGlobal.ConvertNullAndTrim(m_drItemEvent[column]);
        }

        /// <summary>
        /// The pending events in the order they were queued; null on a failure (traced).
        /// </summary>
        public DataTable GetItemEvents()
        {
            try
            {
                DataTable dt = m_App.DataConn.SqlParamQuery("SELECT ITEMEVENT_KEY, EVENTTYPE_KEY, ITEMTYPE_KEY, ITEM_KEY, EVENT_TIMESTAMP FROM ZGWITEMEVENT ORDER BY EVENT_SEQ");
                dt.TableName = "ZGWITEMEVENT";
                return dt;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                return null;
            }
        }

        /// <summary>
        /// Removes the event from the queue.
        /// </summary>
        public bool Delete(string itemEventKey)
        {
            return m_App.DataConn.SqlParamExec("DELETE FROM ZGWITEMEVENT WHERE ITEMEVENT_KEY = @p0", itemEventKey ?? string.Empty) > 0;
        }

        /// <summary>
        /// Copies this event to ZGWITEMEVENTFAILED with FailedReason and the time.
        /// </summary>
        public bool InsertFailedEvents()
        {
            return m_App.DataConn.SqlParamExec("INSERT INTO ZGWITEMEVENTFAILED (ITEMEVENT_KEY, EVENTTYPE_KEY, ITEMTYPE_KEY, ITEM_KEY, EVENT_TIMESTAMP, EVENT_DATA, FAILED_REASON, FAILED_DATE) " +
                "SELECT ITEMEVENT_KEY, EVENTTYPE_KEY, ITEMTYPE_KEY, ITEM_KEY, EVENT_TIMESTAMP, EVENT_DATA, @p1, @p2 FROM ZGWITEMEVENT WHERE ITEMEVENT_KEY = @p0",
                ItemEventKey, FailedReason, DateTime.Now) > 0;
        }
    }
}
