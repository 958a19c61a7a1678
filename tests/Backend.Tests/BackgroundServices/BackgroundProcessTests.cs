using System;
using System.Data;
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

        private string Sql(object o) { return m_App.DataConn.SqlEncode(o); }

        private void Setting(string name, string value)
        {
            m_App.DataConn.SqlExec("REPLACE INTO GLOBAL_VAR VALUES (" + Sql(name) + ", " + Sql(value) + ")");
        }

        private string Store(string name, string parameters)
        {
            string id = DornenoGlobal.DornenoGetUID();
            m_App.DataConn.SqlExec("INSERT INTO BACKGROUNDPROCESS (PROCESS_ID, PROCESS_NAME, PARAMETERS, PROCESS_USER) VALUES (" + Sql(id) + ", " + Sql(name) + ", " + Sql(parameters) + ", 'tester')");
            return id;
        }

        private DataRow Row(string sql)
        {
            return m_App.DataConn.SqlFirstRow(sql);
        }

        private DataRow Status(string id) { return Row("SELECT * FROM BACKGROUNDPROCESS WHERE PROCESS_ID = " + Sql(id)); }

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
            for (int i = 0; i < 300 && (starter.StartedBackgroundProcess == null || starter.StartedBackgroundProcess.StatusMessage == null) && thread.IsAlive; i++)
                Thread.Sleep(100);
            starter.StartedBackgroundProcess?.OnServiceStop();
            Assert.True(thread.Join(30000));
            return Status(id);
        }

        private OGaltaNia Item(string parent, string type, string title = null)
        {
            OGaltaNia item = (OGaltaNia)Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromType(type);
            item.Application = m_App;
            Assert.True(item.NewItem(parent, type));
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
            m_App.DataConn.SqlExec("INSERT INTO ITEMREL (ITEMREL_KEY, PARENT_KEY, PARENT_TYPE, CHILD_KEY, CHILD_TYPE, RELTYPE_KEY, PRIMARY_REL, SEQUENCE) VALUES ("
                + Sql(DornenoGlobal.DornenoGetUID()) + ", " + Sql(parent) + ", " + Sql(parentType) + ", " + Sql(child) + ", " + Sql(childType) + ", " + Sql(relType) + ", '0', 1)");
        }

        private int Count(string sql) { return DornenoGlobal.ConvertNullToInt32(m_App.DataConn.SqlFirstString(sql)); }

        private void ZgwAudit(string id, DateTime date)
        {
            m_App.DataConn.SqlExec("REPLACE INTO ZGW_AUDIT (AUDIT_ID, AUDIT_DATE) VALUES (" + Sql(id) + ", " + Sql(date) + ")");
        }

        [Fact] // J14
        public void StoredContinuousProcessRunsAndStopsOnKill()
        {
            Setting("ZGWAUDITCLEANUPENABLED", "1");
            DataRow row = RunOnce("ZGWAUDITCLEANUP");
            Assert.Equal("STOPPED", row["PROCESS_STATUS"]);
            Assert.StartsWith("Last run", (string)row["STATUS_MESSAGE"]);
            Assert.False(row["START_TIME"] is DBNull);
        }

        [Fact] // J15
        public void ContainerIsDeletedWithItsBooksAndAudited()
        {
            if (Count("SELECT COUNT(*) FROM ITEM WHERE ITEM_KEY = 'CONTAINER'") == 0)   // the type root
                m_App.DataConn.SqlExec("INSERT INTO ITEM (ITEM_KEY, ITEMTYPE_KEY) VALUES ('CONTAINER', 'CONTAINER')");
            OGaltaNia book = Item("CONTAINERMENU", "CONTAINER", "Old book");
            OGaltaNia sub = Item(book.ItemKey, "CONTAINER");
            OGaltaNia folder = Item(sub.ItemKey, "FOLDER");
            DataRow row = Run("BACKGROUNDSERVICE_DELETEBOOK", "CONTAINER|" + book.ItemKey);
            Assert.Equal("DONE", row["PROCESS_STATUS"]);
            Assert.Equal("CONTAINER_DELETED", row["STATUS_TEXT"]);
            Assert.Equal("REMOVEPROCESS", row["OUTPUT_ACTION"]);
            Assert.Equal(100, Convert.ToInt32(row["STATUS_PERCENTAGE"]));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM ITEM WHERE ITEM_DELETED IS NULL AND ITEM_KEY IN (" + Sql(book.ItemKey) + "," + Sql(sub.ItemKey) + "," + Sql(folder.ItemKey) + ")"));
            string details = m_App.DataConn.SqlFirstString("SELECT AUDIT_DETAILS FROM AUDIT WHERE AUDIT_TYPE = 'TRANSACTION' AND AUDIT_RECORD_KEY = " + Sql(book.ItemKey));
            Assert.Contains("DELETE FOLDER " + folder.ItemKey, details);
        }

        [Fact] // J16
        public void MainCaseDocumentsAreCopiedWithSymbolicFiles()
        {
            OGaltaNia mainBook = Item("CONTAINERMENU", "CONTAINER");
            OGaltaNia docBook = Item("CONTAINERMENU", "CONTAINER", "Letters " + Guid.NewGuid());
            OGaltaNia exclBook = Item("CONTAINERMENU", "CONTAINER", (string)docBook.ItemDataRow["TITLE"]);
            Link(mainBook.ItemKey, "CONTAINER", exclBook.ItemKey, "CONTAINER", "FOLDEXCLDOCBOOK");
            OGaltaNia mainCase = Item(mainBook.ItemKey, "FOLDER");
            OGaltaNia doc = Item(docBook.ItemKey, "DOCUMENT");
            OGaltaNia file = Item(doc.ItemKey, "BLOB");
            string parameters = "<P><MainItemKey>" + mainCase.ItemKey + "</MainItemKey><DOCUMENTS>" + doc.ItemKey + "</DOCUMENTS><FILES>{\"FileKey\":\"" + file.ItemKey + "\",\"DocumentKey\":\"" + doc.ItemKey + "\"}</FILES></P>";

            DataRow row = Run("BACKGROUNDSERVICE_COPYMAINCASEDOCUMENTS", parameters);
            Assert.Equal("DONE", row["PROCESS_STATUS"]);
            Assert.Equal(100, Convert.ToInt32(row["STATUS_PERCENTAGE"]));
            Assert.Equal("CLOSEME=1", row["STATUS_ADDITIONALINFO"]);
            Assert.Equal(mainCase.ItemKey + "-tester", row["OPERATION_ID"]);
            string copy = m_App.DataConn.SqlFirstString("SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = " + Sql(exclBook.ItemKey) + " AND ITEMTYPE_KEY = 'DOCUMENT'");
            Assert.True(m_App.Item.ItemRelExists(mainCase.ItemKey, copy, "FOLDER", "DOCUMENT"));
            string link = m_App.DataConn.SqlFirstString("SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = " + Sql(copy) + " AND ITEMTYPE_KEY = 'BLOB' AND ITEMTYPE_KEY2 = " + Sql(file.ItemKey));
            Assert.True(m_App.Item.ItemRelExists(file.ItemKey, link, "BLOB", "BLOB"));

            // copied once: a second run finds the copy and makes none
            Run("BACKGROUNDSERVICE_COPYMAINCASEDOCUMENTS", parameters);
            Assert.Equal(1, Count("SELECT COUNT(*) FROM ITEM WHERE IT_PARENT_KEY = " + Sql(exclBook.ItemKey)));
        }

        [Fact] // J17
        public void ItemIsCreatedAndItsWorkflowStarted()
        {
            string name = "WF " + Guid.NewGuid();
            OGaltaNia workflow = Item("WORKFLOWMENU", "WORKFLOW", name);
            OGaltaNia consumer = Item(Item("CONTAINERMENU", "CONTAINER").ItemKey, "FOLDER");
            DataRow row = Run("BACKGROUNDSERVICE_CREATEITEMANDSTARTWORKFLOW", "DOCUMENT|" + consumer.ItemKey + "|Check the request||" + name);
            Assert.Equal("DONE", row["STATUS_TEXT"]);
            string item = m_App.DataConn.SqlFirstString("SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = " + Sql(consumer.ItemKey) + " AND ITEMTYPE_KEY = 'DOCUMENT' AND SUBJECT1 = 'Check the request'");
            string instance = m_App.DataConn.SqlFirstString("SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = " + Sql(item) + " AND ITEMTYPE_KEY = 'WFLINKINSTANCE'");
            Assert.True(m_App.Item.ItemRelExists(workflow.ItemKey, instance, "WORKFLOW", "WFLINKINSTANCE"));
        }

        [Fact] // J18
        public void ButtonImagesAreMovedWithLowerCaseNames()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dorneno-buttons-" + Guid.NewGuid().ToString("N"));
            Setting("COMMONPATH", Path.Combine(dir, "common"));
            Setting("INDEXASPPATH", Path.Combine(dir, "index"));
            string source = Path.Combine(dir, "common") + @"\custombuttonfiles";   // as the process builds them
            string target = Path.Combine(Path.Combine(dir, "index"), @"aspxsite\images");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "Save.PNG"), "new");
            File.WriteAllText(Path.Combine(source, "Kept.gif"), "new");
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "kept.gif"), "old");
            try
            {
                DataRow row = Run("PROCESS_CUSTOMBUTTON_IMAGES", "");
                Assert.Equal("DONE", row["PROCESS_STATUS"]);
                Assert.Equal("new", File.ReadAllText(Path.Combine(target, "save.png")));
                Assert.Equal("old", File.ReadAllText(Path.Combine(target, "kept.gif")));   // existing targets are kept
                Assert.False(File.Exists(Path.Combine(source, "Save.PNG")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact] // J22
        public void OldZgwAuditRowsAreDeletedOncePerDay()
        {
            Setting("ZGWAUDITCLEANUPENABLED", "1");
            Setting("ZGWAUDITRETENTIONMONTHS", "6");
            Setting("ZGWAUDITCLEANUPSTARTTIME", "");
            m_App.DataConn.SqlExec("DELETE FROM GLOBAL_VAR WHERE SESSION_VARIABLE = 'ZGWAUDITCLEANUPLASTRUNUTC'");
            DateTime old = DateTime.Now.AddYears(-1);
            foreach (string id in new[] { "0T1", "7T2", "FT3" })
                ZgwAudit(id, old);
            ZgwAudit("AT4", DateTime.Now);
            RunOnce("ZGWAUDITCLEANUP");
            Assert.Equal(0, Count("SELECT COUNT(*) FROM ZGW_AUDIT WHERE AUDIT_ID IN ('0T1','7T2','FT3')"));
            Assert.Equal(1, Count("SELECT COUNT(*) FROM ZGW_AUDIT WHERE AUDIT_ID = 'AT4'"));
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
            Setting("ZGWAUDITCLEANUPSTARTTIME", DateTime.Now.AddHours(1).ToString("HH:mm"));
            Setting("ZGWAUDITCLEANUPENDTIME", DateTime.Now.AddHours(2).ToString("HH:mm"));
            try
            {
                ZgwAudit("1T6", DateTime.Now.AddYears(-1));
                RunOnce("ZGWAUDITCLEANUP");
                Assert.Equal(1, Count("SELECT COUNT(*) FROM ZGW_AUDIT WHERE AUDIT_ID = '1T6'"));
                Assert.Equal("", new App(App.GetDornenoAdminIniPath()).Config.ZgwAuditCleanupLastRunTimestampUTC);
            }
            finally
            {
                Setting("ZGWAUDITCLEANUPSTARTTIME", "");
                m_App.DataConn.SqlExec("DELETE FROM ZGW_AUDIT WHERE AUDIT_ID = '1T6'");
            }
        }

        [Fact]
        public void TimeWindowMayRunOverMidnight()
        {
            DateTime now = DateTime.Now;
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
            Assert.Null(starter.StartedBackgroundProcess);
            Assert.Equal("UNKNOWN", Status(id)["PROCESS_STATUS"]);
        }

        [Fact]
        public void SameOperationDoesNotRunTwice()
        {
            OGaltaNia mainCase = Item(Item("CONTAINERMENU", "CONTAINER").ItemKey, "FOLDER");
            string running = Store("BACKGROUNDSERVICE_COPYMAINCASEDOCUMENTS", "");
            m_App.DataConn.SqlExec("UPDATE BACKGROUNDPROCESS SET PROCESS_STATUS = 'RUNNING', LAST_UPDATE = NOW(), OPERATION_ID = " + Sql(mainCase.ItemKey + "-tester") + " WHERE PROCESS_ID = " + Sql(running));
            DataRow row = Run("BACKGROUNDSERVICE_COPYMAINCASEDOCUMENTS", "<P><MainItemKey>" + mainCase.ItemKey + "</MainItemKey><DOCUMENTS></DOCUMENTS></P>");
            Assert.Equal("OPERATION_ALREADY_RUNNING", row["STATUS_TEXT"]);
        }

        [Fact]
        public void ProfileOfATypeStillInUseIsKept()
        {
            string type = "T" + DornenoGlobal.DornenoGetUID().Substring(0, 10);
            m_App.DataConn.SqlExec("INSERT INTO ITEMPROFILE (PROFILE_KEY, PROFILE_NAME) VALUES (" + Sql(type) + ", 'Permits')");
            Item("CONTAINERMENU", type);
            DataRow row = Run("BACKGROUNDSERVICE_DELETEBOOK", "ITEMPROFILES|" + type);
            // the type token ITEMPROFILES is taken for a key too (no such profile: skipped, no name)
            Assert.Equal("You are not allowed to delete:  , Permits", (string)row["STATUS_TEXT"]);
            Assert.Equal(1, Count("SELECT COUNT(*) FROM ITEMPROFILE WHERE PROFILE_KEY = " + Sql(type)));
        }
    }
}
