using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;

namespace Dorneno.GaltaNias
{
	/// <summary>
	/// Base of the item classes: one row of ITEM (ItemDataRow) and its links in ITEMREL
	/// (PARENT_KEY/PARENT_TYPE → CHILD_KEY/CHILD_TYPE, RELTYPE_KEY). A deleted item keeps its rows,
	/// stamped in ITEM_DELETED and ITEMREL_DELETED. Changes raise the App's item events.
	/// </summary>
	public partial class OGaltaNia : IGaltaNia
	{
		protected string m_sParentItem = string.Empty;
		private string m_sItemKey = string.Empty;
		private string m_sItemType = string.Empty;
		private App m_App = null;
		private DataRow m_drItem = null;
		private bool m_bAllowDeleted = false;
		private Hashtable m_htDisplayContext = new Hashtable();

		public OGaltaNia()
		{
		}

		public OGaltaNia(string sItemKey, App app)
		{
			m_App = app;
			ItemKey = sItemKey;
		}

		/// <param name="sItemType">type of the plain item class (OGaltaNiaItem)</param>
		protected OGaltaNia(string sItemType)
		{
			m_sItemType = sItemType ?? string.Empty;
		}

		#region Properties

		public string ItemKey
		{
			get { return m_sItemKey; }
			set
			{
				if (string.Compare(m_sItemKey, value ?? string.Empty) != 0)
				{
					m_sItemKey = value ?? string.Empty;
					m_drItem = null;
					m_sParentItem = string.Empty;
				}
			}
		}

		/// <summary>
		/// The item type (ITEMTYPE_KEY); the kinds return their own.
		/// </summary>
		public virtual string ItemType
		{
			get
			{
				if (m_sItemType.Length == 0 && ItemDataRow != null)
					m_sItemType = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEMTYPE_KEY"]);
				return m_sItemType;
			}
		}

		public App Application
		{
			get { return m_App; }
			set
			{
				if (m_App != value)
					m_drItem = null;
				m_App = value;
			}
		}

		public Config Config
		{
			get { return m_App.Config; }
		}

		/// <summary>
		/// The item's row of ITEM (all columns); null when there is none, or when it is deleted
		/// and AllowDeleted is false.
		/// </summary>
		public DataRow ItemDataRow
		{
			get
			{
				if (m_drItem == null && m_sItemKey.Length > 0 && m_App != null)
				{
					DataTable dt = m_App.DataConn.SqlParamQuery("SELECT * FROM ITEM WHERE ITEM_KEY = @p0" + (m_bAllowDeleted ? "" : " AND ITEM_DELETED IS NULL"), m_sItemKey);
					if (dt.Rows.Count > 0)
						m_drItem = dt.Rows[0];
				}
				return m_drItem;
			}
		}

		/// <summary>
		/// Deleted items and links are read too.
		/// </summary>
		public bool AllowDeleted
		{
			get { return m_bAllowDeleted; }
			set
			{
				if (m_bAllowDeleted != value)
					m_drItem = null;
				m_bAllowDeleted = value;
			}
		}

		/// <summary>
		/// Values the caller hands to the item operations (e.g. relType for NewItem, the flags
		/// of the screen that asked for a delete).
		/// </summary>
		public Hashtable DisplayContext
		{
			get { return m_htDisplayContext; }
		}

		/// <summary>
		/// The primary parent (IT_PARENT_KEY).
		/// </summary>
		public virtual string ParentItem
		{
			get
			{
				if (string.IsNullOrEmpty(m_sParentItem) && ItemDataRow != null)
					m_sParentItem = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["IT_PARENT_KEY"]);
				return m_sParentItem;
			}
			set { m_sParentItem = value ?? string.Empty; }
		}

		#endregion Properties

		#region Create and change

		/// <summary>
		/// Creates a new item of the type under the parent, with a new key, linked to the parent.
		/// </summary>
		public virtual bool NewItem(string sParentKey, string sItemType)
		{
			return CreateItem(sParentKey, sItemType, string.Empty, true, false, false);
		}

		/// <param name="sItemKey">key of the new item; a new one when empty</param>
		/// <param name="bCreateRelation">also write the ITEMREL row to the parent (when the parent is an item)</param>
		/// <param name="bItemKeyPassed">the key came from the caller: refused when an item has it already</param>
		/// <param name="bSuppressEvent">raise no item event</param>
		public bool NewItem(string sParentKey, string sItemType, string sItemKey, bool bCreateRelation, bool bItemKeyPassed, bool bSuppressEvent)
		{
			return CreateItem(sParentKey, sItemType, sItemKey, bCreateRelation, bItemKeyPassed, bSuppressEvent);
		}

