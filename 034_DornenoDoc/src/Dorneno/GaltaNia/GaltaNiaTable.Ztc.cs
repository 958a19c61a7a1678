using System.Collections;
using System.Collections.Generic;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// A code table (TABLE item; NUM1 its number of levels, 1 when empty). Its values are the
	/// TABLECON items below it: a single-level value in SUBJECT1, the values of a table of several
	/// levels in TEXT1 (level 1), TEXT2 (level 2), ...
	/// </summary>
	public class GaltaNiaTable
	{
		private readonly App m_App;
		private readonly string m_sTableKey;
		private List<int> m_lstSubLevels = null;

		public GaltaNiaTable(string sTableKey, App app)
		{
			m_sTableKey = sTableKey ?? string.Empty;
			m_App = app;
		}

		/// <summary>
		/// The levels of the table (1, 2, ...).
		/// </summary>
		public List<int> SubLevels
		{
			get
			{
				if (m_lstSubLevels == null)
				{
					int iLevels = DornenoGlobal.ConvertNullToInt32(m_App.Item.QueryField("NUM1", m_sTableKey));
					m_lstSubLevels = new List<int>();
					for (int i = 1; i <= System.Math.Min(9, System.Math.Max(1, iLevels)); i++)
						m_lstSubLevels.Add(i);
				}
				return m_lstSubLevels;
			}
		}

		/// <summary>
		/// The values (column VALUEMEMBER, in order) at a level of the table below the values
		/// chosen at the levels above it (htLevelKeyValues: level → value). An empty table when the
		/// level is not one of the table's.
		/// </summary>
		/// <param name="sLanguage">language of the values; the values here have none</param>
		/// <param name="bOnlyActive">leave out values marked inactive (BOL1 = 0)</param>
		/// <param name="sBookKey">book of the item the value is for; the values hold for every book</param>
		/// <param name="bWithLanguage">values in the language only; the values here have none</param>
		public DataSet GetTableValues(string sTableKey, string sItemType, string sLanguage, bool bOnlyActive, int iLevel, Hashtable htLevelKeyValues, string sBookKey, bool bWithLanguage = true)
		{
			DataSet ds = new DataSet();
			if (iLevel < 1 || iLevel > SubLevels.Count)
			{
				ds.Tables.Add("VALUES").Columns.Add("VALUEMEMBER");
				return ds;
			}
			List<object> lstValues = new List<object> { sTableKey ?? string.Empty, sItemType ?? "TABLECON" };
			string sSql = "SELECT DISTINCT TEXT" + iLevel + " AS VALUEMEMBER FROM ITEM WHERE IT_PARENT_KEY = @p0 AND ITEMTYPE_KEY = @p1 AND ITEM_DELETED IS NULL AND TEXT" + iLevel + " IS NOT NULL";
			for (int i = 1; i < iLevel; i++)
			{
				sSql += " AND TEXT" + i + " = @p" + lstValues.Count;
				lstValues.Add(DornenoGlobal.ConvertNullAndTrim(htLevelKeyValues?[i]));
			}
			if (bOnlyActive)
				sSql += " AND (BOL1 IS NULL OR BOL1 <> '0')";
			DataTable dt = m_App.DataConn.SqlParamQuery(sSql + " ORDER BY 1", lstValues.ToArray());
			dt.TableName = "VALUES";
			ds.Tables.Add(dt);
			return ds;
		}
	}
}
