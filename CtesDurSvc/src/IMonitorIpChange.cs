/*
 * Contract of a network watcher: an IpChanged event, a local address comparison, and a read of
 * current local, public and gateway addresses.
 */
using System;

namespace CtesUsgSvc
{
    public interface IMonitorIpChange
    {
        event EventHandler<MonitorIpChangeArgs> IpChanged;
        bool DidLocalIPChange(string localIPv4, string localIPv6);
        void GetNetworkInfo(out string localIPv4, out string localIPv6, out string publicIPv4, out string publicIPv6, out string gatewayIPv4, out string gatewayIPv6);
    }
}
