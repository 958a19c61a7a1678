/*
 * Adds item members that read the cached ITEM row: the memo and XML text, saving them, and the
 * container above the item, plus the step query of a workflow instance. Memo and XmlData give ""
 * when the row cannot be loaded, and the XmlData setter only changes the row in memory until
 * CommitMemo writes it. A workflow instance lists its WORKFLOWLINKINSTANCE children through its
 * Filter and an OrderBy that is checked before use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;

namespace Dorneno.GaltaNias
{
	/// <summary>
	/// The item members that the ZGW parts call: memo and XML data, the book above the item.
	/// </summary>
	public partial class OGaltaNia
	{
		public bool Exists
		{
			get { return ItemDataRow != null; }
		}

		public string Memo
		{
			get { return (ItemDataRow != null) ? (ItemDataRow["MEMO"] as string ?? string.Empty) : string.Empty; }
		}

		public string XmlData
		{
			get { return (ItemDataRow != null) ? (ItemDataRow["XMLDATA"] as string ?? string.Empty) : string.Empty; }
			set
			{
				if (ItemDataRow != null)
					ItemDataRow["XMLDATA"] = string.IsNullOrEmpty(value) ? (object)DBNull.Value : value;
			}
		}

		public bool CommitMemo()
		{
			DataRow dr = ItemDataRow;
			if (dr == null)
				return false;
			// Only MEMO and XMLDATA are written, without Commit's timestamp or UPDATE event; any
			// count of zero or more, even no row hit, gives true.
			return m_App.DataConn.SqlParamExec("UPDATE ITEM SET MEMO = @p0, XMLDATA = @p1 WHERE ITEM_KEY = @p2",
				dr["MEMO"] is DBNull ? null : dr["MEMO"], dr["XMLDATA"] is DBNull ? null : dr["XMLDATA"], ItemKey) >= 0;
		}

		public string ContainerItemKey
		{
			get { return (m_App == null || ItemKey.Length == 0) ? string.Empty : m_App.Item.GetParentContFromKey(ItemKey, ItemType); }
		}

		public IGaltaNiaContainer Container
		{
			get
			{
				string sKey = ContainerItemKey;
				// Each call makes a new container object.
				return (sKey.Length == 0) ? null : new OGaltaNiaContainer(sKey, m_App);
			}
		}
	}

	public partial class OGaltaNiaContainer
	{
		public IGaltaNia MetaDataItem
		{
			get { return this; }
		}
	}

	/// <summary>
	/// A workflow on an item (WORKFLOWINSTANCE); its steps are WORKFLOWLINKINSTANCE children.
	/// </summary>
	public partial class OGaltaNiaWFInstance : OGaltaNia, IGaltaNiaWFInstance
	{
		private readonly ItemFilter m_Filter = new ItemFilter();

		public override string ItemType
		{
			get { return "WORKFLOWINSTANCE"; }
		}

		public string OrderBy { get; set; } = string.Empty;

		public ItemFilter Filter
		{
			get { return m_Filter; }
		}

		public DataSet GetVisibleWorkflowLinkInstances(bool bWithDeleted)
		{
			List<object> lstValues = new List<object> { ItemKey };
			// ToSql gets lstValues, whose first entry is the item key for @p0.
			string sSql = "SELECT I.* FROM ITEM I WHERE I.IT_PARENT_KEY = @p0 AND I.ITEMTYPE_KEY = 'WORKFLOWLINKINSTANCE'"
				+ (bWithDeleted ? "" : " AND I.ITEM_DELETED IS NULL") + m_Filter.ToSql(Application, "I", lstValues);
			// Only one word with an optional ASC or DESC passes, e.g. "IT_SEQUENCE desc" gives "
			// ORDER BY I.IT_SEQUENCE DESC"; anything else, or a name IsItemField refuses, sorts by
			// IT_SEQUENCE.
			Match m = Regex.Match(OrderBy ?? string.Empty, @"^\s*(\w+)(\s+(ASC|DESC))?\s*$", RegexOptions.IgnoreCase);
			sSql += (m.Success && Application.Item.IsItemField(m.Groups[1].Value))
				? " ORDER BY I." + m.Groups[1].Value + (m.Groups[3].Success ? " " + m.Groups[3].Value.ToUpperInvariant() : "")
				: " ORDER BY I.IT_SEQUENCE";
			DataSet ds = new DataSet();
			DataTable dt = Application.DataConn.SqlParamQuery(sSql, lstValues.ToArray());
			dt.TableName = "WORKFLOWLINKINSTANCE";
			ds.Tables.Add(dt);
			return ds;
		}
	}
}
