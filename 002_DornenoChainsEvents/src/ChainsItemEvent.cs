/*
 * Records change events for shared case folders as rows in the CHAINSITEMEVENT table, and reads
 * those rows back for processing. An instance either receives its type, item key, item type and
 * timestamp through the setters and calls Insert, or receives an ItemEventKey and fills those
 * properties lazily from one database row. GetItemEvents returns every event row older than a
 * configured delay, and Delete removes one row by its key.
 */
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using System;
using System.Data;
using System.Diagnostics;

namespace Dorneno.Chains.Events
{
    public class ChainsItemEvent
    {
        private App m_oAppObject = null;
        /// <summary>
        /// EventType.None doubles as "not loaded yet", so the Type getter reads the database row
        /// only while this field is still None.
        /// </summary>
        private EventType m_evtEventType = EventType.None;
        private string m_sItemEventKey = string.Empty;
        private string m_sItemKey = string.Empty;
        private string m_sEventTimeStamp = string.Empty;
        private string m_sItemType = string.Empty;
        private string m_sEventData = string.Empty;
        /// <summary>
        /// Cached result of the key lookup; it stays null until one of the lazy getters first needs
        /// a database value.
        /// </summary>
        private DataRow m_drItemEvent = null;
        /// <summary>
        /// Static tri-state cache shared by all instances: -1 means not checked yet, 1 means the
        /// EVENT_SEQ column exists, 0 means it does not.
        /// </summary>
        private static int m_iHasSeqColumn = -1;
        /// <summary>
        /// Delay in seconds, loaded on the first GetItemEvents call and then reused for the life of
        /// this instance.
        /// </summary>
        private int m_iItemEventDelay = -1;

        /// <summary>
        /// Rows store the member name in EVENTTYPE_KEY, and the Type getter parses it without
        /// regard to case; Insert also passes the numeric value (New = 1 through DeleteUnshared =
        /// 6).
        /// </summary>
        public enum EventType
        {
            None = 0,
            New,
            Update,
            Delete,
            LINK,
            Upload,
            DeleteUnshared
        }

        public ChainsItemEvent(App oApp)
        {
            m_oAppObject = oApp;
        }

        /// <summary>
        /// Only the key is stored here; the row is fetched the first time a lazily loaded property
        /// is read.
        /// </summary>
        public ChainsItemEvent(App oApp, string sItemEventKey)
        {
            m_oAppObject = oApp;
            ItemEventKey = sItemEventKey;
        }

        protected App DornenoApp
        {
            get { return m_oAppObject; }
            set { m_oAppObject = value; }
        }

        public string ItemEventKey
        {
            get { return m_sItemEventKey; }
            set { m_sItemEventKey = value; }
        }

        /// <summary>
        /// If no value was set, the name in EVENTTYPE_KEY is parsed case-insensitively, so a stored
        /// "update" gives EventType.Update.
        /// </summary>
        public EventType Type
        {
            get
            {
                if (m_evtEventType == EventType.None)
                {
                    m_evtEventType = (EventType)Enum.Parse(typeof(EventType), DornenoGlobal.ConvertNullAndTrim(ItemEventDataRow["EVENTTYPE_KEY"]), true);
                }

                return m_evtEventType;
            }
            set { m_evtEventType = value; }
        }

        /// <summary>
        /// An empty cached value counts as not loaded, so a stored empty value causes the row to be
        /// consulted again on every read.
        /// </summary>
        public string ItemKey
        {
            get
            {
                if (string.IsNullOrEmpty(m_sItemKey))
                {
                    m_sItemKey = DornenoGlobal.ConvertNullAndTrim(ItemEventDataRow["ITEM_KEY"]);
                }

                return m_sItemKey;
            }
            set { m_sItemKey = value; }
        }

        public string EventTimeStamp
        {
            get
            {
                if (string.IsNullOrEmpty(m_sEventTimeStamp))
                {
                    m_sEventTimeStamp = DornenoGlobal.ConvertNullAndTrim(ItemEventDataRow["EVENT_TIMESTAMP"]);
                }

                return m_sEventTimeStamp;
            }
            set { m_sEventTimeStamp = value; }
        }

        public string ItemType
        {
            get
            {
                if (string.IsNullOrEmpty(m_sItemType))
                {
                    m_sItemType = DornenoGlobal.ConvertNullAndTrim(ItemEventDataRow["ITEMTYPE_KEY"]);
                }

                return m_sItemType;
            }
            set { m_sItemType = value; }
        }

        /// <summary>
        /// The column check runs at most once per process, because the result is kept in the static
        /// field.
        /// </summary>
        public bool HasSequenceColumn
        {
            get
            {
                if (m_iHasSeqColumn < 0)
                {
                    m_iHasSeqColumn = (m_oAppObject.DataConn.ColumnExists("EVENT_SEQ", "CHAINSITEMEVENT", "ITEMEVENT_KEY") ? 1 : 0);
                }

                return (m_iHasSeqColumn > 0);
            }
        }

        protected virtual DataRow ItemEventDataRow
        {
            get
            {
                if (m_drItemEvent == null)
                {
                    InitializeItemEventDataRow();
                }

                return m_drItemEvent;
            }
        }

