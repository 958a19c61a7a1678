using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dorneno.Zgw.Base.Models
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.2.1.0 (Newtonsoft.Json v12.0.0.0)")]
    public class ResultaatType
    {
        [JsonProperty("url", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        [UriStringLength(1000, 1)]
        public System.Uri Url { get; set; }
        
        [JsonProperty("zaaktype", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public System.Uri Zaaktype { get; set; }

        [JsonProperty("omschrijving", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.StringLength(20, MinimumLength = 1)]
        public string Omschrijving { get; set; }
        
        [JsonProperty("resultaattypeomschrijving", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        [UriStringLength(1000, 1)]
        public System.Uri Resultaattypeomschrijving { get; set; }
        
        [JsonProperty("omschrijvingGeneriek", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        [System.ComponentModel.DataAnnotations.StringLength(2147483647, MinimumLength = 1)]
        public string OmschrijvingGeneriek { get; set; }

        [JsonProperty("selectielijstklasse", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        [UriStringLength(1000, 1)]
        public System.Uri Selectielijstklasse { get; set; }
        
        [JsonProperty("toelichting", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Toelichting { get; set; }
        
        [JsonProperty("archiefnominatie", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ResultaatTypeArchiefnominatie Archiefnominatie { get; set; }
        
        [JsonProperty("archiefactietermijn", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string Archiefactietermijn { get; set; }
        
        [JsonProperty("zaaktypeIdentificatie", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string ZaaktypeIdentificatie { get; set; }
        
        [JsonProperty("catalogus", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public System.Uri Catalogus { get; set; }
        
        [JsonProperty("beginGeldigheid", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        [Newtonsoft.Json.JsonConverter(typeof(DateFormatConverter))]
        public System.DateTimeOffset? BeginGeldigheid { get; set; }
        
        [JsonProperty("eindeGeldigheid", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        [Newtonsoft.Json.JsonConverter(typeof(DateFormatConverter))]
        public System.DateTimeOffset? EindeGeldigheid { get; set; }

        [JsonProperty("besluittypen", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.List<System.Uri> Besluittypen { get; set; }

        [JsonProperty("informatieobjecttypen", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.List<System.Uri> Informatieobjecttypen { get; set; }
        
        [JsonProperty("besluittypeOmschrijving", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        public System.Collections.Generic.List<string> BesluittypeOmschrijving { get; set; } = new System.Collections.Generic.List<string>();
        
        [JsonProperty("informatieobjecttypeOmschrijving", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        public System.Collections.Generic.List<string> InformatieobjecttypeOmschrijving { get; set; } = new System.Collections.Generic.List<string>();
    }

    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class UriStringLengthAttribute : ValidationAttribute
    {
        private readonly int _maximumLength;
        private readonly int _minimumLength;

        public UriStringLengthAttribute(int maximumLength, int minimumLength)
        {
            _maximumLength = maximumLength;
            _minimumLength = minimumLength;
        }

        public override bool IsValid(object value)
        {
            if (value == null) return true;
            var text = value is System.Uri uri ? uri.OriginalString : value.ToString();
            return text.Length >= _minimumLength && text.Length <= _maximumLength;
        }
    }
}
