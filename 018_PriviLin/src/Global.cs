/*
 * Shared static helpers for the charting code. They turn XPath results into strings and numbers,
 * evaluate Counter's group queries, classify fields by name, parse colors, build XSLT image markup
 * and escape XML. Group queries may use a "KEYWORD|arg|arg" syntax for conditional labels and date
 * differences. QueryEvaluate passes IF conditions through NormalizeExpr, which quotes values of
 * text fields, and through DateCompare when they mention DATE; both use ItemFieldType, which
 * judges a field's type by its name alone. Most helpers trace and swallow exceptions and return an
 * empty string, 0, false or DateTime.MinValue.
 */
using System;
using System.Xml.XPath;
using System.IO;
using System.Text.RegularExpressions;

using System.Reflection;
using System.Diagnostics;
using ZedGraph;
using System.Drawing;
using System.Threading;

namespace PriviLin
{
    public class Global
    {
        /// <summary>
        /// Numbered from 1; ItemFieldType returns FieldTypeText for any name it does not recognise.
        /// </summary>
        private enum FieldType
        {
            FieldTypeText = 1,
            FieldTypeNum,
            FieldTypeDate,
            FieldTypeBoolean
        }

        private const int MAXLABELCHARS = 40;

        
        public Global()
		{
		}

        public static string ConvertEvaluationResultToString(Object o)
        {
            string sGroup = String.Empty;
            try
            {
                // A node-set result is recognised by its runtime type name ending in "Iterator",
                // and only its first node's value is used, so an empty set gives "". Other results
                // use ToString, so true becomes "True". A null argument throws inside the try and
                // also yields "".
                if (o.GetType().ToString().EndsWith("Iterator"))
                {
                    XPathNodeIterator oIterator = (XPathNodeIterator)o;
                    if (oIterator.MoveNext())
                    {
                        sGroup = oIterator.Current.Value.ToString();
                    }
                }
                else
                {
                    sGroup = o.ToString();
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc);
            }
            return sGroup;
        }

        public static string ResolveLabelText(string sLabelText)
        {
            string sResolvedText = sLabelText;
            try
            {
                // A 41-character label becomes its first 40 characters plus "...", 43 in all. For
                // a null label the exception is caught and null is returned.
                if (sLabelText.Length > MAXLABELCHARS)
                {
                    sResolvedText = sLabelText.Substring(0, MAXLABELCHARS) + "...";
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc);
            }
            return sResolvedText;
        }

        public static Object QueryEvaluate(string sQry, XPathNodeIterator nodes)
        {
            Object os = null;
            // Splits only when "|" appears after position 0. "IF|ItemType=Letter|Yes|No" yields
            // "Yes" or "No" as the group value, while a plain XPath union such as "a|b" falls to
            // the default case and is evaluated whole.
            if (sQry.IndexOf("|") > 0)
            {
                string[] aParam = sQry.Split('|');

                switch (aParam[0]) // dispatch the keywork
                {
                    case "IF":
                        bool bIf = false;
                        try
                        {
                            // now we can write string expression as ItemType=Letter
                            // or ItemType='Letter' or ItemType="Letter"
                            // If expression is string, quotes are put around string, ex: ItemType="Letter"
                            string sExpr = aParam[1];
                            NormalizeExpr(ref sExpr);
                            // Any condition containing "DATE" goes to DateCompare, which compares
                            // dates when the left field name is classed as a date field and
                            // otherwise evaluates the condition as XPath.
                            if (sExpr.IndexOf("DATE") >= 0)
                            {
                                bIf = DateCompare(sExpr, nodes);
                            }
                            else
                            {
                                // A condition that throws or is not boolean leaves bIf false, so
                                // the else value aParam[3] is chosen.
                                bIf = (bool)nodes.Current.Evaluate(sExpr);
                            }
                        }
                        catch
                        {
                        }
                        if (bIf)
                        {
                            os = aParam[2];
                        }
                        else
                        {
                            os = aParam[3];
                        }
                        break;
                    case "DATEDIFF":
                    case "DATEDIFFHOUR":
                    case "DATEDIFFMIN":
                    case "DATEDIFFSEC":
                        string sDateStart = string.Empty;
                        string sDateEnd = string.Empty;
                        // "DATE()" stands for the current time in the sortable "s" pattern
                        // (yyyy-MM-ddTHH:mm:ss).
                        if (string.Compare(aParam[1], "DATE()") == 0)
                        {
                            sDateStart = DateTime.Now.ToString("s");
                        }
                        if (string.Compare(aParam[2], "DATE()") == 0)
                        {
                            sDateEnd = DateTime.Now.ToString("s");
                        }

                        // Any other argument is read as an XPath node query whose first node's
                        // text is the date. The keyword itself picks the compare type passed to
                        // Utility.DateDiff.
                        if (sDateStart.Length == 0)
                        {
                            sDateStart = Global.ConvertEvaluationResultToString((XPathNodeIterator)nodes.Current.Evaluate(aParam[1]));
                        }
                        if (sDateEnd.Length == 0)
                        {
                            sDateEnd = Global.ConvertEvaluationResultToString((XPathNodeIterator)nodes.Current.Evaluate(aParam[2]));
                        }

                        os = Utility.DateDiff(sDateStart, sDateEnd, Utility.GetDateCompareTypeFromQuery(aParam[0]));
                        break;
                    default:
                        os = nodes.Current.Evaluate(sQry);
                        break;
                }
            }
            else
            {
                os = nodes.Current.Evaluate(sQry);
            }
            return os;
        }

