/*
 * Shared helpers for the counting and graph code: turning XPath results into strings and numbers,
 * evaluating queries that may use pipe-separated IF and DATEDIFF forms, comparing date fields,
 * shortening labels, parsing colours, and building or escaping XML and XSL text. QueryEvaluate
 * normalises IF conditions through NormalizeExpr and sends date conditions to DateCompare, and
 * both classify fields by name through ItemFieldType. Several methods trace and swallow
 * exceptions, falling back to an empty string, zero, false or DateTime.MinValue.
 */
using System;
using System.Xml.XPath;
using System.Drawing;
using System.Threading;
using System.Reflection;
using System.IO;

namespace PriviLin
{
	public class Global
	{
		private const int MAXLABELCHARS = 40;

		private enum FieldType
		{
			FieldTypeText = 1,
			FieldTypeNum = 2,
			FieldTypeDate = 3,
			FieldTypeBoolean = 4
		}

		public Global()
		{
		}

		/// <summary>
		/// A node-set result, recognised by its type name ending in "Iterator", yields the first
		/// node's value, or an empty string when there is none. Strings, numbers and booleans use
		/// ToString. A null argument throws inside the try and also returns an empty string.
		/// </summary>
		public static string ConvertEvaluationResultToString(object o)
		{
			string s = string.Empty;

			try
			{
				if( o.GetType().ToString().EndsWith("Iterator") )
				{
					XPathNodeIterator nodes = (XPathNodeIterator)o;
					if( nodes.MoveNext() )
						s = nodes.Current.Value.ToString();
				}
				else
					s = o.ToString();
			}
			catch( Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
			}

			return s;
		}

		public static string ResolveLabelText(string sLabelText)
		{
			string s = sLabelText;
			try
			{
				// Labels over 40 characters are cut to 40 and get "..." appended, so a
				// 50-character label becomes 43 characters.
				if (sLabelText.Length > MAXLABELCHARS)
					s = sLabelText.Substring(0, MAXLABELCHARS) + "...";
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
			}

			return s;
		}

		/// <summary>
		/// "IF|condition|then|else" returns the third or fourth part as a literal string.
		/// "DATEDIFF|first|second" and its HOUR, MIN and SEC variants pass two date texts to
		/// Utility.DateDiff, where "DATE()" stands for the current time. Anything else is evaluated
		/// as XPath against the current node.
		/// </summary>
		public static object QueryEvaluate(string sQry, XPathNodeIterator nodes)
		{
			object o = null;
			// A pipe at index 0 does not count as a separator, and the default case evaluates the
			// whole text, so an XPath union such as "a|b" still works.
			if (sQry.IndexOf("|") > 0)
			{
				switch (sQry.Split('|')[0])
				{
					case "IF":
						bool bIf = false;
						try
						{
							string sExpr = sQry.Split('|')[1];
							NormalizeExpr(ref sExpr);
							if (sExpr.IndexOf("DATE") >= 0)
								bIf = DateCompare(sExpr, nodes);
							else
								bIf = (bool)nodes.Current.Evaluate(sExpr);
						}
						catch { }
						// A failed or non-boolean condition leaves bIf false, so the else part is
						// returned.
						if (bIf)
							o = sQry.Split('|')[2];
						else
							o = sQry.Split('|')[3];
						break;
					case "DATEDIFF":
					case "DATEDIFFHOUR":
					case "DATEDIFFMIN":
					case "DATEDIFFSEC":
						string sFirstDate = string.Empty;
						string sSecondDate = string.Empty;
						if (string.Compare(sQry.Split('|')[1], "DATE()") == 0)
							sFirstDate = DateTime.Now.ToString("s");
						if (string.Compare(sQry.Split('|')[2], "DATE()") == 0)
							sSecondDate = DateTime.Now.ToString("s");
						if (sFirstDate.Length == 0)
							sFirstDate = ConvertEvaluationResultToString(nodes.Current.Evaluate(sQry.Split('|')[1]));
						if (sSecondDate.Length == 0)
							sSecondDate = ConvertEvaluationResultToString(nodes.Current.Evaluate(sQry.Split('|')[2]));
						o = Utility.DateDiff(sFirstDate, sSecondDate, Utility.GetDateCompareTypeFromQuery(sQry.Split('|')[0]));
						break;
					default:
						o = nodes.Current.Evaluate(sQry); break;
				}
			}
			else
				o = nodes.Current.Evaluate(sQry);

			return o;
		}

		/// <summary>
		/// Quotes the text after the first "=" when the left field is text-typed and the value is
		/// not already wrapped in quotes, so status=open becomes status="open". A trailing &gt;,
		/// &lt; or ! on the left is ignored for typing but kept in the output, so &gt;= and !=
		/// survive.
		/// </summary>
		private static void NormalizeExpr(ref string sExpr)
		{
			if (sExpr.IndexOf("=") > 0)
			{
				string sLeft = sExpr.Substring(0, sExpr.IndexOf("="));
				string sRight = string.Empty;
				if (sExpr.IndexOf("=") < sExpr.Length - 1)
					sRight = sExpr.Substring(sExpr.IndexOf("=") + 1);
				if (ItemFieldType(sLeft.TrimEnd('>', '<', '!')) == FieldType.FieldTypeText)
					if ((!sRight.StartsWith("'") || !sRight.EndsWith("'")) && (!sRight.StartsWith("\"") || !sRight.EndsWith("\"")))
						sExpr = sLeft + "=\"" + sRight + "\"";
			}
		}

