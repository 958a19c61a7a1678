using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDBFileStorage.Interfaces;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;

namespace Dorneno.GaltaNias
{
	/// <summary>
	/// Item representing a file (blob) linked to a document.
	/// </summary>
	public partial class OGaltaNiaBlob : OGaltaNia, IGaltaNiaBlob
	{
		#region Member Variables
		private const long MAX_DSC_SIZE = 524288000;
		private const int TIFF_HEADER_SIZE = 100;
		private int m_iCurrentScanPage = 0;
		private System.Data.DataSet m_dsMergeItemDataset;
		private IDbFileStorageConfig m_cfgDbFileStorage = null;
		private IDbFileStorageDFile m_dfDatabaseBlob = null;
		private IDbFileStorageScan m_dsDatabaseScan = null;
		private System.Collections.Specialized.NameValueCollection m_nvScanHeaderFooter = null;
		private string m_sScanSequenceMacro;
		private BlobError m_enumBlobError = BlobError.OK;
		private bool m_bAllowAllFileExtensions = false;
		private bool m_bInsideCommit = false;
		private bool m_bUpdateFileName = false;
		private bool m_bTargetBlobCached = false;
		private IGaltaNiaBlob m_dibTargetBlob = null;
        private string m_sVersion;
        private bool m_bHtmlEmailingImage = false;
        private bool m_bImg = false;
		private bool m_bIsSymbolicBlobChecked=false;
        private bool m_bIsSymbolicBlob = false;
        private const int MAXFILENAMELENGTH = 100;
        private const string _PDF = ".pdf";
        /// <summary>
        /// stores the returned indexing result (only in case of inbox)
        /// </summary>
        private string m_sIndexingResult;
        /// <summary>
        /// dorneno blob rotation 
        /// </summary>
        private int m_iRotation;
        
        private IGaltaNiaBlob m_dibSignedBlobStoredSeparately = null;

		private const string FileVersion = "FileVersion";
		private const string FileRepresentation = "FileRepresentation";
		private const string FileSize = "FileSize";
		private const string sHashField = "ITEMPROFILE_KEY2";
		private const string sDocumentBookField = "ITEMPROFILE_KEY2";
		private const string SIGNEDPDFRELTYPE = "SIGNEDPDF";
		private const string SIGNEDBLOBKEYFLD = "STRING_KEY";
		internal const string SIGNEDBLOBBOLFLD = "BOL7";
		private string m_sLocalPath = string.Empty;
		private string m_sOriginalFilePath = string.Empty;
		private int m_iHasPdfSet = -1;
		private int m_iSignedPDF = -1;
		private int m_iAnonymizedPDF = -1;
		private string m_sOrgPath = string.Empty;
		private long m_lLockNextVersion = -1;
		private object objLock = new object();

		#endregion

		#region Constructors
		/// <summary>
		/// Default constructor
		/// </summary>
		public OGaltaNiaBlob() : base()
		{
		}


		/// <summary>
		/// Constructor which initializes GaltaNiaId and Application
		/// </summary>
		/// <param name="sItemKey">The item key which uniquely identifies the underlying item</param>
		/// <param name="app">Dorneno Application to be associated to the item</param>
		public OGaltaNiaBlob(string sItemKey, Dorneno.DornenoApp.App app) : base(sItemKey, app)
		{ 
		}
		#endregion

		#region Initialization

