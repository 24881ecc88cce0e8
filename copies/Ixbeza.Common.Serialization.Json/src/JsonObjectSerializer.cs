using System;
using Newtonsoft.Json;
using Ixbeza.Common.Interfaces.Serialization;

namespace Ixbeza.Common.Serialization.Json
{
    /// <summary>
    /// Defaults are only used by the single-argument overloads. When a default is null,
    /// Newtonsoft's own global defaults apply.
    /// </summary>
    public class JsonObjectSerializer : IObjectSerializer
    {
        /// <summary>
        /// The default serialization settings that will be used by the serializer
        /// </summary>
        public JsonObjectSerializerSettings DefaultSerializeSettings { get; set; } = null;

        /// <summary>
        /// The default deserialization settings that will be used by the serializer
        /// </summary>
        public JsonObjectSerializerSettings DefaultDeserializeSettings { get; set; } = null;

        /// <summary>
        /// Deserializes an object from Json string into the requested type using the default deserialzation settings
        /// </summary>
        /// <typeparam name="T">The consumer's type, any serialized Json will be mapped into this type based off this type and its mapped properties</typeparam>
        /// <param name="objectString">The serialized Json string that you wish to deserialize into it's original object</param>
        /// <returns>The reconstructed .Net object that was serialized</returns>
        public T DeserializeObject<T>(string objectString)
        {
            // Routing through the settings overload keeps the type check in one place; a default
            // is already the right type, so it never throws here.
            if (DefaultDeserializeSettings != null)
            {
                return DeserializeObject<T>(objectString, DefaultDeserializeSettings);
            }
            else
            {
                // No settings are passed, so JsonConvert.DefaultSettings, if set, decides the
                // behaviour.
                return JsonConvert.DeserializeObject<T>(objectString);
            }
        }

        /// <summary>
        /// Deserializes an object from Json string into the requested type with optional json serialization settings
        /// </summary>
        /// <typeparam name="T">The consumer's type, any serialized Json will be mapped into this type based off this type and its mapped properties</typeparam>
        /// <param name="objectString">The serialized Json string that you wish to deserialize into it's original object</param>
        /// <param name="settings">The optional serialization settings to be used for this request</param>
        /// <returns>The reconstructed .Net object that was serialized</returns>
        public T DeserializeObject<T>(string objectString, IObjectSerializerSettings settings)
        {
            // The as-cast yields null both for a null argument and for settings of another
            // serializer. Passing null therefore throws rather than falling back to the defaults.
            JsonObjectSerializerSettings converted = settings as JsonObjectSerializerSettings;
            if (converted == null)
            {
                throw new Exception("DeserializeObject - Unable to convert serializer settings to JsonObjectSerializer settings!");
            }

            // Per-call settings fully replace DefaultDeserializeSettings; they are not merged.
            return JsonConvert.DeserializeObject<T>(objectString, converted);
        }

        /// <summary>
        /// Serializes an object using pure reflection and the JsonSerializer using the default serialization settings
        /// </summary>
        /// <param name="objectToSerialize">The object that you want serialized into Json string format</param>
        /// <returns>The Json formatted serialized .Net object</returns>
        public string SerializeObject(object objectToSerialize)
        {
            // Same rule as deserializing: a non-null default goes through the checked overload.
            if (DefaultSerializeSettings != null)
            {
                return SerializeObject(objectToSerialize, DefaultSerializeSettings);
            }
            else
            {
                // Without settings, output follows Newtonsoft defaults, for example no indentation
                // and null properties included.
                return JsonConvert.SerializeObject(objectToSerialize);
            }
        }

        ///// <summary>
        ///// Serializes an object using pure reflection and the JsonSerializer using optional serialization settings
        ///// </summary>
        ///// <param name="objectToSerialize">The object that you want serialized into Json string format</param>
        ///// <param name="settings">The optional serialization settings to be used for this request</param>
        ///// <returns>The Json formatted serialized .Net object</returns>
        public string SerializeObject(object objectToSerialize, IObjectSerializerSettings settings)
        {
            // A null argument is rejected here too, so callers wanting defaults must use the
            // single-argument overload.
            JsonObjectSerializerSettings converted = settings as JsonObjectSerializerSettings;
            if (converted == null)
            {
                throw new Exception("DeserializeObject - Unable to convert serializer settings to JsonObjectSerializer settings!");
            }

            // Per-call settings fully replace DefaultSerializeSettings for this call.
            return JsonConvert.SerializeObject(objectToSerialize, converted);
        }
    }
}
