/*
 * Runs one anonymization job as a background process: it loads the requesting user, resolves the
 * main item from the MainItemKey parameter and, when that item exists, builds an
 * AnonymizationRequest from the Remarks and FILES parameters. The request goes to Anonymization,
 * which is wired to a file printer for PDF output and to a progress handler that only traces.
 * Errors are traced, never rethrown, and Done is set in every outcome.
 */
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;
using DFPPDF;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Dorneno.BackgroundServices
{
    public class DornenoBackgroundProcessAnonymization : DornenoBackgroundProcess
    {
        public override string GetName()
        {
            return "BACKGROUNDSERVICE_ANONYMIZATION";
        }

        /// <summary>
        /// Progress is stored to file and the operation ID doubles as process ID; the app is
        /// created here under the service name, so it already exists when Work runs.
        /// </summary>
        public DornenoBackgroundProcessAnonymization() : base(false)
        {
            this.StoreProgressToFile = true;
            this.UseOperationIDAsProcessID = true;
            this.m_App = this.CreateDornenoApp(this.GetName());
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
                    var remarks = GetParameterFromXml("Remarks");
                    Trace.WriteLine($"Anonymization will be done for [{itemKey}] files with remark : {remarks} ");

                    var req = new AnonymizationRequest();
                    req.MainItemKey = itemKey;
                    req.Remarks = remarks;
                    req.Files = GetFilesToAnonymize();

                    DornenoFilePrinter dornenoPrinter = new DornenoFilePrinter();
                    dornenoPrinter.ConvertMsgToPdf = dornenoPrinter.ConvertEmlToPdf = true;

                    using (var anonymization = new Anonymization(App))
                    {
                        var cts = new CancellationTokenSource();
                        anonymization.SaveAsPdf += dornenoPrinter.SaveAsPDF;
                        anonymization.OnAnonymizationProgress += OnAnonymizationProgress;
                        // A null transaction ID means nothing was committed; only a non-null ID is
                        // traced.
                        Guid? transactionID = anonymization.RequestAnonymization(req, cts.Token);

                        if (transactionID != null)
                        {
                            Trace.WriteLine($"Anonymization transaction committed : {transactionID.ToString()}");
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

        private void OnAnonymizationProgress(string sStatus, string sEventData)
        {
            Trace.WriteLine(sStatus + " " + sEventData);
        }

        /// <summary>
        /// Reads FILES as '|'-separated JSON objects, one AnonymizationFile each; any exception,
        /// such as one malformed entry, makes the method trace it and return null instead of a
        /// partial list.
        /// </summary>
        private List<AnonymizationFile> GetFilesToAnonymize()
        {
            try
            {
                var anonymizationFiles = new List<AnonymizationFile>();
                var txtFiles = GetParameterFromXml("FILES");

                var uploadedFiles = txtFiles.Split('|');
                foreach (var uploadedFile in uploadedFiles)
                {
                    var anonymizationFile = JsonConvert.DeserializeObject<AnonymizationFile>(uploadedFile);
                    anonymizationFiles.Add(anonymizationFile);
                }

                return anonymizationFiles;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return null;
        }

    }
}
