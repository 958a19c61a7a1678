using System;
using System.Globalization;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Date and time helpers.
	/// </summary>
	public partial class DornenoDate
	{
		private static readonly string[] s_TimeFormats = { @"h\:mm", @"hh\:mm", @"h\:mm\:ss", @"hh\:mm\:ss" };

		/// <summary>
		/// True when the local time of day lies in the window [start, end) given as HH:mm (or
		/// HH:mm:ss). A window whose end is before its start runs over midnight (22:00 - 06:00).
		/// An empty or unreadable start or end means no limit.
		/// </summary>
		public static bool IsBetweenTimes(string sStartTime, string sEndTime)
		{
			TimeSpan tsStart, tsEnd;
			if (!TimeSpan.TryParseExact((sStartTime ?? "").Trim(), s_TimeFormats, CultureInfo.InvariantCulture, out tsStart)
				|| !TimeSpan.TryParseExact((sEndTime ?? "").Trim(), s_TimeFormats, CultureInfo.InvariantCulture, out tsEnd))
				return true;
			TimeSpan tsNow = DateTime.Now.TimeOfDay;
			if (tsStart <= tsEnd)
				return tsNow >= tsStart && tsNow < tsEnd;
			return tsNow >= tsStart || tsNow < tsEnd;
		}
	}
}
