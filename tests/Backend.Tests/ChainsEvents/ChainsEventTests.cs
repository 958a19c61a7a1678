/*
 * Checks that the event plug-in, enabled through the PLUGINS setting, stores one CHAINSITEMEVENT
 * row when a folder in a shared book is committed, and how these rows are listed and deleted.
 * NewApp stores the setting and then builds the App that is used, so the plug-in is loaded. Book
 * makes a committed container with the shared flag set or cleared. Rows counts a key's rows
 * directly in the table, while Queued lists only what GetItemEvents returns.
 */
using System;
using System.Data;
using System.Linq;
using Backend.Tests.GaltaNias;
using Dorneno.Chains.Events;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNias;
using Xunit;

namespace Backend.Tests.ChainsEvents
{
    // 002's event plug-in, loaded by the App from the setting PLUGINS, on the test database.
    public class ChainsEventTests
    {
        private static App NewApp()
        {
            App app = ItemModelTests.NewApp();
            // This App only writes the setting; the App that is returned is built afterwards.
            app.DataConn.SqlExec("REPLACE INTO GLOBAL_VAR (SESSION_VARIABLE, SESSION_VALUE) VALUES ('PLUGINS', 'Dorneno.Chains.Events.EventPlugin, Dorneno.Chains.Events')");
            return new App(App.GetDornenoAdminIniPath());
        }

        private static OGaltaNiaContainer Book(App app, bool shared)
        {
            OGaltaNiaContainer book = ItemModelTests.New<OGaltaNiaContainer>(app, "CONTAINERMENU", "CONTAINER");
            // ZTC_SHAREDCASETYPE "1" or "0" decides whether folders in the book raise events.
            book.ItemDataRow["ZTC_SHAREDCASETYPE"] = shared ? "1" : "0";
            Assert.True(book.Commit());
            return book;
        }

        private static int Rows(App app, string itemKey)
        {
            // COUNT(*) comes back as an object; ConvertNullToInt32 turns it into an int.
            return DornenoGlobal.ConvertNullToInt32(ParamSql.First(app, "SELECT COUNT(*) FROM CHAINSITEMEVENT WHERE ITEM_KEY = @p0", itemKey));
        }

        private static string[] Queued(App app)
        {
            return new ChainsItemEvent(app).GetItemEvents().Rows.Cast<DataRow>().Select(r => Convert.ToString(r["ITEM_KEY"])).ToArray();
        }

        [Fact] // J39
        public void FolderChangeIsQueuedOnceAndDeleted()
        {
            App app = NewApp();
            OGaltaNiaFolder folder = ItemModelTests.New<OGaltaNiaFolder>(app, Book(app, true).ItemKey, "FOLDER");
            folder.ItemDataRow["TITLE"] = "Case 1";
            Assert.True(folder.Commit());
            Assert.Equal(1, Rows(app, folder.ItemKey));
            // A row that was just written is not yet returned by GetItemEvents.
            Assert.DoesNotContain(folder.ItemKey, Queued(app));

            // Backdating the event by one minute makes it appear in GetItemEvents.
            ParamSql.Exec(app, "UPDATE CHAINSITEMEVENT SET EVENT_TIMESTAMP = @p0 WHERE ITEM_KEY = @p1", DornenoGlobal.TimestampString(DateTime.Now.AddMinutes(-1)), folder.ItemKey);
            DataRow row = new ChainsItemEvent(app).GetItemEvents().Rows.Cast<DataRow>().Single(r => Convert.ToString(r["ITEM_KEY"]) == folder.ItemKey);
            Assert.Equal("FOLDER", row["ITEMTYPE_KEY"]);
            // The row is deleted through its ITEMEVENT_KEY.
            Assert.True(new ChainsItemEvent(app, Convert.ToString(row["ITEMEVENT_KEY"])).Delete());
            Assert.Equal(0, Rows(app, folder.ItemKey));

            // A commit with this TEXT9 value stores no event.
            folder.ItemDataRow["TEXT9"] = "DONOTPROCESSEMPTYCHAINUPDATE";
            Assert.True(folder.Commit());
            Assert.Equal(0, Rows(app, folder.ItemKey));
        }

        [Fact]
        public void NothingIsQueuedForAnUnsharedBookOrWithoutPlugins()
        {
            App app = NewApp();
            OGaltaNiaFolder folder = ItemModelTests.New<OGaltaNiaFolder>(app, Book(app, false).ItemKey, "FOLDER");
            Assert.Equal(0, Rows(app, folder.ItemKey));

            // InitializationFlags is static and applies to every App built later, so the finally
            // block restores Default for the other tests.
            App.InitializationFlags = App.InitFlags.SuppressPlugins;
            try
            {
                App bare = new App(App.GetDornenoAdminIniPath());
                OGaltaNiaFolder other = ItemModelTests.New<OGaltaNiaFolder>(bare, Book(bare, true).ItemKey, "FOLDER");
                Assert.Equal(0, Rows(bare, other.ItemKey));
            }
            finally
            {
                App.InitializationFlags = App.InitFlags.Default;
            }
        }
    }
}
