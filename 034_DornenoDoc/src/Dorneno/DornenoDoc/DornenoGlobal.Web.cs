using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Helpers of the online (web and SAML) side: URLs, request cookies, e-mail addresses, password
	/// rules and the "zipped serialized" form in which objects travel to the identity provider.
	/// </summary>
	public static partial class DornenoGlobal
	{
		/// <summary>
		/// The shortest password that CheckPasswordStrength accepts.
		/// </summary>
		public const int PASSWORD_MIN_LENGTH = 8;

		private static readonly Regex m_reEmailAddress = new Regex(
			@"^[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+(\.[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+)*@([A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?\.)+[A-Za-z]{2,}$",
			RegexOptions.Compiled);

		/// <summary>
		/// Joins a base URL and a relative part with exactly one "/" between them, for example
		/// ("http://h/svc/", "/Op") gives "http://h/svc/Op". An empty part leaves the other as it is.
		/// </summary>
		public static string AssembleURL(string sUrl1, string sUrl2)
		{
			sUrl1 = sUrl1 ?? "";
			sUrl2 = sUrl2 ?? "";
			if (sUrl1.Length == 0)
				return sUrl2;
			if (sUrl2.Length == 0)
				return sUrl1;
			return sUrl1.TrimEnd('/', '\\') + "/" + sUrl2.TrimStart('/', '\\');
		}

		/// <summary>
		/// The value of a cookie of the current request; "" outside a request or when the request
		/// has no such cookie.
		/// </summary>
		public static string GetRequestCookie(string sName)
		{
			HttpContext context = HttpContext.Current;
			if (context == null || context.Request == null)
				return "";
			HttpCookie cookie = context.Request.Cookies[sName];
			return cookie == null ? "" : (cookie.Value ?? "");
		}

		/// <summary>
		/// True for one address of the form local@domain.tld (no display name, no spaces).
		/// </summary>
		public static bool IsValidEmailAddress(string sAddress)
		{
			return !string.IsNullOrEmpty(sAddress) && sAddress.Length <= 254 && m_reEmailAddress.IsMatch(sAddress);
		}

		/// <summary>
		/// True when the text holds a control character (tab, new line, NUL, …).
		/// </summary>
		public static bool ContainsControlCharacters(string sText)
		{
			return sText != null && sText.Any(char.IsControl);
		}

		/// <summary>
		/// The rules for a new password: at least PASSWORD_MIN_LENGTH characters; at least three of
		/// the four kinds lower case, upper case, digit and other character; not the old password
		/// (case ignored); and not containing the user name of the e-mail address (the part before
		/// "@", when it is 3 characters or longer; case ignored).
		/// </summary>
		public static bool CheckPasswordStrength(string sEmailAddress, string sOldPassword, string sNewPassword)
		{
			if (string.IsNullOrEmpty(sNewPassword) || sNewPassword.Length < PASSWORD_MIN_LENGTH)
				return false;
			int iKinds = (sNewPassword.Any(char.IsLower) ? 1 : 0)
				+ (sNewPassword.Any(char.IsUpper) ? 1 : 0)
				+ (sNewPassword.Any(char.IsDigit) ? 1 : 0)
				+ (sNewPassword.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
			if (iKinds < 3)
				return false;
			if (!string.IsNullOrEmpty(sOldPassword) && string.Compare(sOldPassword, sNewPassword, StringComparison.OrdinalIgnoreCase) == 0)
				return false;
			if (!string.IsNullOrEmpty(sEmailAddress))
			{
				string sUserName = sEmailAddress.Split('@')[0];
				if (sUserName.Length >= 3 && sNewPassword.IndexOf(sUserName, StringComparison.OrdinalIgnoreCase) >= 0)
					return false;
			}
			return true;
		}

		/// <summary>
		/// The "zipped serialized" form of an object: its DataContract XML (object references
		/// kept, so a graph with cycles serialises), gzip-compressed, as base64. Root element and
		/// namespace are those of the object's type; the receiver reads it with a
		/// DataContractSerializer of that type.
		/// </summary>
		public static string Serialize(object oValue)
		{
			if (oValue == null)
				return null;
			DataContractSerializer serializer = new DataContractSerializer(oValue.GetType(), null, int.MaxValue, false, true, null);
			using (MemoryStream ms = new MemoryStream())
			{
				using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress, true))
					serializer.WriteObject(zip, oValue);
				return Convert.ToBase64String(ms.ToArray());
			}
		}
	}
}
