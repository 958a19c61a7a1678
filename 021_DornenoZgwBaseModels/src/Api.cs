using System.Runtime.Serialization;

namespace Dorneno.Zgw.Base.Models
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public enum Api
    {
        [System.Runtime.Serialization.EnumMember(Value = @"ACAPI")]
        AcApi = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"NRCAPI")]
        NrcApi = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"ZRCAPI")]
        ZrcApi = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"ZTCAPI")]
        ZtcApi = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"DRCAPI")]
        DrcApi = 4,

        [System.Runtime.Serialization.EnumMember(Value = @"BRCAPI")]
        BrcApi = 5
    }
}
