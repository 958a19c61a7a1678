using System.Data;
using System.IO;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// Item queries of 012's background processes, and the status page of a long action.
	/// </summary>
	public partial class Item
	{
		/// <summary>
		/// The name (TITLE) of a book; "" when there is none.
		/// </summary>
		public string BookName(string sBookKey)
		{
			return QueryField("TITLE", sBookKey, false);
		}

		/// <summary>
		/// The status page of a long action on the item: Config.TempPath/Status/&lt;key&gt;.htm.
		/// </summary>
		public string GetStatusFilePath(string sItemKey)
		{
			return Path.Combine(Path.Combine(m_App.Config.TempPath, "Status"), sItemKey + ".htm");
		}

		/// <summary>
		/// The URL of that page: setting STATUSURL (default "status/") and the file name.
		/// </summary>
		public string GetStatusFileHTMLURL(string sItemKey)
		{
			return m_App.Config.GetGlobalVar("STATUSURL", "status/").TrimEnd('/') + "/" + sItemKey + ".htm";
		}

		/// <summary>
		/// True when the item has (not deleted) primary children of the type.
		/// </summary>
		public bool HasChildren(string sItemKey, string sItemType)
		{
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT 1 FROM ITEM WHERE IT_PARENT_KEY = @p0 AND ITEMTYPE_KEY = @p1 AND ITEM_DELETED IS NULL LIMIT 1", sItemKey ?? "", sItemType ?? "");
			return dt.Rows.Count > 0;
		}

		/// <summary>
		/// True when a (not deleted) ITEMREL row links the parent to the child.
		/// </summary>
		public bool ItemRelExists(string sParentKey, string sChildKey, string sParentType, string sChildType)
		{
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT 1 FROM ITEMREL WHERE PARENT_KEY = @p0 AND CHILD_KEY = @p1 AND PARENT_TYPE = @p2 AND CHILD_TYPE = @p3 AND ITEMREL_DELETED IS NULL LIMIT 1",
				sParentKey ?? "", sChildKey ?? "", sParentType ?? "", sChildType ?? "");
			return dt.Rows.Count > 0;
		}
	}
}
