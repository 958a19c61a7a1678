/*
 * Stores ASP.NET session state in a SESSIONDATA table, one row per session id and application
 * virtual path, with the item collection binary-serialized into the SESSIONITEMS blob. Initialize
 * reads the sessionState configuration and builds an in-memory cache of expiry strings. Each
 * database-touching method first calls ConnectDB, which opens the connection on first use, purges
 * long-expired rows and checks that the table exists. GetItem and GetItemExclusive both run
 * GetSessionStoreItem, which takes the lock with a conditional UPDATE, reads the row and bumps
 * LOCKID. SetAndReleaseItemExclusive's update, ReleaseItemExclusive and RemoveItem then act only
 * on a row whose LOCKID matches. Expiry times are rounded to the minute so that repeated writes
 * produce identical values that can be skipped.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Security;
using System.Security.Cryptography;
using System.Web;
using System.Web.Configuration;
using System.Web.SessionState;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web.Hosting;

using Dorneno.SAML.Common;
using Dorneno.DornenoDoc;

namespace Dorneno.SAML.Common.Session
{
    public class DornenoSessionStateProvider : SessionStateStoreProviderBase
    {

        public DornenoSessionStateProvider()
        {

        }

        public override void Initialize(string name, NameValueCollection config)
        {

            // ProviderBase.Initialize rejects a null or empty name, so a default is supplied
            // before the base call at the end.
            if (string.IsNullOrEmpty(name))
            {
                name = "Dorneno Database session state provider";
            }

            // Every query filters on this path, so applications sharing the table see only their
            // own rows.
            m_applicationName = HostingEnvironment.ApplicationVirtualPath;

            System.Configuration.Configuration cfg = WebConfigurationManager.OpenWebConfiguration(m_applicationName);
            // Only Timeout is used from this section: for release expiry, in GetNewExpiryTime, and
            // for fresh data built for InitializeItem rows.
            m_configSessionStateSection = (SessionStateSection)cfg.GetSection("system.web/sessionState");

            // Maps a session id to the last expiry literal written for it; NewTimeout reads it by
            // indexer and treats null as nothing cached.
            m_mruExpiryTime = new System.Collections.MRUQueue(20);

            base.Initialize(name, config);
          
        }

        public override SessionStateStoreData CreateNewStoreData(System.Web.HttpContext context, int timeout)
        {
            // GetSessionStoreItem also calls this for rows flagged InitializeItem; timeout is in
            // minutes.
            LogVerbose("CreateNewStoreData");
            return new SessionStateStoreData(
                new SessionStateItemCollection(),
                System.Web.SessionState.SessionStateUtility.GetSessionStaticObjects(context),
                timeout);
        }

        /// <summary>
        /// Writes an empty, unlocked row flagged InitializeItem. For timeout 20 at 10:00, CREATED
        /// and LOCKDATE are 10:00 and EXPIRES is 10:20; the flag makes the first read return fresh
        /// store data instead of deserializing SESSIONITEMS.
        /// </summary>
        public override void CreateUninitializedItem(HttpContext context, string sessionId, int timeout)
        {
            LogVerbose("CreateUninitializedItem id: " + sessionId);
            ConnectDB();
            string sSql = String.Format(
               @"INSERT INTO SESSIONDATA (SESSIONID, APPLICATIONNAME, CREATED, EXPIRES, LOCKDATE, LOCKID, TIMEOUT, LOCKED, SESSIONITEMS, FLAGS) VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9})",
               DataConn.SqlEncode(sessionId),
               DataConn.SqlEncode(m_applicationName),
               DataConn.DateToSql(DateTime.Now),
               DataConn.DateToSql(DateTime.Now.AddMinutes(timeout)),
               DataConn.DateToSql(DateTime.Now),
               DataConn.SqlEncode(0),
               DataConn.SqlEncode(timeout),
               DataConn.SqlEncode(0),
               DataConn.SqlEncode(""),
               DataConn.SqlEncode((int)SessionStateActions.InitializeItem));

            try
            {
                DataConn.SqlExec(sSql);
            }
            catch (SqlException)
            {
                // If the insert raises a SqlException, the same values overwrite the row for this
                // id and application; an error from this update is not caught.
                sSql = String.Format(
                    @"UPDATE SESSIONDATA SET CREATED={2}, EXPIRES={3}, LOCKDATE={4}, LOCKID={5}, TIMEOUT={6}, LOCKED={7}, SESSIONITEMS={8}, FLAGS={9} WHERE SESSIONID={0} AND APPLICATIONNAME={1}",
                    DataConn.SqlEncode(sessionId),
                    DataConn.SqlEncode(m_applicationName),
                    DataConn.DateToSql(DateTime.Now),
                    DataConn.DateToSql(DateTime.Now.AddMinutes(timeout)),
                    DataConn.DateToSql(DateTime.Now),
                    DataConn.SqlEncode(0),
                    DataConn.SqlEncode(timeout),
                    DataConn.SqlEncode(0),
                    DataConn.SqlEncode(""),
                    DataConn.SqlEncode((int)SessionStateActions.InitializeItem));

                DataConn.SqlExec(sSql);
            }
        }

        /// <summary>
        /// Nothing is released here; the connection stays in m_DataConn for the provider's
        /// lifetime.
        /// </summary>
        public override void Dispose()
        {

        }

        public override void EndRequest(HttpContext context)
        {
            LogVerbose("EndRequest");

        }

        /// <summary>
        /// Non-exclusive read: no lock is taken, and locked reports the row's LOCKED column.
        /// </summary>
        public override SessionStateStoreData GetItem(HttpContext context, string sessionId, out bool locked, out TimeSpan lockAge, out object lockId, out SessionStateActions actionFlags)
        {
            LogVerbose("GetItem id: " + sessionId +  " " + context.Request.Url.AbsoluteUri);
            return GetSessionStoreItem(false, context, sessionId, out locked, out lockAge, out lockId, out actionFlags);
        }

        public override SessionStateStoreData GetItemExclusive(HttpContext context, string sessionId, out bool locked, out TimeSpan lockAge, out object lockId, out SessionStateActions actionFlags)
        {
            LogVerbose("GetItemExclusive id: " + sessionId + " " + context.Request.Url.AbsoluteUri);
            return GetSessionStoreItem(true, context, sessionId, out locked, out lockAge, out lockId, out actionFlags);
        }

        public override void InitializeRequest(HttpContext context)
        {
            LogVerbose("InitializeRequest");
        }

        /// <summary>
        /// Clears the lock and pushes EXPIRES a full configured timeout from now; a lockId that no
        /// longer matches LOCKID updates no row.
        /// </summary>
        public override void ReleaseItemExclusive(HttpContext context, string sessionId, object lockId)
        {
            LogVerbose("ReleaseItemExclusive id:" + sessionId);
            ConnectDB();
            string sql = @"UPDATE SESSIONDATA SET LOCKED = {0}, EXPIRES = {1}
         WHERE SESSIONID  = {2} AND APPLICATIONNAME = {3} AND LOCKID = {4}";

            sql = String.Format(sql,
                DataConn.SqlEncode(0),
                DataConn.DateToSql(DateTime.Now.AddMinutes(m_configSessionStateSection.Timeout.TotalMinutes)),
                DataConn.SqlEncode(sessionId),
                DataConn.SqlEncode(m_applicationName),
                DataConn.SqlEncode(lockId)
              );

            DataConn.SqlExec(sql);
        }

        /// <summary>
        /// Deletes only while the caller still holds the current LOCKID; once another request has
        /// bumped it, nothing is removed.
        /// </summary>
        public override void RemoveItem(HttpContext context, string sessionId, object lockId, SessionStateStoreData item)
        {
            LogVerbose("RemoveItem id:" + sessionId);
            ConnectDB();
            string sql = String.Format(
                @"DELETE FROM SESSIONDATA 
                WHERE SESSIONID = {0} 
                AND APPLICATIONNAME = {1} AND LOCKID = {2}",
                DataConn.SqlEncode(sessionId),
                DataConn.SqlEncode(m_applicationName),
                DataConn.SqlEncode(lockId)
                );

            DataConn.SqlExec(sql);
        }

        public override void ResetItemTimeout(HttpContext context, string sessionId)
        {
            LogVerbose("ResetItemTimeout id: " + sessionId);
            ConnectDB();

            string sExpiryTime;
            // No SQL runs when the rounded expiry for this session equals the cached one, so
            // repeated resets within one minute cost one update.
            if (this.NewTimeout(sessionId, out sExpiryTime))
            {
                // sExpiryTime is already a SQL literal from DateToSql, so it goes in as is.
                string sql = String.Format(@"UPDATE SESSIONDATA SET EXPIRES = {0}
         WHERE SESSIONID = {1} AND APPLICATIONNAME = {2}",
                  sExpiryTime,
                  DataConn.SqlEncode(sessionId),
                  DataConn.SqlEncode(m_applicationName));

                DataConn.SqlExec(sql);
            }
        }

        private String GetNewExpiryTime()
        {
            // Rounds up to the next whole minute, then adds the configured timeout: at 10:05:42
            // with timeout 20, 10:06:42 becomes 10:06:00 and the result is 10:26:00. Every call
            // from 10:05:00 to 10:05:59 gives the same string, so a row expires between timeout
            // and timeout plus one minute after the last request.
            DateTime dtExpires = DateTime.Now.AddMinutes(1);
            // get rid of seconds.
            dtExpires = new DateTime(dtExpires.Year, dtExpires.Month, dtExpires.Day, dtExpires.Hour, dtExpires.Minute, 0); 
            return DataConn.DateToSql(dtExpires.AddMinutes(m_configSessionStateSection.Timeout.TotalMinutes));
        }

       private bool NewTimeout(string sSessionId, out string sExpiryTime)
        {

            // History and testing indicated that updating the expiry time every request won't buy much
            // performance boost. Experiments revealed that a new update is free once each minute.
            // Thread safety isn't top priority here.
            // It could even be argued that having it out of synch from time to time will be an improvement.
            // This way the expired sessions won't be removed all at the same time
            String sCurrentExpiryTime = GetNewExpiryTime();
            // The same literal already recorded means the database already holds this expiry, so
            // false tells the caller to skip the update.
            sExpiryTime = m_mruExpiryTime[sSessionId];
            if (sExpiryTime != null && string.Compare(sExpiryTime,sCurrentExpiryTime) == 0)
            {
                return false;
            }

            // prepare for an update
            sExpiryTime = sCurrentExpiryTime;
            // The caller writes sExpiryTime to the row right after this returns true.
            m_mruExpiryTime.Add(sSessionId, sExpiryTime);
            return true;
        }

        public override void SetAndReleaseItemExclusive(HttpContext context, string sessionId, SessionStateStoreData item, object lockId, bool newItem)
        {
            LogVerbose("SetAndReleaseItemExclusive id:" + sessionId);
            ConnectDB();

            // Serialized up front so the blob is ready for UpdateBlobColumn; a null Items
            // collection yields an empty array.
            byte[] baSessionData = Serialize((SessionStateItemCollection)item.Items);

            string sql = String.Empty;
            // improve performance by avoiding redundant updates.
            string sExpiryTime = GetNewExpiryTime();

            if (newItem)
            {
                // Only an expired row with this id is deleted, clearing the way for the insert; a
                // live row is left in place.
                sql = String.Format(@"DELETE FROM SESSIONDATA WHERE SESSIONID = {0} AND APPLICATIONNAME = {1} AND EXPIRES < {2}",
                       DataConn.SqlEncode(sessionId),
                       DataConn.SqlEncode(m_applicationName),
                       DataConn.DateToSql(DateTime.Now)
                      );

                DataConn.SqlExec(sql);

                // SESSIONITEMS is left out of the insert; UpdateBlobColumn writes the blob after
                // the row exists.
                sql = String.Format(@"INSERT INTO SESSIONDATA
                            (SESSIONID, APPLICATIONNAME, CREATED, EXPIRES, LOCKDATE, LOCKID, TIMEOUT, LOCKED, FLAGS)
                            VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8})",
                        DataConn.SqlEncode(sessionId),
                        DataConn.SqlEncode(m_applicationName),
                        DataConn.DateToSql(DateTime.Now),
                        sExpiryTime,
                        DataConn.DateToSql(DateTime.Now),
                        DataConn.SqlEncode(0),
                        DataConn.SqlEncode(item.Timeout),
                        DataConn.SqlEncode(0),
                        DataConn.SqlEncode(0)
                        );
            }
            else
            {
                // For an existing session, unlock and extend, but only on the row whose LOCKID
                // this request got from GetSessionStoreItem.
                sql = String.Format(@"UPDATE SESSIONDATA SET EXPIRES = {0}, LOCKED = {1}, FLAGS = 0
                WHERE SESSIONID = {2} 
                AND APPLICATIONNAME = {3} AND LOCKID = {4}",
                    sExpiryTime,
                    DataConn.SqlEncode(0),
                    DataConn.SqlEncode(sessionId),
                    DataConn.SqlEncode(m_applicationName),
                    DataConn.SqlEncode(lockId)
                    );
            }

            // Update the DB only if necessary.
            if (m_sSetSql != sql)
            {
                // Reached only when the SQL text differs from the last one this instance ran,
                // meaning a different id, lockId or expiry minute; on a repeat, the blob write and
                // cache update below are skipped as well.
                m_sSetSql = sql;
                DataConn.SqlExec(sql);

                // Key columns and their values are passed as comma-separated lists matched by
                // position.
                DataConn.UpdateBlobColumn("SESSIONDATA", "SESSIONID,APPLICATIONNAME", string.Format("{0},{1}", sessionId, m_applicationName), baSessionData,
                    "sessionitems", string.Empty);

                // Records the written expiry so that a ResetItemTimeout in the same minute issues
                // no update.
                m_mruExpiryTime.Add(sessionId, sExpiryTime);
            }

        }

        /// <summary>
        /// Returning false tells ASP.NET that expiry callbacks are not supported, so Session_End is
        /// not raised for this store.
        /// </summary>
        public override bool SetItemExpireCallback(SessionStateItemExpireCallback expireCallback)
        {
            return false;
        }

        private void ConnectDB()
        {
            // Runs the setup block until both flags are set and a connection exists; after that,
            // calls return immediately.
            if (!m_bInitialized || m_DataConn == null)
            {
                if (m_DataConn == null)
                {
                    m_DataConn = new DornenoSqlServerConnection();
                    m_DataConn.InitDb(Configuration.DatabaseConnectionString);
                    // Runs only when the connection object is first created and removes rows whose
                    // EXPIRES lies more than SessionDataExpiryHours in the past; with 24, a row
                    // that expired a day or more ago is deleted.
                    m_DataConn.SqlExec(string.Format("DELETE FROM SESSIONDATA WHERE EXPIRES < {0}",
                                                                m_DataConn.DateToSql(DateTime.Now.AddHours(-Configuration.SessionDataExpiryHours))));
                }

                // m_bTableExistsChecked is static, so the table check runs once per process across
                // provider instances; a missing table throws and leaves m_bInitialized false.
                if (!m_bTableExistsChecked && !m_DataConn.TableExists("SESSIONDATA"))
                {
                    throw new Exception("Database Error: Table sessiondata does not exist");
                }

                m_bTableExistsChecked = true;
                m_bInitialized = true;
            }
        }

        private void LogVerbose(String sMessage)
        {
            // Tracing stays off unless Configuration.Profiling is set.
            if (Configuration.Profiling)
            {
                Trace.WriteLine(sMessage, "VERBOSE");
            }
        }

        private static SessionStateStoreData Deserialize(HttpContext context, byte[] serializedItems, int timeout)
        {
            MemoryStream ms = null;
            SessionStateItemCollection sessionItems = null;

            try
            {
                // A null or empty blob, as written by CreateUninitializedItem or by serializing
                // null items, gives an empty collection.
                if (serializedItems != null && serializedItems.Length != 0)
                {
                    ms = new MemoryStream(serializedItems);
                    sessionItems = SessionStateItemCollection.Deserialize(new BinaryReader(ms));
                }
                else
                {
                    sessionItems = new SessionStateItemCollection();
                }

                return new SessionStateStoreData(sessionItems,
                  SessionStateUtility.GetSessionStaticObjects(context), timeout);
            }
            finally
            {
                // Always close the stream.
                if (ms != null)
                {
                    ms.Close();
                }
            }
        }

        /// <summary>
        /// Replaces a null item collection with an empty one and, when a context is given, null
        /// static objects with the context's.
        /// </summary>
        private static SessionStateStoreData CreateLegitStoreData(HttpContext context, ISessionStateItemCollection sessionItems, HttpStaticObjectsCollection staticObjects, int timeout)
        {
            if (sessionItems == null)
            {
                sessionItems = new SessionStateItemCollection();
            }
            if (staticObjects == null && context != null)
            {
                staticObjects = SessionStateUtility.GetSessionStaticObjects(context);
            }
            return new SessionStateStoreData(sessionItems, staticObjects, timeout);
        }

        private static byte[] Serialize(SessionStateItemCollection items)
        {
            MemoryStream ms = null;

            try
            {
                ms = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(ms);

                if (items != null)
                {
                    items.Serialize(writer);
                }

                // Closing the writer flushes it and closes ms; MemoryStream.ToArray still returns
                // the bytes after close.
                writer.Close();

                return ms.ToArray();
            }
            finally
            {
                // Always close the stream.
                if (ms != null)
                {
                    ms.Close();
                }
            }
        }

        private SessionStateStoreData GetSessionStoreItem(bool lockRecord, HttpContext context, string sessionId, out bool locked, out TimeSpan lockAge, out object lockId, out SessionStateActions actionFlags)
        {
            LogVerbose("GetSessionStoreItem id: " + sessionId );
            ConnectDB();

            // Initial values for return value and out parameters.
            SessionStateStoreData sessionItem = null;
            lockAge = TimeSpan.Zero;
            lockId = null;
            locked = false;
            actionFlags = SessionStateActions.None;

            byte[] serializedItems = null;
            bool foundRecord = false;
            bool deleteExpiredItem = false;
            int timeout = 0;

            try
            {

                string sql;
                DataRow row; 
                // Locks atomically: the UPDATE matches only an unlocked, unexpired row. Zero rows
                // affected marks the session locked, which also covers a missing or expired row;
                // that case is reset below when no live row is found.
                if (lockRecord)
                {
                    // Try to update the item if it is not locked
                    sql = String.Format(
                    @"UPDATE SESSIONDATA SET LOCKED = 1, LOCKDATE = {0}
                    WHERE SESSIONID = {1}
                    AND APPLICATIONNAME = {2} 
                    AND LOCKED = 0 AND EXPIRES > {3}",
                        DataConn.DateToSql(DateTime.Now),
                        DataConn.SqlEncode(sessionId),
                        DataConn.SqlEncode(m_applicationName),
                        DataConn.DateToSql(DateTime.Now)
                        );
                    int ra = DataConn.SqlExec(sql);
                    if (ra == 0)
                    {
                        locked = true;
                    }
                    else
                    {
                        locked = false;
                    }
                }
                sql = String.Format(@"SELECT EXPIRES, SESSIONITEMS, LOCKID, LOCKDATE, FLAGS, TIMEOUT, LOCKED 
                  FROM SESSIONDATA 
                  WHERE SESSIONID = {0} AND APPLICATIONNAME = {1}",
                  DataConn.SqlEncode(sessionId),
                  DataConn.SqlEncode(m_applicationName)
                  );

                // Read the data from the SessionData table
                row = DataConn.SqlFirstRow(sql);
                if (row != null)
                {
                    DateTime dtDBExpiresDateTime = DornenoGlobal.ConvertNullToDate(row["Expires"]);

                    // An expired row is reported unlocked and deleted below, and no data is
                    // returned.
                    if (dtDBExpiresDateTime < DateTime.Now)
                    {
                        locked = false;
                        deleteExpiredItem = true;
                    }
                    else
                    {
                        foundRecord = true;
                        if (!lockRecord)
                        {
                            // On the exclusive path, locked keeps the result of the UPDATE.
                            locked = DornenoGlobal.ConvertNullToInt32(row["LOCKED"]) != 0;
                        }
                    }

                    // The blob is read by a separate call, not from the SELECT row.
                    DataConn.GetBlobColumn("SESSIONDATA", "SESSIONID", sessionId, "SESSIONITEMS", string.Format("APPLICATIONNAME = {0}",DataConn.SqlEncode(m_applicationName)), true, out serializedItems);

                    lockId = DornenoGlobal.ConvertNullToInt32(row["LOCKID"]);
                    // lockAge counts from LOCKDATE; ASP.NET compares it with its execution timeout
                    // when deciding whether to break a lock.
                    lockAge = DateTime.Now.Subtract(DornenoGlobal.ConvertNullToDate(row["LOCKDATE"]));
                    actionFlags = (SessionStateActions)DornenoGlobal.ConvertNullToInt32(row["FLAGS"]);
                    timeout = DornenoGlobal.ConvertNullToInt32(row["TIMEOUT"]);
                }
                row = null;

                // If the returned session item is expired,
                // delete the record from the data source.
                if (deleteExpiredItem)
                {
                    sql = String.Format(@"DELETE FROM SESSIONDATA WHERE SESSIONID = {0} AND APPLICATIONNAME = {1}",
                        DataConn.SqlEncode(sessionId),
                        DataConn.SqlEncode(m_applicationName)
                        );
                    DataConn.SqlExec(sql);
                }

                // A missing or expired row is never reported locked, so ASP.NET treats the session
                // as absent rather than waiting.
                if (!foundRecord)
                {
                    locked = false;
                }

                // Only a live row not found locked returns data. A locked row returns null with
                // lockId and lockAge set, so ASP.NET can wait or break the lock. On the
                // non-exclusive path locked is taken from the LOCKED column.
                if (foundRecord && !locked)
                {
                    // Each successful read bumps LOCKID, for example from 4 to 5, and returns the
                    // new value; a release or remove that still carries 4 then matches no row.
                    lockId = (int)lockId + 1;
                    sql = String.Format(@"UPDATE SESSIONDATA SET LOCKID = {0}, FLAGS = 0 WHERE SESSIONID = {1} AND APPLICATIONNAME = {2}", 
                        DataConn.SqlEncode(lockId),
                        DataConn.SqlEncode(sessionId),
                        DataConn.SqlEncode(m_applicationName)
                        );
                    DataConn.SqlExec(sql);
                    // FLAGS was reset to 0 just above, so only the first read after
                    // CreateUninitializedItem gets fresh data; later reads deserialize the stored
                    // blob.
                    if (actionFlags == SessionStateActions.InitializeItem)
                    {
                        sessionItem = CreateNewStoreData(context, (int)this.m_configSessionStateSection.Timeout.TotalMinutes);
                    }
                    else
                    {
                        sessionItem = Deserialize(context, serializedItems, timeout);
                    }
                }
            }
            catch (Exception ex)
            {

                // Any error is traced and null is returned, with the out parameters holding
                // whatever they were set to before the failure.
                Trace.WriteLine(ex);

            }
            return sessionItem;
        }

        /// <summary>
        /// Exceptions from ConnectDB are swallowed here; callers get m_DataConn as it stands, which
        /// is null if no connection object was created.
        /// </summary>
        private IDornenoDatabaseConnection DataConn
        {
            get
            {
                try
                {
                    if (m_DataConn == null)
                    {
                        ConnectDB();
                    }
                }
                catch
                {
                    //do not throw exceptions when accessing the property
                }
                return m_DataConn;
            }

        }


        private IDornenoDatabaseConnection m_DataConn = null;
        private SessionStateSection m_configSessionStateSection = null;
        /// <summary>
        /// Static, so it is shared by every provider instance in the process.
        /// </summary>
        private static bool m_bTableExistsChecked = false;
        private bool m_bInitialized = false;
        private string m_applicationName;
        private System.Collections.MRUQueue m_mruExpiryTime;
        /// <summary>
        /// The last SQL that SetAndReleaseItemExclusive ran; a new statement equal to it is
        /// skipped.
        /// </summary>
        private string m_sSetSql;

        private string DornenoAppCacheKey { get { return "DornenoSessionProvider_DornenoApp"; } }

    }
}
