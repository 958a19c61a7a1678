using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Dorneno.Zgw.Zrc.Interfaces
{
    /// <summary>
    /// The status of a case (ZRC statussen).
    /// </summary>
    public class Status
    {
        [JsonProperty("url")] public Uri Url { get; set; }
        [JsonProperty("uuid")] public Guid Uuid { get; set; }
        [JsonProperty("zaak")] public string Zaak { get; set; }
        [JsonProperty("statustype")] public string Statustype { get; set; }
        [JsonProperty("datumStatusGezet")] public DateTimeOffset DatumStatusGezet { get; set; }
        [JsonProperty("indicatieLaatstGezetteStatus")] public bool IndicatieLaatstGezetteStatus { get; set; }
        [JsonProperty("zaakinformatieobjecten")] public List<Uri> Zaakinformatieobjecten { get; set; } = new List<Uri>();
    }

    public class StatusExpanded : Status
    {
    }

    /// <summary>
    /// A page of statuses (GET statussen).
    /// </summary>
    public class StatusListAsyncResponse
    {
        [JsonProperty("count")] public int Count { get; set; }
        [JsonProperty("results")] public List<Status> Results { get; set; }
    }

    /// <summary>
    /// An object that a case is about (ZRC zaakobjecten).
    /// </summary>
    public class ZaakObject
    {
        [JsonProperty("url")] public Uri Url { get; set; }
        [JsonProperty("uuid")] public Guid Uuid { get; set; }
        [JsonProperty("object")] public Uri Object { get; set; }
    }

    /// <summary>
    /// A property of a case (ZRC zaakeigenschappen).
    /// </summary>
    public class ZaakEigenschap
    {
        [JsonProperty("url")] public Uri Url { get; set; }
        [JsonProperty("uuid")] public Guid Uuid { get; set; }
        [JsonProperty("zaak")] public Uri Zaak { get; set; }
        [JsonProperty("eigenschap")] public string Eigenschap { get; set; }
        [JsonProperty("naam")] public string Naam { get; set; }
        [JsonProperty("waarde")] public string Waarde { get; set; }
    }

    /// <summary>
    /// A decision of a case (ZRC zaakbesluiten).
    /// </summary>
    public class ZaakBesluit
    {
        [JsonProperty("url")] public Uri Url { get; set; }
        [JsonProperty("uuid")] public Guid Uuid { get; set; }
        [JsonProperty("besluit")] public Uri Besluit { get; set; }
    }
}
