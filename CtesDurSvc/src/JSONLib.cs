using Ixbeza.Common.Serialization.Json;

namespace CtesUsgSvc
{
    /// <summary>
    /// The report's JSON through the common serializer; the report types carry their converters.
    /// </summary>
    public class JSONLib : JsonObjectSerializer, IJSONLib
    {
        public string ToJson(object obj)
        {
            return SerializeObject(obj);
        }

        public T FromJsonToObject<T>(string json)
        {
            return DeserializeObject<T>(json);
        }
    }
}
