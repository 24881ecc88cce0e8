/*
 * Lets Newtonsoft's JsonSerializerSettings pass as IObjectSerializerSettings, the only type
 * JsonObjectSerializer's settings overloads accept.
 */
using Newtonsoft.Json;

using Ixbeza.Common.Interfaces.Serialization;

#pragma warning disable CA1717 // Only FlagsAttribute enums should have plural names
namespace Ixbeza.Common.Serialization.Json
{
    public class JsonObjectSerializerSettings : JsonSerializerSettings, IObjectSerializerSettings
    {

    }
}
