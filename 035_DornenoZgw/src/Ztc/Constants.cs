namespace Dorneno.Zgw.Ztc.Interfaces
{
    /// <summary>
    /// Names of the catalogue API (ZTC) and of the ZTC mapping data set.
    /// </summary>
    public static class Constants
    {
        public const string Informatieobjecttypen = "informatieobjecttypen";

        /// <summary>
        /// Table of App.Item.GetMappingDataSet() mapping books to information-object types.
        /// </summary>
        public const string MappingDocumentType = "documenttype";
    }
}
