/*
 * Declares the JSON data contracts exchanged with the BAG web service, plus the exception type
 * that carries an HTTP error. Newtonsoft.Json attributes map each property to a camelCase key and
 * decide whether that key must be present and non-null while deserializing. The DataAnnotations
 * attributes take effect only when a validator runs; Newtonsoft ignores them. Client receives
 * these types from its _Client field and caches most of them through ClientCache. Five of Client's
 * seven service methods catch ApiException and turn status 404 into a null result;
 * FindBAGObjectsAsync and FindUpdatedAsync let it propagate.
 */
namespace BAG.Client
{
#pragma warning disable 1591

    using System = global::System;

    /// <summary>
    /// NotSet = 0 is what an unset field of this type holds. The EnumMember texts equal the member
    /// names, so a StringEnumConverter writes and reads the name.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public enum AddresseerbaarObjectType
    {
        [global::System.Runtime.Serialization.EnumMember(Value = "NotSet")]
        NotSet = 0,
        [global::System.Runtime.Serialization.EnumMember(Value = "Ligplaats")]
        Ligplaats = 1,
        [global::System.Runtime.Serialization.EnumMember(Value = "Standplaats")]
        Standplaats = 2,
        [global::System.Runtime.Serialization.EnumMember(Value = "Verblijfsobject")]
        Verblijfsobject = 3,
    }

