using System;

namespace CtesUsgSvc
{
    /// <summary>
    /// The network details at an address change. Fields, so they can be passed as out arguments.
    /// </summary>
    public class MonitorIpChangeArgs : EventArgs
    {
        public string Domain;
        public string LocalIPv4;
        public string LocalIPv6;
        public string PublicIPv4;
        public string PublicIPv6;
        public string GatewayIPv4;
        public string GatewayIPv6;
    }
}
