using System.Runtime.Serialization;

namespace Dorneno.Zgw.Base.Models
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public enum AuditProperty
    {
        [System.Runtime.Serialization.EnumMember(Value = @"url")]
        Url = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"uuid")]
        Uuid = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"Identificatie")]
        Identificatie = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"oud")]
        Oud = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"nieuw")]
        Nieuw = 4,

        [System.Runtime.Serialization.EnumMember(Value = @"zaak")]
        Zaak = 5,

        [System.Runtime.Serialization.EnumMember(Value = @"informatieobject")]
        InformatieObject = 6,

        [System.Runtime.Serialization.EnumMember(Value = @"besluit")]
        Besluit = 7,

        [System.Runtime.Serialization.EnumMember(Value = @"body")]
        body = 8,

        [System.Runtime.Serialization.EnumMember(Value = @"zaak_uuid")]
        Zaak_uuid = 9
    }
}
