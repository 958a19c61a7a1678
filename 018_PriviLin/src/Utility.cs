/*
 * Static helpers that a stylesheet can call under urn:Utility. They measure the time between two
 * sortable timestamps in whole days, hours, minutes or seconds, map query keywords to those units,
 * and escape strings for XML.
 */
using System;
using System.Xml.XPath;

namespace PriviLin
{
	public class Utility
	{
        /// <summary>
        /// DateDiff is 1, so the others are 2, 3 and 4.
        /// </summary>
        public enum DateCompareType
		{DateDiff=1,DateDiffHour,DateDiffMinute,DateDiffSecond}

        public Utility()
		{
		}

        /// <summary>
        /// Each node set is first turned into a string by Global.ConvertEvaluationResultToString.
        /// </summary>
        public static double DateDiff(XPathNodeIterator node1, XPathNodeIterator node2, DateCompareType dct)
		{
			string sDate1 = Global.ConvertEvaluationResultToString(node1);
			string sDate2 = Global.ConvertEvaluationResultToString(node2);
			
			return DateDiff(sDate1,sDate2,dct);
		}

        public static double DateDiff(string sDate1,string sDate2, DateCompareType dct)
		{
			// Only strings of 19 characters, the length of yyyy-MM-ddTHH:mm:ss, are parsed; any
			// other length returns 0. The result is d1 minus d2, and Math.Floor rounds down, so
			// 1.5 days gives 1 and -1.5 days gives -2.
			if(sDate1.Length==19 && sDate2.Length==19)
			{
				DateTime d1 = DateTime.ParseExact(sDate1,"s",null);
				DateTime d2 = DateTime.ParseExact(sDate2,"s",null);

				TimeSpan dif = d1.Subtract(d2);
				switch(dct)
				{
					case DateCompareType.DateDiff:
						return Math.Floor(dif.TotalDays);
					case DateCompareType.DateDiffHour :
                        return Math.Floor(dif.TotalHours);
					case DateCompareType.DateDiffMinute : 
                        return Math.Floor(dif.TotalMinutes);
					case DateCompareType.DateDiffSecond : 
                        return Math.Floor(dif.TotalSeconds);
					default :
						return 0;
				} 

			}
			return 0;
		}

		public static DateCompareType GetDateCompareTypeFromQuery(string sQuery)
		{
			// The match is exact and case-sensitive; any other string gives whole days.
			switch( sQuery )
			{
				case "DATEDIFFHOUR" : return Utility.DateCompareType.DateDiffHour;
				case "DATEDIFFMIN" : return Utility.DateCompareType.DateDiffMinute;
				case "DATEDIFFSEC" : return Utility.DateCompareType.DateDiffSecond;
				default : return Utility.DateCompareType.DateDiff;
			}
		}

		/// <summary>
		/// Replaces the five markup characters with named entities, keeps letters, digits and
		/// whitespace, and writes every other character as a numeric reference; a surrogate pair is
		/// joined into one code point and n skips its low half, so U+1F600 gives "&amp;#128512;".
		/// </summary>
		public static string XmlEncode(string sValue)
		{
			string res="";
			for(int n=0;n<sValue.Length;n++)
			{
					switch(sValue[n].ToString())
					{
						case ">":
							res+="&gt;";
							continue;
						case "<":
							res+="&lt;";
							continue;
						case "\"":
							res+="&quot;";
							continue;
						case "&":
							res+="&amp;";
							continue;
						case "'":
							res+="&apos;";
							continue;
						default :
							char c = Convert.ToChar(sValue[n]);							
                            // Every character that is not a letter, digit or whitespace becomes a
                            // numeric reference, so "-" turns into "&#45;".
                            if(!Char.IsLetterOrDigit(c) && !Char.IsWhiteSpace(c))
							{
								int iC = Convert.ToInt32(c);
								if (Char.IsSurrogatePair(sValue, n))
								{
									iC = Char.ConvertToUtf32(sValue, n);
									n++;
								}
								
								res+="&#"+ iC.ToString() +";";
								continue;
							}							
							break;
					}
				// Reached only for letters, digits and whitespace, which pass through unchanged.
				res+=sValue[n].ToString();
			}			
			return res;
		}
	}
}
