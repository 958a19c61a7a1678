using System.Runtime.Serialization;

namespace Dorneno.Zgw.Base.Models
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public enum ActionDescription
    {
        [System.Runtime.Serialization.EnumMember(Value = @"Object aangemaakt")]
        Object_Created = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"Lijst van objecten opgehaald")]
        List_Retrieved = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"Object opgehaald")]
        Object_Retrieved = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"Object verwijderd")]
        Object_Destroyed = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"Object bijgewerkt")]
        Object_Updated = 4,

        [System.Runtime.Serialization.EnumMember(Value = @"Object deels bijgewerkt")]
        Object_Partially_Updated = 5
    }
}
