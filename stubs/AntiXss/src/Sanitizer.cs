using Ganss.Xss;

namespace Microsoft.Security.Application
{
	/// <summary>
	/// Stand-in for AntiXSS's Sanitizer (stubs/AntiXss/ABOUT.md): the served HtmlSanitizer does the work.
	/// </summary>
	public static class Sanitizer
	{
		private static readonly HtmlSanitizer m_Sanitizer = new HtmlSanitizer();

		/// <summary>
		/// The fragment without the parts that can run script; "" for null or "" (as AntiXSS).
		/// </summary>
		public static string GetSafeHtmlFragment(string input)
		{
			if (string.IsNullOrEmpty(input))
				return string.Empty;
			lock (m_Sanitizer)
				return m_Sanitizer.Sanitize(input);
		}
	}
}
