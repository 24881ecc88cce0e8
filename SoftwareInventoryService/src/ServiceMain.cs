/*
 * Windows service that drives periodic software inventory. OnStart queues ServiceInit on the
 * thread pool; it applies any policy or version change, runs a scan if one is due and then starts
 * three auto-resetting timers. The policy timer reloads policy and rebuilds the timers on change,
 * the scan timer runs due scans, and the usage timer starts the application watcher and usage
 * monitor once the last full payload is correlated. Each timer has its own lock, taken by its
 * handler and by code that reconfigures or stops it; the usage lock also wraps the application
 * monitor calls. Stop and shutdown disable all timers under their locks before stopping the
 * monitors and watcher.
 */
using Ixbeza.Common;
using Ixbeza.Compression;
using SoftwareInventoryLib;
using SoftwareInventoryLib.MessageBroker;
using System;
using System.ComponentModel;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using IContainer = System.ComponentModel.IContainer;

namespace SoftwareInventoryService
{
    public class ServiceMain : ServiceBase
    {
       /// <summary>
       /// System.Timers.Timer raises Elapsed on thread-pool threads, so these handlers can run at
       /// the same time as each other and as SetupTimers; the lock objects below serialise them.
       /// </summary>
       private System.Timers.Timer _policyCheckTimer = new System.Timers.Timer();
       private System.Timers.Timer _scanCheckTimer = new System.Timers.Timer();
       private System.Timers.Timer _usageMonitorTimer = new System.Timers.Timer();

        /// <summary>
        /// Each lock belongs to one timer and is held both by that timer's Elapsed handler and by
        /// any code that changes its interval or enabled state.
        /// </summary>
        private readonly object _policyCheckLock = new object();
        private readonly object _scanCheckLock = new object();
        private readonly object _usageMonitorLock = new object();

        /// <summary>
        /// Metric interval in milliseconds recorded when the watcher was last started; SetupTimers
        /// compares it with policy to decide on a restart, and a policy value of 0 or less is
        /// stored as 30000.
        /// </summary>
        private int _currentApplicationMetricIntval;

        private readonly ILogService _logService;
        private readonly IApplicationScanner _applicationScanner;
        private readonly IPolicyConfig _policyConfig;
        private readonly IRegistryUtils _regUtils;
        private readonly IPayloadUtils _payloadUtils;
        private readonly IApplicationWatcher _applicationWatcher;
        private readonly IApplicationMonitor _appMonitor;
        private readonly IAppFocusService _appFocusService;
        private readonly IHasRunData _hasRunData;

        /// <summary>
        /// Dependencies come from the container; InitializeComponent runs first to set the service
        /// name and the events the service accepts.
        /// </summary>
        public ServiceMain(
            ILogService logService, IApplicationScanner applicationScanner, IPolicyConfig policyConfig,
            IRegistryUtils regUtils, IPayloadUtils payloadUtils, IApplicationWatcher applicationWatcher,
            IApplicationMonitor appMonitor, IAppFocusService inFocusService, IHasRunData hasRunData)
        {
            InitializeComponent();
            _logService = logService;
            _applicationScanner = applicationScanner;
            _policyConfig = policyConfig;
            _regUtils = regUtils;
            _payloadUtils = payloadUtils;
            _appMonitor = appMonitor;
            _applicationWatcher = applicationWatcher;
            _appFocusService = inFocusService;
            _hasRunData = hasRunData;

            // The handler is attached to the whole AppDomain, so exceptions escaping any thread,
            // including timer and thread-pool callbacks, are logged; the handler only logs and
            // does not stop the process from terminating.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        // NOTE: https://msdn.microsoft.com/en-us/library/system.security.handleprocesscorruptedstateexceptionsattribute%28v=vs.110%29.aspx
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The attributes above let this handler run for corrupted-state exceptions such as
            // access violations, which the runtime otherwise does not pass to managed handlers.
            var ex = (Exception)e.ExceptionObject;
            // TargetSite can be null, in which case the concatenation inserts empty text after
            // TargetSite.
            _logService.Log(LogLevel.Error, "Unhandled exception. message:" + ex.Message + " IsTerminating:" + e.IsTerminating.ToString() + " TargetSite:" + (ex.TargetSite != null ? ex.TargetSite.ToString() : null));
        }

