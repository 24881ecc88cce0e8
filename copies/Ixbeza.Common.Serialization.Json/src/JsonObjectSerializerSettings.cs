/*
 * Lets Json.NET settings pass as the common settings type; the serializer's settings overloads
 * throw for any other implementation.
 */
using Ixbeza.Common.Interfaces.Serialization;
using Newtonsoft.Json;

namespace Ixbeza.Common.Serialization.Json
{
    /// <summary>
    /// Adds no members, so every Json.NET option is passed unchanged to JsonConvert.
    /// </summary>
    public class JsonObjectSerializerSettings : JsonSerializerSettings, IObjectSerializerSettings
    {
        public JsonObjectSerializerSettings() : base()
        {
            //Constructor
        }
    }
}
