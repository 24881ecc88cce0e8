using System;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Tells which process has the foreground window. Belongs to the usage monitoring; until that
    /// work fills Start, it throws, so the service never runs.
    /// </summary>
    public class AppFocusService : IAppFocusService
    {
        public bool IsRunning { get; private set; }

        public void Start()
        {
            throw new NotImplementedException();
        }

        public void Stop()
        {
            IsRunning = false;
        }
    }
}
