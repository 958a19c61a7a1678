/*
 * Provides helper functions for the report stylesheet: date differences and XML text encoding. The
 * iterator overload of DateDiff converts both node sets to strings through Global and passes them
 * to the string overload. That overload accepts only 19-character sortable timestamps and returns
 * whole units, rounded down. GetDateCompareTypeFromQuery maps a keyword to a unit, and XmlEncode
 * escapes text before it is placed in generated XML.
 */
using System;
using System.Xml.XPath;

namespace PriviLin
{
    public class Utility
    {
        public enum DateCompareType
        {
            /// <summary>
            /// Numbering starts at 1, so the four values are 1 to 4.
            /// </summary>
            DateDiff = 1,
            DateDiffHour,
            DateDiffMinute,
            DateDiffSecond
        }

        public Utility()
        {
        }
        public static double DateDiff(XPathNodeIterator node1, XPathNodeIterator node2, DateCompareType dct)
        {
            string sDate1 = Global.ConvertEvaluationResultToString(node1);
            string sDate2 = Global.ConvertEvaluationResultToString(node2);

            return DateDiff(sDate1, sDate2, dct);
        }
        public static double DateDiff(string sDate1, string sDate2, DateCompareType dct)
        {
            // Both strings must be exactly 19 characters, the length of the "s" pattern
            // yyyy-MM-ddTHH:mm:ss; any other length returns 0.
            if ((sDate1.Length == 19) && (sDate2.Length == 19))
            {
                DateTime date1 = DateTime.ParseExact(sDate1, "s", null);
                DateTime date2 = DateTime.ParseExact(sDate2, "s", null);

                // The difference is date1 minus date2: a gap of 30 hours gives 1 day or 30 hours,
                // and a gap of minus 36 hours gives -2 days because Floor rounds down.
                TimeSpan ts = date1.Subtract(date2);
                switch (dct)
                {
                    case DateCompareType.DateDiff:
                        return Math.Floor(ts.TotalDays);
                    case DateCompareType.DateDiffHour:
                        return Math.Floor(ts.TotalHours);
                    case DateCompareType.DateDiffMinute:
                        return Math.Floor(ts.TotalMinutes);
                    case DateCompareType.DateDiffSecond:
                        return Math.Floor(ts.TotalSeconds);
                    default:
                        return 0;
                }
            }
            return 0;
        }
        public static DateCompareType GetDateCompareTypeFromQuery(string sQuery)
        {
            // The match is exact and case-sensitive; any other text, including null, selects whole
            // days.
            switch (sQuery)
            {
                case "DATEDIFFHOUR":
                    return DateCompareType.DateDiffHour;
                case "DATEDIFFMIN":
                    return DateCompareType.DateDiffMinute;
                case "DATEDIFFSEC":
                    return DateCompareType.DateDiffSecond;
                default:
                    return DateCompareType.DateDiff;
            }
        }
        public static string XmlEncode(string sValue)
        {
            string sResult = "";
            // The result is built by concatenation, one character at a time.
            for (int i = 0; i < sValue.Length; i++)
            {
                switch (sValue[i].ToString())
                {
                    case ">":
                        sResult += "&gt;"; break;
                    case "<":
                        sResult += "&lt;"; break;
                    case "\"":
                        sResult += "&quot;"; break;
                    case "&":
                        sResult += "&amp;"; break;
                    case "'":
                        sResult += "&apos;"; break;
                    default:
                        // Any other character that is not a letter, digit or whitespace becomes a
                        // numeric reference, so "a-b" becomes "a&#45;b".
                        if (!Char.IsLetterOrDigit(Convert.ToChar(sValue[i])) && 
                            !Char.IsWhiteSpace(Convert.ToChar(sValue[i])))
                        {
                            int numb = Convert.ToInt32(Convert.ToChar(sValue[i]));
                            // A surrogate pair becomes one reference to its full code point, and i
                            // moves past the low surrogate.
                            if (Char.IsSurrogatePair(sValue, i))
                            {
                                numb = Char.ConvertToUtf32(sValue, i);
                                i++;
                            }
                            sResult += "&#" + numb.ToString() + ";";
                        }
                        else
                            sResult += sValue[i];
                        break;
                }
            }
            return sResult;
        }
    }
}
