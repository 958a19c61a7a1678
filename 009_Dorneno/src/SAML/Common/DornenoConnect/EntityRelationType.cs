namespace Dorneno.SAML.Common.DornenoConnect
{
    using System.Runtime.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="EntityRelationType", Namespace="http://schemas.datacontract.org/2004/07/Dorneno.Connect.Entities")]
    public enum EntityRelationType : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Default = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CopyTo = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Equivalent = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SubEntity = 3,
    }
}
