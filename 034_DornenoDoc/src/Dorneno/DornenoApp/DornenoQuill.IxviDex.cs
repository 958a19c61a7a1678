using System.Text;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The CSS of the product's rich-text editor (Quill): the classes that its HTML uses, so that
	/// a mail written in the editor looks the same in a mail reader once the CSS is inlined.
	/// </summary>
	public static class DornenoQuill
	{
		public enum FontsCssStyle
		{
			Css
		}

		/// <summary>
		/// Alignment, indent, size and list classes of the editor.
		/// </summary>
		public static string CoreCss(App app)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(".ql-align-center { text-align: center; } .ql-align-right { text-align: right; } .ql-align-justify { text-align: justify; }");
			for (int i = 1; i <= 8; i++)
				sb.Append(" .ql-indent-" + i + " { padding-left: " + (3 * i) + "em; }");
			sb.Append(" .ql-size-small { font-size: 0.75em; } .ql-size-large { font-size: 1.5em; } .ql-size-huge { font-size: 2.5em; }");
			sb.Append(" .ql-direction-rtl { direction: rtl; text-align: inherit; }");
			return sb.ToString();
		}

		/// <summary>
		/// One class per font of the editor (setting EDITORFONTS, names separated by ';'):
		/// .ql-font-&lt;name without spaces, lower case&gt; { font-family: &lt;name&gt;; }.
		/// </summary>
		public static string FontsCss(App app, FontsCssStyle style)
		{
			string sFonts = app.Config.GetGlobalVar("EDITORFONTS", "Arial;Calibri;Courier New;Georgia;Tahoma;Times New Roman;Verdana");
			StringBuilder sb = new StringBuilder();
			foreach (string sFont in sFonts.Split(';'))
			{
				string s = sFont.Trim();
				if (s.Length > 0)
					sb.Append(" .ql-font-" + s.Replace(" ", "").ToLowerInvariant() + " { font-family: '" + s + "'; }");
			}
			return sb.ToString();
		}
	}
}