		private bool CreateItem(string sParentKey, string sItemType, string sItemKey, bool bCreateRelation, bool bItemKeyPassed, bool bSuppressEvent)
		{
			if (m_App == null || string.IsNullOrEmpty(sItemType))
				return false;
			sParentKey = sParentKey ?? string.Empty;
			if (string.IsNullOrEmpty(sItemKey))
				sItemKey = DornenoGlobal.DornenoGetUID();
			else if (bItemKeyPassed && m_App.DataConn.SqlParamQuery("SELECT ITEM_KEY FROM ITEM WHERE ITEM_KEY = @p0", sItemKey).Rows.Count > 0)
			{
				Trace.WriteLine("NewItem: an item with key " + sItemKey + " exists already", "ERROR");
				return false;
			}

			DataTable dtSeq = m_App.DataConn.SqlParamQuery("SELECT COALESCE(MAX(IT_SEQUENCE), 0) + 1 FROM ITEM WHERE IT_PARENT_KEY = @p0", sParentKey);
			int iSequence = (dtSeq.Rows.Count > 0) ? DornenoGlobal.ConvertNullToInt32(dtSeq.Rows[0][0]) : 1;
			DateTime dtNow = DateTime.Now;
			if (m_App.DataConn.SqlParamExec("INSERT INTO ITEM (ITEM_KEY, IT_PARENT_KEY, ITEMTYPE_KEY, IT_SEQUENCE, ITEM_CREATED, ITEM_CREATED_BY, ITEM_TIMESTAMP) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
				sItemKey, (sParentKey.Length > 0) ? sParentKey : null, sItemType, iSequence, dtNow, m_App.User.UserName, DornenoGlobal.TimestampString(dtNow)) != 1)
				return false;

			string sParentType = (sParentKey.Length > 0) ? m_App.Item.GetItemType(sParentKey) : string.Empty;
			if (bCreateRelation && sParentType.Length > 0)
			{
				string sRelType = DornenoGlobal.ConvertNullAndTrim(m_htDisplayContext["relType"]);
				if (sRelType.Length == 0)
					sRelType = m_App.Item.GetRelType(sParentType, sItemType);
				InsertRelation(sParentKey, sParentType, sItemKey, sItemType, sRelType, true);
			}

			m_sItemKey = sItemKey;
			m_sItemType = sItemType;
			m_sParentItem = sParentKey;
			m_drItem = null;
			if (!bSuppressEvent)
				m_App.RaiseItemEvent("NEW", sItemType, sItemKey, ItemDataRow);
			return ItemDataRow != null;
		}

		private bool InsertRelation(string sParentKey, string sParentType, string sChildKey, string sChildType, string sRelType, bool bPrimary)
		{
			DataTable dtSeq = m_App.DataConn.SqlParamQuery("SELECT COALESCE(MAX(SEQUENCE), 0) + 1 FROM ITEMREL WHERE PARENT_KEY = @p0", sParentKey);
			int iSequence = (dtSeq.Rows.Count > 0) ? DornenoGlobal.ConvertNullToInt32(dtSeq.Rows[0][0]) : 1;
			return m_App.DataConn.SqlParamExec("INSERT INTO ITEMREL (ITEMREL_KEY, PARENT_KEY, PARENT_TYPE, CHILD_KEY, CHILD_TYPE, RELTYPE_KEY, PRIMARY_REL, SEQUENCE) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
				DornenoGlobal.DornenoGetUID(), sParentKey, sParentType, sChildKey, sChildType, sRelType, bPrimary ? "1" : "0", iSequence) == 1;
		}

