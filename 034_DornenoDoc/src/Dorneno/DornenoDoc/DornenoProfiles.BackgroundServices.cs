using System;
using System.Collections.Generic;
using System.Data;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// A saved profile of a user (a row of USERPROFILE).
	/// </summary>
	public partial class DornenoUserProfile
	{
		private readonly App m_App;
		private readonly string m_sProfileKey;
		private string m_sProfileName = string.Empty;

		public DornenoUserProfile(string sProfileKey, App app)
		{
			m_App = app;
			m_sProfileKey = sProfileKey ?? string.Empty;
			m_sProfileName = First(app.DataConn.SqlParamQuery("SELECT PROFILE_NAME FROM USERPROFILE WHERE PROFILE_KEY = @p0", m_sProfileKey));
		}

		public string ProfileName
		{
			get { return m_sProfileName; }
		}

		/// <summary>
		/// Deletes the profile; true when a row was deleted.
		/// </summary>
		internal static string First(DataTable dt)
		{
			return (dt.Rows.Count > 0) ? DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][0]) : string.Empty;
		}

		public bool Delete()
		{
			return m_App.DataConn.SqlParamExec("DELETE FROM USERPROFILE WHERE PROFILE_KEY = @p0", m_sProfileKey) > 0;
		}
	}

	/// <summary>
	/// Terms of the catchword list (rows of CATCHWORD).
	/// </summary>
	public partial class DornenoCatchwordTerm
	{
		private readonly App m_App;
		private string m_sDescription = string.Empty;

		public DornenoCatchwordTerm(App app)
		{
			m_App = app;
		}

		/// <summary>
		/// The descriptions of the terms deleted last, joined by ", ".
		/// </summary>
		public string Description
		{
			get { return m_sDescription; }
		}

		/// <summary>
		/// Deletes the terms with the keys (separated by ',', ';' or '|'); the number deleted.
		/// </summary>
		public int DeleteMultipleCatchwords(string sKeys)
		{
			List<string> lstNames = new List<string>();
			int iDeleted = 0;
			foreach (string sKey in (sKeys ?? "").Split(new char[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string sName = DornenoUserProfile.First(m_App.DataConn.SqlParamQuery("SELECT DESCRIPTION FROM CATCHWORD WHERE CATCHWORD_KEY = @p0", sKey.Trim()));
				if (m_App.DataConn.SqlParamExec("DELETE FROM CATCHWORD WHERE CATCHWORD_KEY = @p0", sKey.Trim()) > 0)
				{
					lstNames.Add(sName);
					iDeleted++;
				}
			}
			m_sDescription = string.Join(", ", lstNames);
			return iDeleted;
		}
	}

	/// <summary>
	/// The profile (screen layout) of an item type (a row of ITEMPROFILE keyed by the type).
	/// </summary>
	public partial class DornenoProfile
	{
		public enum ProfileType
		{
			ltText
		}

		private readonly App m_App;
		private readonly string m_sProfileKey;
		private readonly string m_sProfileName;

		public DornenoProfile(App app, string sProfileKey, ProfileType type)
		{
			m_App = app;
			m_sProfileKey = sProfileKey ?? string.Empty;
			m_sProfileName = DornenoUserProfile.First(app.DataConn.SqlParamQuery("SELECT PROFILE_NAME FROM ITEMPROFILE WHERE PROFILE_KEY = @p0", m_sProfileKey));
		}

		public string ProfileName
		{
			get { return m_sProfileName; }
		}

		/// <summary>
		/// Deletes the profile of the item type; false (kept) when it is not there or items of the
		/// type still exist.
		/// </summary>
		public bool DeleteItemProfile(string sProfileKey)
		{
			if (DornenoUserProfile.First(m_App.DataConn.SqlParamQuery("SELECT COUNT(*) FROM ITEM WHERE ITEMTYPE_KEY = @p0 AND ITEM_DELETED IS NULL", sProfileKey ?? "")) != "0")
				return false;
			return m_App.DataConn.SqlParamExec("DELETE FROM ITEMPROFILE WHERE PROFILE_KEY = @p0", sProfileKey ?? "") > 0;
		}
	}
}
