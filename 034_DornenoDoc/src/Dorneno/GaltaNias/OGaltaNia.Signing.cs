using System;
using System.Data;
using System.IO;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;

namespace Dorneno.GaltaNias
{
	/// <summary>
	/// The item members that 012's signed-documents process calls.
	/// </summary>
	public partial class OGaltaNia
	{
		// (IGaltaNiaDocument) no calculated fields are worked out by this core's Commit: the
		// flags are kept only
		public bool DisableMathMacros { get; set; }
		public bool DisableUpdateLinkedMathMacros { get; set; }

		// Exists (ItemDataRow != null) is in OGaltaNia.Zgw.cs

		public bool ExistsOrDeleted
		{
			get
			{
				if (ItemDataRow != null)
					return true;
				return m_App != null && ItemKey.Length > 0
					&& m_App.DataConn.SqlParamQuery("SELECT ITEM_KEY FROM ITEM WHERE ITEM_KEY = @p0", ItemKey).Rows.Count > 0;
			}
		}
	}

	/// <summary>
	/// Signing of a file: the signed blob is marked in SIGNEDBLOBBOLFLD (BOL7), a signed PDF kept
	/// beside the original is linked to it by SIGNEDPDF; the signers are TEXT9 ("Name &lt;e-mail&gt;",
	/// separated by "; "), the signing date DATE5, the end of validity DATE4.
	/// </summary>
	public partial class OGaltaNiaBlob
	{
		public bool ProcessConvertedPdf(string sPdfPath, bool bSigned)
		{
			if (ItemDataRow == null || !DornenoFSO.FileExists(sPdfPath))
				return false;
			string sTitle = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TITLE"]);
			if (sTitle.Length == 0)
				sTitle = Path.GetFileName(FileName);
			if (!StoreFile(ParentItem, sPdfPath, Path.GetFileNameWithoutExtension(sTitle) + _PDF, false))
				return false;
			if (bSigned)
			{
				ItemDataRow[SIGNEDBLOBBOLFLD] = "1";
				m_iSignedPDF = 1;
				return Commit();
			}
			return true;
		}

		public bool LinkSignedPdf(IGaltaNiaBlob dibSigned, bool bCommit)
		{
			if (dibSigned == null || ItemDataRow == null)
				return false;
			if (!dibSigned.LinkItemByKey(ItemKey, SIGNEDPDFRELTYPE, false, BLOB))
				return false;
			m_dibSignedBlobStoredSeparately = dibSigned;
			m_iSignedPDF = 1;
			ItemDataRow[SIGNEDBLOBBOLFLD] = "1";
			return !bCommit || Commit();
		}

		public bool UpdateAfterSign(string sEmailAddress, string sName, DateTime dtSigned, DateTime dtValidUntil)
		{
			DataRow dr = ItemDataRow;
			if (dr == null)
				return false;
			string sSigner = ((sName ?? "") + " <" + (sEmailAddress ?? "") + ">").Trim();
			string sSigners = DornenoGlobal.ConvertNullAndTrim(dr["TEXT9"]);
			if (("; " + sSigners + "; ").IndexOf("; " + sSigner + "; ", StringComparison.OrdinalIgnoreCase) < 0)
				sSigners = (sSigners.Length > 0 ? sSigners + "; " : "") + sSigner;
			dr["TEXT9"] = (sSigners.Length > 255) ? sSigners.Substring(0, 255) : sSigners;
			dr["DATE5"] = dtSigned;
			if (dtValidUntil > DateTime.MinValue)
				dr["DATE4"] = dtValidUntil;
			dr[SIGNEDBLOBBOLFLD] = "1";
			return Commit();
		}
	}

	/// <summary>
	/// A step of a workflow (WORKFLOWLINKINSTANCE) below its main item; BOL1 says it is handled
	/// after signing, notes go to MEMO (written by CommitMemo, OGaltaNia.Zgw.cs).
	/// </summary>
	public partial class OGaltaNiaWFLinkInstance : OGaltaNia, IGaltaNiaWFLinkInstance
	{
		public override string ItemType
		{
			get { return "WORKFLOWLINKINSTANCE"; }
		}

		public IGaltaNia MainItem
		{
			get { return Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(ParentItem, Application); }
		}

		public bool HandleAfterSigning
		{
			get { return ItemDataRow != null && DornenoGlobal.ConvertNullToBool(ItemDataRow["BOL1"]); }
		}

		/// <summary>
		/// Appends "yyyy-MM-dd HH:mm user [type] text" as a line of MEMO (CommitMemo writes it).
		/// </summary>
		public void AddNote(string sText, Note.enNoteType type)
		{
			DataRow dr = ItemDataRow;
			if (dr == null)
				return;
			string sMemo = DornenoGlobal.ConvertNullAndTrim(dr["MEMO"]);
			dr["MEMO"] = (sMemo.Length > 0 ? sMemo + "\n" : "") + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " " + Application.User.UserName
				+ " [" + type.ToString().Substring(2) + "] " + sText;
		}
	}
}
