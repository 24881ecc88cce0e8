/*
 * Declares a single call that returns a WifiInfo.
 */
namespace pluggableshared
{
    public interface IWifiHandler
    {
        WifiInfo GetWiFiInfo();
    }
}
