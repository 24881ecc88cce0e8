/*
 * Adapts Newtonsoft.Json's JsonConvert to the IObjectSerializer interface. Each one-argument
 * method forwards to its settings overload when the matching default property is set. Otherwise it
 * calls JsonConvert without settings. The settings overloads accept only
 * JsonObjectSerializerSettings and throw a plain Exception for any other settings type.
 */
using System;

using Newtonsoft.Json;

using Ixbeza.Common.Interfaces.Serialization;

namespace Ixbeza.Common.Serialization.Json
{
    public class JsonObjectSerializer : IObjectSerializer
    {
        /// <summary>
        /// Both defaults start null and are independent, so setting serialize defaults leaves
        /// deserialization on JsonConvert's own defaults.
        /// </summary>
        public JsonObjectSerializerSettings? DefaultSerializeSettings { get; set; }
        public JsonObjectSerializerSettings? DefaultDeserializeSettings { get; set; }

        public T? DeserializeObject<T>(string objectString)
        {
            if (DefaultDeserializeSettings is not null)
            {
                return DeserializeObject<T>(objectString, DefaultDeserializeSettings);
            }

            return JsonConvert.DeserializeObject<T>(objectString);
        }

        public T? DeserializeObject<T>(string objectString, IObjectSerializerSettings settings)
        {
            // A null settings argument also fails this type pattern, so null throws here too.
            if (settings is not JsonObjectSerializerSettings jsonSettings)
            {
                throw new Exception("DeserializeObject - Unable to convert serializer settings to JsonObjectSerializer settings!");
            }

            // The matched settings go straight to JsonConvert because the settings class derives
            // from JsonSerializerSettings.
            return JsonConvert.DeserializeObject<T>(objectString, jsonSettings);
        }

        public string SerializeObject(object? objectToSerialize)
        {
            if (DefaultSerializeSettings is not null)
            {
                return SerializeObject(objectToSerialize, DefaultSerializeSettings);
            }

            return JsonConvert.SerializeObject(objectToSerialize);
        }

        public string SerializeObject(object? objectToSerialize, IObjectSerializerSettings settings)
        {
            if (settings is not JsonObjectSerializerSettings jsonSettings)
            {
                throw new Exception("SerializeObject - Unable to convert serializer settings to JsonObjectSerializer settings!");
            }

            return JsonConvert.SerializeObject(objectToSerialize, jsonSettings);
        }
    }
}
