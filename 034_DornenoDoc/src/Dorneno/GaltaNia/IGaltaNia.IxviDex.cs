namespace Dorneno.GaltaNia
{
	/// <summary>
	/// Members of the item interfaces that 027's mail reception calls.
	/// </summary>
	// IGaltaNiaContainer.Exists (ProcessContentTemplateFile) is IGaltaNia.Exists, declared beside the item interfaces

	public partial interface IGaltaNiaBlob
	{
		/// <summary>
		/// Any extension is accepted (also none and the disallowed ones).
		/// </summary>
		bool AllowAllFileExtensions { set; }

		// FileName and NewItem(document, type, key, file, name) are declared in IGaltaNia.Signing.cs

		bool NewItem(string sDocumentItemKey, string sItemType, string sItemKey, string sFilePath);

		/// <summary>
		/// The stored name a file with this extension gets.
		/// </summary>
		string GetNewFileNameForItem(string sExtension);

		/// <summary>
		/// Stores a copy of the file for this (new) blob of the document.
		/// </summary>
		bool StoreFile(string sDocumentItemKey, string sFilePath, string sTargetName);

		/// <summary>
		/// Fills the parent item's fields from the content-control properties of the file.
		/// </summary>
		void UpdateParentItemFromContentControl(string sFile);
	}
}
