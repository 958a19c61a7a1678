/*
 * Drives the service class through reflection: it is loaded by assembly-qualified name, optionally
 * given the test's App in its private m_App, and its non-public methods are invoked by name. Each
 * test seeds ITEM, USER_VAR and DECOSCACHE rows under a user key of its own, then either starts
 * and stops the whole service while polling the database or calls one of its methods once. It then
 * reads back the rows that are no longer marked outdated. The last test switches the
 * KEEPOUTDATEDCACHE setting and puts it back at the end.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;
using Xunit;

namespace Backend.Tests.AlbeNo
{
    // 013's cache update service on the test database: rows of DECOSCACHE per (unique) user.
    public class CacheUpdateServiceTests
    {
        // the service's own methods (ServiceBase needs no reference here)
        private class Service
        {
            /// <summary>
            /// With throwOnError true, a missing AlbeNo assembly or type fails every test at once
            /// with TypeLoadException or FileNotFoundException instead of a null type.
            /// </summary>
            private static readonly Type s_Type = Type.GetType("AlbeNo.AlbeNo, AlbeNo", true);
            private readonly object m_Svc = Activator.CreateInstance(s_Type);
            /// <summary>
            /// Without an App the service keeps whatever m_App its own constructor set; RunService
            /// uses that form, so the started service reads its configuration by itself.
            /// </summary>
            public Service(App app = null) { if (app != null) s_Type.GetField("m_App", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(m_Svc, app); }
            /// <summary>
            /// GetMethod looks only at non-public instance methods; an exception thrown inside the
            /// method reaches the test wrapped in TargetInvocationException.
            /// </summary>
            public void Call(string method, params object[] args) => s_Type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m_Svc, args);
            /// <summary>
            /// The string array is wrapped in an object array so that it is passed as OnStart's
            /// single argument and not spread over the params array.
            /// </summary>
            public void Start() => Call("OnStart", new object[] { new string[0] });
            public void Stop() => Call("OnStop");
        }

        private readonly App m_App = new App(App.GetDornenoAdminIniPath());
        /// <summary>
        /// "ALB" plus 12 upper-cased characters of a fresh UID gives a 15-character user key; xUnit
        /// builds a new instance for each test, so no two tests share DECOSCACHE rows.
        /// </summary>
        private readonly string m_sUser = "ALB" + DornenoGlobal.DornenoGetUID().Substring(0, 12).ToUpperInvariant();

        /// <summary>
        /// NewItem makes a plain CONTAINER; the SQL then sets ITEMTYPE_KEY2 and TEXT1 so the item
        /// counts as a book of the given type and name.
        /// </summary>
        private string Book(string parent, string type, string name)
        {
            OGaltaNiaContainer book = new OGaltaNiaContainer { Application = m_App };
            Assert.True(book.NewItem(parent, "CONTAINER"));
            ParamSql.Exec(m_App, "UPDATE ITEM SET ITEMTYPE_KEY2 = @p0, TEXT1 = @p1 WHERE ITEM_KEY = @p2", type, name, book.ItemKey);
            return book.ItemKey;
        }

        /// <summary>
        /// Each key gets the value 'old' and a CACHE_OUTDATED stamp, which is what the service
        /// looks for when it rebuilds or deletes rows.
        /// </summary>
        private void Outdated(string user, params string[] keys)
        {
            foreach (string key in keys)
                ParamSql.Exec(m_App, "INSERT INTO DECOSCACHE (USER_KEY, CACHE_VARIABLE, CACHE_VALUE, CACHE_OUTDATED) VALUES (@p0, @p1, 'old', NOW())", user, key);
        }

        /// <summary>
        /// Only rows whose CACHE_OUTDATED is null are read, so a key still holding its seeded 'old'
        /// row gives no value until it has been rebuilt.
        /// </summary>
        private string Value(string key) => ParamSql.First(m_App, "SELECT CACHE_VALUE FROM DECOSCACHE WHERE CACHE_OUTDATED IS NULL AND USER_KEY = @p0 AND CACHE_VARIABLE = @p1", m_sUser, key);
        private string Count(string where) => ParamSql.First(m_App, "SELECT COUNT(*) FROM DECOSCACHE WHERE USER_KEY = @p0 AND " + where, m_sUser);

        /// <summary>
        /// Polls every 300 ms for at most 30 seconds and then stops the service either way; a
        /// condition that never held shows up only in the assertions that follow.
        /// </summary>
        private void RunService(Func<bool> done)
        {
            Service svc = new Service();
            svc.Start();
            Stopwatch sw = Stopwatch.StartNew();
            while (!done() && sw.Elapsed.TotalSeconds < 30)
                Thread.Sleep(300);
            svc.Stop();
        }

        [Fact] // J07
        public void ServiceRebuildsOutdatedRows()
        {
            string book = Book("FOLDER", "FOLDER", "Cases " + m_sUser);
            GaltaNiaGeneral report = new GaltaNiaGeneral { Application = m_App };
            Assert.True(report.NewItem("", "REPORT"));
            Assert.True(report.LinkItemByKey("RPTGLOBAL", "BREPORT", true, "RPTGLOBAL"));
            ParamSql.Exec(m_App, "UPDATE ITEM SET TEXT1 = 'Totals' WHERE ITEM_KEY = @p0", report.ItemKey);
            // BOGUS_KEY is seeded beside four rebuildable keys to check that the service deletes
            // what it cannot rebuild.
            Outdated(m_sUser, "ML_FOLDER--NL-0", "MENU_AB_FOLDER", "MENU_AB_RPTGLOBAL", "FASTMENU_AB_FOLDER", "BOGUS_KEY");

            // Done when none of the user's rows is outdated any more, whether rebuilt or deleted.
            RunService(() => Count("CACHE_OUTDATED IS NOT NULL") == "0");

            Assert.Contains("0|" + book + "|FOLDER|Cases " + m_sUser + "|CADR", Value("ML_FOLDER--NL-0"));
            Assert.Contains("NodeId=\"" + book + "\"", Value("MENU_AB_FOLDER"));
            Assert.Contains("NodeId=\"" + report.ItemKey + "\" Title=\"Totals\"", Value("MENU_AB_RPTGLOBAL"));
            XElement fast = XElement.Parse(Value("FASTMENU_AB_FOLDER"));   // well-formed XML
            Assert.Contains("NOTABS=1&WEBCLS=MENU&", (string)fast.Attribute("NodeXmlSrc"));
            // The rebuilt folder list records 'BOOK-FOLDER' in CACHE_DEPENDS, the form that the
            // next test counts with LIKE 'BOOK-%'.
            Assert.Equal("1", Count("CACHE_VARIABLE = 'ML_FOLDER--NL-0' AND CACHE_DEPENDS = 'BOOK-FOLDER'"));
            Assert.Equal("0", Count("CACHE_VARIABLE = 'BOGUS_KEY'")); // not rebuildable: deleted
        }

        [Fact] // J08
        public void ServicePreCachesBookListsOfAUser()
        {
            string book = Book("FOLDER", "FOLDER", "Pre " + m_sUser);
            // LANGUAGE EN is the reason the pre-cached keys below carry '--EN-'.
            ParamSql.Exec(m_App, "INSERT INTO USER_VAR (USER_KEY, SESSION_VARIABLE, SESSION_VALUE) VALUES (@p0, 'LANGUAGE', 'EN')", m_sUser);

            // Three rows: the FOLDER, DOCUMENT and ADDRESS book lists checked below.
            RunService(() => Count("CACHE_DEPENDS LIKE 'BOOK-%'") == "3");

            Assert.Contains("0|" + book + "|FOLDER|Pre " + m_sUser + "|CADR", Value("ML_FOLDER--EN-0"));
            Assert.Equal("2", Count("CACHE_VARIABLE IN ('ML_DOCUMENT--EN-0', 'ML_ADDRESS--EN-0')"));
        }

        [Fact]
        public void PreCacheSkipsUsersWithThreeBookRows()
        {
            string full = m_sUser + "F";
            // Both users get a LANGUAGE row; the second, key ending in F, already holds three
            // BOOK- rows, the user under test only one.
            ParamSql.Exec(m_App, "INSERT INTO USER_VAR (USER_KEY, SESSION_VARIABLE, SESSION_VALUE) VALUES (@p0, 'LANGUAGE', 'NL'), (@p1, 'LANGUAGE', 'NL')", m_sUser, full);
            foreach (string key in new[] { "A", "B", "C" })
                m_App.Cache.Add("x", key, "BOOK-" + key, full, null);
            m_App.Cache.Add("x", "A", "BOOK-A", m_sUser, null);

            new Service(m_App).Call("PreCache");

            // The user with three rows keeps exactly its three, so the service skipped it.
            Assert.Equal("4", Count("1 = 1")); // one of its own + the three lists
            Assert.Equal("3", ParamSql.First(m_App, "SELECT COUNT(*) FROM DECOSCACHE WHERE USER_KEY = @p0", full));
        }

        [Fact]
        public void PrefixesBuildTheirShapesWithinTheUsersRights()
        {
            // closed gets an ITEMRIGHT row for another user only; open holds sub as a DOCUMENT
            // book below it.
            string open = Book("FOLDER", "FOLDER", "Open"), sub = Book(open, "DOCUMENT", "Sub"), closed = Book("FOLDER", "FOLDER", "Closed");
            ParamSql.Exec(m_App, "INSERT INTO ITEMRIGHT (ITEM_KEY, USER_KEY, RIGHTS) VALUES (@p0, 'SOMEONE', 'CADR')", closed);
            // One key per shape: the user's own XML menu, another user's menu, the option list and
            // the D52 list of books under open.
            Outdated(m_sUser, "DDXMLMENU_FOLDER_" + m_sUser + "_R", "DDXMLMENU_FOLDER_OTHER_R", "FASTMENCMB_FOLDER-1", "D52_SBKS_AB12_" + open + "_1X");

            new Service(m_App).Call("ProcessOutdatedCacheEntries");

            string xml = Value("DDXMLMENU_FOLDER_" + m_sUser + "_R");
            Assert.Contains("<Book Key=\"" + open + "\" Type=\"FOLDER\" Name=\"Open\" Rights=\"CADR\"><Book Key=\"" + sub + "\"", xml);
            Assert.DoesNotContain(closed, xml); // no rights on it
            Assert.Equal("0", Count("CACHE_VARIABLE = 'DDXMLMENU_FOLDER_OTHER_R'")); // another user's key: deleted
            // The two middle dots before "Sub" mark its depth below open in the option list.
            Assert.Contains("<OPTION VALUE='" + sub + "'>··Sub</OPTION>", Value("FASTMENCMB_FOLDER-1"));
            Assert.StartsWith("<Books Parent=\"" + open + "\" Option=\"12\"><Book Key=\"" + sub + "\" Type=\"DOCUMENT\" Name=\"Sub\" Rights=\"CADR\" Parent=\"" + open + "\" Level=\"0\"/>", Value("D52_SBKS_AB12_" + open + "_1X"));
        }

        [Fact]
        public void FirstRunUpgradeRunsOnce()
        {
            // With the row gone, a freshly built App reads KeepOutdatedCache as false, which the
            // assert below checks before the first call.
            m_App.DataConn.SqlExec("DELETE FROM GLOBAL_VAR WHERE SESSION_VARIABLE = 'KEEPOUTDATEDCACHE'");
            App app = new App(App.GetDornenoAdminIniPath());
            Service svc = new Service(app);
            Assert.False(app.Config.KeepOutdatedCache);

            svc.Call("ActivateCacheUpdateService");
            Assert.True(app.Config.KeepOutdatedCache);
            Assert.Equal("1", m_App.DataConn.SqlFirstString("SELECT SESSION_VALUE FROM GLOBAL_VAR WHERE SESSION_VARIABLE = 'KEEPOUTDATEDCACHE'"));

            // The second call on the same instance leaves the deleted row absent, so the upgrade
            // does not repeat; SqlFirstString gives "" when no row matches.
            m_App.DataConn.SqlExec("DELETE FROM GLOBAL_VAR WHERE SESSION_VARIABLE = 'KEEPOUTDATEDCACHE'");
            svc.Call("ActivateCacheUpdateService");
            Assert.Equal("", m_App.DataConn.SqlFirstString("SELECT SESSION_VALUE FROM GLOBAL_VAR WHERE SESSION_VARIABLE = 'KEEPOUTDATEDCACHE'"));
            // The row is put back so the other tests keep running with outdated rows kept.
            m_App.DataConn.SqlExec("INSERT INTO GLOBAL_VAR (SESSION_VARIABLE, SESSION_VALUE) VALUES ('KEEPOUTDATEDCACHE', '1')");
        }
    }
}
