using Newtonsoft.Json.Converters;

namespace Dorneno.Zgw.Zrc.DXO
{
    /// <summary>
    /// ZGW dates (registratiedatum, startdatum, ...) are written as "yyyy-MM-dd".
    /// </summary>
    public class ZgwDateConverter : IsoDateTimeConverter
    {
        public ZgwDateConverter()
        {
            DateTimeFormat = "yyyy-MM-dd";
        }
    }
}
