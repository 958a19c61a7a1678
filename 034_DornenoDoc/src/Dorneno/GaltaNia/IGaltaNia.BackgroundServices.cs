using System.Data;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// Members of the item interfaces that 012's background processes call.
	/// </summary>
	public partial interface IGaltaNia
	{
		/// <summary>
		/// The second type (ITEMTYPE_KEY2): for a book the type of what it holds, for a symbolic
		/// file the key of the file it points to.
		/// </summary>
		string ItemType2 { get; }
		string ParentItem { get; }
		DataRow ItemDataRow { get; }
		ItemRights Rights { get; }

		/// <summary>
		/// Types of the related items that NewItemFrom does not copy, as "|TYPE|TYPE|".
		/// </summary>
		string RefCopySkipItemTypes { set; }

		bool NewItem(string sParentKey, string sItemType);

		/// <summary>
		/// Creates a copy of the source item under the parent (a new key, the source's fields,
		/// its links to related items except the skipped types) and links it to the source
		/// (DOCCOPY).
		/// </summary>
		bool NewItemFrom(string sSourceKey, string sParentKey, string sItemType);

		bool LinkItemByKey(string sParentKey, string sRelType, bool bPrimary, string sParentType);
		bool Commit();

		/// <summary>
		/// Number of the item's (not deleted) primary children of the type.
		/// </summary>
		int CountChildren(string sItemType);
		bool HasChildren(string sItemType);

		/// <summary>
		/// True when the item is locked (column LOCKED_BY holds a user).
		/// </summary>
		bool Locked();

		string[] GetRelItemKeys(string sItemType, string sRelType, bool getRelatedToItems = false); // true: children (022 names it getRelatedToItems)
	}

	public partial interface IGaltaNiaContainer
	{
		/// <summary>
		/// Number of the books below this one (all levels).
		/// </summary>
		int CountChildContainers();
	}

	public partial interface IGaltaNiaFolder
	{
		/// <summary>
		/// The book for the exclusive documents of the case: the first book that the book of the
		/// root case links to by FOLDEXCLDOCBOOK; "" when there is none.
		/// </summary>
		string GetRootExclusiveDocumentBookKey();
	}

	public partial interface IGaltaNiaBlob
	{
		/// <summary>
		/// The file item points to another file item (ITEMTYPE_KEY2) instead of a file of its own.
		/// </summary>
		bool IsSymbolicBlob { get; }

		/// <summary>
		/// Copies the source's children of the type (e.g. SCAN pages) under this file item.
		/// </summary>
		void CopyRelatedItem(IGaltaNiaBlob diSource, string sItemType);

		/// <summary>
		/// Copies the source's fields (name, stored location, size, dates) into this item and
		/// writes it.
		/// </summary>
		void CopyFieldsFromSource(IGaltaNiaBlob diSource);
	}

	/// <summary>
	/// A workflow (WORKFLOW).
	/// </summary>
	public partial interface IGaltaNiaWorkFlow : IGaltaNia
	{
	}

	/// <summary>
	/// A destruction list (DESTRUCTIONLIST); its name is TITLE.
	/// </summary>
	public partial interface IGaltaNiaDestructionList : IGaltaNia
	{
		string ListName { get; }
	}

	/// <summary>
	/// A user (USRINFO under USERMENU); the login is TEXT7.
	/// </summary>
	public partial interface IGaltaNiaUser : IGaltaNia
	{
		string UserName { get; }

		/// <summary>
		/// False when the user item is not there or the user still has pending activities
		/// (ACTIVITY items below the user item that are not deleted).
		/// </summary>
		bool CanDeleteUser();
	}

	/// <summary>
	/// What the App's user may do with an item: the letters of Item.GetItemRights (R read,
	/// C change).
	/// </summary>
	public partial class ItemRights
	{
		private readonly string m_sRights;

		public ItemRights(string sRights)
		{
			m_sRights = (sRights ?? string.Empty).ToUpperInvariant();
		}

		public bool MayView
		{
			get { return m_sRights.IndexOf('R') >= 0; }
		}

		public bool MayEdit
		{
			get { return m_sRights.IndexOf('C') >= 0; }
		}
	}
}
