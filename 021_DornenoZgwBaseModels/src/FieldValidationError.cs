using Newtonsoft.Json;

namespace Dorneno.Zgw.Base.Models
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v12.0.0.0)")]
    public class FieldValidationError
    {
        public FieldValidationError(string name, string reason, string code)
        {
            Name = name;
            Reason = reason;
            Code = code;
        }

        [JsonProperty("name", Required = Required.Always)]
        public string Name { get; set; }

        [JsonProperty("code", Required = Required.Always)]
        public string Code { get; set; }

        [JsonProperty("reason", Required = Required.Always)]
        public string Reason { get; set; }
    }
}
