using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Item profiles by type (024). An ITEMPROFILE row has its item type in PROFILE_TYPE; the row
	/// keyed by the type itself (PROFILE_KEY = type) is that type's default profile.
	/// </summary>
	public partial class DornenoProfile
	{
		/// <summary>
		/// The key of the default profile of the item type: the type itself (upper case); "" for
		/// no type.
		/// </summary>
		public static string GetDefaultProfileByType(string sType)
		{
			return string.IsNullOrEmpty(sType) ? string.Empty : sType.Trim().ToUpperInvariant();
		}

		/// <summary>
		/// The item type of the profile with the key; "" when there is no such profile.
		/// </summary>
		public static string GetItemProfileType(string sProfileKey, App app)
		{
			if (string.IsNullOrEmpty(sProfileKey))
				return string.Empty;
			return DornenoUserProfile.First(app.DataConn.SqlParamQuery("SELECT PROFILE_TYPE FROM ITEMPROFILE WHERE PROFILE_KEY = @p0", sProfileKey)).ToUpperInvariant();
		}
	}
}
