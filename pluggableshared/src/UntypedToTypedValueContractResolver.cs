/*
 * Json.NET contract resolver that gives dictionaries with object-typed values an
 * UntypedToTypedValueConverter item converter, unless one is already set. One shared instance is
 * built in the static constructor and exposed as Instance.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Dynamic;

namespace pluggableshared;

public class UntypedToTypedValueContractResolver : DefaultContractResolver
{
    private static UntypedToTypedValueContractResolver instance;
    static UntypedToTypedValueContractResolver()
    {
        instance = new UntypedToTypedValueContractResolver();
    }

    public static UntypedToTypedValueContractResolver Instance => instance;

    protected override JsonDictionaryContract CreateDictionaryContract(Type objectType)
    {
        var dictionaryContract = base.CreateDictionaryContract(objectType);
        // A Dictionary<string, string> has typed values, so its contract is left unchanged.
        if (dictionaryContract.DictionaryValueType == typeof(object) && dictionaryContract.ItemConverter == null)
        {
            dictionaryContract.ItemConverter = new UntypedToTypedValueConverter();
        }
        return dictionaryContract;
    }
}