        //If the expression is a text field and its value is not in single quotes, put double quotes around it, ex: ItemType="Letter"
        private static void NormalizeExpr(ref string sExpr)
        {
            // Only the first "=" splits tag from value. A leading '>', '<' or '!' is trimmed only
            // for the type lookup, and sTag keeps it when the expression is rebuilt, so
            // "Status!=Open" becomes Status!="Open". An expression without "=", or one starting
            // with it, is left unchanged.
            int iEqualPos = sExpr.IndexOf("=");
            if (iEqualPos > 0)
            {
                string sTag = sExpr.Substring(0, iEqualPos);
                string sValue = string.Empty;
                // An expression ending in "=" leaves sValue empty, which is then wrapped as "".
                if (iEqualPos < sExpr.Length - 1)
                {
                    sValue = sExpr.Substring(iEqualPos + 1);   //temporary value holder
                }
                if (ItemFieldType(sTag.TrimEnd('>', '<', '!')) == FieldType.FieldTypeText)
                {
                    // A value not wrapped in single or double quotes on both ends is wrapped in
                    // double quotes.
                    if ((!sValue.StartsWith("'") || !sValue.EndsWith("'")) && (!sValue.StartsWith("\"") || !sValue.EndsWith("\"")))
                    {
                        sExpr = sTag + "=\"" + sValue + "\"";
                    }
                }
            }
        }

