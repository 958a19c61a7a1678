using System.Runtime.Serialization;

namespace Dorneno.Zgw.Base.Models
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public enum AuditTrailBron
{
        [System.Runtime.Serialization.EnumMember(Value = @"ac")]
        Ac = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"nrc")]
        Nrc = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"zrc")]
        Zrc = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"ztc")]
        Ztc = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"drc")]
        Drc = 4,

        [System.Runtime.Serialization.EnumMember(Value = @"brc")]
        Brc = 5
    }
}
