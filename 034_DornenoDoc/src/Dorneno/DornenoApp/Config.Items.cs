using System;
using System.IO;
using System.Text;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The settings of the item model (file items, scans, quota); flags are "1" for on.
	/// </summary>
	public partial class Config
	{
		private bool Flag(string sName, string sDefault)
		{
			return GetGlobalVar(sName, sDefault) == "1";
		}

		/// <summary>
		/// Count the bytes stored per day (DornenoDailyUsage) and refuse files over the quota.
		/// </summary>
		public bool MeasureDiskUsage
		{
			get { return Flag("MEASUREDISKUSAGE", "0"); }
		}

		/// <summary>
		/// Files may be unlinked only through the delete button of the web screens.
		/// </summary>
		public bool DoNotAllowUnlinkFiles
		{
			get { return Flag("DONOTALLOWUNLINKFILES", "0"); }
		}

		/// <summary>
		/// Remove the files of deleted file items from the disk (else they are kept).
		/// </summary>
		public bool DeleteFiles
		{
			get { return Flag("DELETEFILES", "0"); }
		}

		/// <summary>
		/// Files are stored in the database (table DBFILESTORAGE) instead of under DocRoot.
		/// </summary>
		public bool DatabaseFileStorageEnabled
		{
			get { return Flag("DATABASEFILESTORAGE", "0"); }
		}

		/// <summary>
		/// Always make the PDF of a scan again.
		/// </summary>
		public bool IgnoreCachedPdfFilesOfScans
		{
			get { return Flag("IGNORECACHEDPDFFILESOFSCANS", "0"); }
		}

		/// <summary>
		/// Compare the page counts of a scan and its PDF before the PDF is shown.
		/// </summary>
		public bool CheckScanPdfPageCountBeforeOpening
		{
			get { return Flag("CHECKSCANPDFPAGECOUNT", "1"); }
		}

		/// <summary>
		/// Item field that counts the attempts to make a scan's PDF again ("" for none).
		/// </summary>
		public string ScanPdfRecreationCountField
		{
			get { return GetGlobalVar("SCANPDFRECREATIONCOUNTFIELD", ""); }
		}

		public int MaxScanPdfRecreationAttempts
		{
			get { return DornenoGlobal.ConvertNullToInt32(GetGlobalVar("MAXSCANPDFRECREATIONATTEMPTS", "3")); }
		}

		/// <summary>
		/// Folder of the scans and their PDFs (setting SCANROOT; default DocRoot\Scans).
		/// </summary>
		public string ScanRoot
		{
			get { return GetGlobalVar("SCANROOT", DornenoGlobal.AssemblePath(DocRoot, "Scans")); }
		}

		/// <summary>
		/// Extensions of files that may not be linked, separated by ';'.
		/// </summary>
		public string DisallowedFileTypes
		{
			get { return GetGlobalVar("DISALLOWEDFILETYPES", "exe;com;bat;cmd;scr;pif;vbs;vbe;js;jse;wsf;msi;dll;ps1;reg;lnk"); }
		}

		/// <summary>
		/// Extensions of the images of HTML mailings, separated by ';'.
		/// </summary>
		public string AllowedImageTypes
		{
			get { return GetGlobalVar("ALLOWEDIMAGETYPES", "gif;jpg;jpeg;png;bmp"); }
		}

		/// <summary>
		/// True when the file is password protected: a PDF with an /Encrypt dictionary, or an
		/// Office file stored as an encrypted package.
		/// </summary>
		public static bool IsFileEncrypted(string sPath)
		{
			try
			{
				byte[] bData = File.ReadAllBytes(sPath);
				string sLatin = Encoding.GetEncoding("ISO-8859-1").GetString(bData);
				if (sLatin.StartsWith("%PDF"))
					return sLatin.Contains("/Encrypt");
				if (bData.Length > 8 && bData[0] == 0xD0 && bData[1] == 0xCF && bData[2] == 0x11 && bData[3] == 0xE0)
					return Encoding.Unicode.GetString(bData).Contains("EncryptedPackage");
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("IsFileEncrypted " + sPath + ": " + ex.Message);
			}
			return false;
		}
	}
}
