namespace Dorneno.ADFS
{
	/// <summary>
	/// Where the ADFS sign-in settings come from: the registry (Windows) or, when UseRegistry is
	/// false, the program's own configuration. The background worker switches the registry off.
	/// </summary>
	public static class AdfsConfig
	{
		private static bool s_bUseRegistry = true;

		public static bool UseRegistry
		{
			get { return s_bUseRegistry; }
			set { s_bUseRegistry = value; }
		}
	}
}
