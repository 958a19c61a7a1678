using System;
using System.Security;
using System.Web;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Dorneno.SAML.Common;

namespace Dorneno.SAML.Common
{
	internal class DornenoDate
	{
        /// <summary>
        /// Midnight counts as having no time part, so a value exactly at 00:00:00 is formatted as a
        /// date only.
        /// </summary>
        public static bool HasTimePart( DateTime dDate )
        {
            // Only a zero time has a zero ticks value.
            // All actual datetime values have at least some non-zero value for ticks.
            return (dDate.TimeOfDay.Ticks > 0L);
        }

        public static string IsoDateTime( DateTime dt )
        {
            return IsoDateTime( dt, HasTimePart( dt ) );
        }

        public static string IsoDateTime( DateTime dt, bool bUseTime )
        {
            // MinValue is treated as no date and gives an empty string.
            if( dt != DateTime.MinValue )
            {
                // See ISO 8601
                // Format: yyyy-MM-dd, optionally followed by HH:mm:ss
                string sFormat = "yyyy-MM-dd";
                if (bUseTime)
                {
                    sFormat += " HH:mm:ss";
                }
                
                // The invariant culture keeps the Gregorian year and the '-' and ':' separators
                // whatever the current culture is, for example "2024-03-05 14:07:00".
                return dt.ToString( sFormat, System.Globalization.CultureInfo.InvariantCulture );

            }

            return string.Empty;
        }
	}
}
