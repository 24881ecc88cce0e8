/*
 * Wraps a value in a generic holder typed by its runtime type. CreateWrapper picks that type,
 * Value carries the data, and ObjectValue returns it untyped but is skipped by Json.NET.
 */
using System;
using Newtonsoft.Json;

namespace pluggableshared;

public abstract class TypeWrapper
{
    protected TypeWrapper()
    {
    }

    public static TypeWrapper CreateWrapper<T>(T value)
    {
        if (value is null)
            return new TypeWrapper<T>();

        var type = value.GetType();

        if (type == typeof(T))
            return new TypeWrapper<T>(value);

        // A subtype, e.g. a string passed as object, becomes TypeWrapper<string> through
        // reflection.
        return (TypeWrapper)Activator.CreateInstance(typeof(TypeWrapper<>).MakeGenericType(type), value);
    }

    [JsonIgnore]
    public abstract object ObjectValue { get; }
}
public sealed class TypeWrapper<T> : TypeWrapper
{
    public TypeWrapper()
    {
    }

    public TypeWrapper(T value)
        => Value = value;

    public override object ObjectValue => Value;

    public T Value { get; set; }
}
