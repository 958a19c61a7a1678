/*
 * Holds a case type as a plain data object whose properties map to JSON keys through Newtonsoft
 * attributes, with no required or null-handling settings.
 */
using System;

namespace Dorneno.Zgw.Base.Models
{
    public class ZaakType
    {
        [Newtonsoft.Json.JsonProperty("url")]
        public System.Uri Url { get; set; }

        [Newtonsoft.Json.JsonProperty("identificatie")]
        public string Identificatie { get; set; }

        [Newtonsoft.Json.JsonProperty("omschrijving")]
        public string Omschrijving { get; set; }

        [Newtonsoft.Json.JsonProperty("omschrijvingGeneriek")]
        public string OmschrijvingGeneriek { get; set; }    

        /// <summary>
        /// A non-nullable bool, so when the "concept" key is absent on deserialization it stays
        /// false.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("concept")]
        public bool Concept { get; set; }

        /// <summary>
        /// StringEnumConverter reads and writes this enum as text rather than as its numeric value.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("vertrouwelijkheidaanduiding")]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Vertrouwelijkheidaanduiding Vertrouwelijkheidaanduiding { get; set; }
    }
}
