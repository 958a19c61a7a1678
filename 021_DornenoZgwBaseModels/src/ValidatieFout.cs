using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using Newtonsoft.Json;

namespace Dorneno.Zgw.Base.Models
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v12.0.0.0)")]
    public class ValidatieFout
    {
        public ValidatieFout(System.Web.Http.ModelBinding.ModelStateDictionary modelStateDictionary)
        {
            if (modelStateDictionary == null)
            {
                throw new System.ArgumentNullException(nameof(modelStateDictionary));
            }

            foreach (System.Collections.Generic.KeyValuePair<string, System.Web.Http.ModelBinding.ModelState> state in modelStateDictionary)
            {
                var paramName = state.Key;
                var modelErrorCollection = state.Value.Errors;
                if (modelErrorCollection != null && modelErrorCollection.Count > 0)
                {
                    paramName = paramName.Contains("body.") ? paramName.Replace("body.", "") : paramName;

                    if (!string.IsNullOrEmpty(modelErrorCollection[0].ErrorMessage))
                    {
                        InvalidParams.Add(new FieldValidationError(paramName, modelErrorCollection[0].ErrorMessage, System.Net.HttpStatusCode.BadRequest.ToString()));
                    }
                    else if (modelErrorCollection[0].Exception != null && !string.IsNullOrEmpty(modelErrorCollection[0].Exception.Message))
                    {
                        InvalidParams.Add(new FieldValidationError(paramName, modelErrorCollection[0].Exception.Message, System.Net.HttpStatusCode.BadRequest.ToString()));
                    }
                }
            }
        }

        public ValidatieFout()
        {
            this.InvalidParams = new System.Collections.Generic.List<FieldValidationError>();
        }
        
        [JsonProperty("type", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }

        [JsonProperty("code", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        public string Code { get; set; }

        [JsonProperty("title", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        public string Title { get; set; }

        [JsonProperty("status", Required = Required.Always)]
        public int Status { get; set; }

        [JsonProperty("detail", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        public string Detail { get; set; }

        [JsonProperty("instance", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        public string Instance { get; set; }

        [JsonProperty("invalidParams", Required = Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        public System.Collections.Generic.List<FieldValidationError> InvalidParams { get; set; } = new System.Collections.Generic.List<FieldValidationError>();

        [JsonExtensionData]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties
        {
            get { return _additionalProperties; }
            set { _additionalProperties = value; }
        }

        private System.Collections.Generic.IDictionary<string, object> _additionalProperties = new System.Collections.Generic.Dictionary<string, object>();
    }
}