		/// <summary>
		/// Writes the changed columns of ItemDataRow to ITEM (and a new ITEM_TIMESTAMP) and raises
		/// an UPDATE event. True when there was nothing to write or it was written.
		/// </summary>
		public virtual bool Commit()
		{
			DataRow dr = m_drItem;
			if (dr == null)
				return false;
			if (dr.RowState == DataRowState.Unchanged)
				return true;

			List<string> lstSet = new List<string>();
			List<object> lstValues = new List<object>();
			bool bParentChanged = false;
			dr["ITEM_TIMESTAMP"] = DornenoGlobal.TimestampString();
			foreach (DataColumn col in dr.Table.Columns)
			{
				if (string.Compare(col.ColumnName, "ITEM_KEY", true) == 0)
					continue;
				object oValue = dr[col, DataRowVersion.Current];
				if (dr.HasVersion(DataRowVersion.Original) && object.Equals(oValue, dr[col, DataRowVersion.Original]))
					continue;
				if (string.Compare(col.ColumnName, "IT_PARENT_KEY", true) == 0)
					bParentChanged = true;
				// flags (VARCHAR(1)) set from a bool
				if (col.MaxLength == 1 && oValue is string && (string.Compare((string)oValue, "True", true) == 0 || string.Compare((string)oValue, "False", true) == 0))
					oValue = (string.Compare((string)oValue, "True", true) == 0) ? "1" : "0";
				else if (oValue is string && ((string)oValue).Length == 0)
					oValue = null;
				lstSet.Add(col.ColumnName + " = @p" + lstValues.Count);
				lstValues.Add(oValue);
			}
			lstValues.Add(m_sItemKey);
			if (m_App.DataConn.SqlParamExec("UPDATE ITEM SET " + string.Join(", ", lstSet) + " WHERE ITEM_KEY = @p" + (lstValues.Count - 1), lstValues.ToArray()) < 0)
				return false;
			dr.AcceptChanges();
			if (bParentChanged)
				m_sParentItem = string.Empty;
			m_App.RaiseItemEvent("UPDATE", ItemType, m_sItemKey, dr);
			return true;
		}

		/// <summary>
		/// Moves the item under another parent: IT_PARENT_KEY and its primary link change.
		/// </summary>
		/// <param name="sParentType">type of the new parent; looked up when empty</param>
		/// <param name="sChildType">type of this item; ItemType when empty</param>
		/// <param name="bRenumber">give the item the next sequence number under the new parent</param>
		public virtual bool MoveItem(string sNewParentKey, string sParentType, string sChildType, ref bool bRenumber)
		{
			DataRow dr = ItemDataRow;
			if (dr == null || string.IsNullOrEmpty(sNewParentKey))
				return false;
			string sOldParentKey = DornenoGlobal.ConvertNullAndTrim(dr["IT_PARENT_KEY"]);
			if (string.IsNullOrEmpty(sParentType))
				sParentType = m_App.Item.GetItemType(sNewParentKey);
			if (string.IsNullOrEmpty(sChildType))
				sChildType = ItemType;
			string sRelType = m_App.Item.GetRelType(sParentType, sChildType);

			int iRows = m_App.DataConn.SqlParamExec("UPDATE ITEMREL SET PARENT_KEY = @p0, PARENT_TYPE = @p1, RELTYPE_KEY = @p2 WHERE CHILD_KEY = @p3 AND PARENT_KEY = @p4 AND ITEMREL_DELETED IS NULL",
				sNewParentKey, sParentType, sRelType, m_sItemKey, sOldParentKey);
			if (iRows < 0)
				return false;
			if (iRows == 0 && sParentType.Length > 0)
				InsertRelation(sNewParentKey, sParentType, m_sItemKey, sChildType, sRelType, true);

			dr["IT_PARENT_KEY"] = sNewParentKey;
			if (bRenumber)
			{
				DataTable dtSeq = m_App.DataConn.SqlParamQuery("SELECT COALESCE(MAX(IT_SEQUENCE), 0) + 1 FROM ITEM WHERE IT_PARENT_KEY = @p0", sNewParentKey);
				dr["IT_SEQUENCE"] = (dtSeq.Rows.Count > 0) ? DornenoGlobal.ConvertNullToInt32(dtSeq.Rows[0][0]) : 1;
			}
			bool bResult = Commit();
			m_sParentItem = sNewParentKey;
			return bResult;
		}

