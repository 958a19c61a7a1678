using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;

namespace Dorneno.BackgroundServices
{
    /// <summary>
    /// DornenoBackgroundProcessCopyMainCaseDocument, background service task to copy main case files to specified sub cases.
    /// </summary>
    public class DornenoBackgroundProcessCopyMainCaseDocuments : DornenoBackgroundProcess
    {
        private DataView m_dvSubDocumentTypes;

        public override string GetName()
        {
            return "BACKGROUNDSERVICE_COPYMAINCASEDOCUMENTS";
        }

        /// <summary>
        /// DornenoBackgroundProcessCopyMainCaseDocument.
        /// </summary>
        public DornenoBackgroundProcessCopyMainCaseDocuments() : base(false)
        {
            this.StoreProgressToFile = true;
            this.UseOperationIDAsProcessID = true;
            this.m_App = this.CreateDornenoApp(this.GetName());
            m_App.IsAdminApp = false;
        }

        public override void Work()
        {
            // Stays true unless the loop completes, so the finally block reports failure for both
            // exceptions and an early exit.
            var error = true;
            try
            {
                // With no parameters nothing runs and error stays true, so the job ends reported
                // as failed.
                if (this.Parameters.Length > 0)
                {
                    this.m_App.User.LoadUserData(this.User);
                    string sMainItemKey = GetParameterFromXml("MainItemKey");
                    string sDocuments = GetParameterFromXml("DOCUMENTS");

                    // Parameters
                    // MainItemKey
                    // Documents : Split '|'
                    string[] sDocumentArray = sDocuments.Split(new char[] { '|' });

                    OnProgressChanged(0, m_App.LoadString("COPY_MAINCASEDOCUMNET_PREPARING"));

                    var folder = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sMainItemKey, this.m_App) as IGaltaNiaFolder;
                    // The root exclusive book is the fallback target when no matching subcase
                    // document type is found.
                    var sRootExclusiveDocumentBookKey = folder.GetRootExclusiveDocumentBookKey();
                    LoadSubcaseDocumentTypes(folder);

                    var filesInformation = GetFilesToCopy();

                    for (int i = 0; i < sDocumentArray.Length; i++)
                    {
                        try
                        {
                            var diSource = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sDocumentArray[i], this.m_App);
                            // Documents the user may not view, or that already have a copy under
                            // this folder, are skipped silently.
                            if (diSource.Rights.MayView && !DocumentExists(diSource, folder.ItemKey, folder.ItemType))
                            {
                                var sDocumentBookKey = GetDocumentBookKey(diSource, sRootExclusiveDocumentBookKey);

                                if (!string.IsNullOrEmpty(sDocumentBookKey))
                                {
                                    IGaltaNia diTarget = GaltaNia.GaltaNia.GetIGaltaNiaFromType("DOCUMENT");
                                    diTarget.Application = this.m_App;
                                    // BLOB and FOLDER relations are not copied; files are attached
                                    // afterwards as symbolic links.
                                    diTarget.RefCopySkipItemTypes = "|BLOB|FOLDER|";
                                    if (diTarget.NewItemFrom(sDocumentArray[i], sDocumentBookKey, diTarget.ItemType))
                                    {
                                        // The copy is linked to the main item key as a FOLDERDOC1
                                        // relation.
                                        diTarget.LinkItemByKey(sMainItemKey, "FOLDERDOC1", true, "FOLDER");

                                        // filesInformation - files will be there on the subcase document.
                                        var fileKeysThatApply = filesInformation
                                            .Where(f => f.DocumentKey.Equals(sDocumentArray[i]))
                                            .ToList();

                                        foreach (var fileKey in fileKeysThatApply)
                                        {
                                            // Only files listed in FILES for this source document
                                            // are attached to the copy.
                                            CopyFileBySymbolicLink(fileKey.FileKey, diTarget);
                                        }

                                        // Committed only after the files are linked; a failure
                                        // before this leaves the document uncommitted.
                                        diTarget.Commit();
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            System.Diagnostics.Trace.WriteLine(e);
                        }

                        // Percentage after each document, e.g. 3 of 8 gives 3*100/8 = 37; integer
                        // division rounds down.
                        OnProgressChanged((i + 1) * 100 / sDocumentArray.Length, m_App.LoadString("COPY_MAINCASEDOCUMNET_PREPARING"));
                    }
                    error = false;
                    // CLOSEME=1 lets the status page close; the error path adds ERROR=1.
                    StatusAdditionalInfo = "CLOSEME=1";
                    OnProgressChanged(100, m_App.LoadString("COPY_MAINCASEDOCUMNET_PREPARED"));
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
            }
            finally
            {
                if (error)
                {
                    StatusAdditionalInfo = "CLOSEME=1|ERROR=1";
                    OnProgressChanged(100, m_App.LoadString("COPY_MAINCASEDOCUMNET_FAIL"));
                }
                this.Done = true;
            }
        }

        private void OnProgressChanged(int iProgress, string sStatus)
        {
            if (sStatus.Length > 0)
            {
                this.StatusMessage = sStatus;
                this.StatusText = sStatus;
            }
            this.StatusPercentage = iProgress;
        }

        /// <summary>
        /// Returns the Status URL for a */nl-NL/status-copymaincaseproducts*.aspx page
        /// </summary>
        public override string BuildStatusURL()
        {
            try
            {
                this.m_App.User.LoadUserData(this.User);
                string sMainItemKey = GetParameterFromXml("MainItemKey");

                this.StatusFilePath = this.m_App.Item.GetStatusFilePath(sMainItemKey);
                this.StatusURL = this.m_App.Item.GetStatusFileHTMLURL(sMainItemKey);
                // Operation ID is main item key plus user, so one user can only run one copy for
                // the same case at a time.
                this.OperationID = sMainItemKey + "-" + this.User;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
            return this.StatusURL;
        }

        /// <summary>
        /// Returns the list of subdocuments of exclusivebook (onderzaakdocumenten) from a folder: perceel, verblijfsobject, pand,...
        /// </summary>
        private void LoadSubcaseDocumentTypes(IGaltaNia diSubCase)
        {
            try
            {
                var container = new GaltaNiaContainer(diSubCase.ParentItem, this.m_App);
                // Rows hold subcase document types; GetDocumentBookKey filters them by book name
                // in TEXT1.
                m_dvSubDocumentTypes = container.GetRelContainers("FOLDEXCLDOCBOOK", false);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        private List<CopyFileInformation> GetFilesToCopy()
        {
            try
            {
                var filesInformation = new List<CopyFileInformation>();
                var txtFilesInformation = GetParameterFromXml("FILES");

                var uploadedFiles = txtFilesInformation.Split('|');
                foreach (var uploadedFile in uploadedFiles)
                {
                    CopyFileInformation fileInformation = null;
                    try
                    {
                        fileInformation = JsonConvert.DeserializeObject<CopyFileInformation>(uploadedFile);
                    }
                    catch (JsonException e)
                    {
                        Trace.WriteLine(e);
                    }
                    // Empty, "null" or unparsable entries are dropped; the other entries are kept.
                    if (fileInformation != null)
                    {
                        filesInformation.Add(fileInformation);
                    }
                }

                return filesInformation;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return null;
        }

        /// <summary>
        /// Get documentBookKey for target subcase document, this is done by searching corresponding
        /// subdocument types based on the source documents booktype and the type of parentfolder of the subcase.
        /// </summary>
        private string GetDocumentBookKey(IGaltaNia diSource, string sRootExclusiveDocumentBookKey)
        {
            var sBookKey = sRootExclusiveDocumentBookKey;
            if (this.m_dvSubDocumentTypes != null)
            {
                var sBookName = this.m_App.Item.BookName(diSource.ParentItem);
                // The RowFilter persists on the shared view and is replaced on each call; the book
                // name is encoded before it goes into the filter.
                this.m_dvSubDocumentTypes.RowFilter = "TEXT1 = " + this.m_App.DataConn.SqlEncode(sBookName);
                if (this.m_dvSubDocumentTypes.Count > 0)
                {
                    // The first matching row wins when more than one type has the same book name.
                    sBookKey = this.m_dvSubDocumentTypes[0]["ITEM_KEY"].ToString();
                }
            }
            return sBookKey;
        }

        /// <summary>
        /// Returns whether the file[Key of Item] is already referenced by an item of type 'DOCUMENT'.
        /// </summary>
        public bool DocumentExists(IGaltaNia diSource, string sParentKey, string sParentType)
        {
            try
            {
                var documentRelSourceKeys = diSource.GetRelItemKeys(diSource.ItemType, "DOCCOPY", true);

                if (documentRelSourceKeys != null)
                {
                    foreach (string documentRelSourceKey in documentRelSourceKeys)
                    {
                        // True as soon as any DOCCOPY relative of the source is already related to
                        // the target parent.
                        if (this.m_App.Item.ItemRelExists(sParentKey, documentRelSourceKey, sParentType, diSource.ItemType)) return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
            return false;
        }

        /// <summary>
        /// Special copy function that uses a Dorneno Symbollic Link instead of creating a new file record and copying the blob on disk
        /// The Symbollic Link behaves as if it is a record in a binding. Deletion of a relation will only delete the virtual blob record
        /// and will not merge with the rest of the Link! 
        /// </summary>
        private string CopyFileBySymbolicLink(string sSourceItem, IGaltaNia diTargetItem)
        {
            string sTargetItem = string.Empty;
            try
            {

                var diSourceItem = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sSourceItem, this.m_App, "BLOB") as IGaltaNiaBlob;

                if (!string.IsNullOrEmpty(sSourceItem) && diSourceItem != null && diTargetItem != null)
                {

                    // Handle existing symbolic blobs
                    if (diSourceItem.IsSymbolicBlob)
                    {
                        // We want to link to the silbling blob
                        sSourceItem = DornenoGlobal.ConvertNullAndTrim(diSourceItem.ItemDataRow["ITEMTYPE_KEY2"]);

                        // Get a reference to the silbling
                        diSourceItem = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sSourceItem, this.m_App, "BLOB") as IGaltaNiaBlob;
                    }//-end-of-[if (diSourceItem.IsSymbolicBlob)]

                    if (diSourceItem != null)
                    {
                        if (diSourceItem.Rights.MayView && diTargetItem.Rights.MayEdit)
                        {
                            IGaltaNiaBlob diTargetBlob = null;

                            diTargetBlob = GaltaNia.GaltaNia.GetIGaltaNiaFromType("BLOB") as IGaltaNiaBlob;
                            diTargetBlob.Application = this.m_App;
                            // First we create the real file. Normal copy but without copying the scans.
                            if (diTargetBlob.NewItem(diTargetItem.ItemKey, "BLOB"))
                            {
                                // Scans are copied as real related items; only the blob itself
                                // becomes a symbolic link.
                                if (diSourceItem.HasChildren("SCAN"))
                                {
                                    diTargetBlob.CopyRelatedItem(diSourceItem, "SCAN");
                                }

                                // Make symbolic link by setting the ItemType of the new blob [symbolic] to the source blob key
                                diTargetBlob.ItemDataRow["ITEMTYPE_KEY2"] = sSourceItem;
                                // Runs after ITEMTYPE_KEY2 is set; CopyFieldsFromSource may also
                                // write fields of the new row.
                                diTargetBlob.CopyFieldsFromSource(diSourceItem);

                                diTargetBlob.LinkItemByKey(sSourceItem, "SYMLINK", true, "BLOB");
                                sTargetItem = diTargetBlob.ItemKey;

                                //Successfully copied
                                return sTargetItem;

                            }//-end-of-[if (diTargetBlob.NewItem(diTargetItem.ItemKey, "BLOB")]
                        }//-end-of-[if (diSourceItem.Rights.MayView && diTargetItem.Rights.MayEdit)]
                    }//-end-of-[if (diSourceItem != null)]
                }//-end-of-[if (!string.IsNullOrEmpty(sSourceItem) && diSourceItem != null && diTargetItem != null)]              
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
            // An empty string means nothing was linked: bad input, missing rights or NewItem
            // failed.
            return sTargetItem;
        }
    }

    /// <summary>
    /// Each FILES entry tells which source document (DocumentKey) the file belongs to.
    /// </summary>
    internal class CopyFileInformation : FileInformation
    {
        public string DocumentKey { get; set; }
    }
}
