/*
 * Declares a named store of PersistedValue entries, with object get and set by name and modified
 * and cached timestamps.
 */
using System;
using System.Collections.Generic;

namespace pluggableshared
{
    public interface IPersistedStorage
    {
        string StoreName { get; }
        Dictionary<string, PersistedValue> Data { get;} 
        object GetValue(string name);
        void SetValue(string name, object value);

        DateTime ModifiedDate { get; set; }
        DateTime CachedDate { get; set; }
    }
}
