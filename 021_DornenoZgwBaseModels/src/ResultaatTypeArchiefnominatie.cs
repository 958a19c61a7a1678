using System.Runtime.Serialization;

namespace Dorneno.Zgw.Base.Models
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public enum ResultaatTypeArchiefnominatie
    {
        [System.Runtime.Serialization.EnumMember(Value = @"blijvend_bewaren")]
        BlijvendBewaren = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"vernietigen")]
        Vernietigen = 1
    }
}
