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
    public class RolType
    {
        [JsonProperty("url", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        [UriStringLength(1000, 1)]
        public System.Uri Url { get; set; }
        
        [JsonProperty("zaaktype", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public System.Uri Zaaktype { get; set; }

        [JsonProperty("omschrijving", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.StringLength(100, MinimumLength = 1)]
        public string Omschrijving { get; set; }
        
        [JsonProperty("omschrijvingGeneriek", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public OmschrijvingGeneriek OmschrijvingGeneriek { get; set; }
        
        [JsonProperty("zaaktypeIdentificatie", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string ZaaktypeIdentificatie { get; set; }
        
        [JsonProperty("catalogus", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public System.Uri Catalogus { get; set; }
        
        [JsonProperty("beginGeldigheid", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        [Newtonsoft.Json.JsonConverter(typeof(DateFormatConverter))]
        public System.DateTimeOffset? BeginGeldigheid { get; set; }
        
        [JsonProperty("eindeGeldigheid", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        [Newtonsoft.Json.JsonConverter(typeof(DateFormatConverter))]
        public System.DateTimeOffset? EindeGeldigheid { get; set; }
        
        [JsonExtensionData]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties
        {
            get { return _additionalProperties; }
            set { _additionalProperties = value; }
        }
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties = new System.Collections.Generic.Dictionary<string, object>();
    }
}
