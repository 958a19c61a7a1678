using System.Runtime.Serialization;

namespace Dorneno.Zgw.Base.Models
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public enum OmschrijvingGeneriek
    {
        [System.Runtime.Serialization.EnumMember(Value = @"adviseur")]
        Adviseur = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"behandelaar")]
        Behandelaar = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"belanghebbende")]
        Belanghebbende = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"beslisser")]
        Beslisser = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"initiator")]
        Initiator = 4,

        [System.Runtime.Serialization.EnumMember(Value = @"klantcontacter")]
        Klantcontacter = 5,

        [System.Runtime.Serialization.EnumMember(Value = @"zaakcoordinator")]
        Zaakcoordinator = 6,

        [System.Runtime.Serialization.EnumMember(Value = @"mede_initiator")]
        MedeInitiator = 7
    }
}
