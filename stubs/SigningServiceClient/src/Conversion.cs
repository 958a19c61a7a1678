// Stand-in for the signing service's client library (see ABOUT.md): item key and Guid converted both ways.
using System;

namespace SigningService.Client
{
	/// <summary>
	/// Item keys (32 hexadecimal characters) travel to the service as Guids.
	/// </summary>
	public static class Conversion
	{
		/// <summary>
		/// The Guid of a key or id; Guid.Empty when it is none.
		/// </summary>
		public static Guid ToGuid(string sValue)
		{
			Guid g;
			return Guid.TryParse((sValue ?? "").Trim(), out g) ? g : Guid.Empty;
		}

		/// <summary>
		/// The item key of a Guid (upper case, no dashes); null for Guid.Empty.
		/// </summary>
		public static string ToItemKey(Guid g)
		{
			return g.Equals(Guid.Empty) ? null : g.ToString("N").ToUpperInvariant();
		}
	}
}