		/// <summary>
		/// Links this item as child of another item (an ITEMREL row); nothing when the link is
		/// there already. Raises a LINK event.
		/// </summary>
		/// <param name="bPrimary">mark the link as the primary one (PRIMARY_REL)</param>
		/// <param name="sParentType">type of the parent; looked up when empty</param>
		public bool LinkItemByKey(string sParentKey, string sRelType, bool bPrimary, string sParentType)
		{
			if (m_App == null || ItemDataRow == null || string.IsNullOrEmpty(sParentKey))
				return false;
			if (string.IsNullOrEmpty(sParentType))
				sParentType = m_App.Item.GetItemType(sParentKey);
			if (m_App.DataConn.SqlParamQuery("SELECT ITEMREL_KEY FROM ITEMREL WHERE PARENT_KEY = @p0 AND CHILD_KEY = @p1 AND RELTYPE_KEY = @p2 AND ITEMREL_DELETED IS NULL", sParentKey, m_sItemKey, sRelType ?? "").Rows.Count > 0)
				return true;
			if (!InsertRelation(sParentKey, sParentType, m_sItemKey, ItemType, sRelType ?? "", bPrimary))
				return false;
			m_App.RaiseItemEvent("LINK", ItemType, m_sItemKey, ItemDataRow);
			return true;
		}

