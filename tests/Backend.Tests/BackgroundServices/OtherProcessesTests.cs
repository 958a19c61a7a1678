/*
 * Runs several background process types the way the worker does and checks what they leave behind:
 * the process row's status, files in the temp folder, records and files written by the external
 * services, audit rows and mails. Run is the shared driver. It inserts a BACKGROUNDPROCESS row,
 * starts the continuous starter on its own thread, waits for a status, stops the process and
 * rereads the row. Case builds a FOLDER with two BLOB items and a linked ADDRESS, and Record finds
 * the request.json a service stored for that case. Keys and file names carry m_sId, so rows and
 * records from other tests or earlier runs never match. Two tests skip the starter and call the
 * classes behind the licence checks directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Dorneno.BackgroundServices;
using Dorneno.BackgroundServices.ContinuousBackgroundServices;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.Scanning;
using Newtonsoft.Json.Linq;
using Xunit;
using JZD = Dorneno.ML.LogCheck.JZD;

namespace Backend.Tests.BackgroundServices
{
    // 012's other processes as 028's worker runs them (a stored BACKGROUNDPROCESS row, the starter), on
    // the stand-ins of .ci/services: exchange.sh (5061, mailbox /tmp/dorneno-mailbox), digitalfileservices.sh
    // (5062 and 5063, records in /tmp/dorneno-<name>), smtpsink.sh (2561, /tmp/dorneno-smtp).
    public class OtherProcessesTests
    {
        /// <summary>
        /// Sent as EWSURL and also used as the audience of the EWS token, so the token is issued
        /// for the endpoint it is sent to.
        /// </summary>
        private const string EWS = "http://127.0.0.1:5061/EWS/Exchange.asmx";
        /// <summary>
        /// Sent as ADDINURL and used as the audience of the user token that goes into USERTOKEN.
        /// </summary>
        private const string ADDIN = "https://addin.example/dorneno";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own App and its own
        /// m_sId.
        /// </summary>
        private readonly App m_App = new App(App.GetDornenoAdminIniPath());
        /// <summary>
        /// The first 12 characters of a fresh UID; a letter prefix per use (C, M, T, A, R, U, B,
        /// RPT, alm) turns it into distinct keys.
        /// </summary>
        private readonly string m_sId = DornenoGlobal.DornenoGetUID().Substring(0, 12);

        private void Exec(string sql, params object[] values) { ParamSql.Exec(m_App, sql, values); }
        /// <summary>
        /// REPLACE overwrites a row with the same key, so a setting can be stored again on later
        /// runs without a duplicate-key error.
        /// </summary>
        private void Setting(string name, string value) { Exec("REPLACE INTO GLOBAL_VAR VALUES (@p0, @p1)", name, value); }
        private DataRow Row(string sql, params object[] values) { return ParamSql.Row(m_App, sql, values); }

        /// <summary>
        /// Waits at most 600 × 100 ms = 60 s for a status message, then asks the process to stop
        /// and requires the thread to end within another 60 s; callers read PROCESS_STATUS,
        /// STATUS_TEXT or STATUS_ADDITIONALINFO from the returned row.
        /// </summary>
        private DataRow Run(string name, string parameters, string user = "tester")
        {
            // The starter finds the row by this id, so the row must be committed before the thread
            // starts.
            string id = DornenoGlobal.DornenoGetUID();
            Exec("INSERT INTO BACKGROUNDPROCESS (PROCESS_ID, PROCESS_NAME, PARAMETERS, PROCESS_USER) VALUES (@p0, @p1, @p2, @p3)", id, name, parameters, user);
            var starter = new DornenoContinuousBackgroundProcessStarter();
            // The starter runs on its own thread so this thread can poll StartedBackgroundProcess
            // and stop it.
            var thread = new Thread(() => starter.RunBackgroundProcessFromGuid(id));
            thread.Start();
            // a continuous process gets "kill" after its first run
            for (int i = 0; i < 600 && thread.IsAlive && (starter.StartedBackgroundProcess == null || starter.StartedBackgroundProcess.StatusMessage == null); i++)
                Thread.Sleep(100);
            // If the thread ended before a process object was created, there is nothing to stop.
            starter.StartedBackgroundProcess?.OnServiceStop();
            Assert.True(thread.Join(60000));
            return Row("SELECT * FROM BACKGROUNDPROCESS WHERE PROCESS_ID = @p0", id);
        }

        /// <summary>
        /// POSTs an empty body to the token endpoint for the fixed user; the response body is the
        /// token. The audience is a URL, so it is escaped for the query string.
        /// </summary>
        private static string Token(string audience)
        {
            using (var wc = new WebClient())
                return wc.UploadString("http://127.0.0.1:5061/token?user=jan@example.org&audience=" + Uri.EscapeDataString(audience), "");
        }

        /// <summary>
        /// Values are concatenated into the XML as they are, so ids and tokens must not contain
        /// markup characters; each call fetches a fresh EWS token.
        /// </summary>
        private string Office365(string type, string id, string uid, string userToken)
        {
            return "<R><TYPE>" + type + "</TYPE><ID>" + id + "</ID><DECOSUID>" + uid + "</DECOSUID><EWSURL>" + EWS + "</EWSURL><EWSTOKEN>" + Token(EWS)
                + "</EWSTOKEN><USERDISPLAYNAME>Jan</USERDISPLAYNAME><USEREMAIL>jan@example.org</USEREMAIL><ADDINURL>" + ADDIN + "</ADDINURL><USERTOKEN>" + userToken + "</USERTOKEN></R>";
        }

        /// <summary>
        /// The tests expect results here, named after the DECOSUID plus the extension of what was
        /// saved (U&lt;id&gt;.eml, U&lt;id&gt;.pdf).
        /// </summary>
        private string O365File(string name) { return Path.Combine(m_App.Config.TempPath, "~O365", name); }

        // a case (FOLDER) with a mail and a text file (BLOB items under DocRoot) and an address linked to it
        private string Case(out string mail, out string text, out string address, string email = "jan@example.org")
        {
            // The BLOB rows below carry "t8" in SUBJECT1 and the file name in SUBJECT2, matching
            // the folder and files written here.
            string c = "C" + m_sId, dir = Path.Combine(m_App.Config.DocRoot, "t8");
            mail = "M" + m_sId; text = "T" + m_sId; address = "A" + m_sId;
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, mail + ".eml"), "From: a@example.org\r\nSubject: Objection\r\n\r\nI object.\r\n");
            File.WriteAllText(Path.Combine(dir, text + ".txt"), "decision");
            // COMPANY 'Acme' is checked in the send record; EMAIL1 takes the email argument, which
            // is NULL in the no-email test.
            Exec("INSERT INTO ITEM (ITEM_KEY, IT_PARENT_KEY, ITEMTYPE_KEY, COMPANY, TITLE, SUBJECT1, SUBJECT2, EMAIL1) VALUES (@p0, 'CONTAINERMENU', 'FOLDER', 'Acme', 'Case', NULL, NULL, NULL), "
                + "(@p1, @p0, 'BLOB', NULL, 'objection.eml', 't8', @p2, NULL), (@p3, @p0, 'BLOB', NULL, 'decision.txt', 't8', @p4, NULL), (@p5, 'CONTAINERMENU', 'ADDRESS', NULL, 'Jan Jansen', NULL, NULL, @p6)",
                c, mail, mail + ".eml", text, text + ".txt", address, email);
            // Links the address as parent of the case with one primary ADDRFOLD relation, so the
            // case has exactly one address ("1 address(es)" in the audit text).
            Exec("INSERT INTO ITEMREL (ITEMREL_KEY, PARENT_KEY, PARENT_TYPE, CHILD_KEY, CHILD_TYPE, RELTYPE_KEY, PRIMARY_REL, SEQUENCE) VALUES (@p0, @p1, 'ADDRESS', @p2, 'FOLDER', 'ADDRFOLD', '0', 1)", "R" + m_sId, address, c);
            return c;
        }

        /// <summary>
        /// Searches every request.json under the service's folder, at any depth, and returns the
        /// first whose mainItemKey equals the case key, or null when none does.
        /// </summary>
        private static JObject Record(string service, string caseKey)
        {
            return Directory.GetFiles("/tmp/dorneno-" + service, "request.json", SearchOption.AllDirectories)
                .Select(f => JObject.Parse(File.ReadAllText(f))).FirstOrDefault(r => (string)r["mainItemKey"] == caseKey);
        }

        [Fact] // J19
        public void Office365MailAndAttachmentAreSaved()
        {
            // The mailbox holds the mail as <id>.eml and its attachments in <id>.attachments;
            // OLKItem uses the id, OLKAttachment uses "<id>/plan.pdf".
            Directory.CreateDirectory("/tmp/dorneno-mailbox/" + m_sId + ".attachments");
            File.WriteAllText("/tmp/dorneno-mailbox/" + m_sId + ".eml", "Subject: Permit\r\n\r\nRequest\r\n");
            File.WriteAllText("/tmp/dorneno-mailbox/" + m_sId + ".attachments/plan.pdf", "%PDF plan");
            // The mail must be stored byte for byte under the DECOSUID with the .eml extension.
            Assert.Equal("DONE", Run("BACKGROUNDSERVICE_OFFICE365", Office365("OLKItem", m_sId, "U" + m_sId, Token(ADDIN)))["PROCESS_STATUS"]);
            Assert.Equal("Subject: Permit\r\n\r\nRequest\r\n", File.ReadAllText(O365File("U" + m_sId + ".eml")));
            // The same DECOSUID is reused, so the attachment lands beside the mail under the
            // attachment's extension.
            Run("BACKGROUNDSERVICE_OFFICE365", Office365("OLKAttachment", m_sId + "/plan.pdf", "U" + m_sId, Token(ADDIN)));
            Assert.Equal("%PDF plan", File.ReadAllText(O365File("U" + m_sId + ".pdf")));
        }

        [Fact] // J20
        public void FilesAreHandedToAnonymizationWithMailsAsPdf()
        {
            string c = Case(out string mail, out string text, out _);
            // FILES holds one JSON object per file, separated by '|'.
            DataRow row = Run("BACKGROUNDSERVICE_ANONYMIZATION", "<P><MainItemKey>" + c + "</MainItemKey><Remarks>names out</Remarks><FILES>{\"FileKey\":\"" + mail + "\"}|{\"FileKey\":\"" + text + "\"}</FILES></P>");
            Assert.Equal("DONE", row["PROCESS_STATUS"]);
            JObject record = Record("anonymization", c);
            Assert.Equal("names out", (string)record["remarks"]);
            // The service keeps the handed-over files in a folder named after the transaction id
            // of the record.
            string folder = Path.Combine("/tmp/dorneno-anonymization", (string)record["transactionId"]);
            // The .eml item arrives converted to PDF under its title's base name; the text file is
            // passed on unchanged.
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(folder, "objection.pdf")));
            Assert.Equal("decision", File.ReadAllText(Path.Combine(folder, "decision.txt")));
        }

        [Fact] // J21
        public void DocumentsAreSentDigitallyAndAudited()
        {
            string c = Case(out string mail, out string text, out string address);
            // ADDRESSES "ALL" picks every address linked to the case, here the single one from
            // Case.
            Run("BACKGROUNDSERVICE_SENDDIGITALLY", "<P><MainItemKey>" + c + "</MainItemKey><FILES>{\"FileKey\":\"" + text + "\"}</FILES><ADDRESSES>ALL</ADDRESSES></P>");
            JObject record = Record("senddigitally", c);
            Assert.Equal("jan@example.org", (string)record["addresses"][0]["email"]);
            Assert.Equal("Acme", (string)record["company"]);
            DataRow audit = Row("SELECT * FROM AUDIT WHERE AUDIT_RECORD_KEY = @p0", c);
            Assert.Equal("ActionCreatedItem", audit["AUDIT_TYPE"]);
            // The audit text ties together the transaction id, the file keys and the address keys.
            Assert.Contains("transaction " + record["transactionId"] + "): 1 file(s) [" + text + "] to 1 address(es) [" + address + "]", (string)audit["AUDIT_DETAILS"]);
        }

        [Fact]
        public void AnAddressWithoutEmailStopsTheSendAndNothingIsAudited()
        {
            // With EMAIL1 NULL on the only requested address, the send must stop before any
            // request reaches the service.
            string c = Case(out _, out string text, out string address, email: null);
            Run("BACKGROUNDSERVICE_SENDDIGITALLY", "<P><MainItemKey>" + c + "</MainItemKey><FILES>{\"FileKey\":\"" + text + "\"}</FILES><ADDRESSES>" + address + "</ADDRESSES></P>");
            Assert.Null(Record("senddigitally", c));
            Assert.Null(Row("SELECT * FROM AUDIT WHERE AUDIT_RECORD_KEY = @p0", c));
        }

        [Fact] // J23: the worker shows the licence refusal; the work behind the check runs here
        public void AuditLogMonitorWarnsByMailAboutUnusualActivity()
        {
            // The process row ends with NOT_ENABLED; the steps below call the classes the process
            // would use.
            Assert.Equal("NOT_ENABLED", Run("AUDITLOGMONITOR", "")["STATUS_TEXT"]);
            string user = "alm" + m_sId;
            // Day d, for d from 1 to 10, gets d READ records at 10:00 that day, so the past daily
            // counts are 1, 2, ..., 10.
            for (int day = 1; day <= 10; day++)
                for (int n = 0; n < day; n++)
                    Exec("INSERT INTO AUDIT (AUDIT_KEY, AUDIT_DATE, AUDIT_USER, AUDIT_TYPE) VALUES (@p0, @p1, @p2, 'READ')", DornenoGlobal.DornenoGetUID(), DateTime.Today.AddDays(-day).AddHours(10), user);
            // Twenty records today lie well above any past day's count.
            for (int n = 0; n < 20; n++)
                Exec("INSERT INTO AUDIT (AUDIT_KEY, AUDIT_DATE, AUDIT_USER, AUDIT_TYPE) VALUES (@p0, @p1, @p2, 'READ')", DornenoGlobal.DornenoGetUID(), DateTime.Now, user);
            Setting("ALMTHRESHOLDPERCENTILE", "90");
            Setting("ALMEMAILRECIPIENTS", "security@example.org");
            Setting("ALMSMTPSERVER", "127.0.0.1:2561");
            var app = new App(App.GetDornenoAdminIniPath());
            using (var config = new JZD.Config(app))
            {
                // The aggregate table has to exist before thresholds and warnings are written to
                // AUDIT_AGGREGATE.
                Assert.True(config.CreateAggregateTable());
                Assert.NotNull(config.InstallEmailTemplates());
            }
            using (var s = new JZD.Scheduler(app))
            {
                // Aggregates the audit history, computes per-user thresholds at lt.Threshold and
                // stores them as THRESHOLD rows.
                using (var lt = new JZD.LongTermDataCollectorJZD(app, s))
                    lt.WriteAggregateTable(new Dorneno.ML.LogCheck.Common.DistributionComputer(lt.Threshold).ComputeThresholds(lt.AggregateAuditRecords()));
                // 9.1 equals the 90th percentile of the counts 1..10 with linear interpolation:
                // rank 0.9 × 9 = 8.1 lies between the 9th and 10th values, giving 9 + 0.1 × 1 =
                // 9.1.
                Assert.Equal(9.1, Convert.ToDouble(Row("SELECT THRESHOLD FROM AUDIT_AGGREGATE WHERE AGG_TYPE = 'THRESHOLD' AND AUDIT_USER = @p0", user)[0]), 3);
                // Compares today's counts with the stored thresholds; 20 > 9.1 must yield at least
                // one report.
                using (var st = new JZD.ShortTermDataCollectorJZD(app, s))
                    Assert.True(st.GenerateReports() >= 1);
                using (var email = new JZD.EmailBuilderJZD(app, s))
                {
                    string text = email.CombineAllWarnings();
                    Assert.Contains(user + ": 20 audit records (threshold 9.1)", text);
                    email.SendEmail(text);
                }
            }
            Assert.Contains(Directory.GetFiles("/tmp/dorneno-smtp").Select(File.ReadAllText), m => m.Contains(user + ": 20 audit records") && m.Contains("security@example.org"));
            // After sending, the user's WARNING row is marked SENT = '1'.
            Assert.Equal("1", Row("SELECT SENT FROM AUDIT_AGGREGATE WHERE AGG_TYPE = 'WARNING' AND AUDIT_USER = @p0", user)[0]);
        }

        [Fact] // J25
        public void DueReportIsGeneratedAndItsNextDateSet()
        {
            string book = "B" + m_sId;
            // The book key is only used as parent key; the semicolon in the first title tests
            // quoting in the semicolon-separated output.
            Exec("INSERT INTO ITEM (ITEM_KEY, IT_PARENT_KEY, ITEMTYPE_KEY, TITLE) VALUES (@p0, @p1, 'FOLDER', 'First; case'), (@p2, @p1, 'FOLDER', 'Second')", "F1" + m_sId, book, "F2" + m_sId);
            // Three days and one hour back, so start + 3 days is still one hour in the past.
            DateTime start = DateTime.Now.AddDays(-3).AddHours(-1);
            string key = "RPT" + m_sId;
            Exec("INSERT INTO ITEM (ITEM_KEY, IT_PARENT_KEY, ITEMTYPE_KEY, TEXT1, NUM2, BOL2, TEXT2, DATE3, DATE4, TEXT3, TEXT5) VALUES (@p0, 'RPTGLOBAL', 'REPORT', @p1, 2, '1', 'D1', @p2, @p3, 'FOLDER', @p4)",
                key, "Cases " + m_sId, start, DateTime.Now.AddMinutes(-5), book);
            try
            {
                DataRow row = Run("CONTINUOUSBACKGROUNDSERVICE_RPTGEN", "");
                Assert.Contains("RPTGEN_01GENERATED=", (string)row["STATUS_ADDITIONALINFO"]);
                DataRow report = Row("SELECT * FROM ITEM WHERE ITEM_KEY = @p0", key);
                // The expected next date is start + 4 days, the first whole-day step from DATE3
                // after now, compared to the minute.
                Assert.Equal(start.AddDays(4).ToString("yyyy-MM-dd HH:mm"), Convert.ToDateTime(report["DATE4"]).ToString("yyyy-MM-dd HH:mm"));
                // TEXT9 holds the path of the generated file: a header line and one line per
                // folder, three in all.
                string[] lines = File.ReadAllLines((string)report["TEXT9"]);
                Assert.Equal(3, lines.Length);
                // Fields are separated by ';' and the title containing ';' is quoted.
                Assert.StartsWith("F1" + m_sId + ";\"First; case\"", lines[1]);
            }
            finally
            {
                // every report of RPTGLOBAL is looked at in each run: the next run finds none of this one
                Exec("DELETE FROM ITEM WHERE ITEM_KEY = @p0", key);
            }
        }

        [Fact] // J27
        public void OnDemandScanDescribesTheNewScans()
        {
            string source = Path.Combine(Path.GetTempPath(), "dorneno-scans-" + m_sId);
            Directory.CreateDirectory(Path.Combine(source, "jan"));
            File.WriteAllText(Path.Combine(source, "jan", "scan1.pdf"), "%PDF");
            // %USER% stands for the user folder, so "jan" becomes the user of the scan.
            Setting("SCANSOURCE", Path.Combine(source, "%USER%"));
            OnDemandScanQueue.Initialize();
            // The queue processes the request in the background; the test polls up to 100 × 100 ms
            // = 10 s for the .dsi file and then terminates the queue.
            OnDemandScanQueue.RequestOnDemandScanProcess(new App(App.GetDornenoAdminIniPath()));
            string dsi = Path.Combine(source, "jan", "scan1.pdf.dsi");
            for (int i = 0; i < 100 && !File.Exists(dsi); i++)
                Thread.Sleep(100);
            OnDemandScanQueue.Terminate();
            string text = File.ReadAllText(dsi);
            Assert.Contains("User=jan", text);
            Assert.Contains("ProcessQROutput=0", text);   // QR splitter pages need licence option BARC
        }

        [Fact] // behind the BARC check: the QR codes of a new scan go into its batch description
        public void OnDemandScanReadsTheQrCodesOfAScan()
        {
            string source = Path.Combine(Path.GetTempPath(), "dorneno-qrscans-" + m_sId);
            Directory.CreateDirectory(Path.Combine(source, "jan"));
            // ZXing draws a 300 × 300 QR code holding "CASE-1", saved as a PNG in the user's scan
            // folder.
            using (var qr = new ZXing.BarcodeWriter { Format = ZXing.BarcodeFormat.QR_CODE, Options = { Width = 300, Height = 300 } }.Write("CASE-1"))
                qr.Save(Path.Combine(source, "jan", "scan1.png"), System.Drawing.Imaging.ImageFormat.Png);
            Setting("SCANSOURCE", Path.Combine(source, "%USER%"));
            using (var process = new OnDemandScanProcess(new App(App.GetDornenoAdminIniPath()), "DornenoAdmin"))
            {
                var outs = new object[2];
                // Invokes the non-public ConfigureScanJobMonitor; its two out parameters are
                // returned in outs, and outs[0] is the barcode file.
                using (var monitor = (ScanJobMonitor)typeof(OnDemandScanProcess).GetMethod("ConfigureScanJobMonitor", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(process, outs))
                {
                    Assert.Equal("0", monitor.Configuration["DetectQRSplitterPages"]);   // the licence refuses BARC
                    monitor.Configuration["DetectQRSplitterPages"] = "1";
                    // Work reads the QR codes through this barcode file, so it is set before
                    // calling Work.
                    process.m_BarcodeFile = (DornenoBarcode.BarcodeFile)outs[0];
                    // Work returns the number of scans handled, here the one PNG.
                    Assert.Equal(1, monitor.Work());
                }
            }
            Assert.Contains("[BARCODE]\r\nCount=1\r\nCode1=CASE-1\r\nProcessed=", File.ReadAllText(Path.Combine(source, "jan", "scan1.png.dsi")));
        }
    }
}
