using System.Collections;
using System;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// Members of the item interfaces that 012's signed-documents process calls.
	/// </summary>
	public partial interface IGaltaNia
	{
		// Exists and CommitMemo() are called too: declared in IGaltaNia.Zgw.cs

		/// <summary>
		/// The item's row is there, deleted or not.
		/// </summary>
		bool ExistsOrDeleted { get; }
	}

	public partial interface IGaltaNiaDocument
	{
		/// <summary>
		/// Keep the document's calculated fields from being worked out on Commit.
		/// </summary>
		bool DisableMathMacros { set; }

		/// <summary>
		/// Keep the calculated fields of linked items from being worked out on Commit.
		/// </summary>
		bool DisableUpdateLinkedMathMacros { set; }

		Hashtable DisplayContext { get; }
	}

	public partial interface IGaltaNiaBlob
	{
		/// <summary>
		/// The file to show (the stored file, or its PDF). Also called by 027 (IGaltaNia.IxviDex.cs).
		/// </summary>
		string FileName { get; }

		/// <summary>
		/// Links a file to the document: a new BLOB with the key (a new key when ""), the file
		/// stored under the name. Also called by 027.
		/// </summary>
		bool NewItem(string sDocumentItemKey, string sItemType, string sItemKey, string sFilePath, string sTargetName);

		/// <summary>
		/// The PDF takes the place of the item's file (stored as name.pdf); with bSigned the file
		/// is marked signed.
		/// </summary>
		bool ProcessConvertedPdf(string sPdfPath, bool bSigned);

		/// <summary>
		/// Links the signed PDF, stored as a file item of its own, to this file (relation
		/// SIGNEDPDF) and marks this file as having one.
		/// </summary>
		bool LinkSignedPdf(IGaltaNiaBlob dibSigned, bool bCommit);

		/// <summary>
		/// Records a signature on the file: who (e-mail, name) and when; dtValidUntil
		/// DateTime.MinValue for no end.
		/// </summary>
		bool UpdateAfterSign(string sEmailAddress, string sName, DateTime dtSigned, DateTime dtValidUntil);
	}

	/// <summary>
	/// A step of a workflow on an item (WORKFLOWLINKINSTANCE below its main item).
	/// </summary>
	public partial interface IGaltaNiaWFLinkInstance : IGaltaNia
	{
		/// <summary>
		/// The item the workflow runs on (the parent); null when it is not there.
		/// </summary>
		IGaltaNia MainItem { get; }

		/// <summary>
		/// The step is handled once its signing is complete (BOL1).
		/// </summary>
		bool HandleAfterSigning { get; }

		/// <summary>
		/// Adds a note to the step's memo (in ItemDataRow); written by CommitMemo.
		/// </summary>
		void AddNote(string sText, Note.enNoteType type);
	}

	/// <summary>
	/// A note in an item's memo.
	/// </summary>
	public partial class Note
	{
		public enum enNoteType
		{
			ntInformation
		}
	}
}
