using System;
using Newtonsoft.Json;

namespace pluggableshared;

/// <summary>
/// Item converter for dictionaries with object values (see UntypedToTypedValueContractResolver):
/// each value is written inside a TypeWrapper, so with type names on it reads back as the type it
/// was written with; a value without a wrapper reads back as Json.NET gives it.
/// </summary>
public class UntypedToTypedValueConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(object);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var value = serializer.Deserialize(reader, objectType);
        return value is TypeWrapper wrapper ? wrapper.ObjectValue : value;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        serializer.Serialize(writer, value is null ? null : TypeWrapper.CreateWrapper(value), typeof(object));
    }
}
