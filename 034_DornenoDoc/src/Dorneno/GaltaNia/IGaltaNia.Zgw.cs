using System;
using System.Collections.Generic;
using System.Data;
using Dorneno.DornenoApp;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// Members of the item interfaces that the ZGW parts (022's mappers, 012's ZGW notifications)
	/// call.
	/// </summary>
	public partial interface IGaltaNia
	{
		/// <summary>
		/// The item is there (not deleted); a file item also needs its stored file. (Also called by
		/// 012's signed-documents process.)
		/// </summary>
		bool Exists { get; }

		/// <summary>
		/// The item's memo text (column MEMO).
		/// </summary>
		string Memo { get; }

		/// <summary>
		/// The item's XML data (column XMLDATA); set it in ItemDataRow, CommitMemo writes it.
		/// </summary>
		string XmlData { get; set; }

		/// <summary>
		/// Writes MEMO and XMLDATA of ItemDataRow to the database.
		/// </summary>
		bool CommitMemo();

		/// <summary>
		/// The key of the book (CONTAINER) above the item; "" when there is none.
		/// </summary>
		string ContainerItemKey { get; }

		/// <summary>
		/// The book above the item; null when there is none.
		/// </summary>
		IGaltaNiaContainer Container { get; }
	}

	public partial interface IGaltaNiaContainer
	{
		/// <summary>
		/// The item that holds the book's metadata (TEXT9 its confidentiality, ...): the book's
		/// own item.
		/// </summary>
		IGaltaNia MetaDataItem { get; }
	}

	/// <summary>
	/// A workflow running on an item (WORKFLOWINSTANCE, linked below the item); its steps are its
	/// WORKFLOWLINKINSTANCE children.
	/// </summary>
	public partial interface IGaltaNiaWFInstance : IGaltaNia
	{
		/// <summary>
		/// Order of GetVisibleWorkflowLinkInstances: an ITEM column, optionally ASC or DESC.
		/// </summary>
		string OrderBy { get; set; }

		ItemFilter Filter { get; }

		/// <summary>
		/// The steps (rows of ITEM) that pass Filter, in OrderBy order (else IT_SEQUENCE), in
		/// Tables[0]; with bWithDeleted also deleted ones.
		/// </summary>
		DataSet GetVisibleWorkflowLinkInstances(bool bWithDeleted);
	}

	/// <summary>
	/// Conditions on ITEM columns for item queries: AddFilter(column, "IS NULL" | "IS NOT NULL" |
	/// value to equal). Columns that ITEM does not have are ignored; values go as parameters.
	/// </summary>
	public partial class ItemFilter
	{
		private readonly List<KeyValuePair<string, string>> m_lstConditions = new List<KeyValuePair<string, string>>();

		public void AddFilter(string sField, string sCondition)
		{
			m_lstConditions.Add(new KeyValuePair<string, string>(sField ?? string.Empty, sCondition ?? string.Empty));
		}

		/// <summary>
		/// The conditions as " AND ..." for the table alias, their values appended to the list.
		/// </summary>
		internal string ToSql(App app, string sAlias, List<object> lstValues)
		{
			string sSql = string.Empty;
			foreach (KeyValuePair<string, string> kv in m_lstConditions)
			{
				if (!app.Item.IsItemField(kv.Key))
					continue;
				string sCond = kv.Value.Trim();
				if (string.Compare(sCond, "IS NULL", true) == 0 || string.Compare(sCond, "IS NOT NULL", true) == 0)
					sSql += " AND " + sAlias + "." + kv.Key + " " + sCond.ToUpperInvariant();
				else
				{
					sSql += " AND " + sAlias + "." + kv.Key + " = @p" + lstValues.Count;
					lstValues.Add(kv.Value);
				}
			}
			return sSql;
		}
	}

	public partial class GaltaNia
	{
		/// <summary>
		/// The item object of the key, kept for 30 seconds in App.Cache.ExpiringCache (per App), so
		/// that a run of events on one item reads it once.
		/// </summary>
		public static IGaltaNia GetIGaltaNiaFromExpiringCache(string sItemKey, App app, string sItemType)
		{
			if (string.IsNullOrEmpty(sItemKey) || app == null)
				return null;
			string sCacheKey = "GALTANIA|" + app.GetHashCode() + "|" + sItemType + "|" + sItemKey;
			IGaltaNia item = app.Cache.ExpiringCache[sCacheKey] as IGaltaNia;
			if (item == null)
			{
				item = GetIGaltaNiaFromKey(sItemKey, app, sItemType);
				if (item != null)
					app.Cache.ExpiringCache.Insert(sCacheKey, item, null, DateTime.Now.AddSeconds(30), System.Web.Caching.Cache.NoSlidingExpiration);
			}
			return item;
		}
	}
}