        /// <summary>
        /// Matches the WaitCallback signature for ThreadPool.QueueUserWorkItem; the state argument
        /// is ignored.
        /// </summary>
        public void LaunchServiceInit(Object state)
        {
            ServiceInit();
        }

        /// <summary>
        /// Runs on a thread-pool thread after OnStart returns. Outbox and temp folders are ensured
        /// before any scan can write payloads, and policy and version changes are applied before
        /// CheckIfScanIsDue so the updated last-scan times decide whether a scan is due.
        /// </summary>
        public void ServiceInit()
        {
            _logService.Log(LogLevel.Info, "Starting service version " + Constants.AssemblyVersion);
            _payloadUtils.EnsureOutboxExists();
            _payloadUtils.EnsureTempExists();

            // check for policy change                
            var policyChange = _policyConfig.CheckForUpdatedPolicy();

            // check for version change (either program files folder to app directory)
            var curAppsVersion = _applicationScanner.GetCurrentVersion();
            var appChange = _applicationScanner.CheckForVersionChange(curAppsVersion);


            // The two change results are merged by taking the larger numeric enum value, so one
            // call to UpdateLastScanTimesOnPolicyChange covers both; for example, values 2 and 1
            // yield 2.
            var overallChange = (AppChangeType)Math.Max((Int32)policyChange, (Int32)appChange);
            if (overallChange != AppChangeType.None)
            {
                _applicationScanner.UpdateLastScanTimesOnPolicyChange(overallChange);
            }

            // The default-policy case is only logged here; nothing in this method skips work
            // because of it.
            if (_policyConfig.CurrentPolicy.IsDefault)
            {
                _logService.Log(LogLevel.Info, "Using default policy, scanning is disabled until server policy received.");
            }

            if (_policyConfig.CurrentPolicy.EnableHasRun) {
                // HasRun data is loaded before the initial scan below when policy enables it.
                _hasRunData.HasRunDataLoad(); 
            }

            var scanDue = _applicationScanner.CheckIfScanIsDue();
            if (scanDue != ScanTypes.None)
            {
                // The initial scan runs synchronously before the timers are configured, so no
                // timer-driven scan check can start until it finishes.
                _applicationScanner.Scan(scanDue);
            }         

            // Handlers are attached here, once per ServiceInit; AutoReset makes each timer fire
            // repeatedly until disabled.
            _policyCheckTimer.Elapsed += new ElapsedEventHandler(_policyCheckTimer_Elapsed);
            _policyCheckTimer.AutoReset = true;

            _scanCheckTimer.Elapsed += new ElapsedEventHandler(_scanCheckTimer_Elapsed);
            _scanCheckTimer.AutoReset = true;

            _usageMonitorTimer.Elapsed += new ElapsedEventHandler(_usageMonitorTimer_Elapsed);
            _usageMonitorTimer.AutoReset = true;

            // Any running usage monitors are stopped so that SetupTimers alone decides from the
            // current policy whether to start them again.
            lock (_usageMonitorLock)
            {
                _appMonitor.StopUsageMonitors();
            }                     

            SetupTimers();
        }

