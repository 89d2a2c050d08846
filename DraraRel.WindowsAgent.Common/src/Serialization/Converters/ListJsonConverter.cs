/*
 * A Json.NET converter that reads either a single value or an array as a sequence of T. It writes
 * values with the serializer's normal output.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DraraRel.WindowsAgent.Common.Serialization.Converters
{
    public class ListJsonConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(T) || objectType == typeof(System.Collections.IEnumerable);
        }

        public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var jToken = JToken.Load(reader);

            if (jToken.Type != JTokenType.Array)
            {
                // A lone value is wrapped in a one-item array, so 5 read as int gives [5].
                return new[] { jToken.Value<T>() };
            }

            // Arrays come back as a lazy IEnumerable of T rather than as an array or list.
            return jToken.Select(o => o.Value<T>());
        }
    }
}