        private static bool DateCompare(string sExpr, XPathNodeIterator nodes)
        {
            // Operators are tried in this order and the first one found wins, so ">=" is matched
            // before ">" or "=". Splitting on '|' also yields empty strings at both ends;
            // IndexOf("") returns 0, which the iPos > 0 test skips.
            string sOperators = "|>=|<=|!=|>|<|=|";     // >= has priority to be check
            string sLeftExpr = String.Empty;
            string sRightExpr = String.Empty;
            string sFound = String.Empty;
            bool bRes = false;
            DateTime dtLeft;
            DateTime dtRight;
            char[] mySeparators = "|".ToCharArray();

            string[] aOperators = sOperators.Split(mySeparators);

            try
            {
                foreach (string sOp in aOperators)
                {
                    // For "DATE_DUE<=ITEM_CREATED", ">=" is absent and "<=" is found at 8. That
                    // gives left "DATE_DUE" and, after skipping two operator characters, right
                    // "ITEM_CREATED".
                    int iPos = sExpr.IndexOf(sOp);
                    if (iPos > 0)
                    {
                        sFound = sOp;
                        sLeftExpr = sExpr.Substring(0, iPos);
                        // An operator in the last position sets only the left side, and the right
                        // stays empty.
                        if (iPos >= sExpr.Length - 1)
                        {
                            break;
                        }
                        if (sFound.Length > 1)
                        {
                            sRightExpr = sExpr.Substring(iPos + 2);
                        }
                        else
                        {
                            sRightExpr = sExpr.Substring(iPos + 1);
                        }
                        break;
                    }
                }
                // Only a left field classed as a date triggers date comparison. Both sides are
                // then node paths, not literals, each read from its first matching node. Any other
                // left field, or no operator at all, falls back to evaluating the whole expression
                // as XPath.
                if (ItemFieldType(sLeftExpr) == Global.FieldType.FieldTypeDate)
                {
                    XPathNodeIterator it = nodes.Current.Select(sLeftExpr);
                    it.MoveNext();
                    dtLeft = Global.GetDate(it.Current.Value);
                    // rdate
                    XPathNodeIterator it2 = nodes.Current.Select(sRightExpr);
                    it2.MoveNext();
                    dtRight = Global.GetDate(it2.Current.Value);
                    switch (sFound)
                    {
                        case ">":   //greater than
                            if (dtLeft > dtRight)
                            {
                                bRes = true;
                            }
                            break;
                        case ">=":  //greater than and equal
                            if (dtLeft >= dtRight)
                            {
                                bRes = true;
                            }
                            break;
                        case "<":   //less than
                            if (dtLeft < dtRight)
                            {
                                bRes = true;
                            }
                            break;
                        case "<=":  //less than and equal
                            if (dtLeft <= dtRight)
                            {
                                bRes = true;
                            }
                            break;
                        case "=":   //equal
                            if (dtLeft == dtRight)
                            {
                                bRes = true;
                            }
                            break;
                        case "!=":  //not equal
                            if (dtLeft != dtRight)
                            {
                                bRes = true;
                            }
                            break;
                    }
                }
                else
                {
                    // A non-boolean result makes the cast throw, and the catch returns false.
                    bRes = (bool)nodes.Current.Evaluate(sExpr);
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc);
            }
            return bRes;
        }

        private static DateTime GetDate(string sInnerXML)
        {
            // Empty, null or unparsable text gives DateTime.MinValue, so missing dates compare as
            // earlier than any real date and equal to each other.
            DateTime dtRes = DateTime.MinValue;
            try
            {
                if (sInnerXML.Length > 0)
                {
                    dtRes = DateTime.Parse(sInnerXML);
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc);
            }
            return dtRes;
        }

        public static Color GetColorFromString(string sColor)
        {
            Color oColor = new Color();
            try
            {
                oColor = Color.FromName(sColor);

            }
            catch { }
            // An unrecognised name gives a color that is not a known color. Such names are then
            // read as hex when at least six characters remain after removing "#": "#FF8000" gives
            // red 255, green 128, blue 0. Only the first six digits are read, and invalid hex
            // leaves the unknown named color.
            if (!oColor.IsKnownColor && sColor.Replace("#", string.Empty).Length >= 6)
            {
                sColor = sColor.Replace("#", string.Empty);
                string hexRed = sColor.Substring(0, 2);
                string hexGreen = sColor.Substring(2, 2);
                string hexBlue = sColor.Substring(4, 2);
                try
                {
                    oColor = Color.FromArgb(Convert.ToInt32(hexRed, 16), Convert.ToInt32(hexGreen, 16), Convert.ToInt32(hexBlue, 16));
                }
                catch { }
            }

            return oColor;
        }

        public static double ConvertStrToNum(string sNum)
        {
            return ConvertStrToNum(sNum, "");
        }

