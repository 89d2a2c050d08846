/*
 * Wraps Json.NET with default settings. A null entity serializes to null, and null, empty or
 * whitespace JSON gives default(T) without reaching the parser.
 */
using DraraRel.WindowsAgent.Common.Extensions;
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Common.Serialization
{
    public class JsonSerializer : IJsonSerializer
    {
        public string Serialize<T>(T entity)
        {
            if (entity == null)
            {
                return null;
            }

            return JsonConvert.SerializeObject(entity);
        }

        public T Deserialize<T>(string json)
        {
            if (!json.IsNotEmpty())
            {
                return default;
            }

            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
