/*
 * Static lookup table of user messages keyed first by language code, then by message key, both
 * ignoring case; GetString tries the requested language, then English, then returns the key.
 */
using System;
using System.Collections.Generic;

namespace Dorneno.SAML.ServiceProvider
{
	/// <summary>
	/// The messages of this library in Dutch ("nl") and English ("en"). Another language gets the
	/// English text; an unknown key gets the key itself.
	/// </summary>
	public static class Resources
	{
		private static readonly Dictionary<string, Dictionary<string, string>> m_dictStrings =
			new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
			{
				{
					"en", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
					{
						{ "PasswordContainsInvalidChars", "The password contains characters that are not allowed." },
						{ "PasswordWeak", "The password is too weak. Use at least 8 characters, with at least three of: lower case letters, upper case letters, digits and other characters. Do not use your old password or your user name." },
					}
				},
				{
					"nl", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
					{
						{ "PasswordContainsInvalidChars", "Het wachtwoord bevat tekens die niet zijn toegestaan." },
						{ "PasswordWeak", "Het wachtwoord is te zwak. Gebruik minstens 8 tekens, met minstens drie van: kleine letters, hoofdletters, cijfers en andere tekens. Gebruik niet uw oude wachtwoord of uw gebruikersnaam." },
					}
				},
			};

		public static string GetString(string sKey, string sTwoLetterLanguage)
		{
			Dictionary<string, string> dictLanguage;
			string sValue;
			// A null language skips straight to English, since TryGetValue throws on a null key.
			// Example: ('passwordweak', 'NL') finds the Dutch text because both lookups ignore
			// case, while ('PasswordWeak', 'de') falls through to the English one.
			if (sTwoLetterLanguage != null && m_dictStrings.TryGetValue(sTwoLetterLanguage, out dictLanguage) && dictLanguage.TryGetValue(sKey, out sValue))
			{
				return sValue;
			}
			// Indexing "en" directly depends on the English table being present; a key missing
			// there too falls through to the key itself.
			if (m_dictStrings["en"].TryGetValue(sKey, out sValue))
			{
				return sValue;
			}
			return sKey;
		}
	}
}
