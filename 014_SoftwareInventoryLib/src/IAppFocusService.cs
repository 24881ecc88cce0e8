namespace SoftwareInventoryLib
{
    public interface IAppFocusService
    {
        bool IsRunning { get; }
        void Start();
        void Stop();
    }
}