		private static bool DateCompare(string sExpr, XPathNodeIterator nodes)
		{
			// Splitting on "|" gives an empty entry at each end; IndexOf of an empty string is 0,
			// which the i > 0 test skips. Two-character operators come first so ">=" is not read
			// as ">".
			string sPattern = "|>=|<=|!=|>|<|=|";
			string sLeftDateField = string.Empty;
			string sRightDateField = string.Empty;
			string sOperation = string.Empty;
			DateTime dtFirstDate;
			DateTime dtSecondDate;
			bool bEval = false;

			try
			{
				//Find the right operation and split the leftdatefield from the rightdatefield.
				foreach (string sOp in sPattern.Split('|'))
				{
					int i = sExpr.IndexOf(sOp);
					if (i > 0)
					{
						sOperation = sOp;
						sLeftDateField = sExpr.Substring(0, i);
						if (i < sExpr.Length - 1)
							if (sOperation.Length > 1)
								sRightDateField = sExpr.Substring(i + 2);
							else
								sRightDateField = sExpr.Substring(i + 1);
						break;
					}
				}
				//Get the leftdatefield and the rightdatefield.
				if (ItemFieldType(sLeftDateField) == FieldType.FieldTypeDate)
				{
					// Both sides are XPath paths relative to the current node, and only the first
					// selected node's text is parsed.
					XPathNodeIterator t = nodes.Current.Select(sLeftDateField);
					t.MoveNext();
					dtFirstDate = GetDate(t.Current.Value);
					t = nodes.Current.Select(sRightDateField);
					t.MoveNext();
					dtSecondDate = GetDate(t.Current.Value);

					switch (sOperation)
					{
						case ">":
							if (dtFirstDate > dtSecondDate)
								bEval = true;
							break;
						case ">=":
							if (dtFirstDate >= dtSecondDate)
								bEval = true;
							break;
						case "<":
							if (dtFirstDate < dtSecondDate)
								bEval = true;
							break;
						case "<=":
							if (dtFirstDate <= dtSecondDate)
								bEval = true;
							break;
						case "=":
							if (dtFirstDate == dtSecondDate)
								bEval = true;
							break;
						case "!=":
							if (dtFirstDate != dtSecondDate)
								bEval = true;
							break;
						default:
							break;
					}
				}
				else
					bEval = (bool)nodes.Current.Evaluate(sExpr);
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
			}

			return bEval;
		}

		/// <summary>
		/// Empty text or text that DateTime.Parse rejects under the current culture gives
		/// DateTime.MinValue.
		/// </summary>
		private static DateTime GetDate(string sInnerXML)
		{
			DateTime dtVal = DateTime.MinValue;
			try
			{
				if (sInnerXML.Length > 0)
					dtVal = DateTime.Parse(sInnerXML);
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
			}

			return dtVal;
		}

		/// <summary>
		/// Tries a colour name first. If the name is unknown and at least six characters remain
		/// after removing "#", the first six are read as hex red, green and blue, so "#FF8000"
		/// gives (255, 128, 0). Bad hex digits keep the name lookup's result.
		/// </summary>
		public static Color GetColorFromString(string sColor)
		{
			Color c = Color.Empty;
			try
			{
				c = Color.FromName(sColor);
			}
			catch { }

			if (!c.IsKnownColor && sColor.Replace("#", string.Empty).Length >= 6)
			{
				sColor = sColor.Replace("#", string.Empty);
				string sRed = sColor.Substring(0, 2);
				string sGreen = sColor.Substring(2, 2);
				string sBlue = sColor.Substring(4, 2);
				try
				{
					c = Color.FromArgb(Convert.ToInt32(sRed, 16), Convert.ToInt32(sGreen, 16), Convert.ToInt32(sBlue, 16));
				}
				catch { }
			}

			return c;
		}

		public static double ConvertStrToNum(string sNum)
		{
			return ConvertStrToNum(sNum, "");
		}
	    /// <summary>
	    /// Keeps the numeric part, then makes the chosen separator the only decimal mark: with ".",
	    /// "$ 1,5" becomes "1.5" and parses to 1.5. Null, empty or unparsable input returns 0.
	    /// </summary>
	    public static double ConvertStrToNum(string sNum, string sDecimalSeparator)
		{
			if (sDecimalSeparator.Length == 0)
				sDecimalSeparator = System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
			try
			{
				string res = "";
				if (sNum != null && sNum.Length > 0)
				{
					res = NumericPart(sNum);
					System.Globalization.NumberFormatInfo nfi = (System.Globalization.NumberFormatInfo)System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.Clone();
					nfi.NumberDecimalSeparator = (string.Compare(sDecimalSeparator, ",") == 0) ? "," : ".";
					if (string.Compare(sDecimalSeparator, ",") == 0)
						res = res.Replace(".", ",");
					else
						res = res.Replace(",", ".");

					try
					{
						return Convert.ToDouble(res, nfi);
					}
					catch { return 0; }
				}
			}
			catch { }
			return 0;
		}