		/// <summary>
		/// Initializes a new instance of the <see cref="OGaltaNiaBlob"/> class.
		/// </summary>
		/// <param name="sBlobItemKey">Key of the blob item.</param>
		/// <param name="sDocumentItemKey">Key of the document item.</param>
		public void Init(string sBlobItemKey, string sDocumentItemKey)
		{
			// A null app keeps the currently assigned Application.
			Init(sBlobItemKey, sDocumentItemKey, null);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="OGaltaNiaBlob"/> class.
		/// </summary>
		/// <param name="sBlobItemKey">Key of the blob item.</param>
		/// <param name="app">The app.</param>
		public void Init(string sBlobItemKey, Dorneno.DornenoApp.App app)
		{
			Init(sBlobItemKey, string.Empty, app);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="OGaltaNiaBlob"/> class.
		/// </summary>
		/// <param name="sBlobItemKey">Key of the blob item.</param>
		/// <param name="sDocumentItemKey">Key of the document item.</param>
		/// <param name="app">The app.</param>
		public void Init(string sBlobItemKey, string sDocumentItemKey, Dorneno.DornenoApp.App app)
		{
			m_enumBlobError = BlobError.OK;

			ItemKey = sBlobItemKey;
			
			if (app != null)
			{
				Application = app;
			}

			if ((sDocumentItemKey != null) && (sDocumentItemKey.Length > 0))
			{
				ParentItem = sDocumentItemKey;
			}
			else if ((app != null) && (sBlobItemKey != null) && (sBlobItemKey.Length > 0))
			{
				// Without an explicit document key, the parent is read from the stored row, which
				// requires an application to query.
				ParentItem = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["IT_PARENT_KEY"]);
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="OGaltaNiaBlob"/> class.
		/// </summary>
		/// <param name="sBlobItemKey">Key of the blob item.</param>
		public void Init(string sBlobItemKey)
		{
			Init(sBlobItemKey, string.Empty);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="OGaltaNiaBlob"/> class.
		/// </summary>
		public void Init()
		{
			Init(string.Empty);
		}

		#endregion

		#region Public Properties
		/// <summary>
		/// Gets an enum that indicates the last error that occured while trying to link a file.
		/// </summary>
		public BlobError Error
		{
			get
			{
				return m_enumBlobError;
			}
		}

		/// <summary>
		/// Gets a string describing the last error that occured while trying to link a file in user friendly language.
		/// </summary>
		public string ErrorMessage
		{
			get
			{
				string sErrorMessage = string.Empty;
				switch (Error)
				{
					case (BlobError.DISALLOWED_FILE_TYPE):
                        sErrorMessage = Application.LoadString(((m_bHtmlEmailingImage) ? "DISALLOWED_IMAGE" : "DISALLOWED_FILE"));
						break;
					case (BlobError.EMPTY_FILE):
                        sErrorMessage = Application.LoadString("EMPTYFILESELECTEDERROR");
						break;
					case (BlobError.NO_FILE_EXTENSION):
                        sErrorMessage = Application.LoadString("NOFILEEXTENSIONERROR");
						break;
				}
				return sErrorMessage;
			}
		}
		#endregion

		#region Create foreign Blob
		/// <summary>
		/// Link a file to a document by creating a BLOB child item...
		/// </summary>
		/// <param name="sDocumentItemKey">The item key of the document.</param>
		/// <param name="sItemType">Type of the item.</param>
		/// <param name="sItemKey">The item key of the blob.</param>
		/// <param name="sFilePath">The file path.</param>
		/// <returns>bool.</returns>
		public bool NewItem(string sDocumentItemKey, string sItemType, string sItemKey, string sFilePath)
		{
			return NewItem(sDocumentItemKey, sItemType, sItemKey, sFilePath, Path.GetFileName(sFilePath));
		}

		/// <summary>
		/// Link a file to a document by creating a BLOB child item...
		/// </summary>
		/// <param name="sDocumentItemKey">The item key of the document.</param>
		/// <param name="sItemType">Type of the item.</param>
		/// <param name="sItemKey">The item key of the blob.</param>
		/// <param name="sFilePath">The file path.</param>
		/// <param name="sTargetName">Identifies the suggested file name the file-render should display when the browser downloads the file.</param>
		/// <returns>bool.</returns>
		public bool NewItem(string sDocumentItemKey, string sItemType, string sItemKey, string sFilePath, string sTargetName)
		{
			return NewItem(sDocumentItemKey, sItemType, sItemKey, sFilePath, sTargetName, false);
		}

		/// <summary>
		/// Link a file to a document by creating a BLOB child item...
		/// </summary>
		/// <param name="sDocumentItemKey">The item key of the document.</param>
		/// <param name="sItemType">Type of the item.</param>
		/// <param name="sItemKey">The item key of the blob.</param>
		/// <param name="sFilePath">The file path.</param>
		/// <param name="sTargetName">Identifies the suggested file name the file-render should display when the browser downloads the file.</param>
		/// <param name="bCreateBlankFile">if blob not exist in the temp location then create a blank file</param>
		/// <returns>bool.</returns>
		public bool NewItem(string sDocumentItemKey, string sItemType, string sItemKey, string sFilePath, string sTargetName, bool bCreateBlankFile)
		{
			bool bResult = false;

			if (string.IsNullOrEmpty(sDocumentItemKey)) return false;
			// This marker key switches error messages to the image-specific wording.
			m_bHtmlEmailingImage = (sDocumentItemKey == "HTMLMAILINGIMAGES");

			// Block uploaded files of a disallowed type
			if (!FileTypeIsAllowed(sFilePath)) return false;

			if (IsEmptyFile(sFilePath) || NoFileExtension(sFilePath)) return false;

			bool bItemKeyPassed = true;
			// A missing key is generated here; bItemKeyPassed tells the base creation whether the
			// key came from the caller.
			if (sItemKey.Length==0) 
			{
				bItemKeyPassed = false;
				sItemKey = DornenoGlobal.DornenoGetUID() ;
			}

			// The quota check uses the size of the incoming file before any item is created, so a
			// refused upload leaves no row behind.
			if (Config.MeasureDiskUsage && !Application.DailyUsage.IsUsageAllowed(DornenoDailyUsage.UsageAction.INCREASE, 0, Dorneno.DornenoDoc.DornenoFSO.FileLength(sFilePath)))
				return false;
			if (NewItem(sDocumentItemKey, sItemType, sItemKey, true, bItemKeyPassed, false))
			{
				// The item row already exists at this point, so a missing source file returns
				// false after it has been created.
				if (!bCreateBlankFile && !Dorneno.DornenoDoc.DornenoFSO.FileExists(sFilePath))
				{
					System.Diagnostics.Trace.WriteLine("File to be linked is not found: " + sFilePath);
					return false;
				}

                if ((IsTemplate || IsXSDSchema || IsPDFTemplate))
				{
					bResult = StoreTemplateFile(sFilePath, sTargetName, bCreateBlankFile);
				}
				else
				{
					bResult = StoreFile(sDocumentItemKey, sFilePath, sTargetName, bCreateBlankFile);
				}

                if (bResult)
				{
					UpdateParentMacros(null, true); // Update macros from changes in the blob.
				}
			}
			else 
			{
				Trace.WriteLine("NewItem returned false");
			}
			return bResult;
		}

		/// <summary>
		/// Creates a new blob item under the given parent.
		/// </summary>
		/// <param name="sParentKey">The parent key.</param>
		/// <param name="sItemType">Type of the item.</param>
		/// <returns>bool.</returns>
		public override bool NewItem(string sParentKey, string sItemType)
		{
			if (base.NewItem(sParentKey, sItemType))
			{
				m_iTotalScanPages = 0;
				// Blobs under HTMLMAILTEMPLATEMENU also need an emailing file; if creating it
				// fails, NewItem reports failure.
				return (sParentKey != "HTMLMAILTEMPLATEMENU") || CreateHtmlEmailingFile();
			}
			return false;
		}
		#endregion

		#region Create/Move file methods
		/// <summary>
		/// Gets a value indicating whether the file is password protected.
		/// </summary>
		public bool IsPasswordProtected
		{
			get
			{
				return DornenoFso.FileExists(FileName) && Dorneno.DornenoApp.Config.IsFileEncrypted(FileName);
			}
		}

		/// <summary>
		/// Stores a file as an image blob of the given parent item.
		/// </summary>
		/// <param name="diParent">The parent item.</param>
		/// <param name="sFilePath">The file path.</param>
		/// <param name="sTargetName">Name of the target.</param>
		/// <returns>bool.</returns>
		public bool StoreImg(GaltaNia.IGaltaNia diParent, string sFilePath, string sTargetName)
		{
			try
			{
				Application = diParent.Application;
				m_bImg = true;

			((IDictionary)DisplayContext)["relType"] = "IMG" + diParent.ItemType;				
				if (NewItem(diParent.ItemKey, "BLOB", string.Empty, sFilePath, sTargetName))
				{
					// The parent key is cleared once the image is linked, so the link is held only
					// by the IMG relation; ParentItem resolves it from there.
					ItemDataRow["IT_PARENT_KEY"] = System.DBNull.Value;
					Commit();

						if (Dorneno.DornenoDoc.DornenoFSO.FileExists(sFilePath))
						{
							// The uploaded source file is removed once it has been stored.
							Dorneno.DornenoDoc.DornenoFSO.DeleteFile(sFilePath);
						}

						// The file is marked as existing and the cached name is cleared so the
						// stored location is resolved again.
						m_iFileExists = 1;
						m_sCachedFileName = null;
						return true;
				}
			}
			catch (System.Exception ex)
			{
				System.Diagnostics.Trace.Write(ex);
			}
			return false;
		}
		#endregion

		#region IGaltaNia Implementations
		/// <summary>
		/// Delete BLOB Item
		/// </summary>
		/// <param name="sTimeStamp">Date and time stamp for the effective period of the change.</param>
		[System.Obsolete("DeleteItem with a string parameter is obsolete, use the overload with a DateTime parameter instead", false)]
		public override void DeleteItem(string sTimeStamp)
		{
			try
			{
				// With DoNotAllowUnlinkFiles set, non-scan files can only be unlinked through the
				// web delete button flag; the attempt is logged and ignored otherwise.
				if (Application.Config.DoNotAllowUnlinkFiles && !this.IsScan && !DornenoGlobal.ConvertNullToBool(((IDictionary)DisplayContext)["WEBDELETEBUTTON"]))
				{
					System.Diagnostics.Trace.WriteLine(String.Format("Blocked attempt to delete file {0} with parent item {1} without clicking web delete button",this.ItemKey,this.ParentItem),"WARNING");
					return;
				}
				//check for symbolic blobs in doc
				string[] rgBlobNames = GetRelItemKeys(BLOB, "SYMLINK", true);
				bool bSymlinked = (rgBlobNames != null) && (rgBlobNames.Length > 0);

				if (Config.MeasureDiskUsage)
				{
					Application.DailyUsage.UpdateDailyUsage(DornenoDailyUsage.UsageAction.DECREASE, GetFileSize());
				}

				if (OriginalFileIsScan)
				{
					// Scan child pages are deleted only when no other blob shares them through a
					// symbolic link.
					if (!bSymlinked && !IsSymbolicBlob)
					{
						string sChildren = ExclusiveChildren("SCAN", "BLOBSCAN");
						if (sChildren.Length > 0)
						{
							string[] sSelectedItems = sChildren.Split( new char[] {','} );
							for (int i = 0; i < sSelectedItems.Length; i++)
							{
								if (sSelectedItems[i].Length > 0)
								{
									// ExclusiveChildren returns a comma separated list of quoted
									// keys; the quotes are stripped before each key is resolved.
									sSelectedItems[i] = sSelectedItems[i].Replace("'", "");
									IGaltaNia diChildItem = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sSelectedItems[i], Application, "SCAN");
									if (Application.Config.DeleteFiles)
									{
										diChildItem.DestroyItem();
									}
									else
									{
										diChildItem.DeleteItem(sTimeStamp);
									}
								}
							}
						}
					}

					if (this.IsUsingFileParts)
					{
						this.DeleteFileParts();
					}
					
					bool bPDFexists = false;
					long lPDFlength = -1;
					if (Application.Config.DatabaseFileStorageEnabled)
					{
						if (this.DatabaseScan.PDF != null && this.DatabaseScan.PDF.Exists)
						{
							IDbFileStorageDBinary fdBin = this.DatabaseScan.PDF.DBinary;
							bPDFexists = fdBin.Exists;
							lPDFlength = fdBin.FileSize;
						}
					}
					else
					{
						// On the file system the scan PDF lives in ScanRoot as "<SUBJECT2 name
						// without extension>_<ItemKey>.PDF", so a scan "a.tif" with key K gives
						// "a_K.PDF".
						string sPdfLocation = System.IO.Path.GetFileNameWithoutExtension(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT2"])) + "_" + ItemKey + ".PDF";
						sPdfLocation = DornenoGlobal.AssemblePath(Application.Config.ScanRoot, sPdfLocation);
						bPDFexists = DornenoFSO.FileExists(sPdfLocation);
						lPDFlength = DornenoFSO.FileLength(sPdfLocation);
					}
					// The PDF size is taken off the daily usage in addition to the blob size
					// subtracted earlier.
					if (bPDFexists)
					{
						// Adjust daily volumes on scan deletes as well.
						if (Application.Config.MeasureDiskUsage)
						{
							Application.DailyUsage.UpdateDailyUsage(DornenoDailyUsage.UsageAction.DECREASE, lPDFlength);
						}
					}
				}

				if (Application.Config.DatabaseFileStorageEnabled)
				{
					bool bMarkBlobDeleted = false;
					if (IsScan)
					{
						bMarkBlobDeleted = ((IDbFileStorageBlob)this.DatabaseScan).DeleteEntity();
					}
					else
					{
						bMarkBlobDeleted = ((IDbFileStorageBlob)this.DatabaseBlob).DeleteEntity();
					}
					if (bMarkBlobDeleted == false)
					{
						Trace.WriteLine("Failed to delete or mark the Blob as deleted from File Storage Database. ItemKey: " + this.ItemKey + ", IsScan: " + this.IsScan.ToString());
					}
				}
				else if (Application.Config.DeleteFiles && (!bSymlinked) && (!IsSymbolicBlob))
				{
					// REMOVE COMMON FILE
					string sFileName = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT1"]);
					sFileName = DornenoGlobal.AssemblePath(Application.Config.DocRoot, sFileName);
                    sFileName = DornenoGlobal.AssemblePath(sFileName, DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT2"]));
					
					if (DornenoFso.FileExists(sFileName))
					{
						// Derived files sit in a subfolder named after the parent's IT_SEQUENCE;
						// files matching "<name>_*<ext>*" there are removed, and the folder is
						// removed once it is empty.
						string sDir = DornenoGlobal.AssemblePath(Path.GetDirectoryName(this.LocalPath), Application.Item.QueryField("IT_SEQUENCE", this.ParentItem));
						
						if (DornenoFso.DirectoryExists(sDir))
						{
							string sFileNameNoExt = Path.GetFileNameWithoutExtension(sFileName.Length > 0 ? sFileName : this.LocalPath);
							string sFileExtension = Path.GetExtension(sFileName.Length > 0 ? sFileName : this.LocalPath);
							foreach (string sFile in DornenoFSO.GetFiles(sDir, sFileNameNoExt + "_*" + sFileExtension + "*"))
							{
								if (DornenoFso.FileExists(sFile))
								{
									DornenoFso.DeleteFile(sFile);
								}
							}

							if (DornenoFso.LocalDirectoryIsEmpty(sDir))
							{
								DornenoFso.DeleteDirectory(sDir);
							}
						}

						// SUBJECT2 is cleared only after the file was actually deleted, so a
						// failed delete leaves the row still pointing at the file.
						if (DornenoFso.DeleteFile(sFileName))
						{
							Application.DataConn.SqlExec("UPDATE ITEM SET SUBJECT2 = NULL WHERE ITEM_KEY = " + Application.DataConn.SqlEncode(this.ItemKey));
						}
						else
						{
							Trace.WriteLine("Failed to delete the Blob (" + this.ItemKey + ") from file system with path " + sFileName);
						}
					}
				}
				if (bSymlinked)
				{
					// Relinking happens after the file-system branch, which skips deletion when
					// links exist, so the first linked blob takes over the file this blob held.
					MakeSymLinkAsTargetBlob(rgBlobNames);
				}
				string sItemRelKey = "SELECT ITEMREL_KEY FROM ITEMREL WHERE PARENT_KEY=" + Application.DataConn.SqlEncode(ParentItem) + " AND CHILD_TYPE='BLOB'" + " AND CHILD_KEY=" + Application.DataConn.SqlEncode(ItemKey);
				string sRelationKey = Application.DataConn.SqlFirstString(sItemRelKey, Dorneno.DornenoApp.Db.Index.ITEMREL_PARENT_KEY);

				// The FileDelete display flag decides whether the audit is written against the
				// ITEM or the ITEMREL table.
				string sTableName = DornenoDoc.DornenoGlobal.ConvertNullToBool(((IDictionary)DisplayContext)["FileDelete"]) ? "ITEM" : "ITEMREL";

				Application.AuditRecord(sTableName, sRelationKey, DornenoApp.App.AuditType.AU_GALTANIA, string.Empty, Dorneno.DornenoApp.Db.Index.ITEMREL_KEY, Application.Audit.AuditLinkUnlinkItemAttempts(ItemKey, BLOB, "Unlink"), true); 

				UnlinkSignedBlobs();
			}
			catch (System.Exception ex)
			{
				System.Diagnostics.Trace.Write(ex);
			}
			// The base delete runs even when the steps above threw, so the item is always marked
			// deleted.
			base.DeleteItem(sTimeStamp);
		}
		#endregion

		#region File Parts

// ReSharper disable once InconsistentNaming
		private const string SLOW_TOPDF_TEST_DESCRIPTION = "#208413 Test slow scan PDF creation";
// ReSharper disable once InconsistentNaming
		private const int SLOW_TOPDF_TEST_SECONDS = 60;
		private int m_iParentSequence = -1;
		private string m_sShortPath = string.Empty;
		/// <summary>
		/// Local variable to store BLOB file name
		/// </summary>
		private string m_sFileName = string.Empty;
		private IniFile m_ifLastUsedDsi = null;
		private long m_lFileSize = -1;
		private bool m_bSetPdfInfo = true;
		private int m_iVersionMgmt = -1;
		private int m_iTotalScanPages = -1;
		private string m_sCachedFileName = string.Empty;
		private IGaltaNiaBlobPart[] m_diBlobParts = null;
		private int m_iFileExists = -1;
		private string m_sExternalFileGenerationErrorMessage = string.Empty;

		const string BLOB = "BLOB";
	
		/// <summary>
		/// Deletes the file parts.
		/// </summary>
		public void DeleteFileParts()
		{
			string sChildren = this.ExclusiveChildren("BLOBPART", "BBLOBPART");
			if (sChildren.Length > 0)
			{
				string[] sSelectedItems = sChildren.Split( new char[] {','} );
				for (int i = 0; i < sSelectedItems.Length; i++)
				{
					if (sSelectedItems[i].Length > 0)
					{
						sSelectedItems[i] = sSelectedItems[i].Replace("'", "");
						IGaltaNia diChildItem = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sSelectedItems[i], Application, "BLOBPART");
						if (Application.Config.DeleteFiles)
						{
							diChildItem.DestroyItem();
						}
						else
						{
							diChildItem.DeleteItem();
						}
					}
				}
			}
		}

		/// <summary>
		/// Resets the file parts upload status.
		/// </summary>
		/// <returns>int.</returns>
		public int ResetFilePartsUploadStatus()
		{
			try
			{
				string sSql = string.Format("UPDATE ITEM SET BOL1 = NULL WHERE IT_PARENT_KEY={0} AND ITEMTYPE_KEY='BLOBPART' AND ITEM_DELETED IS NULL ", Application.DataConn.SqlEncode(this.ItemKey));
				return Application.DataConn.SqlExec(sSql, Dorneno.DornenoApp.Db.Index.ITEM_PARENT_KEY);
			}
			catch (System.Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
			}

			return -1;
		}
		#endregion

		#region Symbolic blobs
		/// <summary>
		/// Makes the sym link as target BLOB.
		/// </summary>
		/// <param name="sSymlinks">The symbolically linked Blobs</param>
		private void MakeSymLinkAsTargetBlob(string[] sSymlinks)
		{
			try
			{
				string sKeyfldBlob = string.Empty;
				string sTimestamp = Application.DataConn.DateToSql(System.DateTime.Now, true);
				IGaltaNiaBlob tempBlob = null;
				if (sSymlinks != null && sSymlinks.Length > 0)
				{
					// The first linked blob becomes the new target: its ITEMTYPE_KEY2 is cleared
					// so it stops being symbolic, and the remaining links are repointed to it.
					sKeyfldBlob = sSymlinks[0];
					tempBlob = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sKeyfldBlob, Application, "BLOB") as IGaltaNiaBlob;
					if (tempBlob != null && tempBlob.Exists)
					{
						tempBlob.ItemDataRow["ITEMTYPE_KEY2"] = string.Empty;
						tempBlob.Commit();

						if (sSymlinks.Length > 1)
						{
							StringCollection arSymlinkKeys = new StringCollection();
							//Can't use the IN SQL clause with the Ansi database adapter. So use a different batch size for Ansi
							int iBatchSize = (Application.DataConn.DbType == Dorneno.DornenoApp.Db.DbProvider.AnsiSql) ? 1000 : Int32.MaxValue;

							for(int i = 1; i < sSymlinks.Length; i++)
							{
								arSymlinkKeys.Add(Application.DataConn.SqlEncode(sSymlinks[i]));
							}

							//Validation on keys has already been performed
							string strBatchFilter = DornenoGlobal.GetFilterQueryFromKeyBatch(arSymlinkKeys, iBatchSize, "ITEM_KEY", DornenoGlobal.FilterQueryOperator.NoCheck, string.Empty);
							string strBatchFilterRel = strBatchFilter.Replace("ITEM_KEY", "CHILD_KEY");
							Application.DataConn.SqlExec("UPDATE ITEM SET ITEMTYPE_KEY2 = " + Application.DataConn.SqlEncode(sKeyfldBlob) + " WHERE " + strBatchFilter + " AND ITEMTYPE_KEY = 'BLOB' AND ITEMTYPE_KEY2 IS NOT NULL", Dorneno.DornenoApp.Db.Index.ITEM_KEY);
							Application.DataConn.SqlExec("UPDATE ITEMREL SET PARENT_KEY = " + Application.DataConn.SqlEncode(sKeyfldBlob) + " WHERE " + strBatchFilterRel + " AND PARENT_TYPE ='BLOB' AND RELTYPE_KEY = 'SYMLINK'", Dorneno.DornenoApp.Db.Index.ITEMREL_CHILD_KEY);
						}
						// The new target's own SYMLINK relation is marked deleted, since it no
						// longer links to anything.
						Application.DataConn.SqlExec("UPDATE ITEMREL SET ITEMREL_DELETED = "+sTimestamp+" WHERE CHILD_KEY = " + Application.DataConn.SqlEncode(sKeyfldBlob) +" AND PARENT_TYPE ='BLOB' AND RELTYPE_KEY = 'SYMLINK'", Dorneno.DornenoApp.Db.Index.ITEMREL_CHILD_KEY);
						if (OriginalFileIsScan)
						{
							// Scan pages and their BLOBSCAN relations move to the new target so
							// the shared pages keep an owner.
							Application.DataConn.SqlExec("UPDATE ITEM SET IT_PARENT_KEY = " + Application.DataConn.SqlEncode(sKeyfldBlob) +" WHERE IT_PARENT_KEY = " + Application.DataConn.SqlEncode(this.ItemKey)+" AND ITEMTYPE_KEY = 'SCAN'", Dorneno.DornenoApp.Db.Index.ITEM_PARENT_KEY);
							Application.DataConn.SqlExec("UPDATE ITEMREL SET PARENT_KEY = " + Application.DataConn.SqlEncode(sKeyfldBlob) +" WHERE PARENT_KEY = " + Application.DataConn.SqlEncode(this.ItemKey)+" AND CHILD_TYPE = 'SCAN' AND RELTYPE_KEY = 'BLOBSCAN'", Dorneno.DornenoApp.Db.Index.ITEMREL_PARENT_KEY);
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
			}
		}

		#endregion


		/// <summary>
		/// Moves the item.
		/// </summary>
		/// <param name="sNewParentKey">New parent key.</param>
		/// <param name="sParentType">Type of the parent.</param>
		/// <param name="sChildType">Type of the child.</param>
		/// <param name="bRenumber">if set to <c>true</c> [b renumber].</param>
		/// <returns>bool.</returns>
		public override bool MoveItem(string sNewParentKey, string sParentType, string sChildType, ref bool bRenumber)
		{
			bool bResult = base.MoveItem(sNewParentKey, sParentType, sChildType, ref bRenumber);
			try
			{
				if (bResult)
				{
					// calculate file name
					string sOrg = this.GetFileName();

					string sParentFolderKey = Application.Item.GetParentContFromKey(this.ItemKey, "BLOB");
					string sFileFolder = string.Empty;
					if (sParentFolderKey.Length > 0)
					{
						sFileFolder = Application.Item.GetFileFolderNameForBook(sParentFolderKey, false);
					}
					ItemDataRow["SUBJECT1"] = sFileFolder;

					// The new name drops timestamp and counter parts and keeps only the default
					// name and extension.
					ItemDataRow["SUBJECT2"] = GetDefaultFileName(Path.GetExtension(this.GetFileName())); // Gets the orignial filename and extension, without timestamp and counter information.
					// Do actual move. The row is committed only after it, so when File.Move
					// throws (a file of that name is already there) the row keeps the old path
					// and the result is reported as false.
					string sModified = this.GetFileName();
					System.IO.File.Move(sOrg, sModified);
					this.Commit();
				}
			}
			catch(System.Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
				bResult = false;
			}
			
			return bResult;
		}

        #region Profiles
        /// <summary>
        /// Get Item parent
        /// </summary>
        public override string ParentItem
        {
            get
            {
                // Image blobs may have no primary parent stored; the parent is then looked up from
                // a primary IMG relation, and deleted relations are included only when
                // AllowDeleted is set.
                if (string.IsNullOrEmpty(base.ParentItem))
                {
                    string strSql = "SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY=" + Application.DataConn.SqlEncode(ItemKey) + " AND RELTYPE_KEY LIKE 'IMG%' AND PRIMARY_REL='1'" + ((AllowDeleted == false) ? " AND ITEMREL_DELETED IS NULL" : String.Empty);
                    m_sParentItem = Application.DataConn.SqlFirstString(strSql, Dorneno.DornenoApp.Db.Index.ITEMREL_CHILD_KEY);
                }
                return m_sParentItem;
            }
            set
            {
                base.ParentItem = value;
            }
        }
        #endregion

		#region PDF
		/// <summary>
		/// Gets a stream with the PDF representation of the file, converting it when needed.
		/// </summary>
		/// <returns>The PDF stream, or null when no PDF could be obtained.</returns>
		public System.IO.Stream GetPdfStream()
		{
			// A scan whose PDF is missing or outdated is rendered first; ScanPdfExists also
			// deletes an outdated PDF as a side effect.
			if (IsScan && !ScanPdfExists)
			{
				ToPDF();
			}

			if (HasPDF || IsScan)
			{
				// FileShare.ReadWrite lets other processes keep writing the file while this stream
				// is open.
				return new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			}

			// An empty result from the conversion request is treated as success; any other result
			// falls through to return null without waiting.
			if (string.IsNullOrEmpty(DornenoGlobal.SendCallToConvertToPdf(Application, ItemKey, string.Empty, Application.User.UserName, false, false, false)))
			{
				// Polls every 250 ms for up to 240 attempts, so the caller waits at most about 60
				// seconds (240 × 250 ms) before the exception is thrown.
				int iMaxAttempts = 240;
				int iAttempt = 0;
				bool bConverted = false;
				while (!bConverted)
				{
					iAttempt++;
					if (iAttempt > iMaxAttempts)
					{
						throw new System.Exception("Pdf conversion not supported");
					}
					Thread.Sleep(250);
					// BOL8 is read fresh from the database on each attempt because the converter
					// sets it on the stored row, not on this cached data row.
					bConverted = DornenoGlobal.ConvertNullToBool(Application.Item.QueryField("BOL8", ItemKey, false));
				}

				if (bConverted)
				{
					// Clearing the cached name makes FileName resolve again, so it points at the
					// converted PDF rather than the original file.
					m_sFileName = string.Empty;
					ItemDataRow["BOL8"] = bConverted;
					MemoryStream msPdf = new MemoryStream();
					// The PDF is copied into memory before the file is deleted, so the returned
					// stream stays readable after the file is gone.
					DornenoGlobal.CopyStream(new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), msPdf, true, false);
					msPdf.Position = 0;
					DornenoFSO.DeleteFile(FileName);
					// BOL8 is reset to '0' after the temporary PDF is removed, so a later call
					// requests a fresh conversion instead of finding the flag still set.
					Application.DataConn.SqlExec("UPDATE ITEM SET BOL8 = '0' WHERE ITEM_KEY = " + Application.DataConn.SqlEncode(ItemKey));
					return msPdf;
				}
			}
			return null;
		}

		/// <summary>
		/// Gets a value indicating whether an up to date PDF of the scan exists. An outdated PDF is removed.
		/// </summary>
		public bool ScanPdfExists
		{
			get
			{
				bool bPdfExists = false;
				bool bScanExists = false;
				try
				{
					string sPdfPath = string.Empty;
					string sPdfTimestamp = string.Empty;
					string sScanTimestamp = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEM_TIMESTAMP"]);
					if (Application.Config.DatabaseFileStorageEnabled)
					{
						if (DatabaseScan.ScanPages.Count > 0)
						{
							bScanExists = true;
							IDbFileStorageFileRepresentation frPdf = DatabaseScan.PDF;
							if (frPdf != null && frPdf.Exists)
							{
								bPdfExists = true;
								sPdfTimestamp = DornenoGlobal.TimestampString(frPdf.CreationDate);
							}
						}
					}
					else
					{
						sPdfPath = FileName;
						if (DornenoFso.FileExists(DscFile))
						{
							bScanExists = true;
							bPdfExists = DornenoFso.FileExists(sPdfPath);
							if (bPdfExists)
							{
								sPdfTimestamp = DornenoGlobal.TimestampString(DornenoFso.GetLastWriteTime(sPdfPath));
							}
						}
					}

					bool bRecreate = bScanExists && !bPdfExists;
					// The PDF counts as up to date only when its timestamp string matches the
					// scan's ITEM_TIMESTAMP exactly; any difference forces recreation and resets
					// the retry counter.
					if (bPdfExists && string.Compare(sPdfTimestamp, sScanTimestamp) != 0)
					{
						bRecreate = true;
						Trace.WriteLine(string.Format("PDF {0} for scan {1} has different timestamp {2} than scan timestamp {3} and will be recreated. ", sPdfPath, ItemKey, sPdfTimestamp, sScanTimestamp));
						ScanPdfRecreationAttempts = 0;
					}

					if (Application.Config.IgnoreCachedPdfFilesOfScans)
					{
						bRecreate = true;
					}

					// The page count check is capped by MaxScanPdfRecreationAttempts, so a PDF
					// that keeps coming out with the wrong page count is not rebuilt forever.
					if (!bRecreate && Application.Config.CheckScanPdfPageCountBeforeOpening)
					{
						int iAttempts = ScanPdfRecreationAttempts;
						if (iAttempts < Application.Config.MaxScanPdfRecreationAttempts)
						{
							int iPdfPages = DornenoAspose.PdfPageCount(sPdfPath);
							int iScanPages = GetTotalScanPages();
							if (iPdfPages != iScanPages)
							{
								iAttempts++;
								ScanPdfRecreationAttempts = iAttempts;
								bRecreate = true;
								Trace.WriteLine(string.Format("PDF {0} for scan {1} has {2} page(s) but scan has {3} page(s). Attempt #{4} to recreate the PDF.", sPdfPath, ItemKey, iPdfPages, iScanPages, iAttempts), "WARNING");
							}
						}
					}

					// On the file system the old PDF must be deleted before it can be recreated;
					// if the delete fails, the existing PDF is still reported as present.
					if (bRecreate && !Application.Config.DatabaseFileStorageEnabled)
					{
						bRecreate = DornenoFso.DeleteFile(sPdfPath);
						if (!bRecreate)
						{
							Trace.WriteLine("Could not delete PDF (creation time " + sPdfTimestamp + "): " + sPdfPath);
						}
					}

					// Recreation is signalled only by reporting false, which makes GetPdfStream
					// call ToPDF.
					if (bRecreate)
					{
						bPdfExists = false;
					}
				}
				catch (System.Exception ex)
				{
					// Any failure while checking is logged and reports false, which leads to
					// regeneration rather than an exception.
					Trace.WriteLine(ex);
				}
				return bPdfExists;
			}
		}

		/// <summary>
		/// Gets or sets the number of attempts made to recreate the PDF of the scan.
		/// </summary>
		private int ScanPdfRecreationAttempts
		{
			get
			{
				try
				{
					// The counter field is configurable; when it is not an item field, reads
					// return 0 and writes are ignored, so the attempt cap never stops recreation.
					string sField = Application.Config.ScanPdfRecreationCountField;
					if (Application.Item.IsItemField(sField))
					{
						return DornenoGlobal.ConvertNullToInt32(ItemDataRow[sField]);
					}
				}
				catch (System.Exception ex)
				{
					Trace.Write(ex);
				}
				return 0;
			}
			set
			{
				try
				{
					string sField = Application.Config.ScanPdfRecreationCountField;
					if (Application.Item.IsItemField(sField))
					{
						ItemDataRow[sField] = value;
					}
				}
				catch (System.Exception ex)
				{
					Trace.Write(ex);
				}
			}
		}
		#endregion
	}
}
