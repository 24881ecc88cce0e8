/*
 * Finds the Wi-Fi network the machine is on, with the adapter's MAC address and description, by
 * running external tools and parsing their text. On Linux each adapter that is up is probed with
 * nmcli, then networkctl, then iw, stopping at the first result that has an SSID. Elsewhere netsh
 * wlan show interfaces is parsed line by line. Every tool runs through the injected process
 * utility, and each method that runs one logs exceptions instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Ixbeza.Common;
using Ixbeza.PluginManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace pluggableshared
{
    public class WifiHandler : IWifiHandler
    {
        /// <summary>
        /// Read only for its Linux distro, which decides whether networkctl is tried.
        /// </summary>
        private readonly IPluginLoader _pluginLoader;
        public Ixbeza.Common.ILogService Logger { get; private set; }

        /// <summary>
        /// Callers treat a false return as failure and read the tool's output from the string
        /// passed by reference.
        /// </summary>
        public Ixbeza.Common.IProcessUtils ProcessUtils { get; private set; }

        public WifiHandler(
            Ixbeza.Common.ILogService logger,
            Ixbeza.Common.IProcessUtils process_utils,
            IPluginLoader pluginLoader)
        {
            Logger = logger;
            ProcessUtils = process_utils;
            _pluginLoader = pluginLoader;
        }

        // Get Wifi Info
        public WifiInfo GetWiFiInfo()
        {
            // On Linux the adapters are asked through nmcli, networkctl or iw.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // This can return null, whereas the netsh path below returns a WifiInfo with empty
                // fields when nothing parses.
                return GetWifiInfoLinux(NetworkInterface.GetAllNetworkInterfaces());
            }

            // Elsewhere via netsh. A failed or empty netsh run still returns a WifiInfo with
            // empty fields. Null comes only from an exception.
            WifiInfo? wifi_info = null;
            try
            {
                wifi_info = new WifiInfo();
                string output_str = string.Empty;
                if (ProcessUtils.StartProcessAndWait("netsh", "wlan show interfaces", ref output_str) && !string.IsNullOrEmpty(output_str))
                {
                    // Splits on the platform newline, drops empty lines and trims each one, so the
                    // lookups below ignore netsh's indentation.
                    var lines = output_str.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim());

                    // Uses the first line with SSID but not BSSID. "SSID : Home" splits on ':'
                    // into two parts and gives Home; an SSID containing a colon gives more parts
                    // and leaves SSID empty.
                    var line_ssid = lines.Where(l => l.Contains("SSID") && !l.Contains("BSSID")).FirstOrDefault();
                    if (line_ssid != null)
                    {
                        var key_value_ssid = line_ssid.Split(':').Select(r => r.Trim()).ToArray();
                        if (key_value_ssid.Count() == 2)
                        {
                            wifi_info.SSID = key_value_ssid[1];
                        }
                    }

                    // "Physical address : aa:bb:cc:dd:ee:ff" splits into seven parts, the label
                    // plus six octets, which are rejoined with colons; any other count leaves
                    // MacAddress empty.
                    var line_mac = lines.Where(l => l.Contains("Physical address")).FirstOrDefault();
                    if (line_mac != null)
                    {
                        var key_value_mac = line_mac.Split(':').Select(r => r.Trim()).ToArray();
                        if (key_value_mac.Count() == 7)
                        {
                            wifi_info.MacAddress = $"{key_value_mac[1]}:{key_value_mac[2]}:{key_value_mac[3]}:{key_value_mac[4]}:{key_value_mac[5]}:{key_value_mac[6]}";
                        }
                    }

                    var line_description = lines.Where(l => l.Contains("Description")).FirstOrDefault();
                    if (line_description != null)
                    {
                        var key_value_desc = line_description.Split(':').Select(r => r.Trim()).ToArray();
                        if (key_value_desc.Count() == 2)
                        {
                            wifi_info.Description = key_value_desc[1];
                        }
                    }

                }
            }
            catch (Exception e)
            {
                // Fields parsed before the exception are discarded, so the caller gets null rather
                // than a partial result.
                wifi_info = null;

                Logger.Log(LogLevel.Error, "GetWiFiInfo failed:" + e.Message);
            }

            return wifi_info;
        }

        /// <summary>
        /// Adapters are visited in array order, and for each the tools run nmcli first. The first
        /// result with a non-empty SSID is returned, so nmcli's answer wins whenever it has one.
        /// </summary>
        public WifiInfo? GetWifiInfoLinux(NetworkInterface[] adapters)
        {
            WifiInfo? wifiInfo = null;
            // A null or empty array returns null without running any tool.
            if (adapters == null || adapters.Length == 0)
            {
                return wifiInfo;
            }

            foreach (NetworkInterface adapter in adapters)
            {
                if (adapter.OperationalStatus != OperationalStatus.Up)
                    continue;

                // Every attempt reassigns wifiInfo, so a later null replaces an earlier result,
                // and a result with an empty SSID does not stop the search.
                if ((wifiInfo = GetWifiInfoLinuxNmcli(adapter)) != null && !string.IsNullOrEmpty(wifiInfo?.SSID))
                   return wifiInfo;

                // networkctl runs only when the loader is the concrete PluginLoader and its
                // LinuxDistro is not "rhel"; otherwise iw is tried next.
                if (_pluginLoader is PluginLoader &&
                    (_pluginLoader as PluginLoader)?.LinuxDistro != "rhel" &&
                    (wifiInfo = GetWifiInfoLinuxNetworkctl(adapter)) != null && !string.IsNullOrEmpty(wifiInfo?.SSID))
                   return wifiInfo;

                if ((wifiInfo = GetWifiInfoLinuxIw(adapter)) != null && !string.IsNullOrEmpty(wifiInfo?.SSID))
                   return wifiInfo;
            }

            // Null when no adapter was up; otherwise whatever the last tool tried returned.
            return wifiInfo;
        }

        /// <summary>
        /// Accepts the adapter only if networkctl's JSON status is not unmanaged, has a Type
        /// containing wlan, and reports an SSID. Any failed check returns null.
        /// </summary>
        public WifiInfo? GetWifiInfoLinuxNetworkctl(NetworkInterface adapter)
        {
            if (string.IsNullOrEmpty(adapter?.Name))
                return null;

            try
            {
                string output_str = string.Empty;

                bool process_result = ProcessUtils.StartProcessAndWait("networkctl",
                    $"--json=pretty --lines 0 status {adapter.Name}",
                    ref output_str);

                if (!process_result)
                   return null;

                if (string.IsNullOrEmpty(output_str))
                   return null;

                // Output that is not a JSON object throws, is caught below, and ends in null.
                var json = JsonConvert.DeserializeObject<JObject>(output_str);

                string? AdministrativeState = json["AdministrativeState"]?.ToString();
                // A missing AdministrativeState also rejects the adapter; the match ignores case.
                if (AdministrativeState == null || AdministrativeState.IndexOf("unmanaged", StringComparison.OrdinalIgnoreCase) >= 0)
                 return null;

                string? Type = json["Type"]?.ToString();
                // E.g. "wlan" passes, while "ether" returns null.
                if (Type == null || Type.IndexOf("wlan", StringComparison.OrdinalIgnoreCase) < 0)
                    return null;

                string? ssid = json["SSID"]?.ToString();
                if (string.IsNullOrEmpty(ssid))
                    return null;

                WifiInfo wifiInfo = new WifiInfo();
                wifiInfo.SSID = ssid;
                // Taken from Model, so it is null rather than empty when that field is absent.
                wifiInfo.Description = json["Model"]?.ToString();

                // networkctl terse does not return MAC address. so fill MAC address with network interface GetPhysicalAddress
                byte[] address = adapter.GetPhysicalAddress()?.GetAddressBytes();
                // Each byte becomes two lower-case hex digits joined by colons, e.g. 0xAA 0x01
                // gives aa:01. An empty address leaves the empty default.
                if (address != null && address.Length > 0)
                    wifiInfo.MacAddress = string.Join(":", address.Select(b => b.ToString("x2")));

                return wifiInfo;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warning, $"GetWifiInfoLinuxNetworkctl exception. message:{ex.Message} name:{adapter?.Name}");

            }

            return null;
        }

        /// <summary>
        /// Splits each line at its first colon only, e.g. "GENERAL.STATE:100 (connected)" gives key
        /// GENERAL.STATE and value "100 (connected)". Lines without a colon or with an empty key
        /// are dropped, a repeated key keeps its last value, and blank input gives an empty map.
        /// </summary>
        public static Dictionary<string, string> ParseNmcli(string nmcliOutput)
        {
            Dictionary<string, string> resultDict = new Dictionary<string, string>();

            if (string.IsNullOrWhiteSpace(nmcliOutput))
            {
                return resultDict;
            }

            // Splitting on both characters and dropping empty entries handles LF and CRLF output
            // alike.
            char[] separators = new char[] { '\n', '\r' };
            var lines = nmcliOutput.Split(separators, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                int colonIndex = line.IndexOf(':');
                if (colonIndex != -1)
                {
                    string key   = line.Substring(0, colonIndex).Trim();
                    string value = line.Substring(colonIndex + 1).Trim();

                    if (!string.IsNullOrEmpty(key))
                    {
                        resultDict[key] = value;
                    }
                }
            }

            return resultDict;
        }

        /// <summary>
        /// Null for a missing key, so callers can tell absence from an empty value.
        /// </summary>
        public static string? GetNmcliValue(Dictionary<string, string> nmcliDict, string key)
        {
            if (nmcliDict.TryGetValue(key, out var value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// Accepts the adapter only if NetworkManager reports it as managed, of wifi type and
        /// connected. The SSID is then read from the connection profile, falling back to the
        /// connection name.
        /// </summary>
        public WifiInfo? GetWifiInfoLinuxNmcli(NetworkInterface adapter)
        {
            // if adapter name is null return null
            if (string.IsNullOrEmpty(adapter?.Name))
                return null;

            try
            {
                string output_str = string.Empty;
                // --terse with --mode multiline prints one FIELD:value pair per line, the shape
                // ParseNmcli expects.
                bool process_result = ProcessUtils.StartProcessAndWait("nmcli",
                                    $"--fields GENERAL.PRODUCT,GENERAL.NM-MANAGED,GENERAL.TYPE,GENERAL.CONNECTION,GENERAL.HWADDR,GENERAL.STATE " +
                                    $"--escape yes --terse --colors no --wait 10 --mode multiline dev show {adapter.Name}",
                                    ref output_str);

                if (!process_result)
                    return null;

                if (string.IsNullOrEmpty(output_str))
                    return null;

                // Each check below is a case-insensitive substring test, and a missing field fails
                // it because the null lookup makes the comparison false. The state must contain
                // "(connected)", so "100 (connected)" passes and "30 (disconnected)" does not.
                var nmcliDict = ParseNmcli(output_str);

                // "yes" means network interface is managed
                if (!(GetNmcliValue(nmcliDict, "GENERAL.NM-MANAGED")?.IndexOf("yes", StringComparison.OrdinalIgnoreCase) >= 0))
                    return null;

                bool isWifi = GetNmcliValue(nmcliDict, "GENERAL.TYPE")?.IndexOf("wifi", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isWifi)
                    return null;

                // "connected" means network interface is enabled and connected
                if (!(GetNmcliValue(nmcliDict, "GENERAL.STATE")?.Contains("(connected)", StringComparison.OrdinalIgnoreCase) ?? false))
                    return null;

                string? connection = GetNmcliValue(nmcliDict, "GENERAL.CONNECTION");
                string? mac = GetNmcliValue(nmcliDict, "GENERAL.HWADDR");
                string? description = GetNmcliValue(nmcliDict, "GENERAL.PRODUCT");

                if (isWifi)
                {
                    // The profile lookup is skipped for an empty name, for "--", and for names
                    // containing a double quote, which would break the quoted argument. Those
                    // cases use the raw connection value.
                    string? ssid = null;

                    // if nmcli -f GENERAL.CONNECTION returns a connection name, this will check if it is an Wi-Fi connection
                    // if it is, it will get the ssid from "802-11-wireless.ssid" otherwise just use the connection name as the ssid
                    if (!string.IsNullOrEmpty(connection) && connection != "--" && !connection.Contains('"'))
                    {
                        string output_ssid = string.Empty;
                        // Output is "802-11-wireless.ssid:<name>". Removing the prefix and
                        // trimming turns "802-11-wireless.ssid:Office" into "Office".
                        bool process_result_ssid = ProcessUtils.StartProcessAndWait("nmcli",
                            $"-t -f 802-11-wireless.ssid connection show \"{connection}\"",
                            ref output_ssid);

                        if (process_result_ssid && !string.IsNullOrWhiteSpace(output_ssid))
                        {
                            ssid = output_ssid.Replace("802-11-wireless.ssid:", "").Trim();
                        }
                    }

                    // A failed or empty lookup keeps the connection name as the SSID.
                    if (string.IsNullOrEmpty(ssid))
                    {
                        ssid = connection;
                    }

                    // Null only when neither the lookup nor the connection name gave anything.
                    return string.IsNullOrEmpty(ssid) ? null : new WifiInfo { SSID = ssid, MacAddress = mac, Description = description };
                }
                else
                {
                    return string.IsNullOrEmpty(connection) ? null : new WifiInfo { SSID = connection, MacAddress = mac, Description = description };
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warning, $"GetWifiInfoLinuxNmcli exception. message:{ex.Message} name:{adapter?.Name}");
            }

            return null;
        }

        /// <summary>
        /// Reads the SSID from "iw dev &lt;name&gt; info" and takes the description and MAC from
        /// the .NET adapter. No managed or connected state is checked, and output without an ssid
        /// line yields null.
        /// </summary>
        public WifiInfo? GetWifiInfoLinuxIw(NetworkInterface adapter)
        {
            if (adapter == null)
            {
                Logger.Log(LogLevel.Debug, "GetWifiInfoLinuxIw - adapter null");
                return null;
            }

            try
            {
                string networkInterfaceName = adapter.Name;

                string iw_output_str = string.Empty;
                string iw_process = "iw";
                string iw_process_args = $"dev {networkInterfaceName} info";
                Logger.Log(LogLevel.Debug, $"GetWifiInfoLinuxIw - Running command: {iw_process} {iw_process_args}");

                // Run "iw dev <network interface name>" to get the information from the active Wi-Fi connection of the provided network interface
                bool process_result = ProcessUtils.StartProcessAndWait(iw_process, iw_process_args, ref iw_output_str);
                if (!process_result)
                {
                    Logger.Log(LogLevel.Debug, $"GetWifiInfoLinuxIw - StartProcessAndWait false");
                    return null;
                }

                if (string.IsNullOrEmpty(iw_output_str))
                {
                    Logger.Log(LogLevel.Debug, $"GetWifiInfoLinuxIw - iw_output_str empty");
                    return null;
                }
                Logger.Log(LogLevel.Debug, $"GetWifiInfoLinuxIw - iw_output_str: {iw_output_str}");

                // process the output from iw
                // example iw_output_str if connected to a Wi-Fi network, text in the `ssid` line is the name of the connected Wi-Fi network
                /* example iw_output_str if connected to a Wi-Fi network
                    Interface wlp4s0
                    ifindex 3
                    wdev 1
                    type managed
                    wiphy 0
                    channel 1 (2412 MHz), width: 20 MHz, center1: 2412 MHz
                    txpower 22.00 dBm
                    multicast TXQ:
                        qsz-byt    qsz-pkt flows   drops   marks   overlmt hashcol tx-bytes        tx-packets
                        0          0       0       0        2       0       0       2574923          6392
                    ssid <ssid name>

                    */
                string? line_ssid = iw_output_str
                    .Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(r => r.Trim())
                    .FirstOrDefault(l => l.StartsWith("ssid", StringComparison.OrdinalIgnoreCase));
                // Lines were trimmed, so the indented "ssid <name>" line matches StartsWith
                // ignoring case. The first match is used.
                if (line_ssid == null)
                {
                    Logger.Log(LogLevel.Debug, $"GetWifiInfoLinuxIw - line_ssid empty");
                    return null;
                }

                string? key_value_ssid_pattern = @"^ssid\s+";
                // Splitting "ssid Home Net" on the anchored ^ssid\s+ gives "" and "Home Net", so
                // spaces inside the name survive. A bare "ssid" line has no whitespace to match,
                // yields one part and is rejected below.
                string[]? key_value_ssid = Regex.Split(line_ssid, key_value_ssid_pattern, RegexOptions.IgnoreCase)
                    .Select(r => r.Trim())
                    .ToArray();
                if (key_value_ssid == null || key_value_ssid.Length != 2)
                {
                    Logger.Log(LogLevel.Debug, $"GetWifiInfoLinuxIw - key_value_ssid wrong");
                    return null;
                }

                WifiInfo wifiInfo = new WifiInfo();
                wifiInfo.SSID = key_value_ssid[1];
                // Uses the .NET adapter's own description, not anything from iw.
                wifiInfo.Description = adapter.Description;

                // iw output does not return MAC address. so fill MAC address with network interface GetPhysicalAddress
                byte[] address = adapter.GetPhysicalAddress()?.GetAddressBytes();
                if (address != null && address.Length > 0)
                    wifiInfo.MacAddress = string.Join(":", address.Select(b => b.ToString("x2")));

                return wifiInfo;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warning, $"GetWifiInfoLinuxIw exception. message:{ex.Message} name:{adapter?.Name}");
            }

            return null;
        }
    }
}
