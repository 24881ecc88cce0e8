/*
 * Keeps named IPersistedStorage instances in a cache and persists each one as <name>.json under
 * the environment's DataStoragePath. GetStorage loads or creates a store, and once a cache entry
 * is older than PersistedStorageCacheRefreshCheckMs it rechecks the file's last write time.
 * SaveStorage writes a cached store back through an atomic file write. CleanupData ages every
 * value in every store file and removes values past the maximum age. All three share the
 * _storageInstances cache, and every read and write uses the same serializer settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Ixbeza.Common;
using Ixbeza.Common.Interfaces.Serialization;
using Ixbeza.PluginCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace pluggableshared
{
    /// <summary>
    /// FilesystemStorageContainer holds a set of PersistedStorage objects which are json serialized to human readable
    /// files stored under the identified data path. Each storage file is named <store-name>.json.
    /// </summary>
    public class FileSystemStorageContainer : IPersistedStorageContainer
    {
        private readonly ILogService _logger;
        private readonly IFileSystemUtils _fileSystemUtils;
        private readonly IObjectSerializer _objectSerializer;
        private readonly IEnvironment _environment;
        /// <summary>
        /// Cache keyed by store name. Only GetStorage adds or replaces entries, and SaveStorage can
        /// only write names found here.
        /// </summary>
        private Dictionary<string, IPersistedStorage> _storageInstances = new Dictionary<string, IPersistedStorage>();
        /// <summary>
        /// Used for both reading and writing, so files written by SerializeStore carry type names
        /// that the same settings read back.
        /// </summary>
        private IObjectSerializerSettings _serializeSettings = new Ixbeza.Common.Serialization.Json.JsonObjectSerializerSettings(){
                // serializing with the types makes it easier to fine tune values, but we dont support data items with paramters in the
                // DataAccessUtils.GetStorageValue method so that data items cannot get types returned. 
                TypeNameHandling = TypeNameHandling.All,

                // serializing items in the data dictionary that are not PersistedValue types from a object: { "data": { "param": stringVal } } to an object: { "data": { "param": {"$type": ..., "value": stringVal } }
                ContractResolver = UntypedToTypedValueContractResolver.Instance
            };

        public FileSystemStorageContainer(ILogService logger, IFileSystemUtils fileSystemUtils, IObjectSerializer objectSerializer,  IEnvironment environment)
        {
            this._logger = logger;
            this._fileSystemUtils = fileSystemUtils;
            this._environment = environment;
            this._objectSerializer = objectSerializer;
        }

        /// <summary>
        /// Creates the data directory when it is missing; both GetStorage and SerializeStore call
        /// it before touching store files.
        /// </summary>
        private void EnsureDataStoragePath()
        {
             if(!_fileSystemUtils.DirectoryExists(_environment.DataStoragePath))
            {
                _logger.Log(LogLevel.Debug, "Creating persisted storage path '" + this._environment.DataStoragePath + "'");
                _fileSystemUtils.DirectoryCreate(this._environment.DataStoragePath);
            }
        }

        /// <summary>
        /// Opens the storage with the given name or creates it if no data is present
        /// </summary>
        /// <param name="storeName">Name of the store.</param>
        public IPersistedStorage GetStorage(string storeName)
        {
            // On an exception this is returned as it stands: the cached instance if TryGetValue
            // found one, otherwise null.
            IPersistedStorage store = null;
            try
            {
                _logger.Log(LogLevel.Debug, "Storage '" + storeName + "' requested from persisted storage container");

                // we refresh the cached storage item every PersistedStorageCacheRefreshCheckMs milliseconds in the event another process has modified the file on the file
                // system and we need to reload this into memory
                if(this._storageInstances.TryGetValue(storeName, out store) == false || Math.Abs((DateTime.UtcNow - store.CachedDate).TotalMilliseconds) > this._environment.PersistedStorageCacheRefreshCheckMs)
                {
                    // A non-null store here means the cache entry is stale. CachedDate is reset
                    // first, so if the file is unchanged the next disk check waits a full
                    // interval. Example: with a 5000 ms interval, a store cached 6000 ms ago is
                    // rechecked now and then served from memory for the next 5000 ms.
                    if(store != null)
                    {
                        _logger.Log(LogLevel.Debug, "Storage '" + storeName + "' persisted storage refresh checking if file system storage modified by another process.");
                        store.CachedDate = DateTime.UtcNow;
                    }

                    EnsureDataStoragePath();

                    // The file name is the store name as given plus ".json".
                    string storeFile = System.IO.Path.Combine(_environment.DataStoragePath, storeName + ".json");
                    if (_fileSystemUtils.FileExists(storeFile))
                    {
                        // Reload only if the file was modified since it was last loaded
                        if (store == null || this._fileSystemUtils.FileLastWriteTimeUtc(storeFile) > store.ModifiedDate)
                        {
                            _logger.Log(LogLevel.Debug, $"Loading existing storage '{storeName}' from '{storeFile}'");
                            // The freshly deserialized object replaces the cached one, so changes
                            // held only in the old in-memory instance and not yet saved are
                            // dropped.
                            store = _objectSerializer.DeserializeObject<PersistedStorage>(_fileSystemUtils.FileReadAllText(storeFile), this._serializeSettings);
                            // A null result is treated as a corrupt file and replaced by an empty
                            // store. The file stays on disk until the store is next saved.
                            if (store == null)
                            {
                                this._logger.Log(LogLevel.Warning, $"Possibly corrupted storage file '{storeFile}', recreating...");
                                store = new PersistedStorage(storeName, this);
                            }
                            else
                            {
                                (store as PersistedStorage).StorageContainer = this;
                                // Recording the file's write time lets the comparison above skip
                                // reloading an unchanged file.
                                store.ModifiedDate = this._fileSystemUtils.FileLastWriteTimeUtc(storeFile);
                            }
                        }
                        else if(store != null)
                        {
                            this._logger.Log(LogLevel.Trace, $"Storage '{storeName}' persisted storage refresh check found no update to last modified on storage file.");
                        }
                    }
                    else
                    {
                        _logger.Log(LogLevel.Debug, $"No storage file exists for '{storeName}' at '{storeFile}', creating new storage instance.");
                        // The new store exists only in memory; no file is written until
                        // SaveStorage is called for it.
                        store = new PersistedStorage(storeName, this);
                    }

                    // Also runs when the stale check found no change, writing the same instance
                    // back.
                    this._storageInstances[storeName] = store;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers must handle a null or stale store.
                this._logger.Log(LogLevel.Error, $"Error attempting to get storage for '{storeName}': {ex.Message}");
            }
            return store;
        }

        /// <summary>
        /// Serializes the store, copies the text into a memory stream and hands that stream to
        /// FileWriteAtomic. An empty serialization or a failed write throws, but the catch below
        /// logs it, so callers get no signal of failure.
        /// </summary>
        private void SerializeStore(IPersistedStorage store)
        {
            try
            {
                EnsureDataStoragePath();
                var storeFile = System.IO.Path.Combine(_environment.DataStoragePath, store.StoreName + ".json");
                var ser = _objectSerializer.SerializeObject(store, this._serializeSettings);
                if(String.IsNullOrEmpty(ser))
                {
                    throw new Exception("serialized storage data is empty");
                }

                using(var ms = new System.IO.MemoryStream())
                {
                    using(var sw = new System.IO.StreamWriter(ms))
                    { 
                        sw.Write(ser);
                        // StreamWriter buffers its output, so the flush pushes the text into the
                        // MemoryStream before the stream is rewound.
                        sw.Flush();

                        // Rewinding is needed because after the flush the stream position sits at
                        // the end, and the writer would otherwise read nothing.
                        ms.Seek(0, System.IO.SeekOrigin.Begin);
                        if(!_fileSystemUtils.FileWriteAtomic(storeFile, ms))
                        {
                            throw new Exception("file write atomic with fallback for file '" + storeFile + "' failed.");
                        }
                    }
                }

                // Reached only after a successful write. Matching ModifiedDate to the new file
                // time stops GetStorage from reloading a file this container just wrote.
                store.ModifiedDate = _fileSystemUtils.FileLastWriteTimeUtc(storeFile);
            }
            catch (Exception ex)
            {
                this._logger.Log(LogLevel.Error, $"Failed to serialize store '{store.StoreName}': " + ex.Message);
            }
        }

        /// <summary>
        /// Only stores already obtained through GetStorage can be saved. An unknown name is logged
        /// and ignored, and no file is created.
        /// </summary>
        public void SaveStorage(string storeName)
        {
            this._logger.Log(LogLevel.Debug,$"Saving storage '{storeName}'...");
            if (_storageInstances.ContainsKey(storeName))
            {
                SerializeStore(_storageInstances[storeName]);
                return;
            }
            _logger.Log(LogLevel.Debug, $"No storage instance found for '{storeName}'.");
        }

        /// <summary>
        /// Ages advance by intervalSeconds on each call, and no clock is read. Example: with
        /// intervalSeconds 60 and a maximum of 3600, a value starting at age 0 is removed on the
        /// 60th call.
        /// </summary>
        public void CleanupData(long intervalSeconds)
        {
            this._logger.Log(LogLevel.Debug,"FileSystemStorageContainer aging and cleaning up persisted data.");
            // This environment default is replaced by a long stored under "maxDataAgeSeconds" in
            // the cdc_settings store.
            var maxDataAgeSeconds = this._environment.MaxDataAgeSeconds;

            try{
                var cdcSettings = this.GetStorage("cdc_settings");
                if (cdcSettings == null) {
                    throw new Exception("get storage for cdc_settings returned null");
                }
                
                // read max age of data from our storage 
                var storedMaxAge = cdcSettings.GetValue("maxDataAgeSeconds");
                // Only a value held as a long is used. Otherwise the environment default is
                // written into the cdc_settings store in memory.
                if(storedMaxAge != null && storedMaxAge is long)
                {
                    maxDataAgeSeconds = (long)storedMaxAge;
                }
                else
                {
                    // write value to storage, if its not written
                    cdcSettings.SetValue("maxDataAgeSeconds", this._environment.MaxDataAgeSeconds);
                }
            }
            catch(Exception ex)
            {
                // Cleanup continues with whatever maxDataAgeSeconds holds at this point.
                this._logger.Log(LogLevel.Debug, $"Unable to load max data age from storage, using default of {maxDataAgeSeconds}: {ex.Message}");
            }

            // loop through each storage file and remove items that are too old
            foreach(var s in this._fileSystemUtils.EnumerateFiles(this._environment.DataStoragePath, false, new string[]{"*.json"}))
            {
                try{
                    this._logger.Log(LogLevel.Debug,"Aging & cleaning storage file '" + s + "'");
                    // The store name comes from the file name, matching GetStorage's naming, so
                    // files this container loaded find their cached instance.
                    var storeName = Path.GetFileNameWithoutExtension(s);
                    PersistedStorage store = null;

                    // check if we have a cached version of the file loaded, otherwise open from disk 
                    if(!this._storageInstances.ContainsKey(storeName))
                    {
                        try{
                            // Only a thrown exception deletes the file. A null result makes the
                            // next line throw; the outer catch then logs it and the file is kept.
                            store = this._objectSerializer.DeserializeObject<PersistedStorage>(this._fileSystemUtils.FileReadAllText(s), this._serializeSettings);
                        }
                        catch(Exception ex)
                        {
                            this._logger.Log(LogLevel.Warning, $"Removing storage file '{s}' as it cannot be loaded: {ex.Message}");

                            // something wrong here, just nuke the file and move on
                            this._fileSystemUtils.FileDelete(s);
                            continue;
                        }
                        store.StorageContainer = this;
                    }
                    else
                    {
                        store = this._storageInstances[storeName] as PersistedStorage;
                    }

                    // Keys are gathered during the pass and removed after it, so Data is not
                    // changed while it is being enumerated.
                    var markedForDelete = new List<string>();
                    foreach(var kv in store.Data)
                    {
                        // Because the test uses >=, a value is dropped on the call where its age
                        // reaches the limit exactly.
                        kv.Value.age += intervalSeconds;
                        if(kv.Value.age >= maxDataAgeSeconds)
                        {
                            markedForDelete.Add(kv.Key);
                        }
                    }

                    foreach(var v in markedForDelete)
                    {
                        this._logger.Log(LogLevel.Debug, $"Removed data value '{v}' storage file '{s}' as it exceeds maximum data age.");
                        store.Data.Remove(v); 
                    }

                    // A store emptied by aging loses its file, but a cached instance of it remains
                    // in _storageInstances.
                    if(store.Data.Count == 0)
                    {
                        // no data left in store - remove the file
                        this._fileSystemUtils.FileDelete(s);
                    }
                    else
                    {
                        // Stores that still hold data are rewritten so the new ages persist
                        // between calls; this also updates ModifiedDate.
                        this.SerializeStore(store);
                    }
                }
                catch(Exception ex)
                {
                    // A failure in one file is logged, and the loop moves on to the next file.
                    this._logger.Log(LogLevel.Warning, $"Failed to cleanup data in storage file '{s}': {ex.Message}");
                }
            }
        }
    }
}
