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
    public class StatusType
    {
        [JsonProperty("url", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        [UriStringLength(1000, 1)]
        public System.Uri Url { get; set; }
        
        [JsonProperty("omschrijving", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.StringLength(80, MinimumLength = 1)]
        public string Omschrijving { get; set; }
        
        [JsonProperty("omschrijvingGeneriek", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        [System.ComponentModel.DataAnnotations.StringLength(80)]
        public string OmschrijvingGeneriek { get; set; }
        
        [JsonProperty("statustekst", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        [System.ComponentModel.DataAnnotations.StringLength(1000)]
        public string Statustekst { get; set; }

        [JsonProperty("zaaktype", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public System.Uri Zaaktype { get; set; }
        
        [JsonProperty("volgnummer", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Range(1, 9999)]
        public int Volgnummer { get; set; }
        
        [JsonProperty("isEindstatus", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public bool IsEindstatus { get; set; }
        
        [JsonProperty("informeren", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public bool Informeren { get; set; }
        
        [JsonProperty("doorlooptijd", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string Doorlooptijd { get; set; }
        
        [JsonProperty("toelichting", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        [System.ComponentModel.DataAnnotations.StringLength(1000)]
        public string Toelichting { get; set; }
        
        [JsonProperty("checklistitemStatustype", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.List<CheckListItem> ChecklistitemStatustype { get; set; }

        [JsonProperty("eigenschappen", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.List<System.Uri> Eigenschappen { get; set; }
        
        [JsonProperty("beginGeldigheid", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        [Newtonsoft.Json.JsonConverter(typeof(DateFormatConverter))]
        public System.DateTimeOffset? BeginGeldigheid { get; set; }
        
        [JsonProperty("eindeGeldigheid", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        [Newtonsoft.Json.JsonConverter(typeof(DateFormatConverter))]
        public System.DateTimeOffset? EindeGeldigheid { get; set; }
        
        [JsonProperty("zaaktypeIdentificatie", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string ZaaktypeIdentificatie { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.1.0.0 (NJsonSchema v11.0.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class CheckListItem
    {
        [JsonProperty("itemnaam", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        [System.ComponentModel.DataAnnotations.StringLength(30)]
        public string Itemnaam { get; set; }

        [JsonProperty("toelichting", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        [System.ComponentModel.DataAnnotations.StringLength(1000)]
        public string Toelichting { get; set; }
        
        [JsonProperty("vraagstelling", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        [System.ComponentModel.DataAnnotations.StringLength(255)]
        public string Vraagstelling { get; set; }

        [JsonProperty("verplicht", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public bool Verplicht { get; set; }
    }
}
