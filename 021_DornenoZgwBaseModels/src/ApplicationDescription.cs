using System.Runtime.Serialization;

namespace Dorneno.Zgw.Base.Models
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public enum ApplicationDescription
    {
        [System.Runtime.Serialization.EnumMember(Value = @"Autorisaties API")]
        Autorisatiecomponent = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"Notificaties API")]
        Notificatierouteringcomponent = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"Zaken API")]
        Zaakregistratiecomponent = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"Catalogi API")]
        Zaaktypecatalogus = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"Documenten API")]
        Documentregistratiecomponent = 4,

        [System.Runtime.Serialization.EnumMember(Value = @"Besluiten API")]
        Besluitregistratiecomponen = 5
    }
}
