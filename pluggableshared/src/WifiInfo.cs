/*
 * Wi-Fi SSID, MAC address and description, each starting as an empty string.
 */
namespace pluggableshared
{
    public class WifiInfo
    {
        public string SSID { get; set; } = string.Empty;
        public string MacAddress { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }
}
