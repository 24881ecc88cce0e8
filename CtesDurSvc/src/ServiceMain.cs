/*
 * Runs the usage collector as a Windows service. OnStart hands the setup to a thread-pool worker.
 * That worker loads the policy, initialises device usage and then starts two timers: one counts
 * usage every minute, the other re-reads the policy. Session, power and shutdown notifications
 * from the service control manager are turned into usage events and passed to IDeviceUsage, the
 * same object the timers feed. StopService disables both timers; DebugService drives the same
 * start and stop calls from a console.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using CtesUsgSvc;
using Ixbeza.Common;

namespace CtesDurSvc
{
    /// <summary>
    /// Windows service that counts the minutes of use every minute, records session and power
    /// events into the day's report, and re-reads the policy on its interval.
    /// </summary>
    public class ServiceMain : ServiceBase
    {
        /// <summary>
        /// Fixed at 60000 ms, one collection per minute; AutoReset stays at its default, so it
        /// keeps firing until disabled.
        /// </summary>
        private System.Timers.Timer _usageTimer = new System.Timers.Timer(60000);
        /// <summary>
        /// Created without an interval; ServiceInit sets one from the policy before enabling it.
        /// </summary>
        private System.Timers.Timer _policyCheckTimer = new System.Timers.Timer();

        private readonly ILogService _logService;
        private readonly IDeviceUsage _deviceUsage;
        private readonly IPolicyConfig _policyConfig;
        private readonly IDateTimeUtils _dateTimeUtils;

        public ServiceMain(ILogService logService, IDeviceUsage deviceUsage, IPolicyConfig policyConfig, IDateTimeUtils dateTimeUtils)
        {
            // Runs first so the service name and the Can... flags are set before the service
            // control manager sees the service.
            InitializeComponent();
            _logService = logService;
            _deviceUsage = deviceUsage;
            _policyConfig = policyConfig;
            _dateTimeUtils = dateTimeUtils;

            _usageTimer.Elapsed += new ElapsedEventHandler(_usageTimer_Elapsed);
            _policyCheckTimer.Elapsed += new ElapsedEventHandler(_policyCheckTimer_Elapsed);
        }

        /// <summary>
        /// WaitCallback signature for ThreadPool; state is ignored.
        /// </summary>
        public void ServiceInit(Object state)
        {
            _logService.Log(LogLevel.Info, "Starting service version " + Constants.AssemblyVersion);
            // The policy is checked before the timers start, so the first interval comes from the
            // loaded policy rather than the class default.
            _policyConfig.CheckForUpdatedPolicy();
            _deviceUsage.Init();

            // PolicyCheckIntervalSecs must be positive, since Timer.Interval rejects zero or less;
            // the default 600 gives 600000 ms.
            _policyCheckTimer.Interval = _policyConfig.CurrentPolicy.PolicyCheckIntervalSecs * 1000;
            _policyCheckTimer.Enabled = true;
            // Enabled last, after Init, so no collection runs against uninitialised usage state.
            _usageTimer.Enabled = true;
        }

        private void _usageTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                _deviceUsage.CollectUsage(_dateTimeUtils.CurrentTimeLocal);
            }
            catch (Exception ex)
            {
                // Only the message is logged; the timer stays enabled and the next minute collects
                // again.
                _logService.Log(LogLevel.Error, ex.Message);
            }
        }

        private void _policyCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_policyConfig.CheckForUpdatedPolicy())
            {
                // Changed only when a new policy was applied; setting Interval on a running timer
                // restarts its count from zero.
                _policyCheckTimer.Interval = _policyConfig.CurrentPolicy.PolicyCheckIntervalSecs * 1000;
            }
        }

        protected override void OnStart(string[] args)
        {
            // Setup is queued rather than run inline, so OnStart returns to the service control
            // manager at once.
            ThreadPool.QueueUserWorkItem(new WaitCallback(ServiceInit));
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            _logService.Log(LogLevel.Info, "OnSessionChange SessionId:{0}, Reason:{1}", changeDescription.SessionId, changeDescription.Reason);

            // Stays null for any reason not listed below, such as a remote connect, and then
            // nothing is recorded.
            UsageEventTypes? eventType = null;
            switch (changeDescription.Reason)
            {
                case SessionChangeReason.SessionLogon:
                    eventType = UsageEventTypes.logon;
                    break;
                case SessionChangeReason.SessionLogoff:
                    eventType = UsageEventTypes.logoff;
                    break;
                case SessionChangeReason.SessionLock:
                    eventType = UsageEventTypes.sessionLock;
                    break;
                case SessionChangeReason.SessionUnlock:
                    eventType = UsageEventTypes.unlock;
                    break;
            }

            if (eventType.HasValue)
            {
                // The session id is cast to uint to match the per-session overload of RecordEvent.
                _deviceUsage.RecordEvent(_dateTimeUtils.CurrentTimeLocal, eventType.Value, (uint)changeDescription.SessionId);
            }

            base.OnSessionChange(changeDescription);
        }

        /// <summary>
        /// The monitor goes dark with the machine and lights up again on resume.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            _logService.Log(LogLevel.Info, "OnPowerEvent Status:{0}", powerStatus);

            switch (powerStatus)
            {
                case PowerBroadcastStatus.Suspend:
                    // The sleep event is recorded while the monitor still counts as on, and only
                    // then is the monitor marked off.
                    _deviceUsage.RecordEvent(_dateTimeUtils.CurrentTimeLocal, UsageEventTypes.sleep);
                    _deviceUsage.SetMonitorPowerStatus(false);
                    break;
                case PowerBroadcastStatus.ResumeAutomatic:
                    // On resume the order is reversed: the monitor is marked on before the wake
                    // event is recorded.
                    _deviceUsage.SetMonitorPowerStatus(true);
                    _deviceUsage.RecordEvent(_dateTimeUtils.CurrentTimeLocal, UsageEventTypes.wake);
                    break;
            }

            return base.OnPowerEvent(powerStatus);
        }

        protected override void OnShutdown()
        {
            _logService.Log(LogLevel.Trace, "Service shutting down");
            // Recorded before the timers stop; OnStop records no event.
            _deviceUsage.RecordEvent(_dateTimeUtils.CurrentTimeLocal, UsageEventTypes.shutdown);
            StopService();
            base.OnShutdown();
        }

        protected override void OnStop()
        {
            _logService.Log(LogLevel.Trace, "Service stop requested.");
            StopService();
            _logService.Log(LogLevel.Info, "Service stop completed.");
        }

        protected void StopService()
        {
            // An Elapsed handler already running on a pool thread is not waited for.
            _usageTimer.Enabled = false;
            _policyCheckTimer.Enabled = false;
        }

        /// <summary>
        /// Console run: starts as the service does and stops when a line is read.
        /// </summary>
        public void DebugService(string[] args)
        {
            _logService.IsConsole = true;
            _logService.Log(LogLevel.Info, "Running service in debug mode, press Enter to exit.");
            // OnStart only queues ServiceInit, so its log lines may appear after this call
            // returns.
            OnStart(args);
            Console.ReadLine();
            OnStop();
        }

        /// <summary>
        /// ServiceName identifies this service to the service control manager and must match the
        /// installed name. The Can... flags make it receive session, power and shutdown events.
        /// </summary>
        void InitializeComponent()
        {
            ServiceName = Constants.ServiceName;
            CanHandleSessionChangeEvent = true;
            CanHandlePowerEvent = true;
            CanShutdown = true;
        }
    }
}
