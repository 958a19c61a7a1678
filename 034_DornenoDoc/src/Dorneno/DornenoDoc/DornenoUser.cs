using System;
using System.Data;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// A Dorneno user: the user item (ITEMTYPE_KEY USRINFO under USERMENU, login in TEXT7, e-mail
	/// in EMAIL1) and the user's settings in USER_VAR.
	/// </summary>
	public partial class DornenoUser
	{
		private App m_App;
		private string m_sUserName = "";
		private string m_sUserItemKey = "";
		private string m_sEmailAddress = "";

		/// <summary>
		/// A user with no login yet (see LoadUserData).
		/// </summary>
		public DornenoUser(App app)
		{
			m_App = app;
		}

		public DornenoUser(App app, string sLogin)
			: this(app)
		{
			LoadUserData(sLogin);
		}

		/// <summary>
		/// Makes this the user with the login: reads the user item.
		/// </summary>
		public void LoadUserData(string sLogin)
		{
			m_sUserName = sLogin ?? "";
			m_sUserItemKey = "";
			m_sEmailAddress = "";
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT ITEM_KEY, EMAIL1 FROM ITEM WHERE ITEMTYPE_KEY = 'USRINFO' AND IT_PARENT_KEY = 'USERMENU' AND TEXT7 = @p0 AND ITEM_DELETED IS NULL", m_sUserName);
			if (dt.Rows.Count > 0)
			{
				m_sUserItemKey = DornenoGlobal.ConvertNullAndTrim(dt.Rows[0]["ITEM_KEY"]);
				m_sEmailAddress = DornenoGlobal.ConvertNullAndTrim(dt.Rows[0]["EMAIL1"]);
			}
		}

		public string UserName
		{
			get { return m_sUserName; }
		}

		/// <summary>
		/// Key of the user item; "" when the login has none.
		/// </summary>
		public string UserItemKey
		{
			get { return m_sUserItemKey; }
		}

		public string EmailAddress
		{
			get { return m_sEmailAddress; }
		}

		/// <summary>
		/// The user's language (USER_VAR LANGUAGE), else the setting LANGUAGE, else NL.
		/// </summary>
		public string Language
		{
			get { return GetUserVar(m_sUserName, "LANGUAGE", m_App.Config.GetGlobalVar("LANGUAGE", "NL")); }
		}

		/// <summary>
		/// A setting of a user from USER_VAR, or the default when there is none.
		/// </summary>
		public string GetUserVar(string sUser, string sVariable, string sDefault)
		{
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT SESSION_VALUE FROM USER_VAR WHERE USER_KEY = @p0 AND SESSION_VARIABLE = @p1", sUser ?? "", sVariable);
			if (dt.Rows.Count > 0 && !(dt.Rows[0][0] is DBNull))
				return Convert.ToString(dt.Rows[0][0]);
			return sDefault;
		}
	}
}
