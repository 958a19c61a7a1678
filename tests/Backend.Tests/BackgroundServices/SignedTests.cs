/*
 * Runs DecosContinuousProcessSigned through DornenoContinuousBackgroundProcessStarter against the
 * HTTP signing service, whose answers come from files under /tmp/signingservice/{customer}, with a
 * fresh customer and queue id for each test. The constructor writes the global settings the
 * process reads. Each test then writes transaction JSON and PDFs, puts SignedDocumentMessages on
 * the incoming CustomerQueue and calls RunUntil, which polls the database until an expected row
 * shows up and then stops the process. The assertions read ITEM, ITEMREL, SIGNINGINFO and AUDIT
 * rows and peek the queue to see what was left on it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Dorneno.BackgroundServices.ContinuousBackgroundServices;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNias;
using Dorneno.Signing.Common;
using Microsoft.Azure.Storage.Queue;
using Newtonsoft.Json;
using Xunit;

namespace Backend.Tests.BackgroundServices
{
    // 012's DecosContinuousProcessSigned run by the worker's starter (J14) on a queue of its own in
    // azurite, against the signing service stand-in (.ci/services/signingservice.sh, data in
    // /tmp/signingservice).
    public class SignedTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own customer folder and
        /// queue name, and messages left by one test are never read by another.
        /// </summary>
        private readonly Guid m_customer = Guid.NewGuid(), m_queueId = Guid.NewGuid();
        private readonly App m_App;

        public SignedTests()
        {
            // NewApp first points DOCROOT at the temp docroot. m_App is built only after the
            // GLOBAL_VAR writes below, the same way NewApp rebuilds after changing DOCROOT, so its
            // Config holds these values.
            App app = Backend.Tests.GaltaNias.ItemModelTests.NewApp();
            // REPLACE keeps a single row per variable across tests. PROCESSED names the ITEM
            // column the tests later expect to hold "J", and SIGNEDPDFREPLACESORIGINALFILE "0"
            // goes with the signed PDF becoming an item of its own, linked to the original.
            foreach (var kv in new[] { new[] { "SIGNINGSERVICEENABLED", "1" }, new[] { "SIGNINGSERVICECUSTOMERID", m_customer.ToString() },
                new[] { "SIGNINGSERVICEQUEUEID", m_queueId.ToString() }, new[] { "SIGNINGSERVICECOMPLETIONFIELD", "PROCESSED" }, new[] { "SIGNEDPDFREPLACESORIGINALFILE", "0" } })
                ParamSql.Exec(app, "REPLACE INTO GLOBAL_VAR VALUES (@p0, @p1)", kv[0], kv[1]);
            m_App = new App(App.GetDornenoAdminIniPath());
            Directory.CreateDirectory(Path.Combine("/tmp/signingservice", m_customer.ToString()));
            // Answers the customers/{customer}/status route with a CustomerName for this customer.
            File.WriteAllText(Path.Combine("/tmp/signingservice", m_customer.ToString(), "status.json"), "{\"CustomerName\": \"Test\"}");
        }

        /// <summary>
        /// The same prefix, queue id and Incoming type give the same name through BuildName as the
        /// queue the process reads, and the constructor creates that queue if it is missing.
        /// </summary>
        private CustomerQueue Queue() { return new CustomerQueue(m_App.Config.SigningServiceQueuePrefix, m_queueId, CustomerQueueType.Incoming); }

        private string[] Peek()
        {
            // Peeking leaves messages on the queue and returns at most 32. Messages a reader has
            // taken and hidden for its visibility time are not included.
            using (var q = Queue())
                return q.CloudQueue.PeekMessages(32).Select(m => m.AsString).ToArray();
        }

        private string Sql(string sql, params object[] values) { return ParamSql.First(m_App, sql, values); }

        // the worker's starter on a stored SIGNED row until the condition holds (at most 60 s)
        private DornenoContinuousBackgroundProcessStarter RunUntil(Func<bool> done)
        {
            // The starter gets only the id of this new BACKGROUNDPROCESS row named SIGNED.
            string id = DornenoGlobal.DornenoGetUID();
            ParamSql.Exec(m_App, "INSERT INTO BACKGROUNDPROCESS (PROCESS_ID, PROCESS_NAME) VALUES (@p0, 'SIGNED')", id);
            var starter = new DornenoContinuousBackgroundProcessStarter();
            // A background thread cannot keep the test host alive if the process never returns.
            // The loop tries done every 250 ms, at most 240 times, so about 60 s.
            var thread = new Thread(() => starter.RunBackgroundProcessFromGuid(id)) { IsBackground = true };
            thread.Start();
            bool ok = false;
            // Assigning ok = done() inside the condition keeps the last result, so after a timeout
            // ok is false and the Assert fails only after the process has been stopped.
            for (int i = 0; i < 240 && !(ok = done()); i++)
                Thread.Sleep(250);
            // StartedBackgroundProcess is still null if the thread has not started it yet. The
            // process is stopped before the Assert so that a failing test does not leave a worker
            // reading the database during the next test.
            starter.StartedBackgroundProcess?.OnServiceStop();
            Assert.True(ok);
            return starter;
        }

        /// <summary>
        /// Creates a DOCUMENT under CONTAINERMENU holding one BLOB that stores a small text file
        /// titled contract.pdf. The file item's key is what the messages carry as ExternalId.
        /// </summary>
        private OGaltaNiaBlob NewFile(out OGaltaNiaDocument doc)
        {
            doc = new OGaltaNiaDocument { Application = m_App };
            Assert.True(doc.NewItem("CONTAINERMENU", "DOCUMENT"));
            string path = Path.Combine(Path.GetTempPath(), doc.ItemKey + ".pdf");
            File.WriteAllText(path, "%PDF-1.4 original");
            var file = new OGaltaNiaBlob { Application = m_App };
            Assert.True(file.NewItem(doc.ItemKey, "BLOB", "", path, "contract.pdf"));
            return file;
        }

        [Fact] // J26
        public void SignedPdfAndAuditLogAreStoredOnTheFile()
        {
            OGaltaNiaDocument doc;
            OGaltaNiaBlob file = NewFile(out doc);
            Guid t = Guid.NewGuid(), d = Guid.NewGuid();
            string dir = Path.Combine("/tmp/signingservice", m_customer.ToString(), t.ToString());
            Directory.CreateDirectory(dir);
            // The transaction's ExternalId is the document item, while the message's ExternalId is
            // the file item. The SIGNINGINFO rows checked below follow this: "Transaction" on the
            // document, "Document" on the file. Setting AuditLogBlobStorageKey marks an audit log
            // as available.
            File.WriteAllText(Path.Combine(dir, "transaction.json"), JsonConvert.SerializeObject(new
            {
                ExternalId = new Guid(doc.ItemKey),
                Documents = new[] { new { Id = d, Signed = DateTimeOffset.Now, AuditLogBlobStorageKey = Guid.NewGuid() } },
                Signatures = new[] { new { EmailAddress = "a@example.org", Name = "A" } }
            }));
            File.WriteAllText(Path.Combine(dir, d + ".pdf"), "%PDF-1.4 signed");
            File.WriteAllText(Path.Combine(dir, d + "-audit.pdf"), "%PDF-1.4 audit");
            using (var q = Queue())
                q.AddMessage(new SignedDocumentMessage { ExternalId = new Guid(file.ItemKey), SignedOn = DateTimeOffset.Now, TransactionId = t, DocumentId = d, TransactionCompleted = true }, CancellationToken.None);

            // The signed PDF is stored as an item whose key is the service document id in item-key
            // form, 32 upper-case hex digits without dashes, the same as Conversion.ToItemKey
            // produces.
            string signedKey = d.ToString("N").ToUpperInvariant();
            // Only the document's Transaction row is waited on; the checks after it assume the
            // other writes are done by the time it appears.
            RunUntil(() => Sql("SELECT INFO_TYPE FROM SIGNINGINFO WHERE ITEM_KEY = @p0", doc.ItemKey) == "Transaction");

            var signed = new OGaltaNiaBlob { Application = m_App, ItemKey = signedKey };
            Assert.Equal("%PDF-1.4 signed", File.ReadAllText(signed.FileName));
            // TEXT9 of the signed item lists each signer from Signatures as "Name <email>".
            Assert.Equal("A <a@example.org>", Sql("SELECT TEXT9 FROM ITEM WHERE ITEM_KEY = @p0", signedKey));
            Assert.Equal("SIGNEDPDF", Sql("SELECT RELTYPE_KEY FROM ITEMREL WHERE PARENT_KEY = @p0 AND CHILD_KEY = @p1", file.ItemKey, signedKey));
            string auditKey = Sql("SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = @p0 AND TITLE LIKE '%-audit.pdf'", doc.ItemKey);
            Assert.Equal("%PDF-1.4 audit", File.ReadAllText(new OGaltaNiaBlob { Application = m_App, ItemKey = auditKey }.FileName));
            Assert.Equal("J", Sql("SELECT PROCESSED FROM ITEM WHERE ITEM_KEY = @p0", doc.ItemKey));
            Assert.Equal("Document", Sql("SELECT INFO_TYPE FROM SIGNINGINFO WHERE ITEM_KEY = @p0", file.ItemKey));
            Assert.StartsWith("SIGNED ", Sql("SELECT AUDIT_DETAILS FROM AUDIT WHERE AUDIT_TYPE = 'Signed' AND AUDIT_RECORD_KEY = @p0", file.ItemKey));
            // The handled message was deleted, not put back.
            Assert.Empty(Peek());
        }

        [Fact]
        public void ActivityWaitingForSigningIsHandledAsTheRequester()
        {
            OGaltaNiaDocument doc;
            OGaltaNiaBlob file = NewFile(out doc);
            // A unique login each run, because user rows stay in the shared database.
            string login = "requester" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var user = new OGaltaNiaUser { Application = m_App };
            Assert.True(user.NewItem("USERMENU", "USRINFO"));
            user.ItemDataRow["TEXT7"] = login;
            Assert.True(user.Commit());
            ParamSql.Exec(m_App, "INSERT INTO USER_VAR (USER_KEY, SESSION_VARIABLE, SESSION_VALUE) VALUES (@p0, 'LANGUAGE', 'EN')", login);
            var activity = new OGaltaNiaWFLinkInstance { Application = m_App };
            Assert.True(activity.NewItem(doc.ItemKey, "WORKFLOWLINKINSTANCE"));
            activity.ItemDataRow["BOL1"] = "1";
            Assert.True(activity.Commit());
            Guid t = Guid.NewGuid(), d = Guid.NewGuid();
            string dir = Directory.CreateDirectory(Path.Combine("/tmp/signingservice", m_customer.ToString(), t.ToString())).FullName;
            // Here the transaction's ExternalId is the workflow activity, and AdditionalData names
            // the requester's user item. TEXT1 of the activity is then expected to hold that
            // user's login.
            File.WriteAllText(Path.Combine(dir, "transaction.json"), JsonConvert.SerializeObject(new
            {
                ExternalId = new Guid(activity.ItemKey), AdditionalData = JsonConvert.SerializeObject(new { UserItemKey = user.ItemKey }),
                Documents = new[] { new { Id = d, Signed = DateTimeOffset.Now } }, Signatures = new object[0]
            }));
            File.WriteAllText(Path.Combine(dir, d + ".pdf"), "%PDF-1.4 signed");
            using (var q = Queue())
                q.AddMessage(new SignedDocumentMessage { ExternalId = new Guid(file.ItemKey), SignedOn = DateTimeOffset.Now, TransactionId = t, DocumentId = d, TransactionCompleted = true }, CancellationToken.None);

            // Waits for any value in PROCESSED rather than for a SIGNINGINFO row.
            var starter = RunUntil(() => Sql("SELECT PROCESSED FROM ITEM WHERE ITEM_KEY = @p0", doc.ItemKey) != "");
            Assert.Equal(login, Sql("SELECT TEXT1 FROM ITEM WHERE ITEM_KEY = @p0", activity.ItemKey));
            // the worker's own user again after the activity: its language gives the completion value
            Assert.Equal("J", Sql("SELECT PROCESSED FROM ITEM WHERE ITEM_KEY = @p0", doc.ItemKey));
            // The process's App is back on its own user after the activity; a user left as the
            // requester would fail here.
            Assert.NotEqual(login, starter.StartedBackgroundProcess.App.User.UserName);
        }

        [Fact]
        public void UnknownItemIsRequeuedWithItsTimestampUntilTooOld()
        {
            // A random ExternalId matches no item, and its "abc" must survive behind the requeue
            // marker. tooOld carries a marker stamped 91 minutes ago.
            var unknown = new SignedDocumentMessage { ExternalId = Guid.NewGuid(), AdditionalData = "abc", TransactionId = Guid.NewGuid(), DocumentId = Guid.NewGuid() };
            var tooOld = new SignedDocumentMessage { ExternalId = Guid.NewGuid(), TransactionId = Guid.NewGuid(), DocumentId = Guid.NewGuid(),
                AdditionalData = "REQUEUE:" + DornenoGlobal.TimestampString(DateTime.UtcNow.AddMinutes(-91)) };
            using (var q = Queue())
            {
                q.AddMessage(unknown, CancellationToken.None);
                q.AddMessage(tooOld, CancellationToken.None);
            }
            // the unknown one comes back marked (first requeue), the one first requeued 91 min ago is given up
            string[] seen = null;
            // Done when exactly one message is visible and it carries the marker: the unknown one
            // was put back, and the too-old one was dropped rather than put back again.
            RunUntil(() => { seen = Peek(); return seen.Length == 1 && seen[0].Contains("\"REQUEUE:"); });
            var back = JsonConvert.DeserializeObject<SignedDocumentMessage>(seen[0]);
            Assert.Equal(unknown.ExternalId, back.ExternalId);
            // The marker has the form "REQUEUE:<timestamp>|<original data>", so the original "abc"
            // stays at the end.
            Assert.EndsWith("|abc", back.AdditionalData);
            // The new marker is from this run, less than 5 minutes old, while the 91-minute-old
            // one was over the limit. So the limit lies between those two ages.
            Assert.True((DateTime.UtcNow - DornenoGlobal.TimestampToDateUTC(DecosContinuousProcessSigned.GetRequeueTimestamp(back))).TotalMinutes < 5);
        }

        [Fact]
        public void BadMessageIsDroppedAndServiceErrorIsStored()
        {
            OGaltaNiaDocument doc;
            OGaltaNiaBlob file = NewFile(out doc);
            Guid t = Guid.NewGuid();
            // The transaction has only an ExternalId (the document) and no documents, and the
            // message below names a fresh DocumentId for which the service has no file.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine("/tmp/signingservice", m_customer.ToString(), t.ToString())).FullName, "transaction.json"),
                JsonConvert.SerializeObject(new { ExternalId = new Guid(doc.ItemKey) }));
            using (var q = Queue())
            {
                // Raw text skips AddMessage's JSON, so GetNextSignedDocument catches the
                // JsonException and deletes the message without handing it on.
                q.CloudQueue.AddMessage(new CloudQueueMessage("not a signed-document message"));
                // AdditionalData starting with SGERR_ is a service error. It ends up as a JSON
                // array in the file's Errors row, and no signed item is made.
                q.AddMessage(new SignedDocumentMessage { ExternalId = new Guid(file.ItemKey), AdditionalData = "SGERR_EXPIRED", TransactionId = t, DocumentId = Guid.NewGuid() }, CancellationToken.None);
            }
            // Waits for the document's Errors row; the file's own Errors row is then checked
            // below.
            RunUntil(() => Sql("SELECT INFO_DATA FROM SIGNINGINFO WHERE INFO_TYPE = 'Errors' AND ITEM_KEY = @p0", doc.ItemKey).Length > 0);
            Assert.Equal("[\"SGERR_EXPIRED\"]", Sql("SELECT INFO_DATA FROM SIGNINGINFO WHERE INFO_TYPE = 'Errors' AND ITEM_KEY = @p0", file.ItemKey));
            // An empty result means no row, so no item other than the file was added under the
            // document.
            Assert.Equal("", Sql("SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = @p0 AND ITEM_KEY <> @p1", doc.ItemKey, file.ItemKey));
            Assert.Empty(Peek());
        }

        [Fact]
        public void RequeueMarkerRules()
        {
            // With no marker, GetRequeueTimestamp gives "". SetRequeueTimestamp prepends
            // "REQUEUE:<ts>|" and returns ts, and RemoveRequeueData strips the prefix back off.
            var m = new SignedDocumentMessage { AdditionalData = "abc" };
            Assert.Equal("", DecosContinuousProcessSigned.GetRequeueTimestamp(m));
            string ts = DecosContinuousProcessSigned.SetRequeueTimestamp(m);
            Assert.Equal("REQUEUE:" + ts + "|abc", m.AdditionalData);
            Assert.Equal(ts, DecosContinuousProcessSigned.SetRequeueTimestamp(m));  // the first timestamp is kept
            DecosContinuousProcessSigned.RemoveRequeueData(m);
            Assert.Equal("abc", m.AdditionalData);

            m.AdditionalData = "REQUEUE:bad|abc";                                     // a malformed marker is replaced
            ts = DecosContinuousProcessSigned.SetRequeueTimestamp(m);
            Assert.Equal("REQUEUE:" + ts + "|abc", m.AdditionalData);
            // A marker with no "|" and nothing after it is removed to null, not to "".
            m.AdditionalData = "REQUEUE:" + ts;
            DecosContinuousProcessSigned.RemoveRequeueData(m);
            Assert.Null(m.AdditionalData);
        }
    }
}
