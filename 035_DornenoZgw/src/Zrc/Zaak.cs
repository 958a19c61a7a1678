/*
 * Describes a ZRC case and its nested parts as Newtonsoft.Json types, so one object graph serves
 * both as the request body sent to the case API and as the shape an answer can be read into. The
 * attributes fix the JSON names, ZgwDateConverter narrows the date fields to yyyy-MM-dd, and
 * StringEnumConverter writes the enums as text. The nested classes (ZaakKenmerk, RelevanteZaak,
 * ZaakVerlenging, ZaakOpschorting, ZaakProcessobject) map JSON sub-objects one to one, while links
 * to other ZGW resources are held as Uri or string.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Dorneno.Zgw.Zrc.DXO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Dorneno.Zgw.Zrc.Interfaces
{
    /// <summary>
    /// A case (zaak) of the ZGW case-registration API (ZRC), as the JSON body of a request.
    /// </summary>
    public class Zaak
    {
        /// <summary>
        /// Only Url carries NullValueHandling.Ignore, so an unset Url is left out of the written
        /// body, while every other property keeps whatever null handling the serializer itself
        /// uses.
        /// </summary>
        [JsonProperty("url", NullValueHandling = NullValueHandling.Ignore)] public string Url { get; set; }
        [JsonProperty("uuid")] public Guid Uuid { get; set; }
        [JsonProperty("identificatie")] public string Identificatie { get; set; }
        [JsonProperty("bronorganisatie")] public string Bronorganisatie { get; set; }
        [JsonProperty("omschrijving")] public string Omschrijving { get; set; }
        [JsonProperty("toelichting")] public string Toelichting { get; set; }
        [JsonProperty("zaaktype")] public string Zaaktype { get; set; }
        /// <summary>
        /// ZgwDateConverter writes these values as yyyy-MM-dd, so the time of day and the offset of
        /// a DateTimeOffset do not reach the JSON, and only the calendar day is sent.
        /// </summary>
        [JsonProperty("registratiedatum"), JsonConverter(typeof(ZgwDateConverter))] public DateTimeOffset? Registratiedatum { get; set; }
        [JsonProperty("verantwoordelijkeOrganisatie")] public string VerantwoordelijkeOrganisatie { get; set; }
        [JsonProperty("startdatum"), JsonConverter(typeof(ZgwDateConverter))] public DateTimeOffset? Startdatum { get; set; }
        [JsonProperty("einddatum"), JsonConverter(typeof(ZgwDateConverter))] public DateTime? Einddatum { get; set; }
        [JsonProperty("einddatumGepland"), JsonConverter(typeof(ZgwDateConverter))] public DateTime? EinddatumGepland { get; set; }
        [JsonProperty("uiterlijkeEinddatumAfdoening"), JsonConverter(typeof(ZgwDateConverter))] public DateTime? UiterlijkeEinddatumAfdoening { get; set; }
        [JsonProperty("publicatiedatum"), JsonConverter(typeof(ZgwDateConverter))] public DateTimeOffset? Publicatiedatum { get; set; }
        [JsonProperty("communicatiekanaal")] public Uri Communicatiekanaal { get; set; }
        [JsonProperty("productenOfDiensten")] public List<Uri> ProductenOfDiensten { get; set; }
        /// <summary>
        /// StringEnumConverter writes the member name, or the EnumMember value where one is set;
        /// because the property is nullable, an unset value stays null instead of becoming the
        /// enum's first member.
        /// </summary>
        [JsonProperty("vertrouwelijkheidaanduiding"), JsonConverter(typeof(StringEnumConverter))] public ZaakVertrouwelijkheidaanduiding? Vertrouwelijkheidaanduiding { get; set; }
        [JsonProperty("betalingsindicatie"), JsonConverter(typeof(StringEnumConverter))] public ZaakBetalingsindicatie? Betalingsindicatie { get; set; }
        [JsonProperty("betalingsindicatieWeergave")] public string BetalingsindicatieWeergave { get; set; }
        /// <summary>
        /// LaatsteBetaaldatum has no ZgwDateConverter, so unlike the date fields above it keeps its
        /// time and offset in the JSON.
        /// </summary>
        [JsonProperty("laatsteBetaaldatum")] public DateTimeOffset? LaatsteBetaaldatum { get; set; }
        /// <summary>
        /// Held as a JObject, the geometry passes through as raw JSON with no type of its own, so
        /// its content is neither checked nor converted here.
        /// </summary>
        [JsonProperty("zaakgeometrie")] public JObject Zaakgeometrie { get; set; }
        [JsonProperty("verlenging")] public ZaakVerlenging Verlenging { get; set; }
        [JsonProperty("opschorting")] public ZaakOpschorting Opschorting { get; set; }
        [JsonProperty("hoofdzaak")] public Uri Hoofdzaak { get; set; }
        [JsonProperty("deelzaken")] public List<Uri> Deelzaken { get; set; }
        [JsonProperty("relevanteAndereZaken")] public List<RelevanteZaak> RelevanteAndereZaken { get; set; }
        [JsonProperty("eigenschappen")] public List<Uri> Eigenschappen { get; set; }
        [JsonProperty("rollen")] public List<Uri> Rollen { get; set; }
        [JsonProperty("status")] public Uri Status { get; set; }
        [JsonProperty("zaakinformatieobjecten")] public List<Uri> Zaakinformatieobjecten { get; set; }
        [JsonProperty("zaakobjecten")] public List<Uri> Zaakobjecten { get; set; }
        [JsonProperty("kenmerken")] public List<ZaakKenmerk> Kenmerken { get; set; }
        [JsonProperty("archiefnominatie"), JsonConverter(typeof(StringEnumConverter))] public ZaakArchiefnominatie? Archiefnominatie { get; set; }
        [JsonProperty("archiefstatus"), JsonConverter(typeof(StringEnumConverter))] public ZaakArchiefstatus? Archiefstatus { get; set; }
        [JsonProperty("archiefactiedatum"), JsonConverter(typeof(ZgwDateConverter))] public DateTime? Archiefactiedatum { get; set; }
        [JsonProperty("resultaat")] public Uri Resultaat { get; set; }
        [JsonProperty("opdrachtgevendeOrganisatie")] public string OpdrachtgevendeOrganisatie { get; set; }
        [JsonProperty("processobjectaard")] public string Processobjectaard { get; set; }
        [JsonProperty("startdatumBewaartermijn"), JsonConverter(typeof(ZgwDateConverter))] public DateTimeOffset? StartdatumBewaartermijn { get; set; }
        [JsonProperty("processobject")] public ZaakProcessobject Processobject { get; set; }
    }

    /// <summary>
    /// A case as the API answers it.
    /// </summary>
    public class ZaakResponse : Zaak
    {
    }

    /// <summary>
    /// A case as the API answers it with its parts expanded.
    /// </summary>
    public class ZaakExpanded : ZaakResponse
    {
    }

    public class ZaakKenmerk
    {
        [JsonProperty("kenmerk")] public string Kenmerk { get; set; }
        [JsonProperty("bron")] public string Bron { get; set; }
    }

    public class RelevanteZaak
    {
        [JsonProperty("url")] public Uri Url { get; set; }
        /// <summary>
        /// AardRelatie is not nullable, so a RelevanteZaak built without setting it holds and
        /// writes vervolg, the first member.
        /// </summary>
        [JsonProperty("aardRelatie"), JsonConverter(typeof(StringEnumConverter))] public RelevanteZaakAardRelatie AardRelatie { get; set; }
    }

    public class ZaakVerlenging
    {
        [JsonProperty("reden")] public string Reden { get; set; }
        [JsonProperty("duur")] public string Duur { get; set; }
    }

    public class ZaakOpschorting
    {
        /// <summary>
        /// Indicatie is a plain bool, so an opschorting object that lacks it reads as false and is
        /// always written with a value.
        /// </summary>
        [JsonProperty("indicatie")] public bool Indicatie { get; set; }
        [JsonProperty("reden")] public string Reden { get; set; }
    }

    public class ZaakProcessobject
    {
        [JsonProperty("datumkenmerk")] public string Datumkenmerk { get; set; }
        [JsonProperty("identificatie")] public string Identificatie { get; set; }
        [JsonProperty("objecttype")] public string Objecttype { get; set; }
        [JsonProperty("registratie")] public string Registratie { get; set; }
    }

    /// <summary>
    /// These members carry no EnumMember, so their C# names, underscores included, are the JSON
    /// text; blijvend_bewaren, for example, is written exactly like that.
    /// </summary>
    public enum ZaakArchiefnominatie
    {
        vernietigen,
        blijvend_bewaren
    }

    public enum ZaakVertrouwelijkheidaanduiding
    {
        openbaar,
        beperkt_openbaar,
        intern,
        zaakvertrouwelijk,
        vertrouwelijk,
        confidentieel,
        geheim,
        zeer_geheim
    }

    public enum ZaakArchiefstatus
    {
        /// <summary>
        /// EnumMember sets the JSON text, so Nog_te_archiveren is written and read as
        /// nog_te_archiveren. MappersCommon.ToColumnValue stores an enum by ToString, so a text
        /// column gets Nog_te_archiveren with its capital letter instead.
        /// </summary>
        [EnumMember(Value = "nog_te_archiveren")] Nog_te_archiveren,
        [EnumMember(Value = "gearchiveerd")] Gearchiveerd,
        [EnumMember(Value = "gearchiveerd_procestermijn_onbekend")] Gearchiveerd_procestermijn_onbekend,
        [EnumMember(Value = "overgedragen")] Overgedragen
    }

    public enum ZaakBetalingsindicatie
    {
        /// <summary>
        /// Same pattern as ZaakArchiefstatus: the EnumMember value is the JSON text, so Nvt travels
        /// as nvt and Nog_niet as nog_niet.
        /// </summary>
        [EnumMember(Value = "nvt")] Nvt,
        [EnumMember(Value = "nog_niet")] Nog_niet,
        [EnumMember(Value = "gedeeltelijk")] Gedeeltelijk,
        [EnumMember(Value = "geheel")] Geheel
    }

    public enum RelevanteZaakAardRelatie
    {
        vervolg,
        onderwerp,
        bijdrage,
        container,
        subzaak,
        hoofdzaak
    }
}