		public static string NumericPart(string sNum)
		{
			try
			{
				// The character classes also list '|', so pipes are kept; only leading and
				// trailing runs are removed, so "abc12x3def" becomes "12x3".
				sNum = System.Text.RegularExpressions.Regex.Replace(sNum, @"^[^0-9|.|,|-]*", "");
				sNum = System.Text.RegularExpressions.Regex.Replace(sNum, @"[^0-9|.|,|-]*$", "");
				return sNum;
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Classifies a field by its name alone, ignoring case; checks run in order, so NUM_DATE
		/// counts as numeric, and unmatched names are text.
		/// </summary>
		private static FieldType ItemFieldType(string sFieldName)
		{
			FieldType enumFieldType = FieldType.FieldTypeText;
			sFieldName = sFieldName.ToUpper();
			if (sFieldName.StartsWith("NUM") || sFieldName.IndexOf("SEQUENCE") >= 0)
				enumFieldType = FieldType.FieldTypeNum;
			else if (sFieldName.Equals("ITEM_CREATED") || sFieldName.EndsWith("_DELETED") || sFieldName.StartsWith("DATE") || sFieldName.EndsWith("_DATE"))
				enumFieldType = FieldType.FieldTypeDate;
			else if (sFieldName.StartsWith("BOL") || sFieldName.Equals("PROCESSED"))
				enumFieldType = FieldType.FieldTypeBoolean;

			return enumFieldType;
		}

		internal static string GetResourceText(string sResourceName)
		{
			try
			{
				// Resource names are looked up with the "PriviLin." namespace prefix; a missing
				// resource gives a null stream, which lands in the catch and returns empty.
				sResourceName = "PriviLin." + sResourceName;
				Type type = typeof(Global);
				using (Stream stream = type.Assembly.GetManifestResourceStream(sResourceName))
				{
					using (StreamReader reader = new StreamReader(stream))
						return XmlEncode(reader.ReadToEnd());
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.Write(ex);
			}

			return string.Empty;
		}

		internal static string ImageXslText(int iImage)
		{
			// Opens an img element whose src comes from the function Graph:ImageFileName(n);
			// ImageNewXsl adds the class and usemap attributes and closes the element.
			return ("<img><xsl:attribute name=\"src\" ><xsl:value-of select=\"Graph:ImageFileName(" + iImage + ")\"/></xsl:attribute>" + ImageNewXsl(iImage));
		}

		/// <summary>
		/// Writes attributes and the closing img tag, so its output fits only after an open img
		/// start tag such as ImageXslText's; for image 1 the class is "img1".
		/// </summary>
		internal static string ImageNewXsl(int iImage)
		{
			string sImage = iImage.ToString();
			return ("<xsl:attribute name=\"class\" >img" + sImage + "</xsl:attribute>" +
					 "<xsl:attribute name=\"usemap\" ><xsl:value-of select=\"Graph:ImageUsemap(" + sImage + ")\"/></xsl:attribute>" +
					 "</img><xsl:value-of select=\"Graph:ImageMap(" + sImage + ")\"/>");
		}

		internal static string XmlEncode(string sValue)
		{
			return (XmlEncode(sValue, "&"));
		}
		internal static string XmlEncode(string sValue, string sEscape)
		{
			// & is replaced first so the ampersands in entities added by later steps are not
			// escaped again.
			sValue = sValue.Replace("&", sEscape + "amp;");
			sValue = sValue.Replace(">", sEscape + "gt;");
			sValue = sValue.Replace("<", sEscape + "lt;");
			sValue = sValue.Replace("\"", sEscape + "quot;");
			sValue = sValue.Replace("'", sEscape + "apos;");
			sValue = sValue.Replace("€", sEscape + "#x20AC;");
			return sValue;
		}
		/// <summary>
		/// Undoes XmlEncode in reverse order with amp last, so "&amp;amp;lt;" decodes to "&amp;lt;"
		/// rather than "&lt;".
		/// </summary>
		internal static string XmlDecode(string sValue, string sEscape)
		{
			sValue = sValue.Replace(sEscape + "#x20AC;", "€");
			sValue = sValue.Replace(sEscape + "apos;", "'");
			sValue = sValue.Replace(sEscape + "quot;", "\"");
			sValue = sValue.Replace(sEscape + "lt;", "<");
			sValue = sValue.Replace(sEscape + "gt;", ">");
			sValue = sValue.Replace(sEscape + "amp;", "&");

			return sValue;
		}
	}
}
