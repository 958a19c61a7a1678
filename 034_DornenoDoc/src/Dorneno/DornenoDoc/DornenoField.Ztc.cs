using System.Data;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// A field on the form of an item's book: the ITEM column, and the code table (TABLE item)
	/// whose values it takes ("" when it is a plain field).
	/// </summary>
	public class DornenoField
	{
		public string Field { get; internal set; } = string.Empty;
		public string TableKey { get; internal set; } = string.Empty;
	}

	/// <summary>
	/// The form fields of an item (IGaltaNia.FormFields): the rows of FORMFIELD (CONTAINER_KEY,
	/// FIELD, TABLE_KEY, TABLE_LEVEL) of the item's book. A field bound to a code table of several
	/// levels has one form field per level.
	/// </summary>
	public class DornenoFormFields
	{
		private readonly App m_App;
		private readonly string m_sBookKey;

		internal DornenoFormFields(App app, string sBookKey)
		{
			m_App = app;
			m_sBookKey = sBookKey ?? string.Empty;
		}

		/// <summary>
		/// The form field of the column; null when ITEM has no such column.
		/// </summary>
		/// <param name="bWithTable">look up the code table the book's form binds to the field</param>
		public DornenoField this[string sField, bool bWithTable]
		{
			get
			{
				if (m_App == null || !m_App.Item.IsItemField(sField))
					return null;
				DornenoField df = new DornenoField { Field = sField.ToUpperInvariant() };
				if (bWithTable)
				{
					DataTable dt = m_App.DataConn.SqlParamQuery("SELECT TABLE_KEY FROM FORMFIELD WHERE CONTAINER_KEY = @p0 AND FIELD = @p1", m_sBookKey, sField);
					if (dt.Rows.Count > 0)
						df.TableKey = DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][0]);
				}
				return df;
			}
		}

		/// <summary>
		/// The form field that shows the level (1 = first) of the code table; null when the
		/// book's form has none.
		/// </summary>
		public DornenoField GetFieldFromTableKey(string sTableKey, int iLevel)
		{
			if (m_App == null || string.IsNullOrEmpty(sTableKey))
				return null;
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT FIELD FROM FORMFIELD WHERE CONTAINER_KEY = @p0 AND TABLE_KEY = @p1 AND TABLE_LEVEL = @p2", m_sBookKey, sTableKey, iLevel);
			if (dt.Rows.Count == 0 || !m_App.Item.IsItemField(DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][0])))
				return null;
			return new DornenoField { Field = DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][0]).ToUpperInvariant(), TableKey = sTableKey };
		}
	}
}
