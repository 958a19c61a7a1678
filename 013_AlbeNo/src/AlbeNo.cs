/*
 * Runs as a Windows service that keeps a per-user table of cached menu and book-list fragments up
 * to date. Main stores the command-line arguments, and OnStart reads the env parameter from them,
 * sets up tracing, connects through the App object, prepares the cache table for outdated marking
 * and starts a worker thread. The worker loops about every ten seconds: on every 30th pass it
 * pre-builds book-rights entries for users who lack them, and on each pass with a valid connection
 * it regenerates every row flagged as outdated. Each row is regenerated by matching its cache-key
 * prefix to a CacheFormat, stripping tokens off the key to find the parent key and parameters, and
 * building text, XML or HTML. The row is then either stored with its outdated flag cleared or
 * deleted. OnStop shares the quit flag with the worker and waits up to two seconds before aborting
 * it.
 */
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace AlbeNo
{
    /// <summary>
    /// Single service instance created in Main; m_App is created on the service start thread and
    /// then used only by the worker thread started at the end of OnStart.
    /// </summary>
    public class AlbeNo : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Designer container, released in Dispose.
        /// </summary>
        private System.ComponentModel.Container components = null;

        [DllImport("kernel32.dll", EntryPoint = "SetProcessWorkingSetSize")]
        private static extern bool SetProcessWorkingSetSize(System.IntPtr proc, int min, int max);

        /// <summary>
        /// Created in OnStart before the worker starts. If OnStart throws earlier, the worker is
        /// never started, so WatchLoop never sees it unset.
        /// </summary>
        private Dorneno.DornenoApp.App m_App;
        /// <summary>
        /// Worker running WatchLoop; set in OnStart and cleared in OnStop after it ends or is
        /// aborted.
        /// </summary>
        private Thread m_tWatch;
        /// <summary>
        /// Stop signal written by OnStop and read by WatchLoop at the top of each pass and between
        /// its one-second sleeps.
        /// </summary>
        private bool m_bQuit;
        /// <summary>
        /// GetCacheFormat matches these member names literally, trailing underscore included, as
        /// prefixes of a cache key, and tries them in declaration order up to NOTSUPPORTED. A new
        /// format must go before NOTSUPPORTED, and a name that is a prefix of another must come
        /// after the longer one. NONE is never matched and only selects the plain line format in
        /// GetReportsAsText.
        /// </summary>
        private enum CacheFormat
        {
            DDXMLMENU_,     // XML-format DDMenu persistent cache
            ML_,            // Text-format ML menu cache
            MENU_,          // Text-format D52 side menu
            FASTMENU_,      // XML-format side menu
            FASTMENCMB_,    // Text-format menu cache
            D52_MENU_,      // HTML cache of D52-format side menu
            D52_SBKS_,      // HTML cache of D52-format subbooks
            NOTSUPPORTED,
            NONE
        }

        /// <summary>
        /// Static because it is filled in Main before the service runs; OnStart parses this instead
        /// of its own args parameter.
        /// </summary>
        private static string m_sArgs = string.Empty;

        /// <summary>
        /// Only sets the service name; all real setup happens in OnStart.
        /// </summary>
        public AlbeNo()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        // The main entry point for the process
        static void Main(string[] args)
        {
            // Arguments are joined with spaces so OnStart can pull the env parameter out of one
            // string, and so the whole line can be traced.
            if (args != null && args.Length > 0)
            {
                m_sArgs = string.Join(" ", args);
            }
            else
            {
                // A placeholder, so the connection trace in OnStart still shows that no arguments
                // were given.
                m_sArgs = "<empty>";
            }

            // ServiceBase.Run blocks until the service control manager stops the service.
            System.ServiceProcess.ServiceBase[] ServicesToRun;
            ServicesToRun = new System.ServiceProcess.ServiceBase[] { new AlbeNo() };
            System.ServiceProcess.ServiceBase.Run(ServicesToRun);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Dorneno Document Cache Update Service";
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Managed components are released only on explicit disposal, not from a finalizer.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Call to start the service
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Any exception is written to the event log and swallowed, so OnStart still returns
            // normally and the service counts as started, possibly without a worker thread.
            try
            {
                // Tracing is set up with defaults first; it is set up again once an env-specific
                // trace location is known.
                Dorneno.DornenoApp.App.ConfigureTracing();
                // Get environment name from the commandline.
                string sDefault = "AlbeNo";
                // Reads the env value from the stored command line; it selects both the trace
                // location and the App configuration.
                string sParam = Dorneno.DornenoApp.App.ExtractParam(m_sArgs, "env");
                // note: sParam should not be null since the service has been configured with an env = xxx
                string sTraceLocation = DornenoTraceListener.GetTraceLocation(ref sParam, ref sDefault);
                // GetTraceLocation takes sParam and sDefault by ref, and both are used afterwards
                // as it leaves them. Tracing is redirected only when a non-empty location comes
                // back.
                if (sTraceLocation.Length > 0)
                {
                    Dorneno.DornenoApp.App.ConfigureTracing(sDefault, sTraceLocation, false);
                    try
                    {
                        // Failures to write to the event log are ignored so they cannot stop the
                        // start.
                        EventLog.WriteEntry("AlbeNo [" + sParam + "] started. Tracing to: " + sTraceLocation);
                    }
                    catch
                    { // an exception is not likely to occur, but whatever it is... it's L-o-g-g-i-n-g 
                    }
                }

                Trace.WriteLine("Connecting to Dorneno database... args: " + m_sArgs);

                // The App object built here is reused by every later database call, on the worker
                // thread too.
                m_App = new Dorneno.DornenoApp.App(Dorneno.DornenoApp.App.GetDornenoAdminIniPath(), sParam);

                // Enable profiling for this process when configured in the registry
                if (DornenoGlobal.ConvertNullToBool(GetRegistrySetting("Profiling")))
                    m_App.Config.EnableProfilingForCurrentProcess();

                // Handle database connection error message
                if (m_App.DataConn.DatabaseConnectionError)
                {
                    // On a failed connection the schema step is skipped, but the worker still
                    // starts and keeps testing the connection. ActivateCacheUpdateService is not
                    // run again by the loop.
                    Trace.WriteLine("Could not connect to database");
                    Trace.WriteLine("Connection error: " + m_App.DataConn.DatabaseConnectionErrorMessage);
                }
                else
                {
                    Trace.WriteLine("Connection OK");
                    // Runs only after a good connection, since it issues schema statements.
                    ActivateCacheUpdateService();
                }

                Trace.WriteLine("Starting thread");
                // The worker is the last thing started, so m_App is fully set up before WatchLoop
                // touches it.
                m_tWatch = new Thread(new ThreadStart(this.WatchLoop));
                m_tWatch.Start();
            }
            catch (System.Exception e1)
            {
                // Message and stack trace go to the event log as an error, because tracing may not
                // be set up.
                EventLog.WriteEntry(e1.Message + "\r\n" + e1.StackTrace, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// One-time schema step, guarded by KeepOutdatedCache. It adds the outdated column and its
        /// index, then records KEEPOUTDATEDCACHE in GLOBAL_VAR so later starts skip the block.
        /// </summary>
        private void ActivateCacheUpdateService()
        {
            try
            {
                // Make sure that the database has been upgraded
                if (m_App.Config.KeepOutdatedCache == false)
                {
                    // Logged both to the event log and to the trace, because it changes the
                    // database.
                    EventLog.WriteEntry("First run of cache update service, database will be upgraded", System.Diagnostics.EventLogEntryType.Information);
                    Trace.WriteLine("First run of cache update service, database will be upgraded");
                    // Modify DECOSCACHE to contain outdated flag
                    m_App.DataConn.SqlExec("ALTER TABLE DECOSCACHE ADD CACHE_OUTDATED DATETIME");
                    // Both column types are issued in turn, and each is handed to SqlExec on its
                    // own.
                    m_App.DataConn.SqlExec("ALTER TABLE DECOSCACHE ADD CACHE_OUTDATED DATE");
                    m_App.DataConn.SqlExec("CREATE INDEX DECOSCACHE_IDXOUTDATED ON DECOSCACHE(CACHE_OUTDATED)");
                    // The marker row and the in-memory flag are set last, so an exception before
                    // this point leaves the step to be tried again on the next start.
                    m_App.DataConn.SqlExec("INSERT INTO GLOBAL_VAR (SESSION_VARIABLE, SESSION_VALUE) VALUES ('KEEPOUTDATEDCACHE', '1')");
                    m_App.Config.KeepOutdatedCache = true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only traced; the service carries on whether or not the schema
                // changed.
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Reads one value under HKLM Software\...\AlbeNo, making sure the key path exists first.
        /// It is read fresh on every call, with no caching, so registry edits take effect on the
        /// next read.
        /// </summary>
        private static string GetRegistrySetting(string sSetting)
        {
            // check if REGISTRY Path exists
            DornenoGlobal.CheckRegistryPath(Microsoft.Win32.Registry.LocalMachine, "Software\\Dorneno\\AlbeNo");
            // open REGISTRY Path
            Microsoft.Win32.RegistryKey objRegPublishPathKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Dorneno\\AlbeNo");
            // A missing value returns "", so callers compare against "" or "1" rather than null.
            return objRegPublishPathKey.GetValue(sSetting, "").ToString();
        }

        /// <summary>
        /// Sets the quit flag, then polls up to four times at 500 ms, about two seconds in all,
        /// before aborting a worker that is still busy.
        /// </summary>
        protected override void OnStop()
        {
            m_bQuit = true;
            if (m_tWatch != null)
            {
                // WatchLoop sleeps in one-second steps, so an idle worker normally ends within
                // this wait. A worker inside cache processing may not.
                for (int iCount = 0; iCount < 4; iCount++)
                {
                    if (m_tWatch.IsAlive)
                        Thread.Sleep(500);
                }
                if (m_tWatch.IsAlive)
                {
                    m_tWatch.Abort();
                }
                // Cleared so a later OnStop call skips the wait.
                m_tWatch = null;
            }
            Trace.WriteLine("Service stopped");
            // Flushes buffered trace output before the process ends.
            Trace.Flush();
        }

        /// <summary>
        /// Worker loop; runs until m_bQuit is set or an exception escapes the inner handling.
        /// </summary>
        private void WatchLoop()
        {
            // Tracks whether the connection is known to be down, so each change is traced once
            // rather than on every pass.
            bool bWaiting = false;
            // Starting at 0 makes PreCache run on the first pass. The counter is reset to 0 there
            // and incremented after the sleep, so PreCache runs again when it reaches 30, about
            // every 30 passes of at least ten seconds each.
            int iPrecache = 0;
            try
            {
                while (!m_bQuit)
                {
                    // Pre-cache every 30 loops
                    if (iPrecache % 30 == 0)
                    {
                        PreCache();
                        iPrecache = 0;
                    }

                    // Check whether database connection is still valid
                    if (m_App.DataConn.ValidConnection())
                    {
                        // Errors from one processing pass are traced and the loop carries on to
                        // the next pass.
                        try
                        {
                            // Traced once on the first good check after an outage.
                            if (bWaiting)
                            {
                                bWaiting = false;
                                Trace.WriteLine("Database connection restored");
                            }
                            // Regenerates all rows currently flagged as outdated.
                            ProcessOutdatedCacheEntries();
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(ex);
                        }
                    }
                    else
                    {
                        // Traced once when the outage is first seen; later passes keep waiting
                        // quietly.
                        if (!bWaiting)
                        {
                            bWaiting = true;
                            Trace.WriteLine("Database connection went down");
                        }
                    }
                    // Sleep while waiting for the next loop 10s
                    for (int i = 0; i < 10 && !m_bQuit; i++)
                    {
                        // Sleeps in one-second steps and re-checks m_bQuit, so a stop request cuts
                        // the ten-second wait short.
                        Thread.Sleep(1000);
                    }
                    // Increment counter
                    iPrecache++;

                    // Garbage collection to reduce CPU and memory use
                    App.GCCollect(0, true, true, false);
                }
            }
            catch (Exception ex)
            {
                // An exception reaching here, such as one from the connection check, ends the
                // worker for good while the service keeps running.
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Creates BOOK- dependent cache rows for FOLDER, DOCUMENT and ADDRESS for each user that
        /// does not already have enough of them. The rows are fed straight into
        /// ProcessOutdatedCacheEntry, the same path that regenerates outdated rows.
        /// </summary>
        protected void PreCache()
        {
            int iUsers = 0;
            int iAlready = 0;

            // These three types give both the rows built per user and the count at which a user is
            // treated as already cached.
            string[] sPreCache = new string[] { "FOLDER", "DOCUMENT", "ADDRESS" };

            try
            {
                // get a small collection of (normal) users
                string sSQL;

                // pre-caching can be applied to all users with a certain GUI language
                DataSet dsUsers = new DataSet();
                // With PreCacheAllUsers set to "1", users come from USRINFO items with the
                // registry language. Otherwise they come from users with a stored LANGUAGE
                // variable.
                if (GetRegistrySetting("PreCacheAllUsers") == "1")
                {
                    string sPreCacheLanguage = GetRegistrySetting("PreCacheLanguage");
                    // An empty registry language falls back to "NL".
                    if (sPreCacheLanguage.Length == 0)
                        sPreCacheLanguage = "NL";
                    // The language is selected as a constant SESSION_VALUE column, so both queries
                    // give the same two columns, USER_KEY and SESSION_VALUE, for the loop below.
                    sSQL = "SELECT TEXT7 AS USER_KEY, " + m_App.DataConn.SqlEncode(sPreCacheLanguage) + " AS SESSION_VALUE FROM ITEM " +
                        "WHERE ITEMTYPE_KEY = 'USRINFO' AND IT_PARENT_KEY = 'USERMENU' AND ITEM_DELETED IS NULL AND TEXT7 IS NOT NULL";
                    m_App.DataConn.SqlQuery(sSQL, dsUsers, "ITEM");
                }
                else
                {
                    sSQL = "SELECT USER_KEY, SESSION_VALUE FROM USER_VAR WHERE SESSION_VARIABLE = 'LANGUAGE'";
                    m_App.DataConn.SqlQuery(sSQL, dsUsers, "USER_VAR");
                }

                // determine for each user whether a cached result 
                // for every relevant pre-cached type, exists
                Trace.WriteLine("PreCaching book rights");
                // Counts every BOOK- dependent row per user, whatever its type.
                sSQL = "SELECT USER_KEY, COUNT(*) AS CNT FROM DECOSCACHE " +
                       "WHERE CACHE_DEPENDS LIKE 'BOOK-%' GROUP BY USER_KEY";
                DataSet dsPreCached = new DataSet();
                this.m_App.DataConn.SqlQuery(sSQL, dsPreCached, "USER_VAR");
                ArrayList alUsers = new ArrayList();
                // determine user already completely cached
                if (dsPreCached.Tables.Count > 0 && dsPreCached.Tables[0].Rows.Count > 0)
                {
                    foreach (DataRow dr in dsPreCached.Tables[0].Rows)
                    {
                        // A user with at least three BOOK- rows counts as done. For example, rows
                        // for BOOK-FOLDER, BOOK-DOCUMENT and BOOK-ADDRESS give 3, so that user is
                        // skipped.
                        if (DornenoGlobal.ConvertNullToInt32(dr["CNT"]) >= sPreCache.Length)
                        {
                            // Keys are stored trimmed, and the Contains check below compares them
                            // exactly, case included, with the trimmed user key.
                            alUsers.Add(DornenoGlobal.ConvertNullAndTrim(dr["USER_KEY"]));
                        }
                    }
                }

                // now turn users resultset into book rights records
                DataTable dtBooks = new DataTable();
                // Column order matters: ProcessOutdatedCacheEntry reads columns by position 0, 1
                // and 2, the same order as the outdated-rows query.
                dtBooks.Columns.Add("CACHE_DEPENDS", typeof(System.String));
                dtBooks.Columns.Add("CACHE_VARIABLE", typeof(System.String));
                dtBooks.Columns.Add("USER_KEY", typeof(System.String));

                if (dsUsers.Tables.Count > 0 && dsUsers.Tables[0].Rows.Count > 0)
                {
                    DornenoUser du = new DornenoUser(m_App);

                    foreach (DataRow dr in dsUsers.Tables[0].Rows)
                    {
                        string sUser = DornenoGlobal.ConvertNullAndTrim(dr["USER_KEY"]);
                        string sLang = DornenoGlobal.ConvertNullAndTrim(dr["SESSION_VALUE"]);
                        // In all-users mode the user's own Language variable wins, and the
                        // registry language is only the fallback passed to GetUserVar. The
                        // registry is read again for every user row.
                        if (GetRegistrySetting("PreCacheAllUsers") == "1")
                        {
                            sLang = du.GetUserVar(sUser, "Language", sLang);
                        }
                        // The root is always empty, so a built key looks like "ML_FOLDER--NL-0".
                        // In the ML_ branch that gives the hierarchy token "NL", return "R" by
                        // default, and parent "FOLDER".
                        string sRoot = "";
                        // do not perform additional rights check when
                        // a pre-cached result already exists for given user
                        if (!alUsers.Contains(sUser))
                        {
                            foreach (string sType in sPreCache)
                            {
                                // One row per type per user, each depending on "BOOK-" plus the
                                // type.
                                DataRow ndr = dtBooks.NewRow();
                                ndr["CACHE_DEPENDS"] = "BOOK-" + sType;
                                ndr["CACHE_VARIABLE"] = "ML_" + sType + "-" + sRoot + "-" + sLang + "-0";
                                ndr["USER_KEY"] = sUser;
                                dtBooks.Rows.Add(ndr);
                            }
                            // Counts users queued for pre-caching, not rows.
                            iUsers++;
                        }
                        else
                            iAlready++;
                    }

                    // Deletions are counted but not reported; a row that fails to generate is
                    // handed to a DELETE for a key that may not exist.
                    int iUpdated = 0, iDeleted = 0;
                    foreach (DataRow dr in dtBooks.Rows)
                    {
                        // Rows are processed one at a time; a failure in one is traced inside and
                        // does not stop the rest.
                        ProcessOutdatedCacheEntry(dr, ref iUpdated, ref iDeleted);
                    }

                    // iUpdated counts rows stored, up to three per queued user.
                    Trace.WriteLine("Total " + iUpdated.ToString() + " records pre-cached for " + iUsers.ToString() + " users. " + iAlready.ToString() + " users already existed in cache.");
                }
                else
                    Trace.WriteLine("No records found to pre-cached");
            }
            catch (Exception ex)
            {
                // Errors end this pre-cache run only; WatchLoop tries again 30 passes later.
                Trace.Write(ex);
            }
        }


        /// <summary>
        /// Opens the connection, loads every row with a non-null outdated date, resets rights and
        /// user state, and regenerates each row in turn.
        /// </summary>
        private void ProcessOutdatedCacheEntries()
        {
            try
            {
                // Sets the application id before opening the connection, for this processing
                // context.
                m_App.AppId = "AlbeNo";
                m_App.DataConn.OpenDatabaseConnection();
                // Check for outdated cache records
                string sSql = "SELECT CACHE_DEPENDS, CACHE_VARIABLE, USER_KEY FROM DECOSCACHE " +
                    "WHERE CACHE_OUTDATED IS NOT NULL ORDER BY CACHE_OUTDATED, USER_KEY";
                DataSet dsOutdated = new DataSet();
                // Oldest outdated rows come first, grouped by user, and the query is passed an
                // index hint. Only the three columns read by position in ProcessOutdatedCacheEntry
                // are selected.
                m_App.DataConn.SqlQuery(sSql, dsOutdated, "DECOSCACHE", Dorneno.DornenoApp.Db.Index.IDXDORNENOCACHEOUTDATEDDATE);
                if (dsOutdated.Tables.Count > 0 && dsOutdated.Tables[0].Rows.Count > 0)
                {
                    // The row count is traced only when profiling is on.
                    if (m_App.Config.IsProfiling)
                        Trace.WriteLine(dsOutdated.Tables[0].Rows.Count.ToString() + " outdated records found");

                    int iUpdated = 0, iDeleted = 0;
                    // Cached rights and the current user are cleared once per batch, so rights
                    // checks in this batch see current data.
                    m_App.Cache.Rights.ResetRightsCache();
                    m_App.User = null;

                    // Optimization: prep for rights checking SQLs
                    m_App.Item.GetAllContainersWithChildContainers(true);

                    // Rows are handled in query order; each call adds to the shared update and
                    // delete counters.
                    for (int i = 0; i < dsOutdated.Tables[0].Rows.Count; i++)
                    {
                        ProcessOutdatedCacheEntry(dsOutdated.Tables[0].Rows[i], ref iUpdated, ref iDeleted);
                    }
                    // A pass that changed nothing traces nothing, which keeps the ten-second loop
                    // quiet.
                    if (iUpdated > 0 || iDeleted > 0)
                    {
                        Trace.WriteLine(iUpdated.ToString() + " records updated, " + iDeleted.ToString() + " records deleted.");
                    }
                }
                // Closed on the normal path after all rows are handled.
                m_App.DataConn.CloseDatabaseConnection();
            }
            catch (System.Exception exc)
            {
                // Only the message is traced, without the stack.
                Trace.WriteLine("ProcessOutdatedCacheEntries: " + exc.Message);
            }
        }

        /// <summary>
        /// Regenerates one cache row from its key and either stores it, clearing the outdated flag,
        /// or deletes it. Columns are read by position: 0 dependency, 1 cache key, 2 user, with the
        /// user upper-cased. When cache Add returns false, nothing is written and the row stays
        /// outdated for the next pass.
        /// </summary>
        private void ProcessOutdatedCacheEntry(DataRow dr, ref int iUpdated, ref int iDeleted)
        {
            try
            {
                string sDepends = DornenoGlobal.ConvertNullAndTrim(dr[0]);
                string sCacheKey = DornenoGlobal.ConvertNullAndTrim(dr[1]);
                string sUser = DornenoGlobal.ConvertNullAndTrim(dr[2]).ToUpper();
                // Stays false unless a branch produces content; false at the end means the row is
                // deleted.
                bool bResult = false;

                StringBuilder sbHTML = new StringBuilder();
                try
                {
                    // A working copy that GetCacheFormat and GetLastToken cut down; sCacheKey
                    // stays whole for the cache and SQL calls.
                    string sKey = sCacheKey;
                    string sReturn, sParentKey = string.Empty;
                    string sRelItemType;

                    // Removes the matched prefix from sKey; an unmatched key returns NOTSUPPORTED,
                    // no branch runs, and the row is deleted.
                    CacheFormat cf = GetCacheFormat(ref sKey);
                    if (m_App.Config.IsProfiling) Trace.WriteLine("Processing " + sCacheKey + " for " + sUser + " as " + cf.ToString());

                    switch (cf)
                    {
                        // Example: "DDXMLMENU_FOLDER_U1_R" becomes "FOLDER_U1_R", then return "R"
                        // and key "FOLDER_U1". For user U1 the key ends with the user, giving
                        // parent "FOLDER".
                        case CacheFormat.DDXMLMENU_:
                            // First obtain return parameters, because these are always on the tail of the key
                            sReturn = GetLastToken(ref sKey, '_');

                            // Must have logged on this user
                            if (sKey.ToUpper().EndsWith(sUser))
                            {
                                // Removes the user and the underscore before it: "FOLDER_U1" has
                                // length 9, so 9 - 2 - 1 = 6 characters, "FOLDER".
                                sParentKey = sKey.Substring(0, sKey.Length - sUser.Length - 1);
                                sRelItemType = string.Empty;
                                switch (sParentKey)
                                {
                                    case "DOCUMENT":
                                    case "ADDRESS":
                                    case "FOLDER":
                                        sRelItemType = sParentKey;
                                        break;
                                    case "TABLEMENU":
                                        sRelItemType = "TABLECON";
                                        break;
                                    case "RPTGLOBAL":
                                    case "RPTPERSONAL":
                                        sRelItemType = "REPORT";
                                        break;
                                    default:
                                        // Any other parent key is treated as an item key and
                                        // resolved to its item type.
                                        sRelItemType = m_App.Item.GetItemType2(sParentKey);
                                        break;
                                }

                                // CONTAINER parents and unresolved types produce nothing, so the
                                // row is deleted.
                                if (sParentKey.Length > 0 && sRelItemType.Length > 0 && string.Compare(sRelItemType, "CONTAINER") != 0)
                                {
                                    m_App.Item.GetBooksAsXML(sParentKey, sUser, sReturn, ref sbHTML);
                                    // Only non-empty XML counts as a result.
                                    bResult = sbHTML.Length > 0;
                                }
                            }
                            break;
                        // The tail holds up to two optional tokens before the parent key.
                        case CacheFormat.ML_:
                            // First obtain return parameters, because these are always on the tail of the key
                            string sHier = GetLastToken(ref sKey, '-');
                            // A one-character last token is dropped and the next token taken
                            // instead. For "FOLDER--NL-0", "0" is dropped, the hierarchy becomes
                            // "NL", and the key becomes "FOLDER-".
                            if (sHier.Length == 1)
                                sHier = GetLastToken(ref sKey, '-');
                            // For "FOLDER-" this gives an empty return token, which defaults to
                            // "R" and leaves parent "FOLDER".
                            sReturn = GetLastToken(ref sKey, '-');
                            if (sReturn.Length == 0)
                                sReturn = "R";

                            sParentKey = sKey;

                            sRelItemType = string.Empty;
                            switch (sParentKey)
                            {
                                case "DOCUMENT":
                                case "ADDRESS":
                                case "FOLDER":
                                    sRelItemType = sParentKey;
                                    break;
                                case "TABLEMENU":
                                    sRelItemType = "TABLECON";
                                    break;
                                default:
                                    sRelItemType = m_App.Item.GetItemType2(sParentKey);
                                    break;
                            }
                            if (sParentKey.Length > 0 && sRelItemType.Length > 0 && string.Compare(sRelItemType, "CONTAINER") != 0)
                            {
                                m_App.Item.GetBooksAsText(sParentKey, sUser, sReturn, false, ref sbHTML, sHier);
                                // Set regardless of output length, so an empty book list is still
                                // stored here, unlike the XML branch.
                                bResult = true;
                            }
                            break;

                        // The parent key is the last underscore token, and what remains of the key
                        // must be exactly two characters. For example, "MENU_AB_FOLDER" gives
                        // parent "FOLDER" with remainder "AB".
                        case CacheFormat.MENU_:
                        case CacheFormat.FASTMENU_:
                            // First obtain return parameters, because these are always on the tail of the key
                            sParentKey = GetLastToken(ref sKey, '_');

                            if (sKey.Length == 2)
                            {
                                // The return value is fixed at "R" for these formats.
                                sReturn = "R";
                                sRelItemType = string.Empty;
                                StringBuilder sbText = new StringBuilder();
                                switch (sParentKey)
                                {
                                    case "DOCUMENT":
                                    case "ADDRESS":
                                    case "FOLDER":
                                        sRelItemType = sParentKey;
                                        m_App.Item.GetBooksAsText(sParentKey, sUser, sReturn, true, ref sbText);
                                        break;
                                    case "RPTGLOBAL":
                                    case "RPTPERSONAL":
                                        sRelItemType = "REPORT";
                                        if (m_App.Config.IsProfiling) Trace.WriteLine("GetReportsAsText: " + sParentKey + ", " + sUser);
                                        // RPTPERSONAL selects the personal report list and
                                        // RPTGLOBAL the global one. The format is passed on, so
                                        // lines carry the report's own item type.
                                        GetReportsAsText(sParentKey.StartsWith("RPTP"), sUser, ref sbText, cf);
                                        if (m_App.Config.IsProfiling) Trace.WriteLine("GetReportsAsText Result: " + sbText.ToString());
                                        break;

                                    // Leaves sbText empty, so ConvertTextToWebMenu finds no nodes
                                    // and the row is deleted.
                                    default:
                                        // Not (yet) supported
                                        break;
                                }

                                // True only when at least one tree node was written.
                                bResult = ConvertTextToWebMenu(sParentKey, sRelItemType, cf, ref sbText, ref sbHTML);
                            }
                            break;

                        case CacheFormat.FASTMENCMB_:
                            // The parent key is everything before the first '-'; a key starting
                            // with '-' or without one produces nothing and is deleted.
                            int iPos = sKey.IndexOf('-');
                            if (iPos > 0)
                            {
                                sParentKey = sKey.Substring(0, iPos);
                                StringBuilder sbText = new StringBuilder();
                                switch (sParentKey)
                                {
                                    case "DOCUMENT":
                                    case "FOLDER":
                                    case "ADDRESS":
                                    case "DSPITEM":
                                    case "LBCATALOG":
                                        sReturn = "R";
                                        m_App.Item.GetBooksAsText(sParentKey, sUser, sReturn, false, ref sbText);
                                        break;
                                    case "PERSONALREPORT":
                                    case "REPORT":
                                        // The first letter picks personal: 'P' for PERSONALREPORT,
                                        // 'R' for REPORT. The NONE format writes "." as the type
                                        // and "\n" line ends.
                                        GetReportsAsText(sParentKey[0] == 'P', sUser, ref sbText);
                                        break;
                                    case "CONTACT":
                                    default:
                                        // Not (yet) supported
                                        break;
                                }
                                // Replaces sbHTML with the converter's own builder; an empty
                                // sbText gives false.
                                bResult = ConvertTextToFastMenCmb(sbText, out sbHTML);
                            }
                            break;

                        case CacheFormat.D52_MENU_:
                        case CacheFormat.D52_SBKS_:
                            // Needs at least three underscore segments. For example,
                            // "ABCD_FOLDER_1X" gives option "CD" (the last two characters of the
                            // first segment), parent "FOLDER", and layout "1".
                            string[] sKeys = sKey.Split('_');
                            string sOption = string.Empty;
                            string sTreeLayout = string.Empty;
                            if (sKeys.Length >= 3)
                            {
                                sOption = sKeys[0].Substring(sKeys[0].Length - 2, 2);
                                sParentKey = sKeys[1];
                                sTreeLayout = sKeys[2].Substring(0, 1);
                                // A layout starting with "1" selects the first BooksXmlStyle shown
                                // here, and anything else RealTree.
                                Item.BooksXmlStyle iStyle = sTreeLayout.StartsWith("1") ? Item.BooksXmlStyle.GoogleTree : Item.BooksXmlStyle.RealTree;
                                GetBookAsXMLParameters oParms = new GetBookAsXMLParameters()
                                {
                                    XmlOutPutStyle = iStyle,
                                    OneLevel = true, // Level 1 sub books
                                    GetRights = true, // Retrieve rights of books
                                    GetMainBookAsRootBook = sKey.IndexOf("MainTreeE") >= 0,
                                    OnlyExclusiveDocumentFolderBooks = sKeys[2].EndsWith("X")
                                };
                                // The hierarchical sub-book switch on the shared Item object is
                                // set only for the D52_SBKS_ call and reset right after it.
                                m_App.Item.ShowHierarchicalSubBooks = cf == CacheFormat.D52_SBKS_;
                                m_App.Item.GetBooksAsXML(sParentKey, sUser, "R", ref sbHTML, sOption, oParms);
                                m_App.Item.ShowHierarchicalSubBooks = false;
                            }
                            // A first segment shorter than two characters or an empty third
                            // segment throws above. The row is then deleted through the catch,
                            // since bResult stays false.
                            if (sbHTML.Length > 0) bResult = true;
                            break;
                    }

                    // Find this key's dependency
                    if (sParentKey.Length > 0)
                    {
                        // When a parent key was found, the dependency is recomputed from it and
                        // replaces the stored value in both the cache Add and the UPDATE.
                        sDepends = m_App.Cache.CacheDepends(sParentKey);
                    }
                }
                catch (System.Exception exKey)
                {
                    // A generation error leaves bResult as it was. Usually that is false, so the
                    // row is deleted; if CacheDepends throws after content was built, the content
                    // is stored with the old dependency.
                    Trace.WriteLine(exKey);
                }

                if (bResult)
                {
                    // Only a successful Add turns the row back into a normal entry; a failed Add
                    // leaves it flagged so the next pass retries it.
                    if (m_App.Cache.Add(sbHTML.ToString(), sCacheKey, sDepends, sUser, null))
                    {
                        // Update cache entry to be a normal record
                        string sSql = "UPDATE DECOSCACHE SET CACHE_OUTDATED=NULL, " +
                            "CACHE_DEPENDS=" + m_App.DataConn.SqlEncode(sDepends) + ", " +
                            "CACHE_DATE=" + m_App.DataConn.DateToSql(System.DateTime.Now, true) + 
                            " WHERE USER_KEY=" + m_App.DataConn.SqlEncode(sUser) + " " +
                            "AND CACHE_VARIABLE=" + m_App.DataConn.SqlEncode(sCacheKey);
                        m_App.DataConn.SqlExec(sSql);
                        // Counted only when the row was actually rewritten.
                        iUpdated++;
                    }

                    // With profiling on, the stored value is read back and compared with what was
                    // built, and any difference is traced.
                    if (m_App.Config.IsProfiling)
                    {
                        string sGetCache = m_App.Cache.Get(sCacheKey, sUser);
                        string sHtmlBuilder = sbHTML.ToString();
                        if (string.Compare(sHtmlBuilder, sGetCache) != 0)
                            Trace.WriteLine (string.Format("Failed to update cache; expected {0} got {1}", sHtmlBuilder, sGetCache));
                    }
                }
                else
                {
                    // Delete from cache
                    string sSql = "DELETE FROM DECOSCACHE WHERE USER_KEY=" + m_App.DataConn.SqlEncode(sUser) + " " +
                        "AND CACHE_VARIABLE=" + m_App.DataConn.SqlEncode(sCacheKey);
                    // Reached for every row without content, including unsupported formats and
                    // failed generation.
                    m_App.DataConn.SqlExec(sSql);
                    iDeleted++;
                }
            }
            catch (Exception exRecord)
            {
                Trace.WriteLine(exRecord);
            }
        }

        /// <summary>
        /// Turns report or book lines into OPTION elements. CR-LF becomes '|' and the text is split
        /// on '\n' and '|', so each line gives five fields in order: depth, key, type, title,
        /// rights. For "2|K1|FOLDER|Title|R", field 1 is reached with depth 2, giving VALUE='K1'
        /// and the text "····Title".
        /// </summary>
        private bool ConvertTextToFastMenCmb(StringBuilder sbText, out StringBuilder sb)
        {
            bool bResult = false;
            sb = new StringBuilder();
            if (sbText.Length > 0)
            {
                try
                {
                    // capture this string otherwise it gets lost
                    string start_string = sbText.ToString().Trim().Replace("\r\n", "|");

                    // Splitting on both separators handles lines ending in either "\r\n" or "\n".
                    string[] arrstring = start_string.Split('\n', '|');

                    // form the right option values
                    for (int i = 0; i <= arrstring.Length; i++)
                    {
                        if (i % 5 == 1)
                        {
                            // Reads the depth from the field before the key; a non-numeric value
                            // throws and the method returns false.
                            int iMacro = Convert.ToInt32(arrstring[i - 1]);
                            string sIndent = "";
                            if (iMacro > 0)
                            {
                                for (; iMacro > 0; iMacro--)
                                {
                                    sIndent += "··";
                                }
                            }
                            // Key and title are HTML-encoded; the indent is added unencoded before
                            // the title.
                            sb.Append("<OPTION VALUE='" + WebUtility.HtmlEncode(arrstring[i]) + "'>" + sIndent + WebUtility.HtmlEncode(arrstring[i + 2]) + "</OPTION>\r\n");
                        }
                    }
                    sb.Append("</SELECT>");
                    bResult = true;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                    bResult = false;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Builds a Tree XML element from lines of the form "0|key|type|title|rights". Only lines
        /// starting with "0|" and splitting into exactly five parts with a non-empty key become
        /// TreeNode elements. Returns true only when at least one node was written.
        /// </summary>
        private bool ConvertTextToWebMenu(string sParentKey, string sRelItemType, CacheFormat cf, ref StringBuilder sbText, ref StringBuilder sb)
        {
            int iNodeCount = 0;
            string sLine, sLineNext;
            string sFormName;
            string sXMLSrc;
            string sModResult = string.Empty;
            try
            {
                // FASTMENU_ links carry a form name and NOTABS in both the node source and the
                // Href.
                if (cf == CacheFormat.FASTMENU_)
                {
                    // Apply new ModResult-parameter style which also cache-enabled
                    switch (sParentKey.ToUpper())
                    {
                        case "RPTGLOBAL":
                            sFormName = "ApplicationRptGlobalForm";
                            break;
                        case "RPTPERSONAL":
                            sFormName = "ApplicationRptPersonalForm";
                            break;
                        default:
                            // The form name is built from the item type: "FOLDER" gives
                            // "Application" + "F" + "ol" + "Form", "ApplicationFolForm". A type
                            // shorter than three characters throws, which makes the method return
                            // false.
                            sFormName = "Application" + sRelItemType[0].ToString() + sRelItemType.Substring(1, 2).ToLower() + "Form";
                            break;
                    }
                    sModResult = "FORMNAME=" + sFormName + "&amp;NOTABS=1&amp;";
                }

                // The attribute is left open; the parent or node key and the closing quote are
                // appended where it is used.
                sXMLSrc = "NodeXmlSrc=\"menuxml.asp?" + sModResult + "WEBCLS=MENU&amp;NOINITCODE=1&amp;PARENTKEY=";
                sb.Append("<Tree TreeId=\"DornenoMenu\" " + sXMLSrc + sParentKey + "\">");

                StringReader sr = new StringReader(sbText.ToString());
                sLine = sr.ReadLine();
                while (sLine != null)
                {
                    // One line of lookahead decides whether the current node gets a node source.
                    sLineNext = sr.ReadLine();
                    if (sLine.StartsWith("0|"))
                    {
                        string[] lineParts = sLine.Split('|');
                        if (lineParts.Length == 5)
                        {
                            string sModParent = lineParts[1], sModType = lineParts[2], sModText = lineParts[3], sIcon = "closedfold";
                            if (sModParent.Length > 0)
                            {
                                // True when the next line sorts after "1|", for example one
                                // starting with "1|" plus more text or with "2|". A following "0|"
                                // line or the end of input (null) gives false.
                                bool bNextIsSibling = (string.Compare(sLineNext, "1|") > 0);
                                switch (sModType)
                                {
                                    case "ADDRESS":
                                    case "DOCUMENT":
                                    case "FOLDER":
                                    case "TABLECON":
                                    case "USRINFO":
                                    case "ACTIVITY":
                                    case "REPORT":
                                    case "CONTACT":
                                    case "LBCATALOG":
                                        // Known item types map to "b_" plus the lower-cased type;
                                        // anything else keeps "closedfold".
                                        sIcon = "b_" + sModType.ToLower();
                                        break;
                                    case "WORKFLOWREPORT":
                                        sIcon = "b_report";
                                        break;
                                    default:
                                        break;
                                }

                                string sModParentEncoded = DornenoGlobal.XmlEncode(sModParent);
                                sLine = "<TreeNode NodeId=\"" + sModParentEncoded + "\" Title=\"" + DornenoGlobal.XmlEncode(sModText) + "\" NodeImgSrc=\"Media/" + sIcon + ".gif\" ";
                                if (bNextIsSibling)
                                    sLine = sLine + sXMLSrc + sModParentEncoded + "\" ";
                                if (cf == CacheFormat.FASTMENU_)
                                {
                                    // FASTMENU_ nodes store the form parameters, key and title in
                                    // Href, split by '|', with no line break.
                                    sLine = sLine + " Target=\"GetAspTop(top).menubody\" Href=\"" + sModResult + "|" + sModParentEncoded + "|" + DornenoGlobal.XmlEncode(sModText) + "\"/>";
                                }
                                else
                                {
                                    // Other menus link to the list body for this node key and
                                    // child type, ending each node with CR-LF.
                                    sLine += "Target=\"listbody\" Href=\"body.asp?webcls=LIST&amp;RefreshForm=1&amp;PARENTKEY=" + sModParentEncoded +
                                            "&amp;CHILDTYPE=" + sRelItemType + "&amp;RESETFILTER=1&amp;ADVSEARCH=0&amp;Browse=1\"/>\r\n";
                                }

                                sb.Append(sLine);
                                iNodeCount++;
                            }
                        }
                    }

                    sLine = sLineNext;
                }
                sr.Close();
                sb.Append("</Tree>");
            }
            catch
            {
                // Any exception zeroes the count, so the caller deletes the row and ignores the
                // partial output.
                iNodeCount = 0;
            }
            return iNodeCount > 0;
        }

        /// <summary>
        /// Cuts the key at the last separator and returns the part after it. For example, "A-B-C"
        /// with '-' returns "C" and leaves "A-B". A key without the separator returns "" and is
        /// left unchanged. A trailing separator, as in "A-", returns "" and leaves "A".
        /// </summary>
        private string GetLastToken(ref string sCacheKey, char cSeparator)
        {
            string sToken = string.Empty;
            int iSeparator = sCacheKey.LastIndexOf(cSeparator);
            if (iSeparator >= 0)
            {
                if (iSeparator < sCacheKey.Length) sToken = sCacheKey.Substring(iSeparator + 1);
                sCacheKey = sCacheKey.Substring(0, iSeparator);
            }
            return sToken;
        }

        private CacheFormat GetCacheFormat(ref string sCacheVariable)
        {
            // Walks the enum values from 0 up to NOTSUPPORTED, excluded, in declaration order.
            for (int i = 0; i < Convert.ToInt32(CacheFormat.NOTSUPPORTED); i++)
            {
                string sFormat = ((CacheFormat)(i)).ToString();
                // The key must be longer than the prefix, so a bare "ML_" is not supported.
                if (sFormat.Length > 0 && sCacheVariable.StartsWith(sFormat) && sCacheVariable.Length > sFormat.Length)
                {
                    // Removes the prefix from the caller's key; for "ML_FOLDER--NL-0" this returns
                    // ML_ and leaves "FOLDER--NL-0".
                    sCacheVariable = sCacheVariable.Substring(sFormat.Length);
                    return (CacheFormat)(i);
                }
            }
            return CacheFormat.NOTSUPPORTED;
        }

        /// <summary>
        /// Overload used by FASTMENCMB_; passing NONE gives "." types and "\n" line ends.
        /// </summary>
        private void GetReportsAsText(bool bPersonal, string sUserName, ref StringBuilder sbText)
        {
            GetReportsAsText(bPersonal, sUserName, ref sbText, CacheFormat.NONE);
        }

        /// <summary>
        /// Appends one line per visible report as "0|key|type|title|rights"; the leading 0 is the
        /// depth field both converters read. Personal reports are filtered by TEXT2 equal to the
        /// user and always get "CADR". Global reports get rights letters in the order C, A, D, R
        /// from the item's rights, and reports with none are left out.
        /// </summary>
        private void GetReportsAsText(bool bPersonal, string sUserName, ref StringBuilder sbText, CacheFormat cf)
        {
            try
            {
                GaltaNiaContainer rptContainer = null;
                string[] arrReports = null;
                if (bPersonal)
                {
                    rptContainer = new GaltaNiaContainer("RPTPERSONAL", m_App);
                    // The user name is SQL-encoded before going into the filter.
                    arrReports = rptContainer.GetRelItemKeys("REPORT", "BREPORT", true, "I.TEXT2=" + m_App.DataConn.SqlEncode(sUserName));
                }
                else
                {
                    rptContainer = new GaltaNiaContainer("RPTGLOBAL", m_App);
                    arrReports = rptContainer.GetRelItemKeys("REPORT", "BREPORT", true);
                }
                if (arrReports != null)
                {
                    // Change user context to the required user
                    if (string.Compare(m_App.User.UserName, sUserName, true) != 0)
                        m_App.User = new DornenoUser(m_App, sUserName.ToUpper());

                    GaltaNiaGeneral reportItem = new GaltaNiaGeneral();
                    reportItem.Application = this.m_App;

                    foreach (string sReportKey in arrReports)
                    {
                        // One item object is reused, and its key is set for each report before its
                        // rights and data row are read.
                        reportItem.ItemKey = sReportKey;
                        string sViewRight = string.Empty;
                        if (bPersonal)
                        {
                            sViewRight = "CADR";
                        }
                        else
                        {
                            if (reportItem.Rights.MayEdit)
                                sViewRight += "C";
                            if (reportItem.Rights.MayAdd)
                                sViewRight += "A";
                            if (reportItem.Rights.MayDelete)
                                sViewRight += "D";
                            if (reportItem.Rights.MayView)
                                sViewRight += "R";
                        }
                        if (sViewRight.Length > 0)
                        {
                            // The NONE format writes "." as the type and ends lines with "\n";
                            // other formats write the item type and "\r\n".
                            if (cf == CacheFormat.NONE)
                            {
                                sbText.Append("0|" + sReportKey + "|.|" + DornenoGlobal.ConvertNullAndTrim(reportItem.ItemDataRow["TEXT1"]) + "|" + sViewRight + "\n");
                            }
                            else
                            {
                                sbText.Append("0|" + sReportKey + "|" + reportItem.ItemType2 + "|" + DornenoGlobal.ConvertNullAndTrim(reportItem.ItemDataRow["TEXT1"]) + "|" + sViewRight + "\r\n");
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any failure is traced; the lines appended so far remain in sbText.
                Trace.Write(ex);
            }
        }
    }
}
