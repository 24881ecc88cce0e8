using Ixbeza.Common;
using System;
using System.Collections.Generic;

namespace pluggableshared
{
    /// <summary>
    /// Holds rule values in memory, or in a named persisted store when storeName is given.
    /// </summary>
    public class DataContext : Ixbeza.PluginCore.IDataContext
    {
        /// <summary>
        /// use a counter to force clr garbage collection after n replacements of key/value
        /// </summary>
        private int _keyReplaceCount = 0;
        /// <summary>
        /// Container of the persisted storage objects
        /// </summary>
        private readonly IPersistedStorageContainer _storageContainer;
        private Dictionary<string, object> _data = new Dictionary<string, object>();
        public DataContext(IPersistedStorageContainer storageContainer)
        {
            _storageContainer = storageContainer;
        }

        public object get(string name, string storeName = "")
        {
            object rvalue = null;
            if (!string.IsNullOrEmpty(storeName))
            {
                // Get an IPersistedStorage object from the container based on the "storeName" Extension data value if specfied
                IPersistedStorage ps = _storageContainer.GetStorage(storeName);
                // A named store that does not exist is an error, not a silent miss.
                if (ps == null)
                {
                    throw new Exception("DataContext failed to retrieve storage " + storeName);
                }
                
                rvalue = ps.GetValue(name);
            }
            else if (_data.ContainsKey(name))
            {
                // An unknown key in memory gives null, so a missing key cannot be told apart from
                // a stored null.
                rvalue = _data[name];
            }

            return rvalue;
        }

        /// <summary>
        /// Set a value in the dictionary
        /// </summary>
        /// <param name="name">Key name.</param>
        /// <param name="value">value</param>
        /// <param name="storeName">If specified, look for a storage object in the storageContainer.  Otherwise, keep the value in the local dictionary.</param>
        public void set(string name, object value, string storeName = "")
        {
            if (string.IsNullOrEmpty(storeName))
            {
                // Only overwrites of existing keys count toward forcing a collection; new keys do
                // not.
                if (_data.ContainsKey(name))
                {
                    _keyReplaceCount++;
                }

                _data[name] = value;
                // GC every n replacements of a key/value pair.  Periodic replacement of the key/value 
                // can happen if there is a rule that requires it.
                if (_keyReplaceCount > Constants.GarbageCollectAfterReplacements)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    _data.TrimExcess();
                    _keyReplaceCount = 0;
                }
            }
            else
            {
                // Get an IPersistedStorage object from the container based on the "storeName" Extension data value if specfied
                IPersistedStorage ps = _storageContainer.GetStorage(storeName);
                if (ps == null)
                {
                    throw new Exception("DataContext failed to retrieve storage " + storeName);
                }
                ps.SetValue(name, value);
            }

        }

        public string triggerId { get; set; }
    }
}
