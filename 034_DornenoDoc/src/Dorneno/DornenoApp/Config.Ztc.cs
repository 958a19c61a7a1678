namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The settings of the ZTC case-type catalogue parts (011's sync service, 031's result tool).
	/// </summary>
	public partial class Config
	{
		/// <summary>
		/// A setting of GLOBAL_VAR, or the default when there is none (as GetGlobalVar).
		/// </summary>
		public string GetGlobalConfigVar(string sName, string sDefault)
		{
			return GetGlobalVar(sName, sDefault);
		}

		/// <summary>
		/// The customer's id at the ZTC catalogue service, a GUID (setting ZTCCUSTOMERID); "" when
		/// not set.
		/// </summary>
		public string ZtcCustomerId
		{
			get { return GetGlobalVar("ZTCCUSTOMERID", string.Empty).Trim(); }
		}

		/// <summary>
		/// Address of the ZTC catalogue SOAP service (setting ZTCCUSTOMSERVICEURL); "" means the
		/// public service.
		/// </summary>
		public string ZtcCustomServiceUrl
		{
			get { return GetGlobalVar("ZTCCUSTOMSERVICEURL", string.Empty).Trim(); }
		}
	}
}
