using Newtonsoft.Json.Converters;
using System;

namespace Dorneno.Zgw.Base.Models
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.2.1.0 (Newtonsoft.Json v12.0.0.0)")]
    internal class DateFormatConverter : IsoDateTimeConverter
    {
        public DateFormatConverter()
        {
            // http://stackoverflow.com/questions/16276889/whats-the-correct-way-to-handle-empty-string-with-json-net
            DateTimeFormat = "yyyy-MM-dd";
        }        

        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            if(value is DateTimeOffset)
                if (string.Compare(((DateTimeOffset)value).ToString("yyyy"), "0001", true) == 0)
                {
                    writer.WriteValue("");
                    return;
                }
            base.WriteJson(writer, value, serializer);
        }
    }
}
