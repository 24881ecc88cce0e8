/*
 * Contract for turning objects into strings and back, in both directions with or without an
 * IObjectSerializerSettings from the imported Serialization namespace.
 */
using Ixbeza.Common.Interfaces.Serialization;

namespace Ixbeza.Common
{
    public interface IObjectSerializer
    {
        string SerializeObject(object objectToSerialize);
        string SerializeObject(object objectToSerialize, IObjectSerializerSettings settings);
        T DeserializeObject<T>(string objectString);
        T DeserializeObject<T>(string objectString, IObjectSerializerSettings settings);
    }
}