		/// <summary>
		/// Brings the parent's summary fields up to date after a change of this item: the size
		/// of its files (ITEM_DATA_SIZE, the sum over its BLOB children) and DOCUMENT_UPDATED.
		/// </summary>
		/// <param name="diChanged">the item that changed (this one when null)</param>
		/// <param name="bCommit">write the parent now</param>
		public void UpdateParentMacros(IGaltaNia diChanged, bool bCommit)
		{
			string sParentKey = (diChanged is OGaltaNia) ? ((OGaltaNia)diChanged).ParentItem : ParentItem;
			OGaltaNia diParent = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sParentKey, m_App) as OGaltaNia;
			if (diParent == null || diParent.ItemDataRow == null)
				return;
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT COALESCE(SUM(ITEM_DATA_SIZE), 0) FROM ITEM WHERE IT_PARENT_KEY = @p0 AND ITEMTYPE_KEY = 'BLOB' AND ITEM_DELETED IS NULL", sParentKey);
			diParent.ItemDataRow["ITEM_DATA_SIZE"] = (dt.Rows.Count > 0) ? Convert.ToInt64(dt.Rows[0][0]) : 0L;
			diParent.ItemDataRow["DOCUMENT_UPDATED"] = DateTime.Now;
			if (bCommit)
				diParent.Commit();
		}

		#endregion Create and change

		#region Delete

		public void DeleteItem()
		{
			DeleteItem(DornenoGlobal.TimestampString());
		}

		/// <summary>
		/// Marks the item and its links deleted (ITEM_DELETED, ITEMREL_DELETED) and raises a
		/// DELETE event.
		/// </summary>
		/// <param name="sTimeStamp">when (yyyyMMddHHmmss); now when it is not a timestamp</param>
		public virtual void DeleteItem(string sTimeStamp)
		{
			if (m_App == null || m_sItemKey.Length == 0)
				return;
			DateTime dtDeleted = DornenoGlobal.IsTimestamp(sTimeStamp) ? DornenoGlobal.TimestampToDate(sTimeStamp) : DateTime.Now;
			DataRow dr = ItemDataRow;
			string sItemType = ItemType;
			m_App.DataConn.SqlParamExec("UPDATE ITEM SET ITEM_DELETED = @p1, ITEM_TIMESTAMP = @p2 WHERE ITEM_KEY = @p0 AND ITEM_DELETED IS NULL", m_sItemKey, dtDeleted, DornenoGlobal.TimestampString());
			m_App.DataConn.SqlParamExec("UPDATE ITEMREL SET ITEMREL_DELETED = @p1 WHERE (CHILD_KEY = @p0 OR PARENT_KEY = @p0) AND ITEMREL_DELETED IS NULL", m_sItemKey, dtDeleted);
			m_drItem = null;
			m_App.RaiseItemEvent("DELETE", sItemType, m_sItemKey, dr);
		}

		/// <summary>
		/// Removes the item's row and its links from the database and raises a DELETE event.
		/// </summary>
		public virtual void DestroyItem()
		{
			if (m_App == null || m_sItemKey.Length == 0)
				return;
			bool bAllowDeleted = m_bAllowDeleted;
			AllowDeleted = true;
			DataRow dr = ItemDataRow;
			string sItemType = ItemType;
			AllowDeleted = bAllowDeleted;
			m_App.DataConn.SqlParamExec("DELETE FROM ITEMREL WHERE CHILD_KEY = @p0 OR PARENT_KEY = @p0", m_sItemKey);
			m_App.DataConn.SqlParamExec("DELETE FROM ITEM WHERE ITEM_KEY = @p0", m_sItemKey);
			m_drItem = null;
			m_App.RaiseItemEvent("DELETE", sItemType, m_sItemKey, dr);
		}

		#endregion Delete

		#region Links

		/// <summary>
		/// Keys of the items of a type linked to this one by ITEMREL rows of a relation type (any
		/// type when empty): its children when bChildren is true, else its parents.
		/// </summary>
		public string[] GetRelItemKeys(string sItemType, string sRelType, bool bChildren)
		{
			return QueryRelItemKeys(sItemType, sRelType, bChildren, false);
		}

		public string[] GetRelItemKeys(string sItemType, bool bChildren, Dorneno.GaltaNia.GaltaNia.ItemRelIncludeRecords include)
		{
			return QueryRelItemKeys(sItemType, string.Empty, bChildren, include == Dorneno.GaltaNia.GaltaNia.ItemRelIncludeRecords.IRRAll);
		}

		private string[] QueryRelItemKeys(string sItemType, string sRelType, bool bChildren, bool bWithPrimary)
		{
			if (m_App == null || m_sItemKey.Length == 0)
				return new string[0];
			string sMine = bChildren ? "PARENT_KEY" : "CHILD_KEY";
			string sOther = bChildren ? "CHILD" : "PARENT";
			string sDeleted = m_bAllowDeleted ? "" : " AND R.ITEMREL_DELETED IS NULL AND I.ITEM_DELETED IS NULL";
			string sSql = "SELECT R." + sOther + "_KEY AS K, R.SEQUENCE AS S FROM ITEMREL R JOIN ITEM I ON I.ITEM_KEY = R." + sOther + "_KEY WHERE R." + sMine + " = @p0"
				+ (string.IsNullOrEmpty(sItemType) ? "" : " AND R." + sOther + "_TYPE = @p1")
				+ (string.IsNullOrEmpty(sRelType) ? "" : " AND R.RELTYPE_KEY = @p2") + sDeleted;
			if (bWithPrimary)
			{
				string sItemDeleted = m_bAllowDeleted ? "" : " AND I.ITEM_DELETED IS NULL";
				sSql += bChildren
					? " UNION SELECT I.ITEM_KEY, I.IT_SEQUENCE FROM ITEM I WHERE I.IT_PARENT_KEY = @p0" + (string.IsNullOrEmpty(sItemType) ? "" : " AND I.ITEMTYPE_KEY = @p1") + sItemDeleted
					: " UNION SELECT I.ITEM_KEY, I.IT_SEQUENCE FROM ITEM I JOIN ITEM C ON C.IT_PARENT_KEY = I.ITEM_KEY WHERE C.ITEM_KEY = @p0" + (string.IsNullOrEmpty(sItemType) ? "" : " AND I.ITEMTYPE_KEY = @p1") + sItemDeleted;
			}
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT DISTINCT K FROM (" + sSql + ") X ORDER BY K", m_sItemKey, sItemType ?? "", sRelType ?? "");
			List<string> lstKeys = new List<string>();
			foreach (DataRow dr in dt.Rows)
				lstKeys.Add(DornenoGlobal.ConvertNullAndTrim(dr[0]));
			return lstKeys.ToArray();
		}

		/// <summary>
		/// The children of a type linked by a relation type that no other item links to: their
		/// keys quoted for SQL and joined by commas ("" when none).
		/// </summary>
		public string ExclusiveChildren(string sChildType, string sRelType)
		{
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT R.CHILD_KEY FROM ITEMREL R WHERE R.PARENT_KEY = @p0 AND R.CHILD_TYPE = @p1 AND R.RELTYPE_KEY = @p2 AND R.ITEMREL_DELETED IS NULL " +
				"AND NOT EXISTS (SELECT 1 FROM ITEMREL O WHERE O.CHILD_KEY = R.CHILD_KEY AND O.PARENT_KEY <> @p0 AND O.ITEMREL_DELETED IS NULL) ORDER BY R.SEQUENCE",
				m_sItemKey, sChildType, sRelType);
			List<string> lstKeys = new List<string>();
			foreach (DataRow dr in dt.Rows)
				lstKeys.Add(m_App.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(dr[0])));
			return string.Join(",", lstKeys);
		}

		#endregion Links
	}
}
