/*
 * Runs two item-model scenarios against the test database, after an admin App writes the plug-in
 * and file-root settings. The first creates a book marked with a shared case type and a folder
 * under it, reads the CHAINSITEMEVENT queue before and after the event delay, deletes the event,
 * and compares changes with and without a marker text. The second uploads prepared files as file
 * items under a document, shows which are refused, moves the stored item to a document in another
 * book, and deletes it while checking the item row, audit trail and file on disk. Both scenarios
 * share one App built after the settings.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using Backend;
using Dorneno.Chains.Events;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;

namespace Examples
{
    // The item model of the core, as the host application uses it:
    //   J39 - the chains event plug-in (002) named in the settings records a CHAINSITEMEVENT row
    //         when a folder under a book with a shared ZTC case type changes;
    //   J47 - file items (015): a file linked to a document, refusals, move and delete.
    // mono examples/bin/Debug/Examples.exe ItemModel [path of DornenoAdmin.ini]
    // (the test database comes from `bash .ci/services/mariadb.sh`)
    public static class ItemModel
    {
        public static void Run(string[] args)
        {
            string ini = (args.Length > 0) ? args[0] : App.GetDornenoAdminIniPath();
            // The same temporary DOCROOT path as the image processing example uses, so both store
            // files in one place.
            string docRoot = Path.Combine(Path.GetTempPath(), "dorneno-docroot");

            // the settings an administrator gives the database: the plug-in and the file root
            App admin = new App(ini);
            if (!admin.DataConn.ValidConnection())
            {
                Console.WriteLine("no database: " + admin.DataConn.DatabaseConnectionErrorMessage);
                return;
            }
            // REPLACE swaps the whole PLUGINS value for just this plug-in's "type, assembly" name.
            admin.DataConn.SqlExec("REPLACE INTO GLOBAL_VAR (SESSION_VARIABLE, SESSION_VALUE) VALUES ('PLUGINS', 'Dorneno.Chains.Events.EventPlugin, Dorneno.Chains.Events')");
            ParamSql.Exec(admin, "REPLACE INTO GLOBAL_VAR (SESSION_VARIABLE, SESSION_VALUE) VALUES ('DOCROOT', @p0)", docRoot);

            // The scenarios use a second App created after both settings are written; admin is
            // only used to write them.
            App app = new App(ini);
            app.AppId = "ItemModelExample";
            Console.WriteLine("App on " + ini + ", DocRoot " + app.Config.DocRoot);
            ChainsEventPlugIn(app);
            FileItems(app);
        }

        private static void ChainsEventPlugIn(App app)
        {
            Console.WriteLine("== J39 chains event plug-in");
            OGaltaNiaContainer book = new OGaltaNiaContainer { Application = app };
            book.NewItem("CONTAINERMENU", "CONTAINER");
            book.ItemDataRow["TITLE"] = "Shared cases";
            // Marks the book with a shared ZTC case type, the condition under which changes to
            // folders below it get recorded.
            book.ItemDataRow["ZTC_SHAREDCASETYPE"] = "1";
            book.Commit();

            OGaltaNiaFolder folder = new OGaltaNiaFolder { Application = app };
            folder.NewItem(book.ItemKey, "FOLDER");          // NEW event -> one row
            folder.ItemDataRow["TITLE"] = "Case 1";
            folder.Commit();                                 // UPDATE event -> blocked by the pending row
            Console.WriteLine("folder " + folder.ItemKey + " created and changed: rows " + CountRows(app, folder.ItemKey));

            ChainsItemEvent queue = new ChainsItemEvent(app);
            Console.WriteLine("queue right away holds it: " + Holds(queue.GetItemEvents(), folder.ItemKey));
            Console.WriteLine("waiting 16 s (CHAINS_EVENT_DELAY, at least 15 s) ...");
            Thread.Sleep(16000);
            DataTable events = queue.GetItemEvents();
            // Stays empty if no queued row belongs to the folder; when several do, the last one
            // matched is the one deleted below.
            string eventKey = "";
            foreach (DataRow dr in events.Rows)
                if (Convert.ToString(dr["ITEM_KEY"]) == folder.ItemKey)
                {
                    eventKey = Convert.ToString(dr["ITEMEVENT_KEY"]);
                    Console.WriteLine("queue then: " + dr["EVENTTYPE_KEY"] + " " + dr["ITEMTYPE_KEY"] + " " + dr["ITEM_KEY"] + " at " + dr["EVENT_TIMESTAMP"]);
                }
            Console.WriteLine("Delete() of " + eventKey + ": " + new ChainsItemEvent(app, eventKey).Delete() + ", rows " + CountRows(app, folder.ItemKey));

            // TEXT9 carries the marker; the next two commits change the folder with it and then
            // without it, so the two row counts can be compared.
            folder.ItemDataRow["TEXT9"] = "DONOTPROCESSEMPTYCHAINUPDATE";
            folder.Commit();
            Console.WriteLine("change with DONOTPROCESSEMPTYCHAINUPDATE: rows " + CountRows(app, folder.ItemKey));
            folder.ItemDataRow["TEXT9"] = "";
            folder.Commit();
            Console.WriteLine("change without it: rows " + CountRows(app, folder.ItemKey));
            // Removes any rows left for this folder so the queue doesn't keep entries from this
            // run.
            ParamSql.Exec(app, "DELETE FROM CHAINSITEMEVENT WHERE ITEM_KEY = @p0", folder.ItemKey);
        }

        private static void FileItems(App app)
        {
            Console.WriteLine("== J47 file items");
            // Two books, each with one document, so the move below crosses from one book to
            // another.
            OGaltaNiaContainer book1 = new OGaltaNiaContainer { Application = app };
            book1.NewItem("CONTAINERMENU", "CONTAINER");
            OGaltaNiaContainer book2 = new OGaltaNiaContainer { Application = app };
            book2.NewItem("CONTAINERMENU", "CONTAINER");
            OGaltaNiaDocument doc1 = new OGaltaNiaDocument { Application = app };
            doc1.NewItem(book1.ItemKey, "DOCUMENT");
            OGaltaNiaDocument doc2 = new OGaltaNiaDocument { Application = app };
            doc2.NewItem(book2.ItemKey, "DOCUMENT");

            // A new upload folder per run, named with the Guid's 32 hex digits, so runs don't
            // share files.
            string dir = Path.Combine(Path.GetTempPath(), "dorneno-upload-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string report = Path.Combine(dir, "report.txt");
            // Three sources: a text file with content, a zero-length file, and a two-byte file
            // with an .exe name; the last two are used for the refusals below.
            File.WriteAllText(report, "quarterly report");
            string empty = Path.Combine(dir, "empty.txt");
            File.WriteAllText(empty, "");
            string program = Path.Combine(dir, "setup.exe");
            File.WriteAllText(program, "MZ");

            OGaltaNiaBlob blob = new OGaltaNiaBlob { Application = app };
            bool linked = blob.NewItem(doc1.ItemKey, "BLOB", "", report);
            Console.WriteLine("NewItem(report.txt): " + linked + ", stored at " + blob.FileName + " (" + File.Exists(blob.FileName) + ", " + blob.GetFileSize() + " bytes)");
            // Reads the link from both ends: the document's BLOB keys and the blob's DOCUMENT
            // keys.
            Console.WriteLine("document's files: " + string.Join(",", doc1.GetRelItemKeys("BLOB", "", true)) + "; blob's document: " + string.Join(",", blob.GetRelItemKeys("DOCUMENT", "", false)));

            // Each refused attempt gets a new blob object, so Error and ErrorMessage belong to
            // that attempt alone.
            OGaltaNiaBlob refused = new OGaltaNiaBlob { Application = app };
            Console.WriteLine("NewItem(empty.txt): " + refused.NewItem(doc1.ItemKey, "BLOB", "", empty) + ", " + refused.Error + ": " + refused.ErrorMessage);
            refused = new OGaltaNiaBlob { Application = app };
            Console.WriteLine("NewItem(setup.exe): " + refused.NewItem(doc1.ItemKey, "BLOB", "", program) + ", " + refused.Error + ": " + refused.ErrorMessage);

            // Kept to check afterwards whether a file still sits at the pre-move path.
            string before = blob.FileName;
            bool renumber = false;
            bool moved = blob.MoveItem(doc2.ItemKey, "DOCUMENT", "BLOB", ref renumber);
            Console.WriteLine("MoveItem to a document of another book: " + moved + ", file now " + blob.FileName + " (" + File.Exists(blob.FileName) + "), old place " + File.Exists(before));

            // asked for on an item of its own: GetPdfStream leaves this one's FileName on the removed temporary PDF
            OGaltaNiaBlob viewed = new OGaltaNiaBlob { Application = app, ItemKey = blob.ItemKey };
            Console.WriteLine("PDF stream (EvvaLio worker running?): " + (viewed.GetPdfStream() == null ? "none" : "a stream"));
            // The FileDelete flag is set before DeleteItem; the output then shows whether the
            // stored file remains, next to the DELETEFILES setting.
            blob.DisplayContext["FileDelete"] = true;
            blob.DeleteItem(DornenoGlobal.TimestampString());
            // After the delete, the item is looked up again by key, its ITEM_DELETED column is
            // read, and AUDIT rows are counted whose details start with "Unlink BLOB <key>".
            Console.WriteLine("DeleteItem: found afterwards " + (GaltaNia.GetIGaltaNiaFromKey(blob.ItemKey, app).ItemDataRow != null) +
                ", ITEM_DELETED " + ParamSql.First(app, "SELECT ITEM_DELETED FROM ITEM WHERE ITEM_KEY = @p0", blob.ItemKey) +
                ", audit rows " + ParamSql.First(app, "SELECT COUNT(*) FROM AUDIT WHERE AUDIT_DETAILS LIKE @p0", "Unlink BLOB " + blob.ItemKey + "%") +
                ", file kept (DELETEFILES " + app.Config.DeleteFiles + "): " + File.Exists(blob.FileName));
            // Removes the upload folder and the three source files in it.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Counts queued event rows for one item; ParamSql.First hands the count back as a string,
        /// which the callers only print.
        /// </summary>
        private static string CountRows(App app, string itemKey)
        {
            return ParamSql.First(app, "SELECT COUNT(*) FROM CHAINSITEMEVENT WHERE ITEM_KEY = @p0", itemKey);
        }

        /// <summary>
        /// Returns true at the first row whose ITEM_KEY matches; an empty table gives false.
        /// </summary>
        private static bool Holds(DataTable events, string itemKey)
        {
            foreach (DataRow dr in events.Rows)
                if (Convert.ToString(dr["ITEM_KEY"]) == itemKey)
                    return true;
            return false;
        }
    }
}
