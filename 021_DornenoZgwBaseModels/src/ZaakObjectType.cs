using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dorneno.Zgw.Base.Models
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.1.0.0 (NJsonSchema v11.0.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class ZaakObjectType
    {
        [JsonProperty("url", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        [UriStringLength(1000, 1)]
        public System.Uri Url { get; set; }

        [JsonProperty("anderObjecttype", Required = Required.Always)]
        public bool AnderObjecttype { get; set; }

        [JsonProperty("beginGeldigheid", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        [Newtonsoft.Json.JsonConverter(typeof(DateFormatConverter))]
        public System.DateTimeOffset BeginGeldigheid { get; set; }

        [JsonProperty("objecttype", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        [UriStringLength(200, 0)]
        public System.Uri Objecttype { get; set; }

        [JsonProperty("relatieOmschrijving", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        [System.ComponentModel.DataAnnotations.StringLength(80)]
        public string RelatieOmschrijving { get; set; }

        [JsonProperty("resultaattypen", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        public System.Collections.Generic.List<System.Uri> Resultaattypen { get; set; } = new System.Collections.Generic.List<System.Uri>();
        
        [JsonProperty("statustypen", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        public System.Collections.Generic.List<System.Uri> Statustypen { get; set; } = new System.Collections.Generic.List<System.Uri>();
        
        [JsonProperty("zaaktype", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public System.Uri Zaaktype { get; set; }

        [JsonProperty("zaaktypeIdentificatie", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string ZaaktypeIdentificatie { get; set; }

        [JsonProperty("catalogus", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public System.Uri Catalogus { get; set; }

        private System.Collections.Generic.IDictionary<string, object> _additionalProperties;

        [JsonExtensionData]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties
        {
            get { return _additionalProperties ?? (_additionalProperties = new System.Collections.Generic.Dictionary<string, object>()); }
            set { _additionalProperties = value; }
        }
    }
}
