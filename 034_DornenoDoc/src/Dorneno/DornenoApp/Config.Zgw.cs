using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The settings of the ZGW parts (022's mappers, 012's ZGW notifications).
	/// </summary>
	public partial class Config
	{
		/// <summary>
		/// Licence option ZGWAPI: refused, as every licence check (ConfigLicense).
		/// </summary>
		public bool ZGWAPIIsLicensed
		{
			get { return License.LicenseOptionIsEnabled("ZGWAPI"); }
		}

		/// <summary>
		/// Seconds between two looks at the event queue (setting EVENTFORWARDINGINTERVAL, default 10).
		/// </summary>
		public int EventForwardingInterval
		{
			get { return DornenoGlobal.ConvertNullToInt32(GetGlobalVar("EVENTFORWARDINGINTERVAL", "10")); }
		}

		/// <summary>
		/// Base URL of the web site that serves the ZGW APIs (setting ASPXSITEURL).
		/// </summary>
		public string AspxSite
		{
			get { return GetGlobalVar("ASPXSITEURL", "http://localhost/dorneno"); }
		}

		/// <summary>
		/// The book of the cases that have no case type of their own (setting ZTCROOTBOOKKEY).
		/// </summary>
		public string ZtcRootBookKey
		{
			get { return GetGlobalVar("ZTCROOTBOOKKEY", string.Empty); }
		}

		/// <summary>
		/// The book of the documents that belong to no case (setting ZTCROOTEXCLDOCBOOKKEY).
		/// </summary>
		public string ZtcRootExclusiveDocumentBookKey
		{
			get { return GetGlobalVar("ZTCROOTEXCLDOCBOOKKEY", string.Empty); }
		}

		/// <summary>
		/// The bron of the kenmerk that carries the case's own identification (setting
		/// ZGWKENMERKWITHMARK).
		/// </summary>
		public string ZgwKenmerkWithMark
		{
			get { return GetGlobalVar("ZGWKENMERKWITHMARK", "MijnZaken#"); }
		}

		/// <summary>
		/// The notification API (NRC): settings ZGWNRCAPIROOTURL, ZGWNRCCLIENTID, ZGWNRCCLIENTSECRET.
		/// </summary>
		public ConfigZgwExternalApi ZgwNrcExternalApi
		{
			get { return new ConfigZgwExternalApi(this, "ZGWNRC"); }
		}

		/// <summary>
		/// The catalogue API (ZTC): settings ZGWZTCAPIROOTURL, ZGWZTCCLIENTID, ZGWZTCCLIENTSECRET.
		/// </summary>
		public ConfigZgwExternalApi ZgwZtcExternalApi
		{
			get { return new ConfigZgwExternalApi(this, "ZGWZTC"); }
		}
	}

	/// <summary>
	/// Where an outside ZGW API is and the client that calls it.
	/// </summary>
	public class ConfigZgwExternalApi
	{
		private readonly Config m_Config;
		private readonly string m_sPrefix;

		internal ConfigZgwExternalApi(Config config, string sPrefix)
		{
			m_Config = config;
			m_sPrefix = sPrefix;
		}

		public string ApiRootUrl
		{
			get { return m_Config.GetGlobalVar(m_sPrefix + "APIROOTURL", string.Empty); }
		}

		public string ClientId
		{
			get { return m_Config.GetGlobalVar(m_sPrefix + "CLIENTID", string.Empty); }
		}

		public string ClientSecret
		{
			get { return m_Config.GetGlobalVar(m_sPrefix + "CLIENTSECRET", string.Empty); }
		}
	}
}
