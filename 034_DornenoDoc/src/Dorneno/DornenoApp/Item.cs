using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// Queries on single items (App.Item). Field names are checked against the columns of ITEM
	/// before they go into SQL; values go as parameters.
	/// </summary>
	public partial class Item
	{
		private App m_App;
		private HashSet<string> m_hsItemFields = null;

		internal Item(App app)
		{
			m_App = app;
		}

		/// <summary>
		/// True when ITEM has a column of that name.
		/// </summary>
		public bool IsItemField(string sField)
		{
			if (string.IsNullOrEmpty(sField))
				return false;
			if (m_hsItemFields == null)
			{
				HashSet<string> hs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				foreach (DataColumn col in m_App.DataConn.SqlParamQuery("SELECT * FROM ITEM LIMIT 0").Columns)
					hs.Add(col.ColumnName);
				if (hs.Count == 0)
					return false;
				m_hsItemFields = hs;
			}
			return m_hsItemFields.Contains(sField);
		}

		public string QueryField(string sField, string sValue)
		{
			return QueryField(sField, sValue, false);
		}

		/// <summary>
		/// A field of the item with the key sValue; with bKeyFromValue the key of the (not
		/// deleted) item whose field has the value sValue. "" when there is none.
		/// </summary>
		public string QueryField(string sField, string sValue, bool bKeyFromValue)
		{
			if (!IsItemField(sField) || string.IsNullOrEmpty(sValue))
				return string.Empty;
			DataTable dt = bKeyFromValue
				? m_App.DataConn.SqlParamQuery("SELECT ITEM_KEY FROM ITEM WHERE " + sField + " = @p0 AND ITEM_DELETED IS NULL LIMIT 1", sValue)
				: m_App.DataConn.SqlParamQuery("SELECT " + sField + " FROM ITEM WHERE ITEM_KEY = @p0", sValue);
			return (dt.Rows.Count > 0) ? DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][0]) : string.Empty;
		}

		/// <summary>
		/// The primary parent (IT_PARENT_KEY) of the item, also of a deleted one.
		/// </summary>
		public string GetItemParent(string sItemKey)
		{
			return QueryField("IT_PARENT_KEY", sItemKey, false);
		}

		/// <summary>
		/// The type of the item; "" when there is no such item or it is deleted.
		/// </summary>
		public string GetItemType(string sItemKey)
		{
			if (string.IsNullOrEmpty(sItemKey))
				return string.Empty;
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT ITEMTYPE_KEY FROM ITEM WHERE ITEM_KEY = @p0 AND ITEM_DELETED IS NULL", sItemKey);
			return (dt.Rows.Count > 0) ? DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][0]) : string.Empty;
		}

		/// <summary>
		/// The relation type of a primary link: parent type and child type joined (FOLDERDOCUMENT).
		/// </summary>
		public string GetRelType(string sParentType, string sChildType)
		{
			return (sParentType ?? string.Empty).ToUpperInvariant() + (sChildType ?? string.Empty).ToUpperInvariant();
		}

		/// <summary>
		/// The book (CONTAINER) above the item, following IT_PARENT_KEY; "" when there is none.
		/// </summary>
		/// <param name="sItemType">type of the item (a CONTAINER's own book is its parent book)</param>
		public string GetParentContFromKey(string sItemKey, string sItemType)
		{
			string sKey = GetItemParent(sItemKey);
			for (int i = 0; i < 100 && sKey.Length > 0; i++)
			{
				DataTable dt = m_App.DataConn.SqlParamQuery("SELECT ITEMTYPE_KEY, IT_PARENT_KEY FROM ITEM WHERE ITEM_KEY = @p0", sKey);
				if (dt.Rows.Count == 0)
					break;
				if (string.Compare(DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][0]), "CONTAINER", true) == 0)
					return sKey;
				sKey = DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][1]);
			}
			return string.Empty;
		}

		/// <summary>
		/// The folder under Config.DocRoot that holds the files of a book: its key.
		/// </summary>
		/// <param name="bNameOnly">only the name; when false the folder is created if it is missing</param>
		public string GetFileFolderNameForBook(string sBookKey, bool bNameOnly)
		{
			if (string.IsNullOrEmpty(sBookKey))
				return string.Empty;
			if (!bNameOnly)
			{
				string sPath = DornenoGlobal.AssemblePath(m_App.Config.DocRoot, sBookKey);
				if (!Directory.Exists(sPath))
					Directory.CreateDirectory(sPath);
			}
			return sBookKey;
		}
	}
}
