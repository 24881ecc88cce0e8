/*
 * Watches network address changes and, for the public IP and SSID change triggers, compares the
 * current public IP (fetched over HTTP) and Wi-Fi SSID with values kept in the payload schedule
 * results. When one differs it raises the matching trigger on every configured policy. Start loads
 * the saved results, subscribes to the NetworkChange event, runs an initial check and creates a
 * one-shot 120 second retry timer; Stop unsubscribes and drops the timer. Address change events
 * start the retry timer when no network or no public IP is available, and the timer's own check
 * runs without scheduling another retry.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Timers;
using Ixbeza.Common;


namespace pluggableshared
{
    /// <summary>
    /// Monitors the network events of any adapter to trigger payload updates based on network events
    /// </summary>
    public class MonitorNetworkChange : IMonitorNetworkChange, IDisposable
    {
        readonly ILogService _logger;
        readonly IPolicyConfig _policyConfig;
        readonly IPayloadScheduleResults _payloadScheduleResults;
        readonly IWifiHandler _wifiHandler;
        /// <summary>
        /// Guards creation, start, stop and disposal of _networkChangeTimer, which the event
        /// handler, the timer callback and Stop can reach from different threads.
        /// </summary>
        readonly object _timerLock = new object();

        System.Timers.Timer _networkChangeTimer = null;
        bool _started = false;

        /// <summary>
        /// Copy of the trigger types passed to Start; only PublicIpChange and SSIDChange are acted
        /// on.
        /// </summary>
        HashSet<EventTriggerTypes> _triggerTypes = new HashSet<EventTriggerTypes>();

        public MonitorNetworkChange(ILogService logger, IPolicyConfig policyConfig, IPayloadScheduleResults payloadScheduleResults, IWifiHandler wifiHandler)
        {
            _logger = logger;
            _policyConfig = policyConfig;
            _payloadScheduleResults = payloadScheduleResults;
            _wifiHandler = wifiHandler;

        }

        public  void Dispose()
        {            
            Stop();
        }


        
        /// <summary>
        /// Does nothing when the triggers are null, the monitor is already started, or neither
        /// supported trigger is requested.
        /// </summary>
        public void Start(List<EventTriggerTypes> triggerTypes)
        {
            if (triggerTypes == null)
            {
                _logger.Log(LogLevel.Verbose, "Not starting MonitorNetworkChange - null triggers requested!");
                return;
            }
            
            if (_started)
            {
                // we are already started
                return;
            }
            
            string triggerTypesStr = string.Join(",", triggerTypes);
            if( !triggerTypes.Contains(EventTriggerTypes.PublicIpChange) &&
                !triggerTypes.Contains(EventTriggerTypes.SSIDChange))
            {
                _logger.Log(LogLevel.Verbose, "Not starting MonitorNetworkChange - no supported triggers requested (" + triggerTypesStr + ").");
                return;
            }

            //load previous results from file
            _payloadScheduleResults.LoadLastResults();

            // The saved results are loaded first, so the first check compares against the last
            // stored IP and SSID instead of empty values.
            NetworkChange.NetworkAddressChanged += on_NetworkAddressChanged;

            //message
            _logger.Log(LogLevel.Verbose, $"MonitorNetworkChange: Started - Last public IP was ({_payloadScheduleResults.LastPublicIPAddress}). Triggers Requested:({triggerTypesStr})");

            _triggerTypes.Clear();
            triggerTypes.ForEach(r => _triggerTypes.Add(r));

            // The initial check passes false and the timer does not exist yet, so a failure here
            // schedules no retry.
            ProcessNetworkAddressChanged(false);

            _started = true;
            lock (_timerLock)
            {
                if (_networkChangeTimer == null)
                {
                    _networkChangeTimer = new System.Timers.Timer();
                    // With AutoReset false each start of the timer fires once; the callback passes
                    // false, so retries do not chain.
                    _networkChangeTimer.Interval = 120000; //120 seconds
                    _networkChangeTimer.AutoReset = false;
                    _networkChangeTimer.Elapsed += on_NetworkChangeTimer;
                }
            }
        }

        /// <summary>
        /// Safe to call more than once; only a started monitor unsubscribes and disposes its timer.
        /// </summary>
        public void Stop()
        {
            if (!_started)
                return;
            // The disposed timer is dropped, so a later Start creates a new one.
            lock (_timerLock)
            {
                if (_networkChangeTimer != null)
                {
                    _networkChangeTimer.Stop();
                    _networkChangeTimer.Dispose();
                    _networkChangeTimer = null;
                }
            }
            NetworkChange.NetworkAddressChanged -= on_NetworkAddressChanged;
            _logger.Log(LogLevel.Verbose, "MonitorNetworkChange: Stopped");
            _started = false;
        }

        public void on_NetworkAddressChanged(object sender, EventArgs e)
        {
            ProcessNetworkAddressChanged(true);
        }

        public void on_NetworkChangeTimer(object sender, ElapsedEventArgs e)
        {
            ProcessNetworkAddressChanged(false);
        }

        /// <summary>
        /// Called once a public IP is obtained, so a pending retry is dropped.
        /// </summary>
        public void StopNetworkChangeTimer()
        {
            lock (_timerLock)
            {
                if (_networkChangeTimer != null)
                {
                    if (_networkChangeTimer.Enabled)
                    {
                        _networkChangeTimer.Stop();
                        _logger.Log(LogLevel.Verbose, "StopNetworkChangeTimer: Timer stopped");
                    }
                }
            }
        }

        /// <summary>
        /// Only an existing, idle timer is started, so repeated events during an outage keep the
        /// pending retry's original due time.
        /// </summary>
        public void StartNetworkChangeTimer()
        {
            lock (_timerLock)
            {
                if (_networkChangeTimer != null)
                {
                    if (_networkChangeTimer != null)
                    {
                        if (!_networkChangeTimer.Enabled)
                        {
                            _networkChangeTimer.Start();
                            _logger.Log(LogLevel.Verbose, "StartNetworkChangeTimer: Starting timer");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// canRetry is true only for address change events; the saved results are written only when
        /// at least one value was obtained on this pass.
        /// </summary>
        public void ProcessNetworkAddressChanged(bool canRetry)
        {
            try
            {

                //check to see if active network is available. Otherwise start retry timer
                if (!IsAnyNetworkAvailable())
                {
                    if (canRetry)
                        StartNetworkChangeTimer();
                    _logger.Log(LogLevel.Verbose, $"ProcessNetworkAddressChanged: Received network event, but no network is available. retry: {canRetry}");
                    return;
                }

                bool bChanged = false;

                if (_triggerTypes.Contains(EventTriggerTypes.PublicIpChange))
                {
                    string public_ip_address = GetPublicIP();
                    // An empty lookup returns before the SSID check too, so neither value is
                    // updated on this pass.
                    if (String.IsNullOrEmpty(public_ip_address))
                    {
                        if (canRetry)
                            StartNetworkChangeTimer();
                        // never assume an IP will be returned
                        return;
                    }
                    StopNetworkChangeTimer();
                    // With no stored IP, as on a first run, the new IP is stored without raising a
                    // trigger.
                    if (!String.IsNullOrEmpty(_payloadScheduleResults.LastPublicIPAddress))
                    {
                        // The comparison ignores case; a change raises PublicIpChange on each
                        // policy's PolicyVersion1.
                        if (String.Compare(public_ip_address, _payloadScheduleResults.LastPublicIPAddress, true) != 0)
                        {
                            _logger.Log(LogLevel.Verbose, "ProcessNetworkAddressChanged: Public IP Changed - last:" + _payloadScheduleResults.LastPublicIPAddress + " current:" + public_ip_address);
                            foreach (var policy in _policyConfig.Policies)
                            {
                                policy.PolicyVersion1.RaisePayloadEventTrigger(EventTriggerTypes.PublicIpChange, null);
                            }
                        }
                    }
                    _payloadScheduleResults.LastPublicIPAddress = public_ip_address;
                    bChanged = true;
                }

                if (_triggerTypes.Contains(EventTriggerTypes.SSIDChange))
                {
                    var wifiInfo = _wifiHandler.GetWiFiInfo();
                    // Missing Wi-Fi info leaves the stored SSID unchanged and does not count as a
                    // change.
                    if (wifiInfo != null)
                    {
                        // the SSID of the information extracted must be different
                        string lastSSID = (_payloadScheduleResults.LastSSID == null ? String.Empty : _payloadScheduleResults.LastSSID);
                        // A null stored SSID counts as empty, so unlike the IP check, the first
                        // non-empty SSID seen after a fresh start raises the trigger.
                        if (String.Compare(wifiInfo.SSID, lastSSID, true) != 0)
                        {
                            _logger.Log(LogLevel.Verbose, "ProcessNetworkAddressChanged: SSID Changed - last:" + lastSSID + " current:" + wifiInfo.SSID);
                            foreach (var policy in _policyConfig.Policies)
                            {
                                policy.PolicyVersion1.RaisePayloadEventTrigger(EventTriggerTypes.SSIDChange, null);
                            }
                        }

                        _payloadScheduleResults.LastSSID = wifiInfo.SSID;
                        bChanged = true;
                    }
                }
                
                if (bChanged)
                    _payloadScheduleResults.UpdateAndSaveResults();
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown by a policy's trigger, is logged as a warning,
                // so the event handler and timer callback never throw.
                _logger.Log(LogLevel.Warning, "ProcessNetworkAddressChanged Failed: " + ex.Message);
            }
        }

        /// <summary>
        /// True only if the OS reports a network and at least one interface is up and is neither
        /// loopback nor tunnel nor named or described as virtual, nor the loopback adapter by
        /// description; any exception yields false.
        /// </summary>
        public bool IsAnyNetworkAvailable()
        {
            var retVal = false;
            try
            {
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if ((n.OperationalStatus == OperationalStatus.Up) &&
                            (n.NetworkInterfaceType != NetworkInterfaceType.Loopback) &&
                            (n.NetworkInterfaceType != NetworkInterfaceType.Tunnel) &&
                            (n.Description.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0) &&
                            (n.Name.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0) &&
                            (!n.Description.Equals("Microsoft Loopback Adapter", StringComparison.OrdinalIgnoreCase)))
                        {
                            retVal = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Verbose, "IsAnyNetworkAvailable Failed: " + ex.Message);
            }

            return retVal;
        }

        /// <summary>
        /// Returns the response body whatever its status code, or null when the request throws.
        /// </summary>
        public async Task<string> GetHttpResponse(string uri)
        {
            Task<string> retval = null;
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    using (HttpResponseMessage response = await client.GetAsync(uri))
                    {
                        using (HttpContent content = response.Content)
                        {
                            retval = content.ReadAsStringAsync();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Verbose, "GetHttpResponse Failed to receive response: " + ex.Message);
            }
            if (retval != null)
                return retval.Result;
            return null;
        }

        /// <summary>
        /// The URL comes from the PLUGGABLESVC_PUBLIC_IP_URL environment variable when set, else a
        /// built-in default; an empty string means no IP was found.
        /// </summary>
        public string GetPublicIP()
        {
            string ip_address = string.Empty;
            var httpGetTask = GetHttpResponse(Environment.GetEnvironmentVariable("PLUGGABLESVC_PUBLIC_IP_URL") ?? "http://ipcheck.example");
            if (httpGetTask != null)
            {
                // this call not async - running on a background thread
                string retVal = httpGetTask.Result;
                try
                {
                    // response contains the desried ip in form: "Your IP address is: 203.0.113.30<BR>" or "<font size="-1"><!--3648243220--></font>" 
                    string ipStart = "!--";
                    int ipStartPos = 0;
                    int ipEndPos = 0;
                    // A missing marker (IndexOf -1) leaves the start below the marker's length.
                    ipStartPos = retVal.IndexOf(ipStart) + ipStart.Length;
                    // First format: a decimal number between the comment markers is parsed as a
                    // 32-bit unsigned value and converted with IPAddress; zero is ignored.
                    if (ipStartPos >= ipStart.Length)
                    {
                        ipEndPos = retVal.IndexOf("-->", ipStartPos);
                        if (ipEndPos > ipStartPos)
                        {
                            uint longIP = uint.Parse(retVal.Substring(ipStartPos, ipEndPos - ipStartPos));
                            if (longIP > 0)
                            {
                                ip_address = new IPAddress(longIP).ToString();
                            }
                        }
                    }
                    // Second format, tried only when the first gave nothing: the trimmed text
                    // after "address is:" up to "<BR". If either marker is missing the positions
                    // fail the check below and the IP stays empty.
                    if (string.IsNullOrEmpty(ip_address))
                    {
                        ipStart = "address is:";
                        ipStartPos = retVal.IndexOf(ipStart) + ipStart.Length;
                        ipEndPos = retVal.IndexOf("<BR", ipStartPos);
                        if (ipStartPos >= ipStart.Length && ipEndPos > ipStartPos)
                        {
                            ip_address = retVal.Substring(ipStartPos, ipEndPos - ipStartPos).Trim();
                        }
                    }
                    _logger.Log(LogLevel.Verbose, "GetPublicIP IP:" + ip_address);
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Verbose, "GetPublicIP Failed. response:" + retVal + " error: " + ex.Message);
                }
            }
            return ip_address;
        }
    }
}
