using System.Collections.Generic;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNias;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// The report lists of 013 AlbeNo read the reports of a menu root (RPTPERSONAL) with a condition.
	/// </summary>
	public partial class GaltaNiaContainer
	{
		/// <summary>
		/// As GetRelItemKeys(type, relType, children), only the linked items that meet the
		/// condition sWhere (SQL on the linked item, alias I), in the order of the links.
		/// </summary>
		public string[] GetRelItemKeys(string sItemType, string sRelType, bool bChildren, string sWhere)
		{
			if (string.IsNullOrEmpty(sWhere))
				return GetRelItemKeys(sItemType, sRelType, bChildren);
			string sMine = bChildren ? "PARENT" : "CHILD";
			string sOther = bChildren ? "CHILD" : "PARENT";
			DataTable dt = Application.DataConn.SqlParamQuery("SELECT R." + sOther + "_KEY FROM ITEMREL R JOIN ITEM I ON I.ITEM_KEY = R." + sOther + "_KEY " +
				"WHERE R." + sMine + "_KEY = @p0 AND R.ITEMREL_DELETED IS NULL AND I.ITEM_DELETED IS NULL" +
				(string.IsNullOrEmpty(sItemType) ? "" : " AND R." + sOther + "_TYPE = @p1") +
				(string.IsNullOrEmpty(sRelType) ? "" : " AND R.RELTYPE_KEY = @p2") +
				" AND (" + sWhere + ") ORDER BY R.SEQUENCE, R." + sOther + "_KEY", ItemKey, sItemType ?? "", sRelType ?? "");
			List<string> lstKeys = new List<string>();
			foreach (DataRow dr in dt.Rows)
			{
				string sKey = DornenoGlobal.ConvertNullAndTrim(dr[0]);
				if (!lstKeys.Contains(sKey))
					lstKeys.Add(sKey);
			}
			return lstKeys.ToArray();
		}
	}

	/// <summary>
	/// An item of any type (the item's own Rights, ItemType2 and ItemDataRow).
	/// </summary>
	public partial class GaltaNiaGeneral : OGaltaNia
	{
		public GaltaNiaGeneral() : base()
		{
		}
	}

	public partial class ItemRights
	{
		public bool MayAdd
		{
			get { return m_sRights.IndexOf('A') >= 0; }
		}

		public bool MayDelete
		{
			get { return m_sRights.IndexOf('D') >= 0; }
		}
	}
}
