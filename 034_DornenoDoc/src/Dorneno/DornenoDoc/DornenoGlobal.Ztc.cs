using System;
using System.Xml;
using Dorneno.DornenoApp.Db;

namespace Dorneno.DornenoDoc
{
	public static partial class DornenoGlobal
	{
		/// <summary>
		/// True when the value is one of the entries of a list "|a|b|c|" (case counts).
		/// </summary>
		public static bool ValueInPipeSeparatedList(string sList, string sValue)
		{
			return ValueInPipeSeparatedList(sList, sValue, false);
		}

		/// <param name="bIgnoreCase">compare without case</param>
		public static bool ValueInPipeSeparatedList(string sList, string sValue, bool bIgnoreCase)
		{
			if (string.IsNullOrEmpty(sList) || sValue == null)
				return false;
			string s = sList;
			AddPipeIfMissing(ref s);
			return s.IndexOf("|" + sValue + "|", bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) >= 0;
		}

		/// <summary>
		/// Makes the list start and end with '|' ("a|b" becomes "|a|b|"; "" becomes "|").
		/// </summary>
		public static void AddPipeIfMissing(ref string sList)
		{
			sList = sList ?? string.Empty;
			if (!sList.StartsWith("|"))
				sList = "|" + sList;
			if (!sList.EndsWith("|"))
				sList += "|";
		}

		/// <summary>
		/// The value of the node's attribute; "" when the node or the attribute is not there.
		/// </summary>
		public static string GetAttributeValue(ref XmlNode xn, string sAttribute)
		{
			XmlAttribute xa = (xn == null || xn.Attributes == null) ? null : xn.Attributes[sAttribute];
			return (xa == null) ? string.Empty : xa.Value;
		}

		/// <summary>
		/// The name of the case-result column of ITEM: DFUNCTION on SQL Server (where FUNCTION is
		/// reserved), FUNCTION elsewhere.
		/// </summary>
		public static string GetCorrectFunctionFieldName(DbProvider provider)
		{
			return (provider == DbProvider.SqlClient) ? "DFUNCTION" : "FUNCTION";
		}
	}
}
