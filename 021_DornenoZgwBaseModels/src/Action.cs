using System.Runtime.Serialization;

namespace Dorneno.Zgw.Base.Models
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public enum Action
    {
        [System.Runtime.Serialization.EnumMember(Value = @"create")]
        Create = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"list")]
        List = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"retrieve")]
        Retrieve = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"destroy")]
        Destroy = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"update")]
        Update = 4,

        [System.Runtime.Serialization.EnumMember(Value = @"partial_update")]
        Partial_Update = 5
    }
}
