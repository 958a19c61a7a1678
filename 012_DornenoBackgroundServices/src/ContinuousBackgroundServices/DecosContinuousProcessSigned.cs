/*
 * Polls the signing service's incoming customer queue for signed-document messages and applies
 * each one to the matching item in the application. For a signed file it downloads the signed PDF
 * and the audit log, stores signing data on the file and its source item, writes audit records
 * and, once the transaction is complete, can update a completion field and handle a workflow
 * activity. Work checks the service status first, then loops while Continue holds, draining the
 * static retry queue before each read. When a message's item is not found, it is put back on the
 * queue with a requeue timestamp in AdditionalData, and it is dropped once that timestamp is 90
 * minutes old. Messages that fail with HttpRequestException go into the shared retry queue and are
 * processed again without a customer queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Azure.Storage.Queue;

using Newtonsoft.Json;

using Dorneno.Signing.Common;

using DornenoApp = Dorneno.DornenoApp;
using GaltaNia = Dorneno.GaltaNia;

namespace Dorneno.BackgroundServices.ContinuousBackgroundServices
{
    /// <summary>
    /// Background process named SIGNED. Initialize decides through CanAddService whether it may
    /// run. Work keeps processing until Continue reports that the interval has elapsed or that
    /// cancellation was requested.
    /// </summary>
    public class DecosContinuousProcessSigned : DornenoContinuousBackgroundProcess
    {
        /// <summary>
        /// Age limit in minutes, measured from the first requeue timestamp. At 90 minutes or more,
        /// a message whose item is not found is logged and not requeued again.
        /// </summary>
        private const int MAXREQUEUEMINUTES = 90;
        /// <summary>
        /// Marker at the start of AdditionalData. The timestamp follows it, then "|" and the
        /// message's own data if it had any, e.g. "REQUEUE:&lt;timestamp&gt;|original".
        /// </summary>
        private const string REQUEUE_ = "REQUEUE:";
        /// <summary>
        /// Milliseconds (5 s). Used as the delay after a requeue into a queue that already held
        /// messages, the pause between retried messages and the pause between outer polling passes.
        /// </summary>
        private const int WAITAFTERREQUEUEWHENNONEMPTY = 5000;
        /// <summary>
        /// Milliseconds (50 s) to wait after a requeue when the queue was empty before it, so the
        /// requeued message is the only one there and is not read back at once.
        /// </summary>
        private const int WAITAFTERREQUEUEWHENEMPTY = 50000;

        /// <summary>
        /// Shared by every loop and wait in this class. OnServiceStop cancels it, which makes
        /// Continue return false and ends the WaitHandle.WaitOne waits early.
        /// </summary>
        private CancellationTokenSource m_cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Static, so all instances of this class share one retry queue. QueueForRetryAsync fills
        /// it and RetryPreviousMessages drains it.
        /// </summary>
        private static readonly ConcurrentQueue<SignedDocumentMessage> m_RetryMessages = new ConcurrentQueue<SignedDocumentMessage>();

        public override string GetName()
        {
            return "SIGNED";
        }

        public override string DisplayName
        {
            get { return "Process signed documents"; }
        }

        #region Public Methods

        public override void Initialize()
        {
            if (Application.Config.SigningServiceEnabled)
            {
                // A queue ID that converts to Guid.Empty leaves CanAddService false, and the
                // process is not added.
                CanAddService = !SigningService.Client.Conversion.ToGuid(Application.Config.SigningServiceQueueId).Equals(Guid.Empty);

                if (CanAddService)
                {
                    Trace.WriteLine(string.Format("Starting SIGNED background task for customer ID {0}, queue ID {1}.", Application.Config.SigningServiceCustomerId, Application.Config.SigningServiceQueueId));
                }
                else
                {
                    Trace.WriteLine(string.Format("Cannot start SIGNED background task because the queue ID for {0} is not set.", Application.Config.SigningServiceCustomerId), "WARNING");
                }
            }
            else
            {
                CanAddService = false;

                // The warning is written only when a customer ID is configured, so installations
                // that never set up signing log nothing.
                if (!string.IsNullOrEmpty(Application.Config.SigningServiceCustomerId))
                {
                    Trace.WriteLine(string.Format("Cannot start SIGNED background task because signing service is disabled for customer ID {0}.", Application.Config.SigningServiceCustomerId), "WARNING");
                }
            }

            // Set in every branch. The warning in Work reports this value as minutes.
            Interval = 30;
        }

        public override void Work()
        {
            // cStatus stays null and bStatusRetrieved stays false if the call throws. Both cases
            // end in the early return below.
            SigningService.Client.Status cStatus = null;
            bool bStatusRetrieved = false;
            if (Application.Config.SigningServiceEnabled && !string.IsNullOrEmpty(Application.Config.SigningServiceCustomerId))
            {
                try
                {
                    Guid customerId = SigningService.Client.Conversion.ToGuid(Application.Config.SigningServiceCustomerId);
                    using (SigningService.Client.Client client = new SigningService.Client.Client())
                    {
                        // RunSync blocks until the async status call completes. A null result
                        // counts as a failed connection, just like an exception.
                        cStatus = DornenoDoc.AsyncHelper.RunSync(() => client.Status_GetAsync(customerId, false));
                        if (cStatus != null)
                        {
                            bStatusRetrieved = true;
                            Trace.WriteLine($"Using signing service for customer {cStatus.CustomerName} ({customerId})");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.Write(ex);
                }
            }

            if (!bStatusRetrieved)
            {
                Trace.WriteLine(string.Format("Signing service connection could not be initialized. Messages will not be processed for the next {0} minutes.", Interval), "WARNING");
                return;
            }

            // Each outer pass opens a new CustomerQueue. The pass ends when the inner loop breaks
            // on a queue error or when an exception is caught below.
            while (Continue())
            {
                // Declared inside the outer loop, so each newly opened customer queue starts with
                // no error recorded.
                bool bErrorReported = false;
                try
                {
                    // operate on queued messages first!
                    RetryPreviousMessages();

                    // get a customer queue so we can read from it until it's empty or until timeout
                    using (CustomerQueue queue = new CustomerQueue(Application.Config.SigningServiceQueuePrefix, SigningService.Client.Conversion.ToGuid(Application.Config.SigningServiceQueueId), Dorneno.Signing.Common.CustomerQueueType.Incoming))
                    {
                        // read the queue until it's empty or there's an error
                        Trace.WriteLine("Started processing signing service queue " + Application.Config.SigningServiceQueueId + " for " + Application.Config.SigningServiceCustomerId);
                        // Reads one message at a time until Continue fails or a queue error breaks
                        // out.
                        while (Continue())
                        {
                            // Runs before every read, so messages that failed on a network error
                            // are retried ahead of new messages.
                            RetryPreviousMessages();

                            // Returns null both when the queue has no message and on a failure.
                            // LastError tells these two cases apart.
                            SignedDocumentMessage message = message = queue.GetNextSignedDocument(10, 30, m_cancellationTokenSource.Token);
                            if (message != null)
                            {
                                Trace.WriteLine("Received SignedDocumentMessage: " + JsonConvert.SerializeObject(message));
                                // Result blocks until the message is fully processed, so messages
                                // are handled one after another. The boolean outcome is not used
                                // here.
                                bool _ = ProcessMessageAsync(message, queue, m_cancellationTokenSource.Token).Result;
                            }
                            else
                            {
                                // A non-empty LastError means the read failed rather than found
                                // the queue empty.
                                if (!string.IsNullOrEmpty(queue.LastError))
                                {
                                    if (bErrorReported)
                                    {
                                        // second consecutive error -> exit, next polling interval will retry
                                        break;
                                    }

                                    // The error is logged and the inner loop is left. The outer
                                    // loop then disposes this queue and opens a new one after a
                                    // 5-second pause.
                                    bErrorReported = true;
                                    Trace.WriteLine("Error in customer queue handling: " + queue.LastError, "WARNING");
                                    break;
                                }

                                // no error and no message: reset error reported
                                bErrorReported = false;
                            }
                            // One-second pause between reads, ended early if cancellation is
                            // requested.
                            m_cancellationTokenSource.Token.WaitHandle.WaitOne(1000);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and the outer loop continues while Continue holds.
                    Trace.Write(ex);
                }

                if (Continue())
                {
                    // Thread.Sleep is not interrupted by the cancellation token, so stopping can
                    // wait up to 5 seconds here.
                    System.Threading.Thread.Sleep(WAITAFTERREQUEUEWHENNONEMPTY);
                }
            }
        }

        /// <summary>
        /// Processes each retry message with a null queue. A message whose item is still not found
        /// is therefore neither requeued nor kept, and one that fails again with
        /// HttpRequestException is put back by QueueForRetryAsync. The loop stops as soon as
        /// Continue fails.
        /// </summary>
        private void RetryPreviousMessages()
        {
            while (Continue() && m_RetryMessages.TryDequeue(out SignedDocumentMessage message))
            {
                bool _ = ProcessMessageAsync(message, null, m_cancellationTokenSource.Token).Result;
                // 5-second spacing between retried messages, cut short on cancellation.
                m_cancellationTokenSource.Token.WaitHandle.WaitOne(WAITAFTERREQUEUEWHENNONEMPTY);
            }
        }

        /// <summary>
        /// Every call also forces a full garbage collection, so one runs before each loop iteration
        /// and each retried message.
        /// </summary>
        private bool Continue()
        {
            GC.Collect();
            // IntervalElapsed bounds a run of Work to its interval, and the token reports a
            // service stop.
            return !IntervalElapsed && !m_cancellationTokenSource.IsCancellationRequested;
        }

        public override void OnServiceStop()
        {
            // Cancelled before the base stop, so the running loops and waits see the request and
            // finish.
            m_cancellationTokenSource.Cancel();
            base.OnServiceStop();
        }

        #endregion

        #region Private / Static Methods


        /// <summary>
        /// Returns true only when ProcessSignedFileMessageAsync reports success. A message with no
        /// ExternalId or no resulting item key is ignored and yields false. Exceptions are logged,
        /// and HttpRequestException also puts the message on the retry queue.
        /// </summary>
        private async Task<bool> ProcessMessageAsync(SignedDocumentMessage message, CustomerQueue queue, CancellationToken token = default)
        {
            try
            {
                if (message.ExternalId.HasValue)
                {
                    string sItemKey = SigningService.Client.Conversion.ToItemKey(message.ExternalId.Value);

                    if (sItemKey != null)
                    {
                        GaltaNia.IGaltaNia di = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sItemKey, Application);
                        // Item unknown in this database. With a queue, the requeue logic below
                        // runs. Without one, as in the retry path, it falls through and the
                        // message is dropped, because the item does not exist.
                        if (di == null || !di.ExistsOrDeleted)
                        {
                            if (queue != null)
                            {
                                // On a first requeue there is no timestamp, so nRetryMin stays 0
                                // and the message is always requeued.
                                string sTimestamp = GetRequeueTimestamp(message);
                                int nRetryMin = 0;
                                if (DornenoDoc.DornenoGlobal.IsTimestamp(sTimestamp))
                                {
                                    // Convert.ToInt32 rounds to the nearest whole minute, e.g.
                                    // 89.6 minutes gives 90, which reaches MAXREQUEUEMINUTES and
                                    // stops further requeues.
                                    nRetryMin = Convert.ToInt32(DateTime.UtcNow.Subtract(DornenoDoc.DornenoGlobal.TimestampToDateUTC(sTimestamp)).TotalMinutes);
                                }
                                Trace.WriteLine(string.Format("Received SignedDocumentMessage with item key {0} not in this JOIN database. First requeued {1} minute(s) ago.", sItemKey, nRetryMin), "WARNING");
                                if (nRetryMin < MAXREQUEUEMINUTES)
                                {
                                    // Keeps an existing valid timestamp, so the age is always
                                    // measured from the first requeue and not from the latest one.
                                    sTimestamp = SetRequeueTimestamp(message);
                                    // Peeked before AddMessage, so the check sees the queue
                                    // without the message being requeued.
                                    bool bEmpty = queue.CloudQueue.PeekMessage() == null;
                                    queue.AddMessage(message, token);
                                    Trace.WriteLine(string.Format("SignedDocumentMessage was requeued with timestamp {0}: {1}", sTimestamp, JsonConvert.SerializeObject(message)));
                                    // Task.Delay gets no token here, so a service stop still waits
                                    // out the full delay.
                                    await Task.Delay(bEmpty ? WAITAFTERREQUEUEWHENEMPTY : WAITAFTERREQUEUEWHENNONEMPTY);
                                }
                                else
                                {
                                    Trace.WriteLine(string.Format("SignedDocumentMessage was first seen at {0} UTC ({1} minutes ago), will not requeue it again. \r\n{2}", sTimestamp, nRetryMin, JsonConvert.SerializeObject(message)));
                                }
                                // Both requeued and dropped messages report false.
                                return false;
                            }
                        }

                        // An item where ExistsOrDeleted holds but Exists does not matches neither
                        // branch and falls through to return false.
                        if (di != null && di.Exists)
                        {
                            // The item exists here, yet the message was requeued, so another
                            // environment had put it back. The prefix is stripped so the later
                            // "SGERR_" check sees the message's own data.
                            if (MessageHasRequeueData(message))
                            {
                                Trace.WriteLine(string.Format("SignedDocumentMessage was requeued. Please check other JOIN environments for duplicate signing configuration: \r\n{0}", JsonConvert.SerializeObject(message)), "WARNING");
                                RemoveRequeueData(message);
                            }

                            Guid customerId = SigningService.Client.Conversion.ToGuid(Application.Config.SigningServiceCustomerId);
                            bool bSigned = false;
                            using (SigningService.Client.Client client = new SigningService.Client.Client())
                            {
                                // The signed file is handled only for blob items whose message has
                                // SignedOn set and zero SignedBy and NotSignedBy counts. Any other
                                // message only updates progress data.
                                if (message.SignedOn.HasValue && message.SignedBy == 0 && message.NotSignedBy == 0 && di is GaltaNia.IGaltaNiaBlob)
                                {
                                    // handle result of signing process
                                    bSigned = await ProcessSignedFileMessageAsync(client, message, di as GaltaNia.IGaltaNiaBlob, customerId, token);
                                }

                                // Runs for every existing item, whether or not the signed-file
                                // step ran or succeeded.
                                await UpdateSigningProgressData(client, message, di, customerId, token);
                            }
                            return bSigned;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);

                // Only HttpRequestException is put on the retry queue. Other exceptions are only
                // logged.
                await QueueForRetryAsync(message, ex, token);
            }
            finally
            {
                // Forces a collection after each message, whatever the outcome.
                GC.Collect();
            }
            return false;
        }

        /// <summary>
        /// Extracts the timestamp between the prefix and the first "|" after it. For
        /// "REQUEUE:T|abc" the search starts at index 8 (the prefix length) and returns "T".
        /// Returns String.Empty when there is no prefix, nothing follows it, or the text is not a
        /// timestamp according to IsTimestamp.
        /// </summary>
        public static string GetRequeueTimestamp(SignedDocumentMessage message)
        {
            if (MessageHasRequeueData(message))
            {
                int iEOK = message.AdditionalData.IndexOf('|', REQUEUE_.Length);
                // With no "|", the timestamp runs to the end of AdditionalData, e.g. "REQUEUE:T"
                // gives "T".
                if (iEOK < 0)
                {
                    iEOK = message.AdditionalData.Length;
                }
                // Equal to the prefix length only for "REQUEUE:|...", which has an empty
                // timestamp.
                if (iEOK > REQUEUE_.Length)
                {
                    string sTimestamp = message.AdditionalData.Substring(REQUEUE_.Length, iEOK - REQUEUE_.Length);
                    if (DornenoDoc.DornenoGlobal.IsTimestamp(sTimestamp))
                    {
                        return sTimestamp;
                    }
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Returns an existing valid timestamp unchanged and leaves the message as it is. Otherwise
        /// it stamps the current UTC time in front of the data, e.g. "abc" becomes
        /// "REQUEUE:&lt;ts&gt;|abc" and null becomes "REQUEUE:&lt;ts&gt;".
        /// </summary>
        public static string SetRequeueTimestamp(SignedDocumentMessage message)
        {
            string sTimestamp = GetRequeueTimestamp(message);
            if (String.IsNullOrEmpty(sTimestamp))
            {
                // Removes a prefix whose timestamp is invalid, so two requeue prefixes never stack
                // up.
                RemoveRequeueData(message);
                sTimestamp = DornenoDoc.DornenoGlobal.TimestampString(DateTime.UtcNow);
                string sRequeue = REQUEUE_ + sTimestamp;
                if (message.AdditionalData == null)
                {
                    message.AdditionalData = sRequeue;
                }
                else
                {
                    message.AdditionalData = sRequeue + "|" + message.AdditionalData;
                }
            }
            return sTimestamp;
        }

        /// <summary>
        /// Reverses SetRequeueTimestamp. "REQUEUE:T|abc" becomes "abc", "REQUEUE:T" becomes null,
        /// and "REQUEUE:T|" becomes an empty string, so empty original data survives the round
        /// trip.
        /// </summary>
        public static void RemoveRequeueData(SignedDocumentMessage message)
        {
            if (MessageHasRequeueData(message))
            {
                int iEOK = message.AdditionalData.IndexOf('|', REQUEUE_.Length);
                // The search starts past the prefix, so a found "|" always has an index of at
                // least 8, and -1 means there is none.
                if (iEOK > 0)
                {
                    message.AdditionalData = message.AdditionalData.Substring(iEOK + 1);
                }
                else
                {
                    message.AdditionalData = null;
                }
            }
        }

        private static bool MessageHasRequeueData(SignedDocumentMessage message)
        {
            return message.AdditionalData != null && message.AdditionalData.StartsWith(REQUEUE_);
        }

        /// <summary>
        /// An AdditionalData value starting with "SGERR_" is stored as errors on the item and its
        /// source. Otherwise, for blob items only, the service's document record is stored on the
        /// item and the transaction on its source. Exceptions are handled here, so they do not
        /// reach ProcessMessageAsync.
        /// </summary>
        private static async Task UpdateSigningProgressData(SigningService.Client.Client client, SignedDocumentMessage message, GaltaNia.IGaltaNia di, Guid customerId, CancellationToken token = default)
        {
            try
            {
                if (di is GaltaNia.IGaltaNiaBlob)
                {
                    Trace.WriteLine(string.Format("Update signing progress for {0}", Path.GetFileName(((GaltaNia.IGaltaNiaBlob)di).FileName)));
                }
                if (message.AdditionalData != null && message.AdditionalData.StartsWith("SGERR_"))
                {
                    List<string> lsErrors = new List<string>();
                    // The whole AdditionalData string becomes the single error entry.
                    lsErrors.Add(message.AdditionalData);
                    // handle and store errors of signing process   
                    DornenoApp.Signing.SetSigningInfo(di, DornenoApp.Signing.InfoType.Errors, lsErrors, null);
                    // update source document
                    await SetSourceItemSigningInfo(client, message, di, customerId, lsErrors, token);
                }
                else if (di is GaltaNia.IGaltaNiaBlob)
                {
                    // Fetches the current document record, which is stored even when the
                    // signed-file step did not run.
                    SigningService.Client.Document document = await client.Documents_GetAsync(customerId, message.TransactionId, message.DocumentId);
                    if (document != null)
                    {
                        // handle and store result of signature process
                        DornenoApp.Signing.SetSigningInfo(di, DornenoApp.Signing.InfoType.Document, document, null);
                        // update source document
                        await SetSourceItemSigningInfo(client, message, di as GaltaNia.IGaltaNiaBlob, customerId, null, token);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);

                await QueueForRetryAsync(message, ex, token);
            }
        }

        /// <summary>
        /// For a blob, it switches to the source item named by the transaction's ExternalId. If
        /// that cannot be resolved, nothing is stored. For any other item, di is used as given and
        /// the transaction is never fetched, so only errors can be stored.
        /// </summary>
        private static async Task SetSourceItemSigningInfo(SigningService.Client.Client client, SignedDocumentMessage message, GaltaNia.IGaltaNia di, Guid customerId, List<string> lsErrors, CancellationToken token = default)
        {
            SigningService.Client.Transaction transaction = null;
            if (di is GaltaNia.IGaltaNiaBlob)
            {
                // find the source document from transaction
                DornenoApp.App app = di.Application;
                // Cleared so that a failed source lookup writes nothing rather than writing to the
                // blob itself.
                di = null;
                string sItemKey = null;
                transaction = await client.Transactions_GetAsync(customerId, message.TransactionId, token);
                if (transaction != null && transaction.ExternalId.HasValue)
                {
                    sItemKey = SigningService.Client.Conversion.ToItemKey(transaction.ExternalId.Value);
                    if (sItemKey != null)
                    {
                        di = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sItemKey, app);
                    }
                }
            }

            // Errors take precedence. Transaction data is stored only when there are no errors and
            // a transaction was fetched.
            if (di != null && di.Exists)
            {
                if (lsErrors != null)
                {
                    DornenoApp.Signing.SetSigningInfo(di, DornenoApp.Signing.InfoType.Errors, lsErrors, null);
                }
                else if (transaction != null)
                {
                    // handle and store information about the signing request (all or part of it)
                    DornenoApp.Signing.SetSigningInfo(di, DornenoApp.Signing.InfoType.Transaction, transaction, null);
                }
            }
        }

        /// <summary>
        /// Obtains or creates the signed file, applies the signers and audit records, attaches the
        /// audit log PDF and, for a completed transaction, updates the completion field. Returns
        /// true once these steps finish without an exception, false on a failed download or an
        /// exception. Temporary files are always deleted in the finally block.
        /// </summary>
        private static async Task<bool> ProcessSignedFileMessageAsync(SigningService.Client.Client client, SignedDocumentMessage message, GaltaNia.IGaltaNiaBlob dibOriginalFile, Guid customerId, CancellationToken token = default)
        {
            string sTempPdfPath = System.IO.DornenoTempFile.GetTempFileName(dibOriginalFile.Application.Config.TempPath, ".pdf");
            string sTempAuditPdfPath = null;
            try
            {
                // On a redelivered message, a blob already stored under the key derived from
                // DocumentId skips the download and creation steps.
                GaltaNia.IGaltaNiaBlob dibSigned = FindProcessedBlob(message, dibOriginalFile);

                if (dibSigned == null)
                {
                    // A failed download returns false and does not use the retry queue.
                    if (!await client.DownloadFileAsync(customerId, message.TransactionId, message.DocumentId, sTempPdfPath, token))
                    {
                        Trace.WriteLine(string.Format("Failed to download signed PDF (document ID {0}) for blob {1}", message.DocumentId, dibOriginalFile.ItemKey), "WARNING");
                        return false;
                    }

                    // In replace mode the converted PDF goes into the original blob. Otherwise a
                    // separate "<name>-signed.pdf" blob is created and linked.
                    if (dibOriginalFile.Application.Config.SignedPdfReplacesOriginalFile)
                    {
                        dibOriginalFile.ProcessConvertedPdf(sTempPdfPath, true);
                        dibSigned = dibOriginalFile;
                    }
                    else
                    {
                        string sPdfFileName = Path.GetFileNameWithoutExtension(dibOriginalFile.FileName) + "-signed.pdf";
                        // The key derived from DocumentId is the one FindProcessedBlob looks up,
                        // which makes later deliveries find this blob.
                        dibSigned = CreateSeparateFile(dibOriginalFile, sTempPdfPath, sPdfFileName, SigningService.Client.Conversion.ToItemKey(message.DocumentId));
                        dibOriginalFile.LinkSignedPdf(dibSigned, true);
                    }
                }

                // Fetched even when the blob already existed, so signer data and audit records are
                // written again on redelivery.
                SigningService.Client.Transaction transaction = await client.Transactions_GetAsync(customerId, message.TransactionId, token);
                if (transaction != null)
                {
                    SigningService.Client.Document document = transaction.Documents.Where(d =>
                        d.Id.Equals(message.DocumentId)).FirstOrDefault();
                    if (document != null)
                    {
                        // update file with signing/audit data
                        if (document.Signed.HasValue)
                        {
                            // Each signature in the transaction is recorded on the signed blob
                            // with the document's signing time converted to local time.
                            foreach (SigningService.Client.Signature signature in transaction.Signatures)
                            {
                                dibSigned.UpdateAfterSign(signature.EmailAddress, signature.Name, document.Signed.Value.LocalDateTime, DateTime.MinValue);
                            }
                            // audit the signing of the original file (and the new one if it is diffferent)
                            string sAuditMemo = DornenoApp.Signing.SignatureAuditMemo("SIGNED", transaction.Signatures, document.Signed.Value.LocalDateTime);
                            // One audit record for the signed blob, plus a second one below when
                            // it is a different blob from the original. In replace mode there is
                            // only one.
                            dibOriginalFile.Application.AuditRecord("ITEM", dibSigned.ItemKey, DornenoApp.App.AuditType.Signed, string.Empty, DornenoApp.Db.Index.PK, sAuditMemo, true, null);
                            if (dibSigned != dibOriginalFile)
                            {
                                dibOriginalFile.Application.AuditRecord("ITEM", dibOriginalFile.ItemKey, DornenoApp.App.AuditType.Signed, string.Empty, DornenoApp.Db.Index.PK, sAuditMemo, true, null);
                            }
                            // The audit log is downloaded only when the document reports a storage
                            // key for it.
                            if (document.AuditLogBlobStorageKey.HasValue)
                            {
                                sTempAuditPdfPath = System.IO.DornenoTempFile.GetTempFileName(dibOriginalFile.Application.Config.TempPath, ".pdf");
                                // A failed audit log download is only logged. The method still
                                // returns true.
                                if (!await client.DownloadAuditLogAsync(customerId, message.TransactionId, message.DocumentId, sTempAuditPdfPath, token))
                                {
                                    Trace.WriteLine(string.Format("Failed to download audit log PDF (document ID {0}) for blob {1}", message.DocumentId, dibOriginalFile.ItemKey), "WARNING");
                                }
                                else
                                {
                                    string sAuditFileName = Path.GetFileNameWithoutExtension(dibOriginalFile.FileName) + "-audit.pdf";
                                    // create new file blob
                                    GaltaNia.IGaltaNiaBlob dibAudit = CreateSeparateFile(dibOriginalFile, sTempAuditPdfPath, sAuditFileName);
                                    if (dibAudit != null)
                                    {
                                        dibAudit.Commit();
                                        dibOriginalFile.Application.AuditRecord("ITEM", dibAudit.ItemKey, DornenoApp.App.AuditType.Signed, string.Empty, DornenoApp.Db.Index.PK, sAuditMemo, true, null);
                                    }
                                }
                            }
                        }
                    }

                    // Runs only for the message that marks the whole transaction as complete.
                    if (message.TransactionCompleted)
                    {
                        // update field after transaction completed: retrieve the source document and workflow instance (if there is one)
                        if (transaction.ExternalId.HasValue)
                        {
                            GaltaNia.IGaltaNia diTransactionItem = null;
                            string sItemKey = SigningService.Client.Conversion.ToItemKey(transaction.ExternalId.Value);
                            // Needs both a source key and request data. Otherwise
                            // diTransactionItem stays null when passed to UpdateCompletionField.
                            if (sItemKey != null && !string.IsNullOrEmpty(transaction.AdditionalData))
                            {
                                try
                                {
                                    // A deserialization failure is caught below. Because it is not
                                    // an HttpRequestException, it is only logged.
                                    DornenoApp.SigningRequestAdditionalData cAdditionalData = JsonConvert.DeserializeObject<DornenoApp.SigningRequestAdditionalData>(transaction.AdditionalData);
                                    diTransactionItem = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sItemKey, dibOriginalFile.Application);
                                    if (diTransactionItem != null && diTransactionItem.Exists && diTransactionItem is GaltaNia.IGaltaNiaWFLinkInstance)
                                    {
                                        // A workflow link instance is replaced by its main item
                                        // after its activity handling.
                                        diTransactionItem = HandleSigningTransactionWorkflowLinkInstance(diTransactionItem, cAdditionalData);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Trace.Write(ex);

                                    await QueueForRetryAsync(message, ex, token);
                                }
                            }
                            // Called whenever the transaction has an ExternalId, even when the
                            // source lookup failed.
                            DornenoApp.Signing.UpdateCompletionField(dibOriginalFile, true, diTransactionItem);
                        }
                    }
                }
                // Also reached when the transaction could not be fetched, in which case only the
                // file steps were done.
                return true;
            }
            catch (Exception ex)
            {
                Trace.Write(ex);

                // A network error, for example while fetching the transaction after the download,
                // queues a retry; FindProcessedBlob then finds the blob made before the error.
                await QueueForRetryAsync(message, ex, token);
            }
            finally
            {
                // Runs on every exit, including the early return after a failed download.
                DornenoDoc.DornenoFso.DeleteFile(sTempPdfPath);
                if (sTempAuditPdfPath != null)
                {
                    DornenoDoc.DornenoFso.DeleteFile(sTempAuditPdfPath);
                }
                GC.Collect();
            }
            // This is reached only after an exception was logged.
            return false;
        }

        /// <summary>
        /// Writes the completion value into the field named by SigningServiceCompletionField on the
        /// target document. The target is diTransactionItem when it is a document, otherwise the
        /// blob's parent item looked up as "DOCUMENT". Exceptions are only logged.
        /// </summary>
        private static void SetDocumentCompletionField(GaltaNia.IGaltaNiaBlob dibSigned, GaltaNia.IGaltaNia diTransactionItem)
        {
            try
            {
                DornenoApp.App appJoin = dibSigned.Application;
                string sSigningServiceCompletionField = appJoin.Config.SigningServiceCompletionField;
                if (sSigningServiceCompletionField != null)
                {
                    GaltaNia.IGaltaNiaDocument doc = (diTransactionItem is GaltaNia.IGaltaNiaDocument) ?
                        (GaltaNia.IGaltaNiaDocument)diTransactionItem : (GaltaNia.IGaltaNiaDocument)GaltaNia.GaltaNia.GetIGaltaNiaFromKey(dibSigned.ParentItem, appJoin, "DOCUMENT");

                    if (doc != null && doc.Exists)
                    {
                        // Field "PROCESSED" gets "Y" when the user language is "EN" (any case) and
                        // "J" otherwise. Any other field gets "1". E.g. field "PROCESSED" with
                        // language "en" gives "Y".
                        var s = sSigningServiceCompletionField == "PROCESSED" ? (string.Compare(appJoin.User.Language, "EN", true) == 0 ? "Y" : "J") : "1";

                        // The current value with null converted and whitespace trimmed, so " y "
                        // compares equal to "Y" below.
                        var current = Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(doc.ItemDataRow[sSigningServiceCompletionField]);

                        // The compare ignores case, so the commit is skipped when the value
                        // already matches.
                        if (0 != string.Compare(s, current, true))
                        {
                            // Macros and automatic workflow are explicitly left enabled for this
                            // commit.
                            doc.DisableMathMacros = false;
                            doc.DisableUpdateLinkedMathMacros = false;
                            doc.DisplayContext["DisableAutomaticWorkflow"] = false;
                            doc.ItemDataRow[sSigningServiceCompletionField] = s;
                            doc.Commit();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Always returns the instance's MainItem once the cast succeeds, even if handling later
        /// throws, because the reassignment comes first.
        /// </summary>
        private static GaltaNia.IGaltaNia HandleSigningTransactionWorkflowLinkInstance(GaltaNia.IGaltaNia diTransactionItem, DornenoApp.SigningRequestAdditionalData additionalData)
        {
            try
            {
                GaltaNia.IGaltaNiaWFLinkInstance wfli = (GaltaNia.IGaltaNiaWFLinkInstance)diTransactionItem;
                diTransactionItem = wfli.MainItem;
                // handle the workflow link instance
                if (wfli.HandleAfterSigning)
                {
                    // The request's UserItemKey must resolve to a login. Otherwise the activity is
                    // left unhandled.
                    if (DornenoDoc.DornenoUser.FindUserByItemKey(wfli.Application, additionalData.UserItemKey, out string sLogin))
                    {
                        // The application user is switched to the requester found from
                        // UserItemKey, so the activity is handled as that user, and switched back
                        // afterwards. If the user is not found, nothing is handled.
                        DornenoDoc.DornenoUser userBefore = wfli.Application.User;
                        wfli.Application.User = new DornenoDoc.DornenoUser(wfli.Application, sLogin);
                        try
                        {
                            // The note and memo are added only when HandleActivity reports
                            // success.
                            if (DornenoApp.EditFormService.HandleActivity(wfli))
                            {
                                wfli.AddNote(wfli.Application.LoadString("HANDLED_AFTER_SIGNING"), GaltaNia.Note.enNoteType.ntInformation);
                                wfli.CommitMemo();
                            }
                        }
                        finally
                        {
                            wfli.Application.User = userBefore;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
            finally
            {
                GC.Collect();
            }
            return diTransactionItem;
        }

        /// <summary>
        /// Queues only HttpRequestException failures, e.g. a temporary loss of network. The
        /// duplicate check compares the new message against the head of the queue only, so a
        /// duplicate further back is queued again.
        /// </summary>
        private static async Task QueueForRetryAsync(SignedDocumentMessage message, Exception ex, CancellationToken token)
        {
            try
            {
                if (ex is HttpRequestException)
                {
                    // retry later if it was a transitory error like a temporary loss of network
                    if (!m_RetryMessages.TryPeek(out SignedDocumentMessage signedDocumentMessage) || signedDocumentMessage != message)
                    {
                        m_RetryMessages.Enqueue(message);
                    }
                }
            }
            catch (Exception ex2)
            {
                Trace.Write(ex2);
            }
        }

        /// <summary>
        /// Returns the existing blob stored under the DocumentId-derived key, or null when there is
        /// none or the lookup throws. A null result makes the caller download the file again.
        /// </summary>
        private static GaltaNia.IGaltaNiaBlob FindProcessedBlob(SignedDocumentMessage message, GaltaNia.IGaltaNiaBlob dibOriginalFile)
        {
            try
            {
                // The processed blob has a specific Item Key for idempotency
                GaltaNia.IGaltaNiaBlob dibAlreadyProcessed = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(SigningService.Client.Conversion.ToItemKey(message.DocumentId),
                    dibOriginalFile.Application, "BLOB") as GaltaNia.IGaltaNiaBlob;

                // It may already exist if the document was processed and then the message received again
                if (dibAlreadyProcessed != null && dibAlreadyProcessed.Exists)
                {
                    return dibAlreadyProcessed;
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }

            return null;
        }

        /// <summary>
        /// Creates a new blob under the original file's parent from the temp PDF. Returns null when
        /// NewItem fails.
        /// </summary>
        private static GaltaNia.IGaltaNiaBlob CreateSeparateFile(GaltaNia.IGaltaNiaBlob dibOriginalFile, string sTempPdfPath, string sPdfFileName, string sNewItemKey = null)
        {
            GaltaNia.IGaltaNiaBlob dibCreated = GaltaNia.GaltaNia.GetIGaltaNiaFromType("BLOB") as GaltaNia.IGaltaNiaBlob;
            GaltaNia.IGaltaNiaBlob dibSigned = null;
            dibCreated.Application = dibOriginalFile.Application;

            // The audit log file passes no key, and a null key is turned into an empty string
            // before NewItem.
            if (sNewItemKey == null)
            {
                sNewItemKey = String.Empty;
            }
            if (dibCreated.NewItem(dibOriginalFile.ParentItem, "BLOB", sNewItemKey, sTempPdfPath, sPdfFileName))
            {
                dibSigned = dibCreated;
                dibSigned.ItemDataRow["BOL8"] = "1"; // copy item updated.bol8, keep timestamp
            }
            return dibSigned;
        }
        #endregion
    }
}
