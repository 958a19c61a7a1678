using System;
using Microsoft.Win32;

namespace Dorneno.IxviDex
{
	/// <summary>
	/// Settings of the mail service in the registry: values of HKEY_LOCAL_MACHINE\SOFTWARE\Dorneno\IxviDex
	/// (on Mono its registry emulation).
	/// </summary>
	public static class IxviDexSettings
	{
		public const string REGISTRY_PATH = @"SOFTWARE\Dorneno\IxviDex";

		/// <summary>
		/// The value, or oDefault when it is not set or the registry can't be read.
		/// </summary>
		public static object GetRegSetting(string sName, object oDefault)
		{
			try
			{
				using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(REGISTRY_PATH))
					return (rk == null) ? oDefault : rk.GetValue(sName, oDefault);
			}
			catch (Exception)
			{
				return oDefault;
			}
		}
	}
}
