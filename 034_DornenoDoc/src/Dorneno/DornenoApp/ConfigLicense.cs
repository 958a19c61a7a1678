using System.Diagnostics;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The licence of a Dorneno installation. No licence key can be made for this code base, so
	/// no option is ever enabled: every licence check refuses.
	/// </summary>
	public class ConfigLicense
	{
		private Config m_Config;

		public ConfigLicense(Config config)
		{
			m_Config = config;
		}

		/// <summary>
		/// The key as stored in the setting LICENSE_KEY ("" when none).
		/// </summary>
		public string LicenseKey
		{
			get { return m_Config.GetGlobalVar("LICENSE_KEY", ""); }
		}

		/// <summary>
		/// The modules that the key enables: none, as no key can be validated.
		/// </summary>
		public string Modules
		{
			get { return ""; }
		}

		/// <summary>
		/// Always false: the option is not in a valid key, as no valid key can be made.
		/// </summary>
		public bool LicenseOptionIsEnabled(string sOption)
		{
			Trace.WriteLine("Licence option " + sOption + " is not enabled: no valid licence key.", "WARNING");
			return false;
		}
	}
}