        /// <summary>
        /// Does nothing unless usage, unregistered-app collection or HasRun is enabled and the last
        /// full payload is correlated. A stopped watcher is restarted here, which is how the
        /// watcher starts once correlation appears after SetupTimers skipped it; the usage monitor
        /// runs only under the usage lock.
        /// </summary>
        private void _usageMonitorTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_policyConfig.CurrentPolicy.EnableApplicationUsage || _policyConfig.CurrentPolicy.EnableUnregisteredAppCollection || _policyConfig.CurrentPolicy.EnableHasRun)
            {
                var correlated = _applicationScanner.IsLastFullPayloadCorrelated();
                if (!correlated)
                {
                    return;
                }
                if (!_applicationWatcher.IsRunning)
                {
                    _applicationWatcher.Start();
                }

                if (_policyConfig.CurrentPolicy.EnableApplicationUsage && _applicationWatcher.IsRunning)
                {
                    lock (_usageMonitorLock)
                    {
                        _appMonitor.RunUsageMonitorIfEnabled();
                    }
                }                
            }
        }

        /// <summary>
        /// The scan lock is held across both the due check and the scan, so an Elapsed event raised
        /// during a long scan waits instead of starting a second scan, and StopService waits for
        /// the scan to finish before disabling the timer.
        /// </summary>
        private void _scanCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_scanCheckLock)
            {
                var scanDue = _applicationScanner.CheckIfScanIsDue();
                if (scanDue != ScanTypes.None)
                {
                    try
                    {
                        // The timer is disabled while scanning so no further events queue up, and
                        // the finally block re-enables it even when Scan throws.
                        _scanCheckTimer.Enabled = false;
                        _applicationScanner.Scan(scanDue);
                    }
                    finally
                    {
                        _scanCheckTimer.Enabled = true;
                    }                    
                }
            }
        }

        /// <summary>
        /// On a policy change the last-scan times are updated and SetupTimers rebuilds all timers
        /// from the new policy.
        /// </summary>
        private void _policyCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            AppChangeType policyChange = AppChangeType.None;
            lock (_policyCheckLock)
            {
                policyChange = _policyConfig.CheckForUpdatedPolicy();
                if (policyChange != AppChangeType.None)
                {
                    _applicationScanner.UpdateLastScanTimesOnPolicyChange(policyChange);
                    // SetupTimers takes the policy lock again on this same thread, which works
                    // because Monitor locks are reentrant.
                    SetupTimers();
                }
            }
        }

        /// <summary>
        /// Session events are forwarded to the usage monitor only when application usage is
        /// enabled. Reasons not listed in the switch, such as console connect, leave the value null
        /// and are ignored. Exceptions are logged and swallowed so the base handler is always
        /// called.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                _logService.Log(LogLevel.Info, "OnSessionChange SessionId:{0}, Reason:{1}", changeDescription.SessionId, changeDescription.Reason);

                if (_policyConfig.CurrentPolicy.EnableApplicationUsage)
                {
                    AppUsageEvent? appUsageType = null;

                    switch (changeDescription.Reason)
                    {
                        case SessionChangeReason.SessionLogon:
                            appUsageType = AppUsageEvent.SessionLogon;
                            break;
                        case SessionChangeReason.SessionLogoff:
                            appUsageType = AppUsageEvent.SessionLogoff;
                            break;
                        case SessionChangeReason.RemoteConnect:
                            appUsageType = AppUsageEvent.SessionRemoteConnect;
                            break;
                        case SessionChangeReason.RemoteDisconnect:
                            appUsageType = AppUsageEvent.SessionRemoteDisconnect;
                            break;
                        case SessionChangeReason.SessionLock:
                            appUsageType = AppUsageEvent.SessionLocked;
                            break;
                        case SessionChangeReason.SessionUnlock:
                            appUsageType = AppUsageEvent.SessionUnlocked;
                            break;
                    }

                    if (appUsageType.HasValue)
                    {
                        // The usage lock keeps this call from running at the same time as the
                        // usage timer's RunUsageMonitorIfEnabled.
                        lock (_usageMonitorLock)
                        {
                            var statusSessChange = _appMonitor.ProcessSessionChangeEvent(appUsageType.Value);
                            if (!statusSessChange)
                            {
                                _logService.Log(LogLevel.Error, "OnSessionChange failed to process session change event.");
                            }
                        }                        
                    }
                }
            }
            catch (Exception ex)
            {
                _logService.Log(LogLevel.Error, "OnSessionChange failed:{0}", ex.Message);
            }
           
            base.OnSessionChange(changeDescription);
        }

        /// <summary>
        /// Initialisation, including a possible full scan, is queued to the thread pool so that
        /// OnStart returns promptly to the service control manager.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(LaunchServiceInit));
        }

        /// <summary>
        /// On system shutdown the service control manager calls OnShutdown instead of OnStop, so
        /// StopService is needed here too.
        /// </summary>
        protected override void OnShutdown()
        {
            _logService.Log(LogLevel.Trace, "Service shutting down");
            StopService();
            base.OnShutdown();
        }

        protected override void OnStop()
        {
            _logService.Log(LogLevel.Trace, "Service stop requested.");           
            StopService();
            _logService.Log(LogLevel.Info, "Service stop completed.");    
        }       

        /// <summary>
        /// ShutdownRequested is set before waiting on any lock. Each timer is disabled under its
        /// own lock, so a handler already inside that lock finishes before its timer is turned off;
        /// the monitors, focus service and watcher are stopped only afterwards.
        /// </summary>
        protected void StopService()
        {
            _policyConfig.ShutdownRequested = true;

            lock (_usageMonitorLock)
            {
                _usageMonitorTimer.Enabled = false;
            }
            lock (_policyCheckLock)
            {
                _policyCheckTimer.Enabled = false;
            }
            lock (_scanCheckLock)
            {
                _scanCheckTimer.Enabled = false;
            }

            _appMonitor.StopUsageMonitors();

            _appFocusService.Stop();
             
            _applicationWatcher.Stop();
        }

        /// <summary>
        /// All three timers are disabled first so none fires while intervals are changing. Policy
        /// intervals are in seconds and Interval takes milliseconds, so 3600 becomes 3600000; a
        /// policy value of 0 makes the Interval setter throw ArgumentException.
        /// </summary>
        protected void SetupTimers()
        {
            _policyCheckTimer.Enabled = false;
            _scanCheckTimer.Enabled = false;
            _usageMonitorTimer.Enabled = false;            

            lock (_policyCheckLock)
            {
                _logService.Log(LogLevel.Info, String.Format("Setting policy check interval to {0} secs", _policyConfig.CurrentPolicy.PolicyCheckIntervalSecs));
                _policyCheckTimer.Interval = _policyConfig.CurrentPolicy.PolicyCheckIntervalSecs * 1000;
            }
            lock (_scanCheckLock)
            {
                _logService.Log(LogLevel.Info, String.Format("Setting scan check interval to {0} secs", _policyConfig.CurrentPolicy.ScanCheckIntervalSecs));
                _scanCheckTimer.Interval = _policyConfig.CurrentPolicy.ScanCheckIntervalSecs * 1000;
            }

            _scanCheckTimer.Enabled = true;
            _policyCheckTimer.Enabled = true;
            // This branch runs when at least one of the usage, unregistered-app or HasRun features
            // is enabled; the focus service is needed only for application usage.
            if (_policyConfig.CurrentPolicy.EnableApplicationUsage || _policyConfig.CurrentPolicy.EnableUnregisteredAppCollection || _policyConfig.CurrentPolicy.EnableHasRun)
            {
                if (_policyConfig.CurrentPolicy.EnableApplicationUsage && !_appFocusService.IsRunning)
                {
                    _appFocusService.Start();
                }

                // When the watcher is stopped, it is started only if the last full payload is
                // correlated; otherwise the usage timer handler retries on each tick.
                if (!_applicationWatcher.IsRunning)
                {
                    _currentApplicationMetricIntval = _policyConfig.CurrentPolicy.ApplicationMetricIntervalMs;
                    if (_currentApplicationMetricIntval <= 0)
                    {
                        _currentApplicationMetricIntval = 30000;
                    }

                    var correlated = _applicationScanner.IsLastFullPayloadCorrelated();
                    if (correlated)
                    {
                        _applicationWatcher.Start();
                        if (_policyConfig.CurrentPolicy.EnableApplicationUsage && _applicationWatcher.IsRunning)
                        {
                            lock (_usageMonitorLock)
                            {
                                _appMonitor.RunUsageMonitorIfEnabled();
                            }
                        }
                    }                    
                }
                else if (((_policyConfig.CurrentPolicy.ApplicationMetricIntervalMs > 0) && (_currentApplicationMetricIntval != _policyConfig.CurrentPolicy.ApplicationMetricIntervalMs)) ||
                   (_applicationWatcher.CollectPerformanceData != _policyConfig.CurrentPolicy.EnableApplicationMetrics) ||
                    (_applicationWatcher.EnableHasRunActive != _policyConfig.CurrentPolicy.EnableHasRun))
                {
                    _applicationWatcher.Stop();

                    _currentApplicationMetricIntval = _policyConfig.CurrentPolicy.ApplicationMetricIntervalMs;
                    if (_currentApplicationMetricIntval <= 0)
                    {
                        _currentApplicationMetricIntval = 30000;
                    }

                    var correlated = _applicationScanner.IsLastFullPayloadCorrelated();
                    if (correlated)
                    {
                        _applicationWatcher.Start();
                        if (_policyConfig.CurrentPolicy.EnableApplicationUsage && _applicationWatcher.IsRunning)
                        {
                            lock (_usageMonitorLock)
                            {
                                _appMonitor.RunUsageMonitorIfEnabled();
                            }
                        }
                    }
                }

                // The usage timer is enabled even when the watcher was not started, so its handler
                // can start it later; an interval of 60 seconds becomes 60000 ms.
                lock (_usageMonitorLock)
                {
                    _logService.Log(LogLevel.Info, "Setting AppUsage Monitor Timer {0} secs", _policyConfig.CurrentPolicy.PlatformWindows.UsageMonitorCheckIntervalSec);
                    _usageMonitorTimer.Interval = (_policyConfig.CurrentPolicy.PlatformWindows.UsageMonitorCheckIntervalSec * 1000);
                    _usageMonitorTimer.Enabled = true;
                }
            }
            else
            {
                // With all three features off, the monitors, focus service and watcher are
                // stopped, and the usage timer stays disabled from the top of this method.
                lock (_usageMonitorLock)
                {
                    _appMonitor.StopUsageMonitors();
                }

                if (_appFocusService.IsRunning)
                {
                    _appFocusService.Stop();
                }

                if (_applicationWatcher.IsRunning)
                {
                    _applicationWatcher.Stop();
                }
            }

            // Pending payloads under these names are cleaned up whenever the matching feature is
            // off in the current policy.
            if (!_policyConfig.CurrentPolicy.EnableApplicationUsage)
            {
                _payloadUtils.CleanupPendingPayloads("app_usage");
            }

            if (!_policyConfig.CurrentPolicy.EnableUnregisteredAppCollection)
            {
                _payloadUtils.CleanupPendingPayloads("uregistered_apps");
            }                
        }

        /// <summary>
        /// Foreground entry used by Main. With no arguments it starts normally and waits for a line
        /// on the console; fullscan and quickscan or changescan reload policy, load HasRun data if
        /// enabled and run one synchronous scan; verify only logs. An unrecognised argument does
        /// nothing, and OnStop runs in every case.
        /// </summary>
        public void DebugService(string[] args)
        {
            _logService.IsConsole = true;            
            _appMonitor.DebugMode = true;
            if (args == null || args.Length == 0)
            {
                _logService.Log(LogLevel.Info, "Running service in debug mode, hit CTRL-C to exit.");
                OnStart(args);
                Console.ReadLine();
            }
            else if (args[0] == "fullscan")
            {
                _logService.Log(LogLevel.Info, "Running SNG debug fullscan...");
                _policyConfig.CheckForUpdatedPolicy();

                if (_policyConfig.CurrentPolicy.EnableHasRun) {
                    _hasRunData.HasRunDataLoad();
                }

                _applicationScanner.Scan(ScanTypes.Full);
            }
            else if (args[0] == "quickscan" || args[0] == "changescan")
            {
                // The cast to the concrete ApplicationScanner sets IsChangeScanCooloffPeriod
                // before the change scan and throws InvalidCastException if the container maps
                // IApplicationScanner to another class.
                _logService.Log(LogLevel.Info, "Running SNG debug changescan...");
                _policyConfig.CheckForUpdatedPolicy();

                if (_policyConfig.CurrentPolicy.EnableHasRun) {
                    _hasRunData.HasRunDataLoad();
                }

                ((ApplicationScanner)_applicationScanner).IsChangeScanCooloffPeriod = true;
                _applicationScanner.Scan(ScanTypes.Change);
            }
            else if (args[0] == "verify")
            {
                _logService.Log(LogLevel.Info, "SNG service verified successfully.");
            }

            OnStop();
        }

        private void RegistryWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            ManagementBaseObject rootObject = e.NewEvent;
            var rootKey = rootObject["KeyPath"];
        }

        /// <summary>
        /// Disposes the component container when one exists, then lets ServiceBase release its own
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        IContainer components = null;

        /// <summary>
        /// ServiceName identifies this service to the service control manager and must match the
        /// installed name. The service asks for session changes (usage monitoring) and shutdown.
        /// </summary>
        void InitializeComponent()
        {
            ServiceName = "GalneDex";
            CanHandleSessionChangeEvent = true;
            CanShutdown = true;
        }
    }
}
