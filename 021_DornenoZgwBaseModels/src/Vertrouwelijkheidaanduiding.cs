using System.Runtime.Serialization;

namespace Dorneno.Zgw.Base.Models
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public enum Vertrouwelijkheidaanduiding
    {
        [System.Runtime.Serialization.EnumMember(Value = @"openbaar")]
        Openbaar = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"beperkt_openbaar")]
        BeperktOpenbaar = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"intern")]
        Intern = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"zaakvertrouwelijk")]
        Zaakvertrouwelijk = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"vertrouwelijk")]
        Vertrouwelijk = 4,

        [System.Runtime.Serialization.EnumMember(Value = @"confidentieel")]
        Confidentieel = 5,

        [System.Runtime.Serialization.EnumMember(Value = @"geheim")]
        Geheim = 6,

        [System.Runtime.Serialization.EnumMember(Value = @"zeer_geheim")]
        ZeerGeheim = 7
    }
}
