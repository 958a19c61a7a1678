/*
 * Tests the item model on the shared test database. Items are made with New under CONTAINERMENU,
 * and source files go to a temp folder for each instance, which Dispose deletes. NewApp, which
 * SignedTests also uses, points DOCROOT at a temp docroot and rebuilds the App when it had to
 * change it. The tests cover storing, moving and deleting a file, refusal of bad files, the kind
 * chosen by GetIGaltaNiaFromKey, deleted items, links seen from both sides, and ItemEvent
 * notifications.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;
using Xunit;

namespace Backend.Tests.GaltaNias
{
    // The item model of the core (ITEM, ITEMREL) and 015's file items, on the test database of
    // .ci/services/mariadb.sh. Files go to the DOCROOT set below.
    public class ItemModelTests : IDisposable
    {
        /// <summary>
        /// Holds only the source files the tests write; stored copies go under DocRoot instead.
        /// </summary>
        private readonly string m_sDir = Path.Combine(Path.GetTempPath(), "dorneno-upload-" + Guid.NewGuid().ToString("N"));

        public ItemModelTests()
        {
            Directory.CreateDirectory(m_sDir);
        }

        public void Dispose()
        {
            Directory.Delete(m_sDir, true);
        }

        /// <summary>
        /// After DOCROOT is written, a second App is built so its Config holds the new value. When
        /// DOCROOT already matches, the first App is returned as is.
        /// </summary>
        internal static App NewApp()
        {
            App app = new App(App.GetDornenoAdminIniPath());
            string docRoot = Path.Combine(Path.GetTempPath(), "dorneno-docroot");
            if (app.Config.DocRoot != docRoot)
            {
                ParamSql.Exec(app, "REPLACE INTO GLOBAL_VAR (SESSION_VARIABLE, SESSION_VALUE) VALUES ('DOCROOT', @p0)", docRoot);
                app = new App(App.GetDornenoAdminIniPath());
            }
            return app;
        }

        /// <summary>
        /// Asserts that NewItem succeeded, so a failed create stops the test at that step instead
        /// of at a later use of the item.
        /// </summary>
        internal static T New<T>(App app, string parentKey, string type) where T : OGaltaNia, new()
        {
            T item = new T { Application = app };
            Assert.True(item.NewItem(parentKey, type));
            return item;
        }

        /// <summary>
        /// This helper is named File, so the tests below write System.IO.File in full.
        /// </summary>
        private string File(string name, string content)
        {
            string path = Path.Combine(m_sDir, name);
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        [Fact] // J47
        public void FileIsStoredLinkedMovedAndDeleted()
        {
            App app = NewApp();
            OGaltaNiaDocument doc1 = New<OGaltaNiaDocument>(app, New<OGaltaNiaContainer>(app, "CONTAINERMENU", "CONTAINER").ItemKey, "DOCUMENT");
            OGaltaNiaDocument doc2 = New<OGaltaNiaDocument>(app, New<OGaltaNiaContainer>(app, "CONTAINERMENU", "CONTAINER").ItemKey, "DOCUMENT");

            OGaltaNiaBlob blob = new OGaltaNiaBlob { Application = app };
            Assert.True(blob.NewItem(doc1.ItemKey, "BLOB", "", File("report.txt", "quarterly")));
            Assert.StartsWith(app.Config.DocRoot, blob.FileName);
            Assert.Equal("quarterly", System.IO.File.ReadAllText(blob.FileName));
            Assert.Equal(new[] { blob.ItemKey }, doc1.GetRelItemKeys("BLOB", "DOCUMENTBLOB", true));
            // 9 is the byte length of "quarterly": the document's size macro already counts the
            // new file.
            Assert.Equal("9", app.Item.QueryField("ITEM_DATA_SIZE", doc1.ItemKey)); // parent macros

            // Moving the item to doc2 moves its stored file too: the old path is gone and FileName
            // names a file that exists.
            string before = blob.FileName;
            bool renumber = false;
            Assert.True(blob.MoveItem(doc2.ItemKey, "DOCUMENT", "BLOB", ref renumber));
            Assert.False(System.IO.File.Exists(before));
            Assert.True(System.IO.File.Exists(blob.FileName));
            Assert.Equal(doc2.ItemKey, app.Item.GetItemParent(blob.ItemKey));
            Assert.Empty(doc1.GetRelItemKeys("BLOB", "", true));

            // After the delete the factory still returns an object, but with a null row, and
            // exactly one Unlink audit row names the blob.
            blob.DeleteItem(DornenoGlobal.TimestampString());
            Assert.Null(GaltaNia.GetIGaltaNiaFromKey(blob.ItemKey, app).ItemDataRow);
            Assert.Empty(doc2.GetRelItemKeys("BLOB", "", true));
            Assert.Equal("1", ParamSql.First(app, "SELECT COUNT(*) FROM AUDIT WHERE AUDIT_DETAILS LIKE @p0", "Unlink BLOB " + blob.ItemKey + "%"));

            // a file of the same name is in the target book already: the move fails, the row keeps its own file
            OGaltaNiaBlob other = new OGaltaNiaBlob { Application = app };
            Assert.True(other.NewItem(doc2.ItemKey, "BLOB", "", File("report.txt", "monthly")));
            OGaltaNiaBlob namesake = new OGaltaNiaBlob { Application = app };
            // namesake has the same source name as other, which already sits under doc2, so its
            // move there has to fail.
            Assert.True(namesake.NewItem(doc1.ItemKey, "BLOB", "", File("report.txt", "annual")));
            Assert.False(namesake.MoveItem(doc2.ItemKey, "DOCUMENT", "BLOB", ref renumber));
            // A fresh object with the same key reads the row again, showing that the failed move
            // left its stored file and content in place.
            Assert.Equal("annual", System.IO.File.ReadAllText(new OGaltaNiaBlob { Application = app, ItemKey = namesake.ItemKey }.FileName));
            Assert.Equal("monthly", System.IO.File.ReadAllText(other.FileName));
        }

        [Fact]
        public void EmptyFileAndDisallowedTypeAreRefused()
        {
            App app = NewApp();
            OGaltaNiaDocument doc = New<OGaltaNiaDocument>(app, "", "DOCUMENT");
            // Each case is a file name, its content and the expected BlobError: an empty file, an
            // .exe, and a name with no extension.
            var cases = new[] { Tuple.Create("empty.txt", "", BlobError.EMPTY_FILE), Tuple.Create("setup.exe", "MZ", BlobError.DISALLOWED_FILE_TYPE), Tuple.Create("README", "x", BlobError.NO_FILE_EXTENSION) };
            foreach (var c in cases)
            {
                OGaltaNiaBlob blob = new OGaltaNiaBlob { Application = app };
                Assert.False(blob.NewItem(doc.ItemKey, "BLOB", "", File(c.Item1, c.Item2)));
                Assert.Equal(c.Item3, blob.Error);
                // ErrorMessage is the LoadString text of the resource key that matches the error.
                Assert.Equal(app.LoadString(c.Item3 == BlobError.EMPTY_FILE ? "EMPTYFILESELECTEDERROR" : c.Item3 == BlobError.DISALLOWED_FILE_TYPE ? "DISALLOWED_FILE" : "NOFILEEXTENSIONERROR"), blob.ErrorMessage);
            }
            // None of the refused files left an item row under the document.
            Assert.Equal("0", ParamSql.First(app, "SELECT COUNT(*) FROM ITEM WHERE IT_PARENT_KEY = @p0", doc.ItemKey));
        }

        [Fact]
        public void FactoryPicksTheKind()
        {
            App app = NewApp();
            OGaltaNiaContainer book = New<OGaltaNiaContainer>(app, "CONTAINERMENU", "CONTAINER");
            OGaltaNiaFolder folder = New<OGaltaNiaFolder>(app, book.ItemKey, "FOLDER");
            OGaltaNiaDocument doc = New<OGaltaNiaDocument>(app, folder.ItemKey, "DOCUMENT");
            OGaltaNiaBlob blob = New<OGaltaNiaBlob>(app, doc.ItemKey, "BLOB");
            // A type with no class of its own is handled by OGaltaNiaItem, constructed with that
            // type name.
            OGaltaNiaItem scan = new OGaltaNiaItem("SCAN") { Application = app };
            Assert.True(scan.NewItem(blob.ItemKey, "SCAN"));

            Assert.IsAssignableFrom<IGaltaNiaContainer>(GaltaNia.GetIGaltaNiaFromKey(book.ItemKey, app));
            Assert.IsAssignableFrom<IGaltaNiaFolder>(GaltaNia.GetIGaltaNiaFromKey(folder.ItemKey, app));
            Assert.IsAssignableFrom<IGaltaNiaDocument>(GaltaNia.GetIGaltaNiaFromKey(doc.ItemKey, app));
            Assert.IsType<OGaltaNiaBlob>(GaltaNia.GetIGaltaNiaFromKey(blob.ItemKey, app));
            IGaltaNia found = GaltaNia.GetIGaltaNiaFromKey(scan.ItemKey, app);
            Assert.IsType<OGaltaNiaItem>(found);
            Assert.Equal("SCAN", found.ItemType);
            // An unknown key still yields an object, with Exists false, so callers test Exists or
            // ItemDataRow rather than null.
            Assert.False(((OGaltaNia)GaltaNia.GetIGaltaNiaFromKey(DornenoGlobal.DornenoGetUID(), app)).Exists);   // no row: not null
        }

        [Fact]
        public void DeletedItemIsNotFound()
        {
            App app = NewApp();
            OGaltaNiaFolder folder = New<OGaltaNiaFolder>(app, New<OGaltaNiaContainer>(app, "CONTAINERMENU", "CONTAINER").ItemKey, "FOLDER");
            OGaltaNiaDocument doc = New<OGaltaNiaDocument>(app, folder.ItemKey, "DOCUMENT");
            doc.DeleteItem();

            // After DeleteItem, every lookup finds nothing; only AllowDeleted brings the row back,
            // with ITEM_DELETED filled in.
            Assert.Null(GaltaNia.GetIGaltaNiaFromKey(doc.ItemKey, app).ItemDataRow);
            Assert.Equal("", app.Item.GetItemType(doc.ItemKey));
            Assert.Null(new OGaltaNiaDocument { Application = app, ItemKey = doc.ItemKey }.ItemDataRow);
            Assert.Empty(folder.GetRelItemKeys("DOCUMENT", true, GaltaNia.ItemRelIncludeRecords.IRRFromRel));
            OGaltaNiaDocument deleted = new OGaltaNiaDocument { Application = app, ItemKey = doc.ItemKey, AllowDeleted = true };
            Assert.NotEqual(DBNull.Value, deleted.ItemDataRow["ITEM_DELETED"]);
        }

        [Fact]
        public void LinkShowsFromBothSides()
        {
            App app = NewApp();
            OGaltaNiaContainer book = New<OGaltaNiaContainer>(app, "CONTAINERMENU", "CONTAINER");
            OGaltaNiaFolder folder = New<OGaltaNiaFolder>(app, book.ItemKey, "FOLDER");
            OGaltaNiaDocument doc = New<OGaltaNiaDocument>(app, book.ItemKey, "DOCUMENT");
            Assert.Empty(doc.GetRelItemKeys("FOLDER", false, GaltaNia.ItemRelIncludeRecords.IRRFromRel));

            // Linking with relation FOLDERDOC1 is visible from both ends: the folder lists the
            // document under that relation, and the document finds the folder through IRRFromRel.
            Assert.True(doc.LinkItemByKey(folder.ItemKey, "FOLDERDOC1", true, "FOLDER"));
            Assert.Equal(new[] { doc.ItemKey }, folder.GetRelItemKeys("DOCUMENT", "FOLDERDOC1", true));
            Assert.Equal(new[] { folder.ItemKey }, doc.GetRelItemKeys("FOLDER", false, GaltaNia.ItemRelIncludeRecords.IRRFromRel));

            // Deleting the folder also removes the link seen from the document's side.
            folder.DeleteItem();
            Assert.Empty(doc.GetRelItemKeys("FOLDER", false, GaltaNia.ItemRelIncludeRecords.IRRFromRel));
        }

        [Fact]
        public void ChangesRaiseItemEvents()
        {
            App app = NewApp();
            List<string[]> events = new List<string[]>();
            // The ItemEvent data is a string array: [0] is the action, [3] the item type, [4] the
            // item key, and [5] the field values joined by U+0002, the first of them the parent
            // key.
            app.OnEvent += (name, data) => { if (name == "ItemEvent") events.Add((string[])data); };
            OGaltaNiaContainer book = New<OGaltaNiaContainer>(app, "CONTAINERMENU", "CONTAINER");
            OGaltaNiaFolder folder = New<OGaltaNiaFolder>(app, book.ItemKey, "FOLDER");
            folder.ItemDataRow["TITLE"] = "Case";
            folder.Commit();
            folder.DeleteItem();

            var mine = events.Where(e => e[4] == folder.ItemKey).ToList();
            // The folder raises NEW, UPDATE and DELETE exactly once each and in this order, and
            // the UPDATE carries the new title.
            Assert.Equal(new[] { "NEW", "UPDATE", "DELETE" }, mine.Select(e => e[0]));
            Assert.All(mine, e => Assert.Equal("FOLDER", e[3]));
            Assert.All(mine, e => Assert.Equal(book.ItemKey, e[5].Split('\u0002')[0]));
            Assert.Contains("Case", mine[1][5].Split('\u0002'));
        }
    }
}