    /// <summary>
    /// Deserialization throws a JsonSerializationException when any Required.Always key is missing
    /// or null. Keys marked DisallowNull may be absent; the property then keeps its default.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class Pand
    {
        /// <summary>
        /// The property is an int and the key is Required.Always, so a payload without a
        /// construction year fails to deserialize rather than yielding 0.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("originalConstructionYear", Required = Newtonsoft.Json.Required.Always)]
        public int OriginalConstructionYear { get; set; }

        /// <summary>
        /// When the key is absent, Location stays null. NullValueHandling.Ignore leaves a null
        /// Location out of serialized JSON instead of writing null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("location", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public BAGPoint Location { get; set; }

        [Newtonsoft.Json.JsonProperty("outline", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public BAGPolygon Outline { get; set; }

        [Newtonsoft.Json.JsonProperty("polygons", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public BAGPolygons Polygons { get; set; }

        /// <summary>
        /// An absent id leaves Id at 0. Range(1, double.MaxValue) makes a DataAnnotations validator
        /// reject 0 and negative ids, but deserialization itself accepts them.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("id", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [System.ComponentModel.DataAnnotations.Range(1, double.MaxValue)]
        public long Id { get; set; }

        /// <summary>
        /// The key must appear in the JSON. The property is a non-nullable DateTimeOffset, so a
        /// present value is always set.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("registrationTime", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public System.DateTimeOffset RegistrationTime { get; set; }

        /// <summary>
        /// This is nullable with Required.Default, so the key may be missing or null; either way
        /// the property stays null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("registrationTimeLV", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Nullable<System.DateTimeOffset> RegistrationTimeLV { get; set; }

        /// <summary>
        /// This is a value type marked DisallowNull, so a missing key leaves
        /// default(DateTimeOffset) rather than null. Callers cannot tell "absent" apart from that
        /// default.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("lastUpdated", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.DateTimeOffset LastUpdated { get; set; }

        [Newtonsoft.Json.JsonProperty("documentDate", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public System.DateTimeOffset DocumentDate { get; set; }

        /// <summary>
        /// StringLength(40) is only checked by a validator. A longer document number still
        /// deserializes; the key itself is mandatory.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("documentNumber", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        [System.ComponentModel.DataAnnotations.StringLength(40)]
        public string DocumentNumber { get; set; }

        [Newtonsoft.Json.JsonProperty("noted", Required = Newtonsoft.Json.Required.Always)]
        public bool Noted { get; set; }

        /// <summary>
        /// When the key is absent the flag reads false.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("underInvestigation", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool UnderInvestigation { get; set; }

        /// <summary>
        /// StringEnumConverter writes the status as its EnumMember text, for example
        /// "PandInGebruik", and parses that text back. A string that matches no member makes
        /// deserialization throw.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("status", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ObjectStatus Status { get; set; }

        [Newtonsoft.Json.JsonProperty("validityStartDate", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public System.DateTimeOffset ValidityStartDate { get; set; }

        /// <summary>
        /// Stays null when the key is missing or null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("validityEndDate", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Nullable<System.DateTimeOffset> ValidityEndDate { get; set; }

    }

    /// <summary>
    /// Both parts are optional and stay null when the key is absent. Client.GetGeoObjectByIdAsync
    /// caches this whole response under its id.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class GeoObjectResponse
    {
        [Newtonsoft.Json.JsonProperty("adresseerbaarObject", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public AdresseerbaarObject AdresseerbaarObject { get; set; }

        [Newtonsoft.Json.JsonProperty("pand", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Pand Pand { get; set; }

    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public enum BAGObjectQueryResult
    {
        [global::System.Runtime.Serialization.EnumMember(Value = "OK")]
        OK = 0,
        [global::System.Runtime.Serialization.EnumMember(Value = "NotFound")]
        NotFound = 1,
        [global::System.Runtime.Serialization.EnumMember(Value = "InvalidPostalCode")]
        InvalidPostalCode = 2,
        [global::System.Runtime.Serialization.EnumMember(Value = "InvalidLocation")]
        InvalidLocation = 3,
        [global::System.Runtime.Serialization.EnumMember(Value = "InvalidHouseNumber")]
        InvalidHouseNumber = 4,
        [global::System.Runtime.Serialization.EnumMember(Value = "CityStreetAndHouseNumberMustBeProvided")]
        CityStreetAndHouseNumberMustBeProvided = 5,
        [global::System.Runtime.Serialization.EnumMember(Value = "InternalError")]
        InternalError = 6,
    }

    /// <summary>
    /// Client.PostcodeAsync caches this per postal code and house number. On a 404 it caches a null
    /// result, which ClientCache.Set stores as string.Empty. The next lookup with the same
    /// arguments then returns true with result null, so no new request is made until the entry
    /// expires.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class PostcodeResult
    {
        [Newtonsoft.Json.JsonProperty("street", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Street { get; set; }

        [Newtonsoft.Json.JsonProperty("city", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string City { get; set; }

    }

    /// <summary>
    /// Client.FindUpdatedAsync sends a sequence of these to ask which objects changed after
    /// UpdatedSince.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class BAGSyncQuery
    {
        [Newtonsoft.Json.JsonProperty("id", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public long Id { get; set; }

        /// <summary>
        /// UpdatedSince is a value type and is never null, so NullValueHandling.Ignore never omits
        /// it. An unset value is serialized as default(DateTimeOffset).
        /// </summary>
        [Newtonsoft.Json.JsonProperty("updatedSince", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.DateTimeOffset UpdatedSince { get; set; }

    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public enum ObjectStatus
    {
        [global::System.Runtime.Serialization.EnumMember(Value = "NotSet")]
        NotSet = 0,
        [global::System.Runtime.Serialization.EnumMember(Value = "NaamgevingUitgegeven")]
        NaamgevingUitgegeven = 1,
        [global::System.Runtime.Serialization.EnumMember(Value = "NaamgevingIngetrokken")]
        NaamgevingIngetrokken = 2,
        [global::System.Runtime.Serialization.EnumMember(Value = "BouwvergunningVerleend")]
        BouwvergunningVerleend = 3,
        [global::System.Runtime.Serialization.EnumMember(Value = "NietGerealiseerdPand")]
        NietGerealiseerdPand = 4,
        [global::System.Runtime.Serialization.EnumMember(Value = "BouwGestart")]
        BouwGestart = 5,
        [global::System.Runtime.Serialization.EnumMember(Value = "PandInGebruik_NietIngemeten")]
        PandInGebruik_NietIngemeten = 6,
        [global::System.Runtime.Serialization.EnumMember(Value = "PandInGebruik")]
        PandInGebruik = 7,
        [global::System.Runtime.Serialization.EnumMember(Value = "VerbouwingPand")]
        VerbouwingPand = 8,
        [global::System.Runtime.Serialization.EnumMember(Value = "SloopvergunningVerleend")]
        SloopvergunningVerleend = 9,
        [global::System.Runtime.Serialization.EnumMember(Value = "PandGesloopt")]
        PandGesloopt = 10,
        [global::System.Runtime.Serialization.EnumMember(Value = "PandBuitenGebruik")]
        PandBuitenGebruik = 11,
        [global::System.Runtime.Serialization.EnumMember(Value = "PandTenOnrechteOpgevoerd")]
        PandTenOnrechteOpgevoerd = 12,
        [global::System.Runtime.Serialization.EnumMember(Value = "PlaatsAangewezen")]
        PlaatsAangewezen = 13,
        [global::System.Runtime.Serialization.EnumMember(Value = "PlaatsIngetrokken")]
        PlaatsIngetrokken = 14,
        [global::System.Runtime.Serialization.EnumMember(Value = "VerblijfsobjectGevormd")]
        VerblijfsobjectGevormd = 15,
        [global::System.Runtime.Serialization.EnumMember(Value = "NietGerealiseerdVerblijfsobject")]
        NietGerealiseerdVerblijfsobject = 16,
        [global::System.Runtime.Serialization.EnumMember(Value = "VerblijfsobjectInGebruik_NietIngemeten")]
        VerblijfsobjectInGebruik_NietIngemeten = 17,
        [global::System.Runtime.Serialization.EnumMember(Value = "VerblijfsobjectInGebruik")]
        VerblijfsobjectInGebruik = 18,
        [global::System.Runtime.Serialization.EnumMember(Value = "VerbouwingVerblijfsobject")]
        VerbouwingVerblijfsobject = 19,
        [global::System.Runtime.Serialization.EnumMember(Value = "VerblijfsobjectIngetrokken")]
        VerblijfsobjectIngetrokken = 20,
        [global::System.Runtime.Serialization.EnumMember(Value = "VerblijfsobjectBuitenGebruik")]
        VerblijfsobjectBuitenGebruik = 21,
        [global::System.Runtime.Serialization.EnumMember(Value = "VerblijfsobjectTenOnrechteOpgevoerd")]
        VerblijfsobjectTenOnrechteOpgevoerd = 22,
        [global::System.Runtime.Serialization.EnumMember(Value = "WoonplaatsAangewezen")]
        WoonplaatsAangewezen = 23,
        [global::System.Runtime.Serialization.EnumMember(Value = "WoonplaatsIngetrokken")]
        WoonplaatsIngetrokken = 24,
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class BAGObjectNotUpdated
    {
        [Newtonsoft.Json.JsonProperty("id", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public long Id { get; set; }

        [Newtonsoft.Json.JsonProperty("lastUpdated", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.DateTimeOffset LastUpdated { get; set; }

    }

    /// <summary>
    /// Each collection is null when its key is absent, so callers must null-check all three.
    /// Client.FindUpdatedAsync returns this without caching it.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class BAGSyncQueryResult
    {
        [Newtonsoft.Json.JsonProperty("notFound", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<long> NotFound { get; set; }

        [Newtonsoft.Json.JsonProperty("notUpdated", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<BAGObjectNotUpdated> NotUpdated { get; set; }

        [Newtonsoft.Json.JsonProperty("updated", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<AdresseerbaarObject> Updated { get; set; }

    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public enum OpenbareRuimteType
    {
        [global::System.Runtime.Serialization.EnumMember(Value = "NotSet")]
        NotSet = 0,
        [global::System.Runtime.Serialization.EnumMember(Value = "Weg")]
        Weg = 1,
        [global::System.Runtime.Serialization.EnumMember(Value = "Water")]
        Water = 2,
        [global::System.Runtime.Serialization.EnumMember(Value = "Spoorbaan")]
        Spoorbaan = 3,
        [global::System.Runtime.Serialization.EnumMember(Value = "Terrein")]
        Terrein = 4,
        [global::System.Runtime.Serialization.EnumMember(Value = "Kunstwerk")]
        Kunstwerk = 5,
        [global::System.Runtime.Serialization.EnumMember(Value = "LandschappelijkGebied")]
        LandschappelijkGebied = 6,
        [global::System.Runtime.Serialization.EnumMember(Value = "AdministratiefGebied")]
        AdministratiefGebied = 7,
    }

    /// <summary>
    /// Client.SetMockResponse also builds this type directly, with a null response and null
    /// headers, to simulate an HTTP error on the next call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NSwag", "13.9.4.0 (NJsonSchema v10.3.1.0 (Newtonsoft.Json v11.0.0.0))")]
    public class ApiException : System.Exception
    {
        /// <summary>
        /// Client's service methods compare this to 404 to decide between returning null and
        /// rethrowing.
        /// </summary>
        public int StatusCode { get; private set; }

        /// <summary>
        /// Keeps the full response body, even when the exception message holds only a truncated
        /// copy.
        /// </summary>
        public string Response { get; private set; }

        public global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IEnumerable<string>> Headers { get; private set; }

        /// <summary>
        /// The message is the given text, then the status, then at most the first 512 characters of
        /// the response, or "(null)" when there is none. For example, a 1000-character body puts
        /// characters 0 to 511 into Message, while Response keeps all 1000. The length check avoids
        /// calling Substring past the end of a shorter body.
        /// </summary>
        public ApiException(string message, int statusCode, string response, global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IEnumerable<string>> headers, System.Exception innerException)
            : base(message + "\n\nStatus: " + statusCode + "\nResponse: \n" + ((response == null) ? "(null)" : response.Substring(0, response.Length >= 512 ? 512 : response.Length)), innerException)
        {
            StatusCode = statusCode;
            Response = response;
            Headers = headers;
        }

        /// <summary>
        /// Prefixes the untruncated Response to the base text, which holds the type name, the
        /// message and the stack trace. A logged exception therefore shows the whole body twice in
        /// part.
        /// </summary>
        public override string ToString()
        {
            return string.Format("HTTP Response: \n\n{0}\n\n{1}", Response, base.ToString());
        }
    }

    /// <summary>
    /// Adds a typed Result decoded from the error body. This class derives from ApiException, so
    /// Client's catch (ApiException) blocks also catch it and apply the same 404 check.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NSwag", "13.9.4.0 (NJsonSchema v10.3.1.0 (Newtonsoft.Json v11.0.0.0))")]
    public class ApiException<TResult> : ApiException
    {
        /// <summary>
        /// Only set through the constructor; no other code path assigns it.
        /// </summary>
        public TResult Result { get; private set; }

        public ApiException(string message, int statusCode, string response, global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IEnumerable<string>> headers, TResult result, System.Exception innerException)
            : base(message, statusCode, response, headers, innerException)
        {
            Result = result;
        }
    }
}
#pragma warning restore 1591
