/*
 * Tests each background process by inserting a BACKGROUNDPROCESS row under a fresh id, running it
 * through DornenoContinuousBackgroundProcessStarter and reading the row back for status, text,
 * percentage and detail. A process runs in one of three ways: on the test thread until the call
 * returns, on a side thread stopped after its first round of work, or in the worker executable as
 * a separate process. Items, relations, settings and audit rows are made with raw SQL beforehand.
 * Some tests put changed settings back in finally blocks so later tests see the usual values.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Dorneno.BackgroundServices;
using Dorneno.BackgroundServices.ContinuousBackgroundServices;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNias;
using Xunit;

namespace Backend.Tests.BackgroundServices
{
    // 012's processes run as 028's worker runs them: a stored BACKGROUNDPROCESS row, the starter,
    // the status written back. One class, so the settings it changes are not shared in parallel.
    public class BackgroundProcessTests
    {
        private readonly App m_App = new App(App.GetDornenoAdminIniPath());

        private void Setting(string name, string value)
        {
            // With no column list, the two values fill GLOBAL_VAR's columns in table order, name
            // then value.
            ParamSql.Exec(m_App, "REPLACE INTO GLOBAL_VAR VALUES (@p0, @p1)", name, value);
        }

        private string Store(string name, string parameters)
        {
            string id = DornenoGlobal.DornenoGetUID();
            // PROCESS_USER 'tester' is what later shows up in OPERATION_ID as the main item key
            // plus "-tester".
            ParamSql.Exec(m_App, "INSERT INTO BACKGROUNDPROCESS (PROCESS_ID, PROCESS_NAME, PARAMETERS, PROCESS_USER) VALUES (@p0, @p1, @p2, 'tester')", id, name, parameters);
            return id;
        }

        private DataRow Status(string id) { return ParamSql.Row(m_App, "SELECT * FROM BACKGROUNDPROCESS WHERE PROCESS_ID = @p0", id); }

        /// <summary>
        /// The row is read as soon as RunBackgroundProcessFromGuid returns, so this suits processes
        /// that finish inside the call.
        /// </summary>
        private DataRow Run(string name, string parameters)
        {
            string id = Store(name, parameters);
            new DornenoContinuousBackgroundProcessStarter().RunBackgroundProcessFromGuid(id);
            return Status(id);
        }

        // a continuous process: runs until its first Work is done, then gets "kill"
        private DataRow RunOnce(string name)
        {
            string id = Store(name, "");
            var starter = new DornenoContinuousBackgroundProcessStarter();
            var thread = new Thread(() => starter.RunBackgroundProcessFromGuid(id));
            thread.Start();
            // Waits at most 300 × 100 ms = 30 s and stops early once the process has a status
            // message, meaning its first Work has run, or once the thread has ended.
            for (int i = 0; i < 300 && (starter.StartedBackgroundProcess == null || starter.StartedBackgroundProcess.StatusMessage == null) && thread.IsAlive; i++)
                Thread.Sleep(100);
            // The null check covers a name that started no process; OnServiceStop plays the part
            // of "kill".
            starter.StartedBackgroundProcess?.OnServiceStop();
            Assert.True(thread.Join(30000));
            return Status(id);
        }

        private OGaltaNia Item(string parent, string type, string title = null)
        {
            // GetIGaltaNiaFromType gives the item class for the type, which NewItem then fills as
            // a new item under parent.
            OGaltaNia item = (OGaltaNia)Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromType(type);
            item.Application = m_App;
            Assert.True(item.NewItem(parent, type));
            // Without a title the item keeps what NewItem gave it; with one, TITLE and TEXT1 are
            // both set and committed.
            if (title != null)
            {
                item.ItemDataRow["TITLE"] = title;
                item.ItemDataRow["TEXT1"] = title;
                Assert.True(item.Commit());
            }
            return item;
        }

        private void Link(string parent, string parentType, string child, string childType, string relType)
        {
            // The relation gets a fresh key, PRIMARY_REL '0' and SEQUENCE 1.
            ParamSql.Exec(m_App, "INSERT INTO ITEMREL (ITEMREL_KEY, PARENT_KEY, PARENT_TYPE, CHILD_KEY, CHILD_TYPE, RELTYPE_KEY, PRIMARY_REL, SEQUENCE) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, '0', 1)",
                DornenoGlobal.DornenoGetUID(), parent, parentType, child, childType, relType);
        }

        private int Count(string sql, params object[] values) { return DornenoGlobal.ConvertNullToInt32(ParamSql.First(m_App, sql, values)); }

        private string First(string sql, params object[] values) { return ParamSql.First(m_App, sql, values); }

        private void ZgwAudit(string id, DateTime date)
        {
            // REPLACE lets a fixed id such as '0T1' be written again with the new date on every
            // run.
            ParamSql.Exec(m_App, "REPLACE INTO ZGW_AUDIT (AUDIT_ID, AUDIT_DATE) VALUES (@p0, @p1)", id, date);
        }

        [Fact] // J14
        public void StoredContinuousProcessRunsAndStopsOnKill()
        {
            Setting("ZGWAUDITCLEANUPENABLED", "1");
            DataRow row = RunOnce("ZGWAUDITCLEANUP");
            Assert.Equal("STOPPED", row["PROCESS_STATUS"]);
            Assert.StartsWith("Last run", (string)row["STATUS_MESSAGE"]);
            // A stored START_TIME shows that the starter wrote the start back to the row.
            Assert.False(row["START_TIME"] is DBNull);
        }

        [Fact] // J14: the worker exits once its process has run, without "kill" on its standard input
        public void WorkerExitsWhenItsProcessEnds()
        {
            // The parameters name the type and then one book key, joined by '|'.
            string id = Store("BACKGROUNDSERVICE_DELETEBOOK", "CONTAINER|" + Item("CONTAINERMENU", "CONTAINER", "Short book").ItemKey);
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the test's bin folder to the folder holding Backend.sln; TrimEnd makes
            // GetDirectoryName drop a whole folder, e.g. "/r/tests/bin/" gives "/r/tests".
            while (!File.Exists(Path.Combine(root, "Backend.sln")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            // Standard input is redirected but never written, so no "kill" reaches the worker and
            // only the end of its process can make it exit.
            ProcessStartInfo psi = new ProcessStartInfo("mono", Path.Combine(root, "028_DornenoBackgroundServices", "bin", "Debug", "DornenoBackgroundWorker.exe") + " " + id) { UseShellExecute = false, RedirectStandardInput = true };
            // MONO_IOMAP=all makes Mono resolve paths without regard to case and with backslashes.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process worker = Process.Start(psi))
            {
                bool exited = worker.WaitForExit(30000);
                // A worker still running after 30 s is killed before the assert fails, so it does
                // not outlive the test.
                if (!exited)
                    worker.Kill();
                Assert.True(exited);
                Assert.Equal(0, worker.ExitCode);
            }
            Assert.Equal("DONE", Status(id)["PROCESS_STATUS"]);
        }

        [Fact] // J15
        public void BooksAreDeletedWithTheirBooksAndFoldersAndAudited()
        {
            OGaltaNia book = Item("CONTAINERMENU", "CONTAINER", "Old book");
            // The first book's folder sits under a nested container, the second's directly under
            // its book.
            OGaltaNia folder = Item(Item(book.ItemKey, "CONTAINER").ItemKey, "FOLDER");
            OGaltaNia book2 = Item("CONTAINERMENU", "CONTAINER", "Older book");
            OGaltaNia folder2 = Item(book2.ItemKey, "FOLDER");
            // the type word and an unknown key have no ITEM row: skipped
            DataRow row = Run("BACKGROUNDSERVICE_DELETEBOOK", "CONTAINER|" + book.ItemKey + "|" + DornenoGlobal.DornenoGetUID() + "|" + book2.ItemKey);
            Assert.Equal("DONE", row["PROCESS_STATUS"]);
            Assert.Equal("CONTAINER_DELETED", row["STATUS_TEXT"]);
            Assert.Equal(100, Convert.ToInt32(row["STATUS_PERCENTAGE"]));
            // The names of the deleted books are listed in parameter order, separated by a comma.
            Assert.Equal("Old book, Older book", ((string)row["ACTION_DETAIL"]).Trim());
            foreach (var deleted in new[] { Tuple.Create(book, folder), Tuple.Create(book2, folder2) })
            {
                Assert.Equal(0, Count("SELECT COUNT(*) FROM ITEM WHERE ITEM_DELETED IS NULL AND ITEM_KEY IN (@p0, @p1)", deleted.Item1.ItemKey, deleted.Item2.ItemKey));
                // Each book's TRANSACTION audit row records the deletion of the folder below it.
                Assert.Contains("DELETE FOLDER " + deleted.Item2.ItemKey, First("SELECT AUDIT_DETAILS FROM AUDIT WHERE AUDIT_TYPE = 'TRANSACTION' AND AUDIT_RECORD_KEY = @p0", deleted.Item1.ItemKey));
            }
        }

        [Fact] // J16
        public void MainCaseDocumentsAreCopiedWithSymbolicFiles()
        {
            OGaltaNia mainBook = Item("CONTAINERMENU", "CONTAINER");
            OGaltaNia docBook = Item("CONTAINERMENU", "CONTAINER", "Letters " + Guid.NewGuid());
            // exclBook has the same title as docBook and is linked from mainBook by
            // FOLDEXCLDOCBOOK; the copy is expected in exclBook.
            OGaltaNia exclBook = Item("CONTAINERMENU", "CONTAINER", (string)docBook.ItemDataRow["TITLE"]);
            Link(mainBook.ItemKey, "CONTAINER", exclBook.ItemKey, "CONTAINER", "FOLDEXCLDOCBOOK");
            OGaltaNia mainCase = Item(mainBook.ItemKey, "FOLDER");
            OGaltaNia doc = Item(docBook.ItemKey, "DOCUMENT");
            OGaltaNia file = Item(doc.ItemKey, "BLOB");
            // The parameters are XML: the main case key, the document keys and FILES as JSON
            // entries of a file key and its document key, separated by '|' as the third run shows.
            string parameters = "<P><MainItemKey>" + mainCase.ItemKey + "</MainItemKey><DOCUMENTS>" + doc.ItemKey + "</DOCUMENTS><FILES>{\"FileKey\":\"" + file.ItemKey + "\",\"DocumentKey\":\"" + doc.ItemKey + "\"}</FILES></P>";

            DataRow row = Run("BACKGROUNDSERVICE_COPYMAINCASEDOCUMENTS", parameters);
            Assert.Equal("DONE", row["PROCESS_STATUS"]);
            Assert.Equal(100, Convert.ToInt32(row["STATUS_PERCENTAGE"]));
            Assert.Equal("CLOSEME=1", row["STATUS_ADDITIONALINFO"]);
            // OPERATION_ID is the main case key, "-" and the PROCESS_USER that Store wrote.
            Assert.Equal(mainCase.ItemKey + "-tester", row["OPERATION_ID"]);
            string copy = First("SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = @p0 AND ITEMTYPE_KEY = 'DOCUMENT'", exclBook.ItemKey);
            Assert.True(m_App.Item.ItemRelExists(mainCase.ItemKey, copy, "FOLDER", "DOCUMENT"));
            // The file is not copied as such: a BLOB under the copy holds the original file's key
            // in ITEMTYPE_KEY2 and is related BLOB to BLOB to it.
            string link = First("SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = @p0 AND ITEMTYPE_KEY = 'BLOB' AND ITEMTYPE_KEY2 = @p1", copy, file.ItemKey);
            Assert.True(m_App.Item.ItemRelExists(file.ItemKey, link, "BLOB", "BLOB"));

            // copied once: a second run finds the copy and makes none
            Run("BACKGROUNDSERVICE_COPYMAINCASEDOCUMENTS", parameters);
            Assert.Equal(1, Count("SELECT COUNT(*) FROM ITEM WHERE IT_PARENT_KEY = @p0", exclBook.ItemKey));

            // an entry of FILES that is not JSON is left out, the others are copied
            OGaltaNia doc2 = Item(docBook.ItemKey, "DOCUMENT");
            OGaltaNia file2 = Item(doc2.ItemKey, "BLOB");
            Run("BACKGROUNDSERVICE_COPYMAINCASEDOCUMENTS", "<P><MainItemKey>" + mainCase.ItemKey + "</MainItemKey><DOCUMENTS>" + doc2.ItemKey + "</DOCUMENTS><FILES>{\"FileKey\":\"" + file2.ItemKey + "\",\"DocumentKey\":\"" + doc2.ItemKey + "\"}|not-json</FILES></P>");
            // The earlier copy is excluded, so this finds the copy of doc2.
            string copy2 = First("SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = @p0 AND ITEMTYPE_KEY = 'DOCUMENT' AND ITEM_KEY <> @p1", exclBook.ItemKey, copy);
            Assert.Equal(1, Count("SELECT COUNT(*) FROM ITEM WHERE IT_PARENT_KEY = @p0 AND ITEMTYPE_KEY2 = @p1", copy2, file2.ItemKey));
        }

        [Fact] // J17
        public void ItemIsCreatedAndItsWorkflowStarted()
        {
            string name = "WF " + Guid.NewGuid();
            OGaltaNia workflow = Item("WORKFLOWMENU", "WORKFLOW", name);
            OGaltaNia consumer = Item(Item("CONTAINERMENU", "CONTAINER").ItemKey, "FOLDER");
            // Fields by position: item type, parent, subject, an empty field and the workflow's
            // name, which matches the workflow item's title.
            DataRow row = Run("BACKGROUNDSERVICE_CREATEITEMANDSTARTWORKFLOW", "DOCUMENT|" + consumer.ItemKey + "|Check the request||" + name);
            // Here STATUS_TEXT, not PROCESS_STATUS, carries DONE.
            Assert.Equal("DONE", row["STATUS_TEXT"]);
            string item = First("SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = @p0 AND ITEMTYPE_KEY = 'DOCUMENT' AND SUBJECT1 = 'Check the request'", consumer.ItemKey);
            string instance = First("SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = @p0 AND ITEMTYPE_KEY = 'WFLINKINSTANCE'", item);
            Assert.True(m_App.Item.ItemRelExists(workflow.ItemKey, instance, "WORKFLOW", "WFLINKINSTANCE"));
        }

        [Fact] // J18, with the default folders of COMMONPATH and INDEXASPPATH
        public void ButtonImagesAreMovedWithLowerCaseNames()
        {
            ParamSql.Exec(m_App, "DELETE FROM GLOBAL_VAR WHERE SESSION_VARIABLE IN ('COMMONPATH', 'INDEXASPPATH')");
            string source = m_App.Config.CommonPath + @"\custombuttonfiles";   // as the process builds them
            string target = Path.Combine(m_App.Config.IndexAspPath, @"aspxsite\images");
            string name = "Save" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, name + ".PNG"), "new");
            File.WriteAllText(Path.Combine(source, name + ".gif"), "new");
            Directory.CreateDirectory(target);
            // The target already holds the lower-case .gif with "old", so the move must not
            // overwrite it.
            File.WriteAllText(Path.Combine(target, name.ToLower() + ".gif"), "old");
            try
            {
                DataRow row = Run("PROCESS_CUSTOMBUTTON_IMAGES", "");
                Assert.Equal("DONE", row["PROCESS_STATUS"]);
                Assert.Equal("new", File.ReadAllText(Path.Combine(target, name.ToLower() + ".png")));
                Assert.Equal("old", File.ReadAllText(Path.Combine(target, name.ToLower() + ".gif")));   // existing targets are kept
                // The .PNG leaves the source once moved; the .gif stays behind, as its target
                // existed.
                Assert.False(File.Exists(Path.Combine(source, name + ".PNG")));
            }
            finally
            {
                // These are the files the run leaves: the unmoved source .gif and both target
                // files.
                foreach (string file in new[] { Path.Combine(source, name + ".gif"), Path.Combine(target, name.ToLower() + ".png"), Path.Combine(target, name.ToLower() + ".gif") })
                    File.Delete(file);
            }
        }

        [Fact] // J22
        public void OldZgwAuditRowsAreDeletedOncePerDay()
        {
            Setting("ZGWAUDITCLEANUPENABLED", "1");
            // Six months of retention makes rows dated a year back old enough to delete.
            Setting("ZGWAUDITRETENTIONMONTHS", "6");
            // An empty start time puts every moment in the window, as TimeWindowMayRunOverMidnight
            // checks.
            Setting("ZGWAUDITCLEANUPSTARTTIME", "");
            // Without a last-run stamp the cleanup has not run today and may run now.
            m_App.DataConn.SqlExec("DELETE FROM GLOBAL_VAR WHERE SESSION_VARIABLE = 'ZGWAUDITCLEANUPLASTRUNUTC'");
            DateTime old = DateTime.Now.AddYears(-1);
            foreach (string id in new[] { "0T1", "7T2", "FT3" })
                ZgwAudit(id, old);
            ZgwAudit("AT4", DateTime.Now);
            RunOnce("ZGWAUDITCLEANUP");
            Assert.Equal(0, Count("SELECT COUNT(*) FROM ZGW_AUDIT WHERE AUDIT_ID IN ('0T1','7T2','FT3')"));
            Assert.Equal(1, Count("SELECT COUNT(*) FROM ZGW_AUDIT WHERE AUDIT_ID = 'AT4'"));
            // A new App reads the stamp as now stored, after the cleanup wrote it.
            Assert.True(DornenoGlobal.IsTimestamp(new App(App.GetDornenoAdminIniPath()).Config.ZgwAuditCleanupLastRunTimestampUTC));

            ZgwAudit("0T5", old);   // the same day: nothing more
            RunOnce("ZGWAUDITCLEANUP");
            Assert.Equal(1, Count("SELECT COUNT(*) FROM ZGW_AUDIT WHERE AUDIT_ID = '0T5'"));
            m_App.DataConn.SqlExec("DELETE FROM ZGW_AUDIT WHERE AUDIT_ID IN ('AT4','0T5')");
        }

        [Fact]
        public void ZgwCleanupDoesNothingOutsideItsTimeWindow()
        {
            Setting("ZGWAUDITCLEANUPENABLED", "1");
            m_App.DataConn.SqlExec("DELETE FROM GLOBAL_VAR WHERE SESSION_VARIABLE = 'ZGWAUDITCLEANUPLASTRUNUTC'");
            // The window starts an hour ahead: at 14:30 it is 15:30 to 16:30, at 23:30 it is 00:30
            // to 01:30, and now is outside it in both cases.
            Setting("ZGWAUDITCLEANUPSTARTTIME", DateTime.Now.AddHours(1).ToString("HH:mm"));
            Setting("ZGWAUDITCLEANUPENDTIME", DateTime.Now.AddHours(2).ToString("HH:mm"));
            try
            {
                ZgwAudit("1T6", DateTime.Now.AddYears(-1));
                RunOnce("ZGWAUDITCLEANUP");
                Assert.Equal(1, Count("SELECT COUNT(*) FROM ZGW_AUDIT WHERE AUDIT_ID = '1T6'"));
                // "" means the cleanup never wrote its last-run stamp.
                Assert.Equal("", new App(App.GetDornenoAdminIniPath()).Config.ZgwAuditCleanupLastRunTimestampUTC);
            }
            finally
            {
                // Emptying the start time again puts every moment back in the window for the other
                // tests.
                Setting("ZGWAUDITCLEANUPSTARTTIME", "");
                m_App.DataConn.SqlExec("DELETE FROM ZGW_AUDIT WHERE AUDIT_ID = '1T6'");
            }
        }

        [Fact]
        public void TimeWindowMayRunOverMidnight()
        {
            DateTime now = DateTime.Now;
            // A start after the end runs over midnight: at 14:30, 16:30 to 15:30 covers 14:30,
            // while 15:30 to 16:30 does not.
            Assert.True(DornenoDate.IsBetweenTimes(now.AddHours(2).ToString("HH:mm"), now.AddHours(1).ToString("HH:mm")));
            Assert.False(DornenoDate.IsBetweenTimes(now.AddHours(1).ToString("HH:mm"), now.AddHours(2).ToString("HH:mm")));
            Assert.True(DornenoDate.IsBetweenTimes("", "06:00"));
        }

        [Fact]
        public void DisabledContinuousProcessDoesNotRun()
        {
            Setting("ZGWAUDITCLEANUPENABLED", "0");
            try
            {
                // A disabled continuous process ends inside the call, so Run can be used instead
                // of RunOnce.
                DataRow row = Run("ZGWAUDITCLEANUP", "");
                Assert.Equal("NOT_ENABLED", row["STATUS_TEXT"]);
                Assert.Equal("DONE", row["PROCESS_STATUS"]);
            }
            finally
            {
                Setting("ZGWAUDITCLEANUPENABLED", "1");
            }
        }

        [Fact]
        public void UnknownProcessNameIsMarked()
        {
            string id = Store("NO_SUCH_PROCESS", "");
            var starter = new DornenoContinuousBackgroundProcessStarter();
            starter.RunBackgroundProcessFromGuid(id);
            // No process object is made for an unknown name; only the row shows the result.
            Assert.Null(starter.StartedBackgroundProcess);
            Assert.Equal("UNKNOWN", Status(id)["PROCESS_STATUS"]);
        }

        [Fact]
        public void SameOperationDoesNotRunTwice()
        {
            OGaltaNia mainCase = Item(Item("CONTAINERMENU", "CONTAINER").ItemKey, "FOLDER");
            string running = Store("BACKGROUNDSERVICE_COPYMAINCASEDOCUMENTS", "");
            // An earlier row is marked RUNNING with the OPERATION_ID the new run would use, main
            // case key plus "-tester", and a LAST_UPDATE of now.
            ParamSql.Exec(m_App, "UPDATE BACKGROUNDPROCESS SET PROCESS_STATUS = 'RUNNING', LAST_UPDATE = NOW(), OPERATION_ID = @p0 WHERE PROCESS_ID = @p1", mainCase.ItemKey + "-tester", running);
            DataRow row = Run("BACKGROUNDSERVICE_COPYMAINCASEDOCUMENTS", "<P><MainItemKey>" + mainCase.ItemKey + "</MainItemKey><DOCUMENTS></DOCUMENTS></P>");
            Assert.Equal("OPERATION_ALREADY_RUNNING", row["STATUS_TEXT"]);
        }

        [Fact]
        public void ProfileOfATypeStillInUseIsKept()
        {
            // The type key is "T" and 10 characters of a fresh UID, so the profile is new for each
            // run.
            string type = "T" + DornenoGlobal.DornenoGetUID().Substring(0, 10);
            ParamSql.Exec(m_App, "INSERT INTO ITEMPROFILE (PROFILE_KEY, PROFILE_NAME) VALUES (@p0, 'Permits')", type);
            // An item of that type keeps the profile in use.
            Item("CONTAINERMENU", type);
            DataRow row = Run("BACKGROUNDSERVICE_DELETEBOOK", "ITEMPROFILES|" + type);
            // the type token ITEMPROFILES is taken for a key too (no such profile: skipped, no name)
            Assert.Equal("You are not allowed to delete:  , Permits", (string)row["STATUS_TEXT"]);
            // The profile row is still there after the refusal.
            Assert.Equal(1, Count("SELECT COUNT(*) FROM ITEMPROFILE WHERE PROFILE_KEY = @p0", type));
        }
    }
}
