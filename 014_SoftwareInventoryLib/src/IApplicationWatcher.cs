namespace SoftwareInventoryLib
{
    public interface IApplicationWatcher
    {
        bool IsRunning { get; }
        bool CollectPerformanceData { get; }
        bool EnableHasRunActive { get; }
        void Start();
        void Stop();
    }
}
