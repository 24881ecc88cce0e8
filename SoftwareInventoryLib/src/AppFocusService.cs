using Ixbeza.Common;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Tells which process has the foreground window: while running it asks user32 once a second
    /// and keeps the owner's pid, which the application watcher reads to time each process's focus.
    /// </summary>
    public class AppFocusService : IAppFocusService
    {
        private const int PollIntervalMs = 1000;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        private readonly ILogService _logger;
        private readonly object _lock = new object();
        private Timer _timer;
        private int _foregroundProcessId;

        public AppFocusService(ILogService logger)
        {
            _logger = logger;
        }

        public bool IsRunning { get; private set; }

        /// <summary>
        /// The pid owning the foreground window at the last look; 0 when none or not running.
        /// </summary>
        public int ForegroundProcessId
        {
            get { return _foregroundProcessId; }
        }

        public void Start()
        {
            lock (_lock)
            {
                if (IsRunning)
                {
                    return;
                }
                _logger.Log(LogLevel.Debug, "AppFocusService: starting");
                IsRunning = true;
                _timer = new Timer(state => UpdateForegroundProcess(), null, 0, PollIntervalMs);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                IsRunning = false;
                _timer?.Dispose();
                _timer = null;
                _foregroundProcessId = 0;
            }
        }

        private void UpdateForegroundProcess()
        {
            try
            {
                uint pid = 0;
                var hwnd = GetForegroundWindow();
                if (hwnd != IntPtr.Zero)
                {
                    GetWindowThreadProcessId(hwnd, out pid);
                }
                if ((int)pid != _foregroundProcessId)
                {
                    _logger.Log(LogLevel.Debug, "AppFocusService: foreground process is now pid " + pid);
                    _foregroundProcessId = (int)pid;
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, "AppFocusService: failed to read the foreground window - " + e.Message);
                Stop();
            }
        }
    }
}
