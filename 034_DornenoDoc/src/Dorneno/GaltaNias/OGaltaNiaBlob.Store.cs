using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using Dorneno.DornenoApp;
using Dorneno.DornenoDBFileStorage;
using Dorneno.DornenoDBFileStorage.Interfaces;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;

namespace Dorneno.GaltaNias
{
	/// <summary>
	/// The core's part of the file item (015's OGaltaNiaBlob.cs holds the rest): checks of the
	/// incoming file and storing it. The file lies at Config.DocRoot\SUBJECT1\SUBJECT2, where
	/// SUBJECT1 is the folder of the book (container) above the document ("" when there is none)
	/// and SUBJECT2 the file name; TITLE keeps the name the user gave it, ITEM_DATA_SIZE its size.
	/// With DatabaseFileStorageEnabled the content goes to the table DBFILESTORAGE instead.
	/// A scan is a blob whose file is a scan description (.dsc); its SCAN pages are children
	/// (BLOBSCAN) and its PDF lies in Config.ScanRoot.
	/// </summary>
	public partial class OGaltaNiaBlob
	{
		private const string TEMPLATEFOLDER = "TEMPLATES";
		private const string HTMLMAILFOLDER = "HTMLMAILTEMPLATES";
		private string m_sParentItemType = null;

		public override string ItemType
		{
			get { return BLOB; }
		}

		public override bool Commit()
		{
			m_sFileName = string.Empty;
			m_sCachedFileName = string.Empty;
			m_iFileExists = -1;
			m_lFileSize = -1;
			m_iHasPdfSet = -1;
			m_bIsSymbolicBlobChecked = false;
			return base.Commit();
		}

		#region Checks of the incoming file

		/// <summary>
		/// False (Error DISALLOWED_FILE_TYPE) for an extension in the setting DISALLOWEDFILETYPES;
		/// images for HTML mailings must have one of ALLOWEDIMAGETYPES.
		/// </summary>
		private bool FileTypeIsAllowed(string sFilePath)
		{
			string sExtension = Path.GetExtension(sFilePath ?? "").TrimStart('.').ToLowerInvariant();
			bool bAllowed;
			if (m_bHtmlEmailingImage)
				bAllowed = ListHolds(Config.AllowedImageTypes, sExtension);
			else
				bAllowed = m_bAllowAllFileExtensions || sExtension.Length == 0 || !ListHolds(Config.DisallowedFileTypes, sExtension);
			if (!bAllowed)
				m_enumBlobError = BlobError.DISALLOWED_FILE_TYPE;
			return bAllowed;
		}

