/*
 * Looks up and saves stores by name, and cleans data using an interval in seconds.
 */
namespace pluggableshared
{
    public interface IPersistedStorageContainer
    {
        IPersistedStorage GetStorage(string storeName);
        void SaveStorage(string storeName);
        void CleanupData(long intervalSeconds);
    }
}
