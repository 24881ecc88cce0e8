/*
 * Runs "netsh wlan show interfaces", scans its text for the SSID and BSSID lines, and returns them
 * through out values.
 */
using System;
using System.Diagnostics;

namespace CtesUsgSvc
{
    /// <summary>
    /// The Wi-Fi network the machine is on, as netsh reports it.
    /// </summary>
    public static class WiFiLib
    {
        /// <summary>
        /// False when netsh cannot run or names no SSID.
        /// </summary>
        public static bool GetWiFiInfoFromNetsh(out string networkSSID, out string bssId)
        {
            networkSSID = string.Empty;
            bssId = string.Empty;
            try
            {
                var startInfo = new ProcessStartInfo("netsh", "wlan show interfaces")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using (var process = Process.Start(startInfo))
                {
                    // The output is read to its end before WaitForExit, so a full output pipe
                    // cannot stall netsh while this call waits.
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    // "    SSID                   : name" and "    BSSID                  : aa:bb:..."
                    foreach (var line in output.Split('\n'))
                    {
                        // The line is split at the first colon only, so a BSSID value such as
                        // aa:bb:... keeps its colons; lines without a colon are skipped.
                        var parts = line.Split(new[] { ':' }, 2);
                        if (parts.Length != 2)
                        {
                            continue;
                        }

                        var name = parts[0].Trim();
                        // Names are compared exactly after trimming, so the BSSID line never
                        // matches SSID. With several interfaces, the last matching lines win.
                        if (name == "SSID")
                        {
                            networkSSID = parts[1].Trim();
                        }
                        else if (name == "BSSID")
                        {
                            bssId = parts[1].Trim();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Returns false; the out values keep whatever was set before the failure.
                return false;
            }
            // True needs an SSID; the BSSID may still be empty.
            return networkSSID != string.Empty;
        }
    }
}
