using System.Data;
using Dorneno.DornenoApp;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// An item (row of ITEM) of any kind; GaltaNia.GetIGaltaNiaFromKey/FromType create the class
	/// that fits its type.
	/// </summary>
	public partial interface IGaltaNia
	{
		string ItemType { get; }
		string ItemKey { get; }
		App Application { get; set; }

		/// <summary>
		/// Keys of the items of a type linked to this one through ITEMREL: its children when
		/// bChildren is true, else its parents.
		/// </summary>
		string[] GetRelItemKeys(string sItemType, bool bChildren, GaltaNia.ItemRelIncludeRecords include);

		void DeleteItem();
		void DeleteItem(string sTimeStamp);

		/// <summary>
		/// Removes the item and its links from the database for good.
		/// </summary>
		void DestroyItem();
	}

	/// <summary>
	/// A book (CONTAINER).
	/// </summary>
	public partial interface IGaltaNiaContainer : IGaltaNia
	{
		bool IsContractingPartner { get; }
		bool ZTCSharedCaseType { get; }
	}

	/// <summary>
	/// A folder (case, FOLDER).
	/// </summary>
	public partial interface IGaltaNiaFolder : IGaltaNia
	{
	}

	/// <summary>
	/// A document (DOCUMENT).
	/// </summary>
	public partial interface IGaltaNiaDocument : IGaltaNia
	{
	}

	/// <summary>
	/// A file linked to a document (BLOB).
	/// </summary>
	public partial interface IGaltaNiaBlob : IGaltaNia
	{
		/// <summary>
		/// True when the item is there and so is its stored file.
		/// </summary>
		bool Exists { get; }
		DataRow ItemDataRow { get; }
		bool Commit();
	}

	/// <summary>
	/// A part of a file uploaded in parts (BLOBPART).
	/// </summary>
	public partial interface IGaltaNiaBlobPart : IGaltaNia
	{
	}

	/// <summary>
	/// Why linking a file was refused (OGaltaNiaBlob.Error).
	/// </summary>
	public enum BlobError
	{
		OK,
		DISALLOWED_FILE_TYPE,
		EMPTY_FILE,
		NO_FILE_EXTENSION
	}
}
