using Ixbeza.Common;
using System;
using System.Diagnostics;
using Newtonsoft.Json;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Tracks one process by pid: focus seconds per collection interval, runtime between collection
    /// stamps, and optionally the processor time delta and working set.
    /// </summary>
    public class ApplicationMetric : IApplicationMetric
    {
        private readonly ILogService _logger;
        private readonly IProcessUtils _processUtils;
        private readonly IDateTimeUtils _dateTimeUtils;
        private readonly ISessionManagement _sessionManagement;
        private double deltaProcessorTimeMs = 0;
        private double lastTotalProcessorTimeMs = 0;
        private bool _isrunning;

        private IProcess p;

        private double totalInFocusSec;
        private DateTime? lastInFocusTime;

        private bool _hasFocus;
        private DateTime? initialCollectionTime;
        private DateTime? lastCollectionTime;

        public ApplicationMetric(
            ILogService logger,
            IProcessUtils processUtils,
            IDateTimeUtils dateTimeutils,
            ISessionManagement sessionManagement,
            string name,
            int pid,
            int sessionId,
            string path,
            Application registeredApplication,
            string username,
            bool includePerformanceData
        )
        {
            _logger = logger;
            _processUtils = processUtils;
            _dateTimeUtils = dateTimeutils;
            _sessionManagement = sessionManagement;

            Pid = pid;
            SessionId = (uint)sessionId;
            // name and path must be non-null; both are stored lowercased.
            Name = name.ToLower();
            Path = path.ToLower();
            Username = username;
            _isrunning = true;
            RegisteredApplication = registeredApplication;
            IncludePerformanceData = includePerformanceData;

            // The first sample is taken here. With performance data on, it only records the
            // baseline, so DeltaProcessorTime starts at 0.
            UpdateMetrics();
        }

        [JsonIgnore]
        public bool IsRunning
        {
            get
            {
                return _isrunning;
            }

            set
            {
                // Stopping stamps lastCollectionTime so RuntimeSeconds ends at the stop time.
                if (!value)
                    lastCollectionTime = _dateTimeUtils.CurrentTimeUtc;
                _isrunning = value;
            }
        }

        public bool IncludePerformanceData { get; set; }
        public int Pid { get; private set; }
        public uint SessionId { get; private set; }
        public string Name { get; private set; }
        public string Path { get; private set; }
        public string Username { get; private set; }
        public Application RegisteredApplication { get; private set; }

        public long WorkingSet { get; private set; }

        public double DeltaProcessorTime
        {
            get { return deltaProcessorTimeMs; }
        }

        public double RuntimeSeconds
        {
            get
            {
                // Returns 0 unless both stamps exist and the last is later. For example, initial
                // 10:00:00 and last 10:00:30 give 30.
                if (initialCollectionTime.HasValue && lastCollectionTime.HasValue && lastCollectionTime > initialCollectionTime)
                    return (lastCollectionTime.Value - initialCollectionTime.Value).TotalSeconds;
                return 0;
            }
        }

        public double InFocusSeconds { get; private set; }

        public bool HasFocus
        {
            get { return _hasFocus; }
            set
            {
                // Gaining focus while already timing keeps the original start.
                if (value == true)
                {
                    // if this is the first time we've capture data for this app
                    // make it in focus, otherwise wait until we get a focus event
                    // to mark a start for lastInFocusTime.
                    if (lastInFocusTime == null)
                    {
                        lastInFocusTime = _dateTimeUtils.CurrentTimeUtc;
                    }
                }
                else
                {
                    //Capture time the app came out of focus last, used to record the timer
                    //at the next process update interval.
                    DateTime currentCollectionTime = _dateTimeUtils.CurrentTimeUtc;
                    // Losing focus banks the elapsed span and stops timing. For example, focus at
                    // 10:00:00 lost at 10:00:20 adds 20 seconds.
                    if (lastInFocusTime != null && currentCollectionTime > lastInFocusTime)
                    {
                        totalInFocusSec += (currentCollectionTime - lastInFocusTime.Value).TotalSeconds;
                    }

                    lastInFocusTime = null;
                }

                _hasFocus = value;
            }
        }

        public void ResetMetricTimes()
        {
            // keep lastInFocusTime as we want to know the accumulated amount of in focus time
            // for this running session. 
            DateTime currentCollectionTime = _dateTimeUtils.CurrentTimeUtc;
            // Both stamps are set to now, so RuntimeSeconds reads 0 until the next update.
            InFocusSeconds = 0;
            totalInFocusSec = 0;
            initialCollectionTime = currentCollectionTime;
            lastCollectionTime = currentCollectionTime;

            if (lastInFocusTime != null)
            {
                // App is not running so zero the focus times.
                if (_isrunning == false)
                {
                    lastInFocusTime = null;
                }
                else
                {
                    lastInFocusTime = currentCollectionTime;
                }
            }
        }

        public void UpdateMetrics()
        {
            try
            {
                // if lastInFocusTime is set, save the amount of time in focus since
                // this was last called. The next time GetAppInfo is called, we can show 
                // the number of seconds it was in focus.
                DateTime currentCollectionTime = _dateTimeUtils.CurrentTimeUtc;

                if (lastInFocusTime != null)
                {
                    var session = _sessionManagement.GetSessionFromId(SessionId);
                    // Nothing accrues while lastCollectionTime is null or the session is locked.
                    // lastInFocusTime still moves forward below, so locked time is dropped rather
                    // than carried over.
                    if (currentCollectionTime > lastCollectionTime && session.IsUnlocked) // if endpoint is locked and app is in focus, let's not count this metric
                        totalInFocusSec += (currentCollectionTime - lastInFocusTime.Value).TotalSeconds;
                    
                    // if the app is no longer running then reset this to null.
                    if (_isrunning == false)
                    {
                        lastInFocusTime = null;
                    }
                    else
                    {
                        lastInFocusTime = currentCollectionTime;
                    }
                }

                // report the amount of focus time since the last time we looked at this process
                InFocusSeconds = totalInFocusSec;
                // reset the amount in focus total. Everytivme we collect this data it should restart from zero.
                totalInFocusSec = 0;

                // if the app is not running, we don't need to go any further as it will
                // only hold onto stale state.
                if (_isrunning == false)
                {
                    // Focus was already reported above, so a stopped app's last focus interval
                    // still shows in InFocusSeconds.
                    return;
                }

                // This a weird bit of sematics we need to follow here. If you create a
                // process object for a process and the process no longer exist, the 
                // object reference doesn't raise an exception.  In this case we
                // don't want to treat it as a running process if it is the same
                // pid as the last GetAppInfo call.
                // to be considered running we have to have not exitted.
                if (p == null)
                {
                    // The process object is looked up once and reused. A failed lookup marks the
                    // metric not running, and nothing in this method sets it running again.
                    try
                    {
                        p = _processUtils.GetProcessById(Pid);
                        // we should never hit this point, but if we do mark the app
                        // as not running.
                        if (p == null)
                        {
                            lastInFocusTime = null;
                            _isrunning = false;
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Log(LogLevel.Debug, $"Failed to Update metrics for app {Name} (pid:{Pid}) - {e.Message}");
                        lastInFocusTime = null;
                        _isrunning = false;
                        return;
                    }
                    
                }

                // An exited process stops focus timing and leaves WorkingSet and
                // DeltaProcessorTime at their last values.
                if (p.HasExited)
                {
                    lastInFocusTime = null;
                    _isrunning = false;
                    return;
                }

                // At this point we want to update all the metrics.
                lastCollectionTime = _dateTimeUtils.CurrentTimeUtc;

                // Skip Processor and Process calls if not needed since they are expensive.
                if (IncludePerformanceData == false)
                {
                    // Without performance data only lastCollectionTime advances. WorkingSet and
                    // DeltaProcessorTime keep their earlier values, which start at 0.
                    return;
                }

                if (initialCollectionTime == null)
                {
                    // The first performance sample records the baseline only and leaves the delta
                    // unchanged.
                    initialCollectionTime = _dateTimeUtils.CurrentTimeUtc;
                }
                else
                {
                    // TotalProcessorTime can conflict with RuntimeSeconds. RuntimeSeconds may be reset after a 
                    // configured time. TotalProcessorTime is heavier and would require us to take a session
                    // snapshot. 
                    deltaProcessorTimeMs = p.TotalProcessorTime.TotalMilliseconds - lastTotalProcessorTimeMs;
                }

                // Only recollect process information if a delta in TotalProcessorTime has occurred
                // This avoids expensive Process collection if its unnecessary.
                if (deltaProcessorTimeMs > 0)
                    p.Refresh();

                WorkingSet = p.WorkingSet64; // recollects information stored from refresh
                // Baseline for the next delta. For example, 1500 ms now and 1800 ms next time give
                // a delta of 300.
                lastTotalProcessorTimeMs = p.TotalProcessorTime.TotalMilliseconds;
            }
            catch (Exception e)
            {
                // An exception whose message says the process has exited marks it not running. Any
                // other failure is logged and the metric stays running.
                if (e.Message.Contains("has exited"))
                {
                    _logger.Log(LogLevel.Debug, $"Failed to Update metrics for app {Name} (pid:{Pid}) - {e.Message}");
                    _isrunning = false;
                }
                else
                {
                    _logger.Log(LogLevel.Information, $"Failed to Update metrics for app {Name} (pid:{Pid}) - {e.Message}");
                }
            }
        }
    }
}
