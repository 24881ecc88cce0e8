/*
 * Keeps a named store of values, each with an age counter, and writes the whole store back through
 * its container whenever a value is set or a read resets a nonzero age.
 */
using Ixbeza.Common;
using Ixbeza.Common.Interfaces;
using Ixbeza.Common.Serialization;
using Autofac;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace pluggableshared
{
    public class PersistedStorage : IPersistedStorage
    {
        public string StoreName { get; set; }

        /// <summary>
        /// Excluded from JSON so that serializing the store leaves out the container that owns it.
        /// </summary>
        [JsonIgnore]
        public IPersistedStorageContainer StorageContainer { get; set; }

        public Dictionary<string, PersistedValue> Data { get; private set; } = new();

        public DateTime ModifiedDate { get; set; } = DateTime.UtcNow;

        public DateTime CachedDate { get; set; } = DateTime.UtcNow;

        public PersistedStorage(string storeName, IPersistedStorageContainer storageContainer)
        {
            StorageContainer = storageContainer;
            StoreName = storeName;
        }

        public object? GetValue(string name)
        {
            object? value = null;
            if (Data.ContainsKey(name))
            {
                value = Data[name].value;
                //Reset value age, and save if it had aged
                if (Data[name].age > 0)
                {
                    // A read marks the entry fresh, but the save runs only when the age was above
                    // zero, so repeated reads of a fresh value never cause a write.
                    Data[name].age = 0;
                    StorageContainer.SaveStorage(StoreName);
                }
                
            }

            return value;
        }

        public void SetValue(string name, object value)
        {
            Data[name] = new()
            {
                value = value,
                age = 0,
            };

            StorageContainer.SaveStorage(StoreName);
        }
    }
}
