using System;
using System.Collections.Generic;
using System.Data;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The per-user cache of built menus and lists: table DECOSCACHE, one row per user
	/// (USER_KEY) and key (CACHE_VARIABLE) with the value (CACHE_VALUE), the dependency it was
	/// built from (CACHE_DEPENDS), when (CACHE_DATE) and, for a row to be rebuilt, since when
	/// it is outdated (CACHE_OUTDATED). Also the rights found per user and item (Rights).
	/// </summary>
	public partial class Cache
	{
		private CacheRights m_Rights = null;

		/// <summary>
		/// The rights of users on items found so far (Item.GetItemRights).
		/// </summary>
		public CacheRights Rights
		{
			get
			{
				if (m_Rights == null)
					m_Rights = new CacheRights();
				return m_Rights;
			}
		}

		/// <summary>
		/// Stores a value for a user under a key, replacing the value there; the row keeps its
		/// CACHE_OUTDATED mark. True when it was written.
		/// </summary>
		/// <param name="sDepends">what the value was built from (see CacheDepends)</param>
		/// <param name="dcTarget">database to write to; the App's own when null</param>
		public bool Add(string sValue, string sKey, string sDepends, string sUser, DataConn dcTarget)
		{
			if (string.IsNullOrEmpty(sKey) || sUser == null)
				return false;
			DataConn dc = dcTarget ?? m_App.DataConn;
			return dc.SqlParamExec("INSERT INTO DECOSCACHE (USER_KEY, CACHE_VARIABLE, CACHE_VALUE, CACHE_DEPENDS, CACHE_DATE) VALUES (@p0, @p1, @p2, @p3, @p4) " +
				"ON DUPLICATE KEY UPDATE CACHE_VALUE = @p2, CACHE_DEPENDS = @p3, CACHE_DATE = @p4",
				sUser, sKey, sValue ?? string.Empty, sDepends ?? string.Empty, DateTime.Now) >= 0;
		}

		/// <summary>
		/// The value stored for the user under the key; "" when there is none.
		/// </summary>
		public string Get(string sKey, string sUser)
		{
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT CACHE_VALUE FROM DECOSCACHE WHERE USER_KEY = @p0 AND CACHE_VARIABLE = @p1", sUser ?? string.Empty, sKey ?? string.Empty);
			return (dt.Rows.Count > 0 && !(dt.Rows[0][0] is DBNull)) ? Convert.ToString(dt.Rows[0][0]) : string.Empty;
		}

		/// <summary>
		/// The dependency of values built from a parent: REPORT-&lt;key&gt; for the report lists
		/// (RPTGLOBAL, RPTPERSONAL, REPORT, PERSONALREPORT), BOOK-&lt;key&gt; for the books under a
		/// menu root or a book.
		/// </summary>
		public string CacheDepends(string sParentKey)
		{
			string sKey = (sParentKey ?? string.Empty).Trim().ToUpperInvariant();
			return ((sKey.StartsWith("RPT") || sKey.EndsWith("REPORT")) ? "REPORT-" : "BOOK-") + sKey;
		}

		/// <summary>
		/// Rights letters (C change, A add, D delete, R read) per user and item.
		/// </summary>
		public class CacheRights
		{
			private readonly Dictionary<string, string> m_dicRights = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

			/// <summary>
			/// Forgets all rights found, so that the next checks read the database again.
			/// </summary>
			public void ResetRightsCache()
			{
				lock (m_dicRights)
					m_dicRights.Clear();
			}

			internal bool TryGet(string sUser, string sItemKey, out string sRights)
			{
				lock (m_dicRights)
					return m_dicRights.TryGetValue(sUser + "|" + sItemKey, out sRights);
			}

			internal void Set(string sUser, string sItemKey, string sRights)
			{
				lock (m_dicRights)
					m_dicRights[sUser + "|" + sItemKey] = sRights;
			}
		}
	}
}
