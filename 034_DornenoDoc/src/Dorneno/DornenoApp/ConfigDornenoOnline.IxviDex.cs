using System.Configuration;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// Settings of a hosted (online) installation.
	/// </summary>
	public static class ConfigDornenoOnline
	{
		/// <summary>
		/// This process runs on a hosted server (appSetting DORNENOONLINESERVER true): there the
		/// mail service watches no outbox.
		/// </summary>
		public static bool IsDornenoOnlineServer
		{
			get { return DornenoGlobal.ConvertNullToBool(ConfigurationManager.AppSettings["DORNENOONLINESERVER"]); }
		}
	}
}
