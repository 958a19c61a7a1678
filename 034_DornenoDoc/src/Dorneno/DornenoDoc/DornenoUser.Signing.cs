using System.Data;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
	public partial class DornenoUser
	{
		/// <summary>
		/// The login (TEXT7) of the user item with the key; false when there is no such user.
		/// </summary>
		public static bool FindUserByItemKey(App app, string sUserItemKey, out string sLogin)
		{
			sLogin = string.Empty;
			if (app == null || string.IsNullOrEmpty(sUserItemKey))
				return false;
			DataTable dt = app.DataConn.SqlParamQuery("SELECT TEXT7 FROM ITEM WHERE ITEM_KEY = @p0 AND ITEMTYPE_KEY = 'USRINFO' AND ITEM_DELETED IS NULL", sUserItemKey);
			if (dt.Rows.Count == 0)
				return false;
			sLogin = DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][0]);
			return sLogin.Length > 0;
		}
	}
}
