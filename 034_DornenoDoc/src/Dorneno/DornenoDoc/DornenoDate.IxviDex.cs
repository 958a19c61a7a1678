using System;
using System.Globalization;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Dates in the compact form of the outbox files (yyyyMMddHHmmss).
	/// </summary>
	public partial class DornenoDate
	{
		private static readonly string[] s_DateFormats = { "yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMdd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd" };
		private readonly DateTime m_dt;

		public DornenoDate(DateTime dt)
		{
			m_dt = dt;
		}

		public string yyyymmddhhmmss()
		{
			return m_dt.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The date of a text in one of the compact or ISO forms; DateTime.MinValue when it is none.
		/// </summary>
		public static DateTime StringToDate(string sDate)
		{
			DateTime dt;
			if (DateTime.TryParseExact((sDate ?? "").Trim(), s_DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dt))
				return dt;
			return DateTime.MinValue;
		}
	}
}
