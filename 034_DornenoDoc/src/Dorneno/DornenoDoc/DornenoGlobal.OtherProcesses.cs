using System;
using System.Globalization;
using System.IO;

namespace Dorneno.DornenoDoc
{
	public static partial class DornenoGlobal
	{
		/// <summary>
		/// The program runs in a container (Docker's /.dockerenv, or DOTNET_RUNNING_IN_CONTAINER=true).
		/// </summary>
		public static bool RunningInContainer()
		{
			return File.Exists("/.dockerenv") || string.Equals(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"), "true", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// A number as text in the invariant culture ("" for null).
		/// </summary>
		public static string ConvertNumToStr(object oValue)
		{
			if (oValue == null || oValue is DBNull)
				return string.Empty;
			return Convert.ToString(oValue, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// As AddStringToList(ref, text, separator), the comparison ignoring case unless bCaseSensitive.
		/// </summary>
		public static void AddStringToList(ref string sList, string sText, string sSeparator, bool bCaseSensitive)
		{
			if (string.IsNullOrEmpty(sText))
				return;
			sList = sList ?? "";
			foreach (string s in sList.Split(new string[] { sSeparator }, StringSplitOptions.None))
				if (string.Compare(s, sText, !bCaseSensitive) == 0)
					return;
			sList = (sList.Length == 0) ? sText : sList + sSeparator + sText;
		}
	}
}
