/*
 * Gives the item classes the members that background processes call: copying an item with its
 * links, copying a file item's children and fields, counting children, reading lock and rights,
 * and deleting a book with everything below it. Copies go through CopyFields, which takes a source
 * row's values into ItemDataRow except the columns in s_hsOwnColumns. A book is deleted by
 * OGaltaNiaContainer.DeleteItem: it fixes one timestamp, lets DeleteDescendants delete the
 * children deepest first, and only then deletes the book itself through the base class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;

namespace Dorneno.GaltaNias
{
	/// <summary>
	/// The item members that 012's background processes call: copies, counts, locks, rights and
	/// the delete of a whole book.
	/// </summary>
	public partial class OGaltaNia
	{
		/// <summary>
		/// Columns that a copy does not take over from its source.
		/// </summary>
		private static readonly HashSet<string> s_hsOwnColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"ITEM_KEY", "IT_PARENT_KEY", "ITEMTYPE_KEY", "IT_SEQUENCE", "ITEM_CREATED", "ITEM_CREATED_BY", "ITEM_TIMESTAMP", "ITEM_DELETED"
		};

		/// <summary>
		/// Empty until RefCopySkipItemTypes is set; NewItemFrom then copies the links of every
		/// type, since no "|TYPE|" is found in an empty string.
		/// </summary>
		private string m_sRefCopySkipItemTypes = string.Empty;

		public string ItemType2
		{
			get { return (ItemDataRow != null) ? DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEMTYPE_KEY2"]) : string.Empty; }
		}

		/// <summary>
		/// The rights of the App's user on the item; none when the item is not there.
		/// </summary>
		public ItemRights Rights
		{
			// Without an App or a row the letters are empty, so MayView and MayEdit are both
			// false.
			get { return new ItemRights((m_App == null || ItemDataRow == null) ? string.Empty : m_App.Item.GetItemRights(m_App.User.UserName, ItemKey)); }
		}

		public string RefCopySkipItemTypes
		{
			set { m_sRefCopySkipItemTypes = value ?? string.Empty; }
		}

		/// <summary>
		/// The copy is created and committed before any link is inserted, so every link refers to
		/// an item that is already written.
		/// </summary>
		public bool NewItemFrom(string sSourceKey, string sParentKey, string sItemType)
		{
			OGaltaNia diSource = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sSourceKey, m_App) as OGaltaNia;
			// False when the source is missing or has no row, or when NewItem fails; nothing is
			// written in that case.
			if (diSource == null || diSource.ItemDataRow == null || !NewItem(sParentKey, sItemType))
				return false;
			CopyFields(diSource.ItemDataRow, null);
			if (!Commit())
				return false;

			// the source's links, except the skipped types and the links to its other copies
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT PARENT_KEY, PARENT_TYPE, CHILD_KEY, CHILD_TYPE, RELTYPE_KEY FROM ITEMREL WHERE (PARENT_KEY = @p0 OR CHILD_KEY = @p0) " +
				"AND PRIMARY_REL <> '1' AND RELTYPE_KEY <> 'DOCCOPY' AND ITEMREL_DELETED IS NULL ORDER BY SEQUENCE", sSourceKey);
			// Primary links are left out because the copy's primary place comes from the
			// sParentKey given to NewItem.
			foreach (DataRow dr in dt.Rows)
			{
				// When the source is the parent in this link, the copy takes its place as parent
				// and the other end is the child; otherwise the copy becomes the child.
				bool bChild = DornenoGlobal.ConvertNullAndTrim(dr["PARENT_KEY"]) == sSourceKey;
				string sOtherType = DornenoGlobal.ConvertNullAndTrim(dr[bChild ? "CHILD_TYPE" : "PARENT_TYPE"]);
				// Example: with the skip list "|BLOB|SCAN|", a link whose other end has type SCAN
				// looks for "|SCAN|", finds it regardless of case, and is skipped.
				if (m_sRefCopySkipItemTypes.IndexOf("|" + sOtherType + "|", StringComparison.OrdinalIgnoreCase) >= 0)
					continue;
				if (bChild)
					InsertRelation(ItemKey, ItemType, DornenoGlobal.ConvertNullAndTrim(dr["CHILD_KEY"]), sOtherType, DornenoGlobal.ConvertNullAndTrim(dr["RELTYPE_KEY"]), false);
				else
					InsertRelation(DornenoGlobal.ConvertNullAndTrim(dr["PARENT_KEY"]), sOtherType, ItemKey, ItemType, DornenoGlobal.ConvertNullAndTrim(dr["RELTYPE_KEY"]), false);
			}
			// The copy is linked below its source by a non-primary DOCCOPY link; the result of
			// this insert is what NewItemFrom returns.
			return InsertRelation(sSourceKey, diSource.ItemType, ItemKey, ItemType, "DOCCOPY", false);
		}

		/// <summary>
		/// Takes the source row's fields into ItemDataRow (not the item's own key, parent, type,
		/// sequence, creation and timestamp, nor the columns named in skip).
		/// </summary>
		internal void CopyFields(DataRow drSource, string sSkip)
		{
			DataRow dr = ItemDataRow;
			// A value is assigned only when the target has the column, the column is neither an
			// own column nor sSkip (compared case-insensitively), and the two values differ; with
			// sSkip null no extra column is skipped.
			foreach (DataColumn col in drSource.Table.Columns)
				if (!s_hsOwnColumns.Contains(col.ColumnName) && dr.Table.Columns.Contains(col.ColumnName)
					&& string.Compare(col.ColumnName, sSkip, true) != 0 && !object.Equals(dr[col.ColumnName], drSource[col]))
					dr[col.ColumnName] = drSource[col];
		}

		public int CountChildren(string sItemType)
		{
			// Zero without an App or a key, and no query is run.
			if (m_App == null || ItemKey.Length == 0)
				return 0;
			// Only primary children (by IT_PARENT_KEY) count and deleted rows are excluded; a null
			// type is queried as "".
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT COUNT(*) FROM ITEM WHERE IT_PARENT_KEY = @p0 AND ITEMTYPE_KEY = @p1 AND ITEM_DELETED IS NULL", ItemKey, sItemType ?? "");
			return (dt.Rows.Count > 0) ? DornenoGlobal.ConvertNullToInt32(dt.Rows[0][0]) : 0;
		}

		public bool HasChildren(string sItemType)
		{
			return CountChildren(sItemType) > 0;
		}

		public bool Locked()
		{
			DataRow dr = ItemDataRow;
			// False when there is no row or the table has no LOCKED_BY column.
			return dr != null && dr.Table.Columns.Contains("LOCKED_BY") && DornenoGlobal.ConvertNullAndTrim(dr["LOCKED_BY"]).Length > 0;
		}

		/// <summary>
		/// Deletes the item's primary children (all levels, the deepest first); the item itself
		/// stays.
		/// </summary>
		internal void DeleteDescendants(string sTimeStamp)
		{
			// Children are handled in IT_SEQUENCE order, and each child's own descendants are
			// deleted before the child itself.
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = @p0 AND ITEM_DELETED IS NULL ORDER BY IT_SEQUENCE", ItemKey);
			foreach (DataRow dr in dt.Rows)
			{
				OGaltaNia di = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(DornenoGlobal.ConvertNullAndTrim(dr[0]), m_App) as OGaltaNia;
				if (di == null)
					continue;
				// A child book is not descended into here, because its DeleteItem override runs
				// DeleteDescendants itself before deleting the book.
				if (!(di is OGaltaNiaContainer))
					di.DeleteDescendants(sTimeStamp);
				di.DeleteItem(sTimeStamp);
			}
		}
	}

	public partial class OGaltaNiaContainer
	{
		public int CountChildContainers()
		{
			int iCount = 0;
			DataTable dt = Application.DataConn.SqlParamQuery("SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = @p0 AND ITEMTYPE_KEY = 'CONTAINER' AND ITEM_DELETED IS NULL", ItemKey);
			// Counts each non-deleted child book plus every book under it; for example, two child
			// books, one of them holding one more book, give (1 + 1) + (1 + 0) = 3.
			foreach (DataRow dr in dt.Rows)
				iCount += 1 + new OGaltaNiaContainer(DornenoGlobal.ConvertNullAndTrim(dr[0]), Application).CountChildContainers();
			return iCount;
		}

		/// <summary>
		/// Deleting a book deletes what it holds first: its books (each raising its own DELETE
		/// event) and their items.
		/// </summary>
		public override void DeleteItem(string sTimeStamp)
		{
			if (Application == null || ItemKey.Length == 0)
				return;
			// The timestamp is fixed before anything is deleted, so the book and everything under
			// it get the same value; a value that is not a timestamp is replaced by a new one.
			if (!DornenoGlobal.IsTimestamp(sTimeStamp))
				sTimeStamp = DornenoGlobal.TimestampString();
			DeleteDescendants(sTimeStamp);
			base.DeleteItem(sTimeStamp);
		}
	}

	public partial class OGaltaNiaFolder
	{
		public string GetRootExclusiveDocumentBookKey()
		{
			string sKey = ItemKey;
			string sBook = string.Empty;
			// Walks up from the case while the parent is a case, for at most 100 steps. Example:
			// case F2 in case F1 in book B: F1 is a FOLDER, so the walk moves to F1; then B is a
			// CONTAINER and becomes the book. If the limit is reached, the book stays "" and "" is
			// returned.
			for (int i = 0; i < 100 && sKey.Length > 0; i++)
			{
				string sParent = Application.Item.GetItemParent(sKey);
				string sType = Application.Item.GetItemType(sParent);
				if (string.Compare(sType, "FOLDER", true) == 0)
					sKey = sParent;
				else
				{
					// When the first parent that is not a case is not a book either, no book
					// applies and "" is returned.
					sBook = (string.Compare(sType, "CONTAINER", true) == 0) ? sParent : string.Empty;
					break;
				}
			}
			if (sBook.Length == 0)
				return string.Empty;
			// When there are several links, the first FOLDEXCLDOCBOOK child by SEQUENCE wins.
			DataTable dt = Application.DataConn.SqlParamQuery("SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY = @p0 AND RELTYPE_KEY = 'FOLDEXCLDOCBOOK' AND ITEMREL_DELETED IS NULL ORDER BY SEQUENCE", sBook);
			return (dt.Rows.Count > 0) ? DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][0]) : string.Empty;
		}
	}

	public partial class OGaltaNiaBlob
	{
		public void CopyRelatedItem(IGaltaNiaBlob diSource, string sItemType)
		{
			// For each of the source's non-deleted primary children of the type, in sequence
			// order, a new item of the same type is created below this file item and gets the
			// child's fields, except the own columns.
			DataTable dt = Application.DataConn.SqlParamQuery("SELECT * FROM ITEM WHERE IT_PARENT_KEY = @p0 AND ITEMTYPE_KEY = @p1 AND ITEM_DELETED IS NULL ORDER BY IT_SEQUENCE", diSource.ItemKey, sItemType ?? "");
			foreach (DataRow dr in dt.Rows)
			{
				OGaltaNia di = (OGaltaNia)Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromType(sItemType);
				di.Application = Application;
				if (di.NewItem(ItemKey, sItemType))
				{
					di.CopyFields(dr, null);
					di.Commit();
				}
			}
		}

		public void CopyFieldsFromSource(IGaltaNiaBlob diSource)
		{
			if (diSource == null || diSource.ItemDataRow == null || ItemDataRow == null)
				return;
			// This item keeps its own ITEMTYPE_KEY2, so copying does not take over the source's
			// pointer to another file item.
			CopyFields(diSource.ItemDataRow, "ITEMTYPE_KEY2");
			Commit();
		}
	}

	/// <summary>
	/// A user item (USRINFO).
	/// </summary>
	public partial class OGaltaNiaUser : OGaltaNia, IGaltaNiaUser
	{
		public override string ItemType
		{
			get { return "USRINFO"; }
		}

		public string UserName
		{
			get { return (ItemDataRow != null) ? DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT7"]) : string.Empty; }
		}

		public bool CanDeleteUser()
		{
			if (ItemDataRow == null)
				return false;
			// Only primary ACTIVITY children below the user item count, and deleted ones are
			// excluded.
			return CountChildren("ACTIVITY") == 0;
		}
	}

	/// <summary>
	/// A destruction list (DESTRUCTIONLIST).
	/// </summary>
	public partial class OGaltaNiaDestructionList : OGaltaNia, IGaltaNiaDestructionList
	{
		public override string ItemType
		{
			get { return "DESTRUCTIONLIST"; }
		}

		public string ListName
		{
			get { return (ItemDataRow != null) ? DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TITLE"]) : string.Empty; }
		}
	}
}
