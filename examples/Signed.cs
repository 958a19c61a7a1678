/*
 * Run dispatches to Put or Show. Put writes the signing settings into GLOBAL_VAR and stores a
 * container, document and file item, with contract.pdf as the file. It then writes the signing
 * service's files for one transaction under a customer folder and queues a SignedDocumentMessage
 * that points at the file item. The worker is meant to run between Put and Show, and Show is given
 * the file key that Put prints. Show reads back the file item and the items stored beside it in
 * the same document, the document's PROCESSED field, SIGNINGINFO rows and 'Signed' audit rows.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using Backend;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNias;
using Dorneno.Signing.Common;
using Newtonsoft.Json;

namespace Examples
{
    // J26, signed documents (012's DecosContinuousProcessSigned, run by the worker 028):
    //   mono examples/bin/Debug/Examples.exe Signed put [ini]   - the requester's and the signing
    //        service's part: the signing settings, a document with contract.pdf, the service's
    //        transaction with the signed PDF and audit log (in the stand-in's folder), and the
    //        signed-document message on the customer queue (azurite);
    //   KILL_AFTER=20 bash 028_DornenoBackgroundServices/run-process.sh SIGNED  - the worker;
    //   mono examples/bin/Debug/Examples.exe Signed show <file key> [ini]  - what it stored.
    // Needs .ci/services/mariadb.sh, azurite.sh and signingservice.sh.
    public static class Signed
    {
        /// <summary>
        /// Used as the SIGNINGSERVICECUSTOMERID setting and as the folder name of the service's
        /// data, so the two always agree.
        /// </summary>
        private const string Customer = "5e1a7c01-2d3b-4c5d-8e6f-000000000026";
        /// <summary>
        /// Used as the SIGNINGSERVICEQUEUEID setting and as the id of the queue the message is put
        /// on.
        /// </summary>
        private const string QueueId = "5e1a7c02-2d3b-4c5d-8e6f-000000000026";

        public static void Run(string[] args)
        {
            // Only "show" followed by a key reaches Show, e.g. `Signed show K a.ini` gives
            // Show(a.ini, K). A bare `Signed show` falls through to Put with the default ini, and
            // `Signed put b.ini` gives Put(b.ini).
            string mode = args.Length > 0 ? args[0] : "put";
            if (mode == "show" && args.Length > 1)
                Show(new App(args.Length > 2 ? args[2] : App.GetDornenoAdminIniPath()), args[1]);
            else
                Put(args.Length > 1 ? args[1] : App.GetDornenoAdminIniPath());
        }

        private static void Put(string ini)
        {
            App app = new App(ini);
            // Six name/value pairs. PROCESSED is the completion field that Show reads back, and 0
            // for SIGNEDPDFREPLACESORIGINALFILE asks for the signed PDF to be kept beside the
            // original file.
            foreach (var kv in new[] { new[] { "SIGNINGSERVICEENABLED", "1" }, new[] { "SIGNINGSERVICECUSTOMERID", Customer },
                new[] { "SIGNINGSERVICEQUEUEID", QueueId }, new[] { "SIGNINGSERVICECOMPLETIONFIELD", "PROCESSED" },
                new[] { "SIGNEDPDFREPLACESORIGINALFILE", "0" }, new[] { "DOCROOT", Path.Combine(Path.GetTempPath(), "dorneno-docroot") } })
                ParamSql.Exec(app, "REPLACE INTO GLOBAL_VAR (SESSION_VARIABLE, SESSION_VALUE) VALUES (@p0, @p1)", kv[0], kv[1]);
            // A new App is built after the writes, so that settings it reads when constructed
            // include the values just stored.
            app = new App(ini);
            // The sample PDFs are read from data/signed beside the executable.
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "signed");

            // the document and its file, as a user stores them before asking for signatures
            OGaltaNiaContainer book = new OGaltaNiaContainer { Application = app };
            // The nesting is container under CONTAINERMENU, document under the container, and file
            // under the document. Show relies on this when it looks for siblings of the file.
            book.NewItem("CONTAINERMENU", "CONTAINER");
            OGaltaNiaDocument doc = new OGaltaNiaDocument { Application = app };
            doc.NewItem(book.ItemKey, "DOCUMENT");
            OGaltaNiaBlob file = new OGaltaNiaBlob { Application = app };
            file.NewItem(doc.ItemKey, "BLOB", "", Path.Combine(data, "contract.pdf"), "contract.pdf");
            Console.WriteLine("document " + doc.ItemKey + ", file " + file.ItemKey + " (" + file.FileName + ")");

            // the signing service's side: the transaction with the signed PDF and its audit log
            Guid transactionId = Guid.NewGuid(), documentId = Guid.NewGuid();
            // This folder must be the one the signing service reads its data from.
            string folder = Environment.GetEnvironmentVariable("SIGNINGSERVICE_DATA") ?? "/tmp/signingservice";
            // The layout is <folder>/<customer>/<transaction id>, and status.json sits one level
            // up at the customer level.
            string dir = Path.Combine(folder, Customer, transactionId.ToString());
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(folder, Customer, "status.json"), "{\"CustomerName\": \"Example municipality\"}");
            DateTimeOffset signedOn = DateTimeOffset.Now;
            // ExternalId is the document's key parsed as a Guid, so a key that is not in GUID form
            // throws FormatException here. The one Documents entry uses documentId, which names
            // the two PDFs copied below, and SignedOn matches the queued message.
            File.WriteAllText(Path.Combine(dir, "transaction.json"), JsonConvert.SerializeObject(new
            {
                ExternalId = new Guid(doc.ItemKey),
                AdditionalData = "{\"UserItemKey\": \"\"}",
                Documents = new[] { new { Id = documentId, Signed = signedOn, AuditLogBlobStorageKey = Guid.NewGuid() } },
                Signatures = new[] { new { EmailAddress = "a.tester@example.org", Name = "A. Tester" } }
            }));
            // The signed PDF is named <documentId>.pdf and the audit log <documentId>-audit.pdf,
            // next to transaction.json.
            File.Copy(Path.Combine(data, "contract-signed.pdf"), Path.Combine(dir, documentId + ".pdf"));
            File.Copy(Path.Combine(data, "contract-audit.pdf"), Path.Combine(dir, documentId + "-audit.pdf"));

            // The message's ExternalId is the file item, while the transaction's ExternalId is the
            // document.
            var message = new SignedDocumentMessage
            {
                ExternalId = new Guid(file.ItemKey), SignedOn = signedOn, TransactionId = transactionId,
                DocumentId = documentId, TransactionCompleted = true
            };
            // The queue is named from the configured prefix and QueueId as an incoming queue. The
            // using block disposes it once the message is added.
            using (var queue = new CustomerQueue(app.Config.SigningServiceQueuePrefix, new Guid(QueueId), CustomerQueueType.Incoming))
            {
                queue.AddMessage(message, CancellationToken.None);
                Console.WriteLine("message on queue " + queue.CloudQueue.Name + ": " + JsonConvert.SerializeObject(message));
            }
            Console.WriteLine("next: KILL_AFTER=20 bash 028_DornenoBackgroundServices/run-process.sh SIGNED");
            Console.WriteLine("then: mono examples/bin/Debug/Examples.exe Signed show " + file.ItemKey);
        }

        /// <summary>
        /// Prints what the worker stored for fileKey. It reads only the database and the stored
        /// files.
        /// </summary>
        private static void Show(App app, string fileKey)
        {
            OGaltaNiaBlob file = new OGaltaNiaBlob { Application = app, ItemKey = fileKey };
            // A null row means no item with that key exists, and nothing further is printed.
            if (file.ItemDataRow == null)
            {
                Console.WriteLine("no file item " + fileKey);
                return;
            }
            // Column BOL7 of the original file is printed as its signed flag.
            Console.WriteLine("original file " + fileKey + ": " + file.FileName + ", signed (BOL7) " + file.ItemDataRow["BOL7"]);
            string doc = file.ParentItem;
            // @p0 is fileKey and @p1 is the document. The query selects every undeleted BLOB in
            // the same document except the original. The LEFT JOIN adds the relation type only
            // when an undeleted ITEMREL runs from the original file to that item, so unlinked
            // files still appear.
            foreach (DataRow dr in ParamSql.Query(app, "SELECT I.ITEM_KEY, I.TITLE, I.TEXT9, I.DATE5, R.RELTYPE_KEY FROM ITEM I LEFT JOIN ITEMREL R ON R.CHILD_KEY = I.ITEM_KEY AND R.PARENT_KEY = @p0 AND R.ITEMREL_DELETED IS NULL " +
                "WHERE I.IT_PARENT_KEY = @p1 AND I.ITEMTYPE_KEY = 'BLOB' AND I.ITEM_KEY <> @p0 AND I.ITEM_DELETED IS NULL", fileKey, doc).Rows)
            {
                OGaltaNiaBlob b = new OGaltaNiaBlob { Application = app, ItemKey = Convert.ToString(dr["ITEM_KEY"]) };
                // DBNull columns are left out, so a file with no relation or no signers prints
                // only its title, path and size.
                Console.WriteLine("  stored " + dr["TITLE"] + " (" + b.FileName + ", " + new FileInfo(b.FileName).Length + " bytes)" +
                    (dr["RELTYPE_KEY"] is DBNull ? "" : ", linked " + dr["RELTYPE_KEY"]) + (dr["TEXT9"] is DBNull ? "" : ", signers " + dr["TEXT9"] + " on " + dr["DATE5"]));
            }
            // The completion field set in Put, read from the document item.
            Console.WriteLine("document " + file.ParentItem + " PROCESSED = " + ParamSql.First(app, "SELECT PROCESSED FROM ITEM WHERE ITEM_KEY = @p0", doc));
            // SIGNINGINFO rows of both the original file and its document, ordered by INFO_TYPE.
            foreach (DataRow dr in ParamSql.Query(app, "SELECT ITEM_KEY, INFO_TYPE, INFO_DATA FROM SIGNINGINFO WHERE ITEM_KEY IN (@p0, @p1) ORDER BY INFO_TYPE", fileKey, doc).Rows)
                Console.WriteLine("signing info " + dr["INFO_TYPE"] + " of " + dr["ITEM_KEY"] + ": " + dr["INFO_DATA"]);
            // Audit rows of type 'Signed' on any child item of the document.
            foreach (DataRow dr in ParamSql.Query(app, "SELECT A.AUDIT_RECORD_KEY, A.AUDIT_TYPE, A.AUDIT_DETAILS FROM AUDIT A JOIN ITEM I ON I.ITEM_KEY = A.AUDIT_RECORD_KEY WHERE I.IT_PARENT_KEY = @p0 AND A.AUDIT_TYPE = 'Signed'", doc).Rows)
                Console.WriteLine("audit " + dr["AUDIT_TYPE"] + " on " + dr["AUDIT_RECORD_KEY"] + ": " + dr["AUDIT_DETAILS"]);
        }
    }
}
