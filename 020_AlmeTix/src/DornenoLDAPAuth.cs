/// <summary>
/// This component allows Dorneno user to authenticate against an LDAP server.
///
/// Dorneno will call the Login method while loging in. It should return true
/// when the user is authenticated and false otherwise.
/// </summary>

namespace AlmeTix
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.InteropServices;
	using System.DirectoryServices;
	using Microsoft.Win32;

	/// <summary>
	/// On this ComVisible class the GUID is the COM class id; changing it gives the component a new
	/// COM identity.
	/// </summary>
	[GuidAttribute("F57E43F7-BBDA-490a-B79A-CC1EA6175B72")]	// required for Com
	[System.Runtime.InteropServices.ComVisible(true)]
	public class DornenoLDAPAuth
	{
		/// <summary>
		/// Copied from the Authenticate instance at the end of Login, so it reflects only the last
		/// call.
		/// </summary>
		public string ErrorText = "";
		
		public DornenoLDAPAuth()
		{
		}
	
		/// <summary>
		/// Empty user or password is rejected before any directory call, since LDAP servers
		/// commonly accept a bind with an empty password as an unauthenticated bind.
		/// </summary>
		public bool Login(string sUser, string sPass, string sDomain, bool bIsEDirectory)
		{
			if (sUser == null || sUser.Length == 0)
			{
				ErrorText = "Dorneno: Empty user name, access denied";
				return false;
			}
			
			if (sPass == null || sPass.Length == 0)
			{
				ErrorText = "Dorneno: Empty password, access denied";
				return false;
			}

			string ldapServer = GetDornenoSetting("LDAPAuthServer");
			if (string.IsNullOrEmpty(ldapServer))
			{
				ErrorText = "Dorneno: LDAPAuthServer not configured";
				return false;
			}

            Authenticate auth = null;

			// Only the exact string "1" selects the Novell client; any other value, or no setting,
			// uses the DirectoryServices path.
			bool useNovell = GetDornenoSetting("NovellServer") == "1";
			if (useNovell)
            {
				auth = new NovellAuthenticate(ldapServer);
            }
			else
			{
				auth = new Authenticate(ldapServer);
			}

			bool bAuthenticated = auth.IsAuthenticated(sDomain, sUser, sPass);

			ErrorText = auth.ErrorText;

			return bAuthenticated;
		}

		/// <summary>
		/// Static, so settings passed through any instance apply to every instance and to the
		/// static helpers; setting null makes every lookup fall back to the registry.
		/// </summary>
		static Dictionary<string, string> m_dicSettings = new Dictionary<string, string>();
		public void SetDornenoSettings(Dictionary<string, string> dicSettings)
		{
			m_dicSettings = dicSettings;
		}

		/// <summary>
		/// The dictionary is checked first, then HKLM under Dorneno\Settings, with the Wow6432Node
		/// path in a 64-bit process. Any exception, including a non-string registry value, yields
		/// null, as does a key found in neither source.
		/// </summary>
		internal static string GetDornenoSetting(string sSetting)
		{
			string sRes = null;
			try
			{
				if (m_dicSettings != null && m_dicSettings.ContainsKey(sSetting))
				{
					return m_dicSettings[sSetting];
				}

				RegistryKey theKey = Registry.LocalMachine.OpenSubKey(Environment.Is64BitProcess ? @"SOFTWARE\Wow6432Node\Dorneno\Settings" : @"SOFTWARE\Dorneno\Settings", false);
				if (theKey != null)
				{
					sRes = (string)theKey.GetValue(sSetting);
				}
			}
			catch
			{
			}

			return sRes;
		}

		/// <summary>
		/// Only checks that the user exists in the directory; no password is involved.
		/// </summary>
		public bool IsMemberOfActiveDirectory(string sUserName, string sDomain)
		{
			bool bRes;
			Authenticate auth = null;

			try
			{
				string ldapServer = GetDornenoSetting("LDAPAuthServer");
				if (string.IsNullOrEmpty(ldapServer))
				{
					ErrorText = "Dorneno: LDAPAuthServer not configured";
					return false;
				}

				auth = new Authenticate(ldapServer);
				bRes = auth.IsMemberOfActiveDirectory(sUserName, sDomain);
			}
			catch (Exception e)
			{
				// auth is null if GetDornenoSetting or the constructor threw, in which case this
				// line itself throws.
				ErrorText = auth.ErrorText + " " + e.Message;
				bRes = false;
			}
			return bRes;
		}

        /// <summary>
        /// The integer is cast straight to AuthenticationTypes flags, so combinations are written
        /// as sums, e.g. Secure (1) with FastBind (32) as 33; a missing or non-numeric value falls
        /// back to 32.
        /// </summary>
        internal static AuthenticationTypes GetLDAPAuthType()
        {
            string s = GetDornenoSetting("LDAPAuthType");
            int n;
            try
            {
                n = int.Parse(s);
            }
            catch
            {
                // default
                n = 32; // FastBind
            }
            return (AuthenticationTypes)n;
        }
    }
}
