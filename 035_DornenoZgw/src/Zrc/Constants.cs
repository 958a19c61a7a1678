namespace Dorneno.Zgw.Zrc
{
    /// <summary>
    /// Names the ZRC mappers share: field-map keys, keys of the URI dictionary, URL segments.
    /// </summary>
    public static class Constants
    {
        public const string FieldMapStatus = "status";
        public const string UriDictZrcRootUri = "zrcRootUri";
        public const string UriDictZaaktypenUri = "zaaktypenUrl";
        public const string ZrcResponseZaken = "zaken";
        public const string ZrcResponseStatus = "statussen";
        public const string ZtcResponseStatustype = "statustypen";
    }
}