        /// <summary>
        /// Both branches end by turning commas into dots before an invariant-culture parse, so
        /// "12,5 kg" and "12.5 kg" both give 12.5. Null, empty or unparsable text gives 0.
        /// </summary>
        public static double ConvertStrToNum(string sNum, string sDecimalSeparator)
        {
            if (sDecimalSeparator.Length == 0)
            {
                sDecimalSeparator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            }

            try
            {
                string sConverted = "";
                if (sNum != null && sNum.Length > 0)
                {
                    sConverted = NumericPart(sNum);
                    if (String.Compare(sDecimalSeparator, ",") == 0)
                        sConverted = sConverted.Replace(".", ",");
                    else
                        sConverted = sConverted.Replace(",", ".");
                    try
                    {
                        return Convert.ToDouble(sConverted.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        return 0.0d;
                    }
                }
            }
            catch { }
            return 0.0d;
        }

        public static string NumericPart(string sNum)
        {
            try
            {
                // Strips only the leading and trailing runs of characters other than digits, '.',
                // ',', '-' and '|', so "$ -3.5 USD" becomes "-3.5". Characters between digits
                // stay.
                sNum = Regex.Replace(sNum, @"^[^0-9|.|,|-]*", "");
                sNum = Regex.Replace(sNum, @"[^0-9|.|,|-]*$", "");
                return sNum;
            }
            catch
            {
                return "";
            }
        }

        private static FieldType ItemFieldType(string sFieldName)
        {
            FieldType itemFieldType = FieldType.FieldTypeText;	// default
            sFieldName = sFieldName.ToUpper();
            // Checked in this order and case-insensitively, so a name starting with "NUM" is
            // numeric even if it also ends in "_DATE".
            if (sFieldName.StartsWith("NUM") ||
                (sFieldName.IndexOf("SEQUENCE") >= 0))
            {
                itemFieldType = FieldType.FieldTypeNum;
            }
            else if ((sFieldName.Equals("ITEM_CREATED")) ||
                     (sFieldName.EndsWith("_DELETED")) ||
                     (sFieldName.StartsWith("DATE")) ||
                     (sFieldName.EndsWith("_DATE")))
            {
                itemFieldType = FieldType.FieldTypeDate;
            }
            else if ((sFieldName.StartsWith("BOL")) ||
                     (sFieldName.Equals("PROCESSED")))
            {
                itemFieldType = FieldType.FieldTypeBoolean;
            }
            return itemFieldType;
        }

        internal static string GetResourceText(string sResourceName)
        {
            try
            {
                // The name is prefixed with "EvneRel." before lookup. A missing resource makes
                // GetManifestResourceStream return null, the StreamReader constructor throws, and
                // an empty string is returned; found text comes back XML-escaped.
                sResourceName = "EvneRel." + sResourceName;
                using (Stream resStream = typeof(Global).Assembly.GetManifestResourceStream(sResourceName))
                {
                    using (StreamReader sr = new StreamReader(resStream))
                    {
                        return XmlEncode(sr.ReadToEnd());
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.Write(exc);
            }
            return string.Empty;
        }

        internal static string ImageXslText(int iImage, string sPath)
        {
            // Builds the XSLT for an img element whose src is sPath followed by
            // Graph:ImageFileName(n). ImageNewXsl adds class "imgN" and the usemap attribute,
            // closes the element and appends Graph:ImageMap(n); these function names match Graph's
            // public methods.
            return "<img><xsl:attribute name=\"src\" >" + sPath + "<xsl:value-of select=\"Graph:ImageFileName(" + iImage.ToString() + ")\"/></xsl:attribute>" + ImageNewXsl(iImage);
        }

        internal static string ImageNewXsl(int iImage)
        {
            string sImage = iImage.ToString();
            return "<xsl:attribute name=\"class\" >img" + sImage + "</xsl:attribute>" + "<xsl:attribute name=\"usemap\" ><xsl:value-of select=\"Graph:ImageUsemap(" + sImage + ")\"/></xsl:attribute></img><xsl:value-of select=\"Graph:ImageMap(" + sImage + ")\"/>";
        }

        internal static string XmlEncode(string sValue)
        {
            return XmlEncode(sValue, "&");
        }

        internal static string XmlEncode(string sValue, string sEscape)
        {
            // "&" is replaced first so the ampersands of entities added later are not escaped
            // again. With sEscape "!#!", as Graph.ImageMap uses, "<" becomes "!#!lt;".
            sValue = sValue.Replace("&", sEscape + "amp;");
            sValue = sValue.Replace(">", sEscape + "gt;");
            sValue = sValue.Replace("<", sEscape + "lt;");
            sValue = sValue.Replace("\"", sEscape + "quot;");
            sValue = sValue.Replace("'", sEscape + "apos;");
            sValue = sValue.Replace("€", sEscape + "#x20AC;");
            return sValue;
        }

        internal static string XmlDecode(string sValue, string sEscape)
        {
            // Runs in the reverse order of XmlEncode, with "amp;" last, so an escaped "&lt;" does
            // not turn into "<".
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
