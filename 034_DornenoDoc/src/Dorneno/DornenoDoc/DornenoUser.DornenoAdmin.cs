using System.Data;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// The admin side of a user (024): a user is an administrator when the user setting ADMINLEVEL
	/// (USER_VAR) names an administrator level.
	/// </summary>
	public partial class DornenoUser
	{
		/// <summary>
		/// The key of the user's administrator level; "" for a user who is no administrator.
		/// </summary>
		public string AdminLevel
		{
			get { return GetUserVar(m_sUserName, "ADMINLEVEL", "").Trim(); }
		}

		public bool AdminUser
		{
			get { return m_sUserName.Length > 0 && AdminLevel.Length > 0; }
		}

		/// <summary>
		/// True when the user's administrator level may control the admin menu node: the user is an
		/// administrator and neither the node nor a key of its menu path (sParentKey, keys between
		/// '|') has an ITEMRIGHT row for the level (or '*') without C (with bReadOnly, without C or R).
		/// </summary>
		public bool MayControlAdminNode(string sAdminNodeKey, string sParentKey, bool bReadOnly)
		{
			if (!AdminUser || string.IsNullOrEmpty(sAdminNodeKey))
				return false;
			string sLevel = AdminLevel;
			foreach (string sKey in ((sParentKey ?? "") + "|" + sAdminNodeKey).Split(new char[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries))
			{
				DataTable dt = m_App.DataConn.SqlParamQuery("SELECT RIGHTS FROM ITEMRIGHT WHERE ITEM_KEY = @p0 AND (USER_KEY = @p1 OR USER_KEY = '*')", sKey, sLevel);
				if (dt.Rows.Count == 0)
					continue;
				string sRights = "";
				foreach (DataRow dr in dt.Rows)
					sRights += DornenoGlobal.ConvertNullAndTrim(dr[0]).ToUpperInvariant();
				if (sRights.IndexOf('C') < 0 && !(bReadOnly && sRights.IndexOf('R') >= 0))
					return false;
			}
			return true;
		}
	}
}
