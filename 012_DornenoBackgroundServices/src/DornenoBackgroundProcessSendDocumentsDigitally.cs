/*
 * Sends a main item's documents digitally as a background process. Work resolves the item from
 * MainItemKey, builds a SendDigitallyRequest from the FILES and ADDRESSES parameters plus the
 * item's COMPANY field and the current user, and hands it to SendDocumentsDigitally with a file
 * printer attached for PDF conversion. A successful send is written to the item's audit trail; any
 * error is traced, and Done is set in every case.
 */
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;
using DFPPDF;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using static Dorneno.DornenoDoc.DornenoGlobal;

namespace Dorneno.BackgroundServices
{
    public class DornenoBackgroundProcessSendDocumentsDigitally : DornenoBackgroundProcess
    {
        public override string GetName()
        {
            return "BACKGROUNDSERVICE_SENDDIGITALLY";
        }

        /// <summary>
        /// Progress goes to a file and the operation ID is used as process ID; the app is built
        /// here so Work only has to load the user.
        /// </summary>
        public DornenoBackgroundProcessSendDocumentsDigitally() : base(false)
        {
            this.StoreProgressToFile = true;
            this.UseOperationIDAsProcessID = true;
            this.m_App = this.CreateDornenoApp(GetName());
            this.m_App.IsAdminApp = false;
        }

        public override void Work()
        {
            try
            {
                this.m_App.User.LoadUserData(this.User);

                var itemKey = GetParameterFromXml("MainItemKey");
                var item = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(itemKey, m_App);
                if (item != null)
                {
                    Trace.WriteLine($"Send documents digitally will be done for [{itemKey}] of type [{item.ItemType}]");

                    var req = new SendDigitallyRequest(this.m_App);
                    req.MainItemKey = itemKey;
                    req.Files = GetFilesToSendDigitally();
                    req.Addresses = GetAddresses(item);
                    req.Company = ConvertNullAndTrim(item.ItemDataRow["COMPANY"]);
                    req.UserItemKey = this.m_App.User.UserItemKey;

                    // The printer converts msg and eml files to PDF and is hooked to SaveAsPdf, so
                    // the sender can turn attachments into PDF through it.
                    DornenoFilePrinter dornenoPrinter = new DornenoFilePrinter();
                    dornenoPrinter.ConvertMsgToPdf = dornenoPrinter.ConvertEmlToPdf = true;

                    using (var sendDocumentsDigitally = new SendDocumentsDigitally(App))
                    {
                        var cts = new CancellationTokenSource();
                        sendDocumentsDigitally.SaveAsPdf += dornenoPrinter.SaveAsPDF;
                        sendDocumentsDigitally.OnSendDocumentsDigitallyProgress += OnSendDocumentsDigitallyProgress;
                        bool result = sendDocumentsDigitally.RequestSendDocumentsDigitally(req, cts.Token);

                        if (result)
                        {
                            Trace.WriteLine($"Send documents digitally is done for [{itemKey}]");

                            // SubmittedOn must have a value by now; if it is null, .Value throws
                            // and the outer catch traces it, so no audit record is written.
                            var text = SendDocumentsDigitally.SendDigitallyAuditMemo(req, req.SubmittedOn.Value.LocalDateTime);
                            // The audit entry is an ActionCreatedItem record on the main item,
                            // carrying the memo text and the user's e-mail address.
                            m_App.AuditRecord(
                                "ITEM",
                                req.MainItemKey,
                                DornenoApp.App.AuditType.ActionCreatedItem,
                                string.Empty,
                                DornenoApp.Db.Index._EntryDateTime,
                                text,
                                true, // new line
                                m_App.User.EmailAddress);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
            }
            finally
            {
                this.Done = true;
                GC.Collect();
            }
        }

        private void OnSendDocumentsDigitallyProgress(string sStatus, string sEventData)
        {
            Trace.WriteLine(sStatus + " " + sEventData);
        }

        /// <summary>
        /// Each '|'-separated FILES entry is deserialized as JSON into a SendDigitallyFile; an
        /// exception on any entry discards the whole list and returns null.
        /// </summary>
        private List<SendDigitallyFile> GetFilesToSendDigitally()
        {
            try
            {
                var uploadedFiles = new List<SendDigitallyFile>();
                var txtFiles = GetParameterFromXml("FILES");

                var uploadedFilesArray = txtFiles.Split('|');
                foreach (var uploadedFile in uploadedFilesArray)
                {
                    var sendDigitallyFile = JsonConvert.DeserializeObject<SendDigitallyFile>(uploadedFile);
                    uploadedFiles.Add(sendDigitallyFile);
                }

                return uploadedFiles;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return null;
        }

        /// <summary>
        /// ADDRESSES is either the exact text "ALL", which takes every ADDRESS item related to the
        /// main item except shadow relations, or a '|'-separated key list; for example "K1|K2"
        /// yields two addresses with those keys. On an exception the result is null.
        /// </summary>
        private List<SendDigitallyAddress> GetAddresses(IGaltaNia galtaNia)
        {
            List<SendDigitallyAddress> retValue = null;

            try
            {
                var txtAdresses = GetParameterFromXml("ADDRESSES");

                // Get the linked addresses
                string[] stringAddresses = null;

                if (txtAdresses == "ALL")
                {
                    stringAddresses = galtaNia.GetRelItemKeys(
                        "ADDRESS", 
                        false, 
                        GaltaNia.GaltaNia.ItemRelIncludeRecords.ExcludeShadowRelations);
                }
                else
                {
                    stringAddresses = txtAdresses.Split('|');
                }
                
                retValue = stringAddresses
                    .Select(itemKey => new SendDigitallyAddress() { AddressKey = itemKey })
                    .ToList();
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }

            return retValue;
        }
    }
}