        /// <summary>
        /// Selects the row whose ITEMEVENT_KEY matches this instance's key; SqlFirstRow supplies
        /// the row that the lazy getters read.
        /// </summary>
        private void InitializeItemEventDataRow()
        {
            string sSQLStatement = "SELECT ITEMEVENT_KEY, "
                                 + "       EVENTTYPE_KEY, "
                                 + "       ITEMTYPE_KEY, "
                                 + "       ITEM_KEY, "
                                 + "       EVENT_TIMESTAMP "
                                 + "  FROM CHAINSITEMEVENT "
                                 + " WHERE ITEMEVENT_KEY = " + DornenoApp.DataConn.SqlEncode(ItemEventKey);

            m_drItemEvent = DornenoApp.DataConn.SqlFirstRow(sSQLStatement);
        }

        /// <summary>
        /// Every check runs even after one has failed, so all invalid fields are traced before the
        /// method returns false.
        /// </summary>
        private bool ValidateEventData()
        {
            bool bValidated = true;

            if (Type == EventType.None)
            {
                bValidated = false;
                Trace.WriteLine("Type of the raised event is invalid.");
            }

            if ((ItemType == null) || (ItemType.Length == 0))
            {
                bValidated = false;
                Trace.WriteLine("Dorneno item type of the item that raised the event is invalid.");
            }

            if ((ItemKey == null) || (ItemKey.Length == 0))
            {
                bValidated = false;
                Trace.WriteLine("Dorneno unique identifier of the item that raised the event is invalid.");
            }

            if ((EventTimeStamp == null) || (EventTimeStamp.Length == 0))
            {
                bValidated = false;
                Trace.WriteLine("Timestamp the event is added to the database is invalid.");
            }

            return bValidated;
        }

        public DataTable GetItemEvents()
        {
            string sSQLStatement = string.Empty;
            DataTable oEventTable = null;

            try
            {
                // The configured value is clamped to at least 15 seconds: a setting of 5 gives 15,
                // and a setting of 60 gives 60.
                if (m_iItemEventDelay < 0)
                {
                    int iEventDelay = DornenoGlobal.ConvertNullToInt32(DornenoApp.Config.GetGlobalVar("CHAINS_EVENT_DELAY", "15"));
                    m_iItemEventDelay = Math.Max(15, iEventDelay);
                }

                // Only events at least that many seconds old qualify; with a 15 s delay at
                // 10:00:30, events stamped up to 10:00:15 are returned.
                string sTimestamp = DornenoGlobal.TimestampString(DateTime.Now.AddSeconds(-1 * m_iItemEventDelay));
                // EVENT_SEQ ordering is used when that column exists, and timestamp ordering
                // otherwise, so events come back in the order they were recorded.
                sSQLStatement = string.Format("SELECT ITEMEVENT_KEY,EVENTTYPE_KEY,ITEMTYPE_KEY,ITEM_KEY,EVENT_TIMESTAMP FROM CHAINSITEMEVENT WHERE EVENT_TIMESTAMP <= {0} ORDER BY {1}", DornenoApp.DataConn.SqlEncode(sTimestamp), (HasSequenceColumn ? "EVENT_SEQ" : "EVENT_TIMESTAMP"));

                var oDataSet = new DataSet("CHAINSITEMEVENT");
                DornenoApp.DataConn.SqlQuery(sSQLStatement, oDataSet, "CHAINSITEMEVENT");
                // The result stays null when the query produced no table or threw an exception;
                // callers must check for null.
                if (oDataSet != null && oDataSet.Tables.Count > 0)
                {
                    oEventTable = oDataSet.Tables[0];
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }

            return oEventTable;
        }

        /// <summary>
        /// Adds a row only when no row exists for the same ITEM_KEY and ITEMTYPE_KEY, so repeated
        /// events for one folder collapse into a single pending record.
        /// </summary>
        public virtual bool Insert()
        {
            bool bInserted = false;

            try
            {
                string sItemKey = string.Empty;
                sItemKey = "SELECT * FROM CHAINSITEMEVENT WHERE ITEM_KEY=" + DornenoApp.DataConn.SqlEncode(ItemKey) + " AND ITEMTYPE_KEY= " + DornenoApp.DataConn.SqlEncode(ItemType);

                // Any row found for this item means an event is already queued; the new one is
                // then dropped and the method returns false.
                if (string.IsNullOrWhiteSpace(DornenoApp.DataConn.SqlFirstString(sItemKey)))
                {
                    if (ValidateEventData())
                    {
                        // The stored row receives a freshly generated key rather than this
                        // instance's ItemEventKey.
                        string sItemEventKey = DornenoGlobal.DornenoGetUID();

                        var oChainContext = new InsertItemEventContext
                        {
                            DornenoApp = DornenoApp,
                            ItemEventKey = sItemEventKey,
                            EventTypeKey = Type.ToString(),
                            ItemTypeKey = ItemType,
                            ItemKey = ItemKey,
                            EventTimeStamp = EventTimeStamp,
                            ItemEventObjectType = ItemEventType.XFDFDOCUMENT,
                            EventType = (int)Type
                        };

                        bInserted = DornenoApp.InsertItemEvent(oChainContext);
                    }
                    else
                    {
                        Trace.WriteLine("Data is invalid. Event data not added to the database.");
                    }
                }
                else
                {
                    Trace.WriteLine("Item Key is available in CHAINSITEMEVENT table.");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }

            return bInserted;
        }

        /// <summary>
        /// Returns true only when at least one row was deleted; a missing key or an exception
        /// yields false.
        /// </summary>
        public virtual bool Delete()
        {
            try
            {
                string sSQLStatement = "DELETE FROM CHAINSITEMEVENT WHERE ITEMEVENT_KEY = " + DornenoApp.DataConn.SqlEncode(ItemEventKey);
                return (DornenoApp.DataConn.SqlExec(sSQLStatement) > 0);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }

            return false;
        }
    }
}