		private static bool ListHolds(string sList, string sExtension)
		{
			foreach (string s in sList.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
				if (string.Compare(s.Trim().TrimStart('.', '*'), sExtension, true) == 0)
					return true;
			return false;
		}

		/// <summary>
		/// True (Error EMPTY_FILE) when the file is there and holds no byte.
		/// </summary>
		private bool IsEmptyFile(string sFilePath)
		{
			if (DornenoFSO.FileExists(sFilePath) && DornenoFSO.FileLength(sFilePath) == 0)
			{
				m_enumBlobError = BlobError.EMPTY_FILE;
				return true;
			}
			return false;
		}

		/// <summary>
		/// True (Error NO_FILE_EXTENSION) when the name has no extension.
		/// </summary>
		private bool NoFileExtension(string sFilePath)
		{
			if (!m_bAllowAllFileExtensions && Path.GetExtension(sFilePath ?? "").TrimStart('.').Length == 0)
			{
				m_enumBlobError = BlobError.NO_FILE_EXTENSION;
				return true;
			}
			return false;
		}

		private string ParentItemType
		{
			get
			{
				if (m_sParentItemType == null)
					m_sParentItemType = string.IsNullOrEmpty(ParentItem) ? string.Empty : Application.Item.GetItemType(ParentItem);
				return m_sParentItemType;
			}
		}

		/// <summary>
		/// The file is a document template (its parent is a TEMPLATE item).
		/// </summary>
		public bool IsTemplate
		{
			get { return string.Compare(ParentItemType, "TEMPLATE", true) == 0; }
		}

		/// <summary>
		/// The file is an XML schema (its parent is an XSDSCHEMA item).
		/// </summary>
		public bool IsXSDSchema
		{
			get { return string.Compare(ParentItemType, "XSDSCHEMA", true) == 0; }
		}

		/// <summary>
		/// The file is a PDF form template (its parent is a PDFTEMPLATE item).
		/// </summary>
		public bool IsPDFTemplate
		{
			get { return string.Compare(ParentItemType, "PDFTEMPLATE", true) == 0; }
		}

		#endregion Checks of the incoming file

		#region Storing

		/// <summary>
		/// Stores a copy of the file in the folder of the book above the document.
		/// </summary>
		/// <param name="sDocumentItemKey">the document the blob belongs to</param>
		/// <param name="sTargetName">the name the user sees (TITLE); the stored name is made from it</param>
		/// <param name="bCreateBlankFile">store an empty file when the file is not there</param>
		private bool StoreFile(string sDocumentItemKey, string sFilePath, string sTargetName, bool bCreateBlankFile)
		{
			string sBookKey = Application.Item.GetParentContFromKey(ItemKey, BLOB);
			string sFolder = (sBookKey.Length > 0) ? Application.Item.GetFileFolderNameForBook(sBookKey, false) : string.Empty;
			return StoreInFolder(sFolder, sFilePath, sTargetName, bCreateBlankFile);
		}

		/// <summary>
		/// Stores a copy of a template file in the folder TEMPLATES.
		/// </summary>
		private bool StoreTemplateFile(string sFilePath, string sTargetName, bool bCreateBlankFile)
		{
			return StoreInFolder(TEMPLATEFOLDER, sFilePath, sTargetName, bCreateBlankFile);
		}

		private bool StoreInFolder(string sFolder, string sFilePath, string sTargetName, bool bCreateBlankFile)
		{
			try
			{
				if (string.IsNullOrEmpty(sTargetName))
					sTargetName = Path.GetFileName(sFilePath);
				string sExtension = Path.GetExtension(sTargetName);
				if (sExtension.Length == 0)
					sExtension = Path.GetExtension(sFilePath);
				ItemDataRow["TITLE"] = (sTargetName.Length > 255) ? sTargetName.Substring(0, 255) : sTargetName;

				bool bSourceExists = DornenoFSO.FileExists(sFilePath);
				if (!bSourceExists && !bCreateBlankFile)
					return false;
				long lSize = bSourceExists ? DornenoFSO.FileLength(sFilePath) : 0L;
				string sDirectory = DornenoGlobal.AssemblePath(Config.DocRoot, sFolder);
				string sName = GetDefaultFileName(sExtension);

				if (Config.DatabaseFileStorageEnabled)
				{
					if (!((DbFileStorageDFile)DatabaseBlob).Store(bSourceExists ? File.ReadAllBytes(sFilePath) : new byte[0]))
						return false;
				}
				else
				{
					if (!Directory.Exists(sDirectory))
						Directory.CreateDirectory(sDirectory);
					// a free name: name.ext, name_1.ext, name_2.ext, ...
					string sBase = Path.GetFileNameWithoutExtension(sName);
					for (int i = 1; File.Exists(Path.Combine(sDirectory, sName)); i++)
						sName = sBase + "_" + i + sExtension;
					string sTarget = Path.Combine(sDirectory, sName);
					if (bSourceExists)
						File.Copy(sFilePath, sTarget);
					else
						File.WriteAllBytes(sTarget, new byte[0]);
				}

				ItemDataRow["SUBJECT1"] = sFolder;
				ItemDataRow["SUBJECT2"] = sName;
				ItemDataRow["ITEM_DATA_SIZE"] = lSize;
				if (Config.MeasureDiskUsage)
					Application.DailyUsage.UpdateDailyUsage(DornenoDailyUsage.UsageAction.INCREASE, lSize);
				return Commit();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Storing file " + sFilePath + " for blob " + ItemKey + " failed: " + ex.Message, "ERROR");
				return false;
			}
		}

		/// <summary>
		/// Creates the (empty) HTML file of an e-mailing template in the folder HTMLMAILTEMPLATES.
		/// </summary>
		private bool CreateHtmlEmailingFile()
		{
			try
			{
				string sDirectory = DornenoGlobal.AssemblePath(Config.DocRoot, HTMLMAILFOLDER);
				if (!Directory.Exists(sDirectory))
					Directory.CreateDirectory(sDirectory);
				string sName = ItemKey + ".html";
				File.WriteAllText(Path.Combine(sDirectory, sName), "<html><head><meta charset=\"utf-8\"></head><body></body></html>", Encoding.UTF8);
				ItemDataRow["TITLE"] = sName;
				ItemDataRow["SUBJECT1"] = HTMLMAILFOLDER;
				ItemDataRow["SUBJECT2"] = sName;
				return Commit();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Creating the HTML e-mailing file of " + ItemKey + " failed: " + ex.Message, "ERROR");
				return false;
			}
		}

		/// <summary>
		/// The stored name for the file: its title without the characters a file name cannot
		/// hold, at most MAXFILENAMELENGTH characters, and the extension (the key when there is
		/// no title).
		/// </summary>
		public string GetDefaultFileName(string sExtension)
		{
			string sTitle = (ItemDataRow != null) ? DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TITLE"]) : string.Empty;
			StringBuilder sb = new StringBuilder();
			foreach (char c in Path.GetFileNameWithoutExtension(sTitle))
				sb.Append((Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 || c == '\\' || c == '/' || c == ':') ? '_' : c);
			string sName = sb.ToString().Trim();
			if (sName.Length == 0)
				sName = ItemKey;
			if (sName.Length > MAXFILENAMELENGTH)
				sName = sName.Substring(0, MAXFILENAMELENGTH);
			return sName + (sExtension ?? string.Empty);
		}

		#endregion Storing

		#region The stored file

		/// <summary>
		/// Where the file is stored: DocRoot\SUBJECT1\SUBJECT2, from the current row.
		/// </summary>
		public string GetFileName()
		{
			DataRow dr = ItemDataRow;
			if (dr == null)
				return string.Empty;
			string sPath = DornenoGlobal.AssemblePath(Application.Config.DocRoot, DornenoGlobal.ConvertNullAndTrim(dr["SUBJECT1"]));
			m_sCachedFileName = DornenoGlobal.AssemblePath(sPath, DornenoGlobal.ConvertNullAndTrim(dr["SUBJECT2"]));
			return m_sCachedFileName;
		}

		public string LocalPath
		{
			get
			{
				if (string.IsNullOrEmpty(m_sCachedFileName))
					GetFileName();
				return m_sCachedFileName ?? string.Empty;
			}
		}

		/// <summary>
		/// The file to show: the scan's PDF in ScanRoot for a scan; the converted PDF beside the
		/// file once it was converted (BOL8); else the stored file.
		/// </summary>
		public string FileName
		{
			get
			{
				if (string.IsNullOrEmpty(m_sFileName) && ItemDataRow != null)
				{
					if (IsScan)
						m_sFileName = DornenoGlobal.AssemblePath(Application.Config.ScanRoot, Path.GetFileNameWithoutExtension(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT2"])) + "_" + ItemKey + ".PDF");
					else if (!HasPDF && DornenoGlobal.ConvertNullToBool(ItemDataRow["BOL8"]))
						m_sFileName = Path.ChangeExtension(LocalPath, _PDF);
					else
						m_sFileName = LocalPath;
				}
				return m_sFileName ?? string.Empty;
			}
		}

		public long GetFileSize()
		{
			if (m_lFileSize < 0)
			{
				long lSize = (ItemDataRow != null && !(ItemDataRow["ITEM_DATA_SIZE"] is DBNull)) ? Convert.ToInt64(ItemDataRow["ITEM_DATA_SIZE"]) : 0L;
				m_lFileSize = (lSize > 0 || Config.DatabaseFileStorageEnabled) ? lSize : DornenoFSO.FileLength(LocalPath);
			}
			return m_lFileSize;
		}

		/// <summary>
		/// The blob is there and so is its file.
		/// </summary>
		public bool Exists
		{
			get
			{
				if (ItemDataRow == null)
					return false;
				if (m_iFileExists < 0)
				{
					bool bExists = Config.DatabaseFileStorageEnabled ? ((DbFileStorageDFile)DatabaseBlob).Exists : DornenoFSO.FileExists(LocalPath);
					m_iFileExists = bExists ? 1 : 0;
				}
				return m_iFileExists == 1;
			}
		}

		/// <summary>
		/// The stored file is a PDF.
		/// </summary>
		public bool HasPDF
		{
			get
			{
				if (m_iHasPdfSet < 0)
					m_iHasPdfSet = (ItemDataRow != null && string.Compare(Path.GetExtension(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT2"])), _PDF, true) == 0) ? 1 : 0;
				return m_iHasPdfSet == 1;
			}
		}

		/// <summary>
		/// The stored file is a scan description (.dsc).
		/// </summary>
		public bool OriginalFileIsScan
		{
			get { return ItemDataRow != null && string.Compare(Path.GetExtension(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT2"])), ".dsc", true) == 0; }
		}

		public bool IsScan
		{
			get { return OriginalFileIsScan; }
		}

		/// <summary>
		/// The scan description file ("" when the blob is no scan).
		/// </summary>
		public string DscFile
		{
			get { return OriginalFileIsScan ? LocalPath : string.Empty; }
		}

		/// <summary>
		/// The blob stands for another blob's file (ITEMTYPE_KEY2 holds that blob's key).
		/// </summary>
		public bool IsSymbolicBlob
		{
			get
			{
				if (!m_bIsSymbolicBlobChecked)
				{
					m_bIsSymbolicBlob = ItemDataRow != null && DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEMTYPE_KEY2"]).Length > 0;
					m_bIsSymbolicBlobChecked = true;
				}
				return m_bIsSymbolicBlob;
			}
		}

		/// <summary>
		/// The file was uploaded in parts (BLOBPART children).
		/// </summary>
		public bool IsUsingFileParts
		{
			get
			{
				return Application.DataConn.SqlParamQuery("SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = @p0 AND ITEMTYPE_KEY = 'BLOBPART' AND ITEM_DELETED IS NULL LIMIT 1", ItemKey).Rows.Count > 0;
			}
		}

		/// <summary>
		/// Number of SCAN pages of the scan.
		/// </summary>
		public int GetTotalScanPages()
		{
			if (m_iTotalScanPages < 0)
			{
				if (Config.DatabaseFileStorageEnabled)
					m_iTotalScanPages = DatabaseScan.ScanPages.Count;
				else
				{
					DataTable dt = Application.DataConn.SqlParamQuery("SELECT COUNT(*) FROM ITEMREL WHERE PARENT_KEY = @p0 AND CHILD_TYPE = 'SCAN' AND RELTYPE_KEY = 'BLOBSCAN' AND ITEMREL_DELETED IS NULL", ItemKey);
					m_iTotalScanPages = (dt.Rows.Count > 0) ? DornenoGlobal.ConvertNullToInt32(dt.Rows[0][0]) : 0;
				}
			}
			return m_iTotalScanPages;
		}

		/// <summary>
		/// Asks the PDF converter for a PDF of the file; false when it refuses.
		/// </summary>
		public bool ToPDF()
		{
			string sResult = DornenoGlobal.SendCallToConvertToPdf(Application, ItemKey, string.Empty, Application.User.UserName, false, false, false);
			if (!string.IsNullOrEmpty(sResult))
				Trace.WriteLine("PDF of " + ItemKey + " not made: " + sResult, "WARNING");
			return string.IsNullOrEmpty(sResult);
		}

		/// <summary>
		/// Ends the links to the signed PDFs of this file (relation SIGNEDPDF).
		/// </summary>
		public void UnlinkSignedBlobs()
		{
			Application.DataConn.SqlParamExec("UPDATE ITEMREL SET ITEMREL_DELETED = @p1 WHERE PARENT_KEY = @p0 AND RELTYPE_KEY = @p2 AND ITEMREL_DELETED IS NULL", ItemKey, DateTime.Now, SIGNEDPDFRELTYPE);
		}

		#endregion The stored file

		#region Database file storage

		public IDbFileStorageDFile DatabaseBlob
		{
			get
			{
				if (m_dfDatabaseBlob == null)
					m_dfDatabaseBlob = new DbFileStorageDFile(Application, ItemKey);
				return m_dfDatabaseBlob;
			}
		}

		public IDbFileStorageScan DatabaseScan
		{
			get
			{
				if (m_dsDatabaseScan == null)
					m_dsDatabaseScan = new DbFileStorageScan(Application, ItemKey);
				return m_dsDatabaseScan;
			}
		}

		#endregion Database file storage
	}
}
