/*
 * Reads the machine's network addresses and reports when they change. The constructor subscribes
 * to NetworkChange.NetworkAddressChanged. The handler builds a MonitorIpChangeArgs from the domain
 * name and GetNetworkInfo, then raises IpChanged. GetNetworkInfo joins the local and gateway
 * addresses of one chosen adapter with a public address fetched over HTTP. DidLocalIPChange
 * compares only the local pair against values the caller kept. SetByFamily is the shared step that
 * sorts each address into its IPv4 or IPv6 slot.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Ixbeza.Common;

namespace CtesUsgSvc
{
    /// <summary>
    /// Watches the machine's addresses and raises IpChanged with the new network details whenever
    /// an adapter's address changes.
    /// </summary>
    public class MonitorIpChange : IMonitorIpChange
    {
        readonly ILogService _logger;

        public event EventHandler<MonitorIpChangeArgs> IpChanged;

        public MonitorIpChange(ILogService logger)
        {
            _logger = logger;
            // NetworkAddressChanged is a static event that carries no details, so the handler
            // re-reads everything on each change.
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        }

        void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            var args = new MonitorIpChangeArgs() { Domain = IPGlobalProperties.GetIPGlobalProperties().DomainName };
            // Each change triggers a full re-read, including the public address request, so one
            // event can wait on the network.
            GetNetworkInfo(out args.LocalIPv4, out args.LocalIPv6, out args.PublicIPv4, out args.PublicIPv6, out args.GatewayIPv4, out args.GatewayIPv6);
            // With no subscribers nothing is raised, but the addresses have still been read.
            IpChanged?.Invoke(this, args);
        }

        public bool DidLocalIPChange(string localIPv4, string localIPv6)
        {
            string currentIPv4, currentIPv6, gatewayIPv4, gatewayIPv6;
            GetLocalAddresses(out currentIPv4, out currentIPv6, out gatewayIPv4, out gatewayIPv6);
            return currentIPv4 != localIPv4 || currentIPv6 != localIPv6;
        }

        public void GetNetworkInfo(out string localIPv4, out string localIPv6, out string publicIPv4, out string publicIPv6, out string gatewayIPv4, out string gatewayIPv6)
        {
            // The local and gateway addresses come from the same adapter.
            GetLocalAddresses(out localIPv4, out localIPv6, out gatewayIPv4, out gatewayIPv6);
            GetPublicAddress(out publicIPv4, out publicIPv6);
        }

        /// <summary>
        /// The addresses of the first adapter that is up and has a default gateway.
        /// </summary>
        void GetLocalAddresses(out string localIPv4, out string localIPv6, out string gatewayIPv4, out string gatewayIPv6)
        {
            // Slots start empty so that a family with no address stays empty, and so SetByFamily's
            // empty check lets the first address win.
            localIPv4 = localIPv6 = gatewayIPv4 = gatewayIPv6 = string.Empty;
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adapters that are down and loopback adapters are passed over.
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                var properties = adapter.GetIPProperties();
                // An adapter without a gateway is skipped, so a later adapter that has one can be
                // chosen.
                if (properties.GatewayAddresses.Count == 0)
                {
                    continue;
                }

                foreach (var address in properties.UnicastAddresses)
                {
                    SetByFamily(address.Address, ref localIPv4, ref localIPv6);
                }
                foreach (var gateway in properties.GatewayAddresses)
                {
                    SetByFamily(gateway.Address, ref gatewayIPv4, ref gatewayIPv6);
                }
                // Only the first qualifying adapter is used, in the order GetAllNetworkInterfaces
                // returns them.
                break;
            }
        }

        /// <summary>
        /// The public address, as the lookup service named by the PublicIpLookupUrl setting answers
        /// it: a body holding the address alone. Empty without the setting or an answer.
        /// </summary>
        void GetPublicAddress(out string publicIPv4, out string publicIPv6)
        {
            publicIPv4 = publicIPv6 = string.Empty;
            var url = ConfigurationManager.AppSettings["PublicIpLookupUrl"];
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            try
            {
                using (var client = new WebClient())
                {
                    IPAddress address;
                    // Trim drops the trailing newline of the body. A body that does not parse as
                    // an address leaves both values empty.
                    if (IPAddress.TryParse(client.DownloadString(url).Trim(), out address))
                    {
                        SetByFamily(address, ref publicIPv4, ref publicIPv6);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure of the request is logged at Debug and leaves the values empty, so
                // the change event is still raised.
                _logger.Log(LogLevel.Debug, "GetNetworkInfo: Public address lookup failed: " + ex.Message);
            }
        }

        static void SetByFamily(IPAddress address, ref string ipv4, ref string ipv6)
        {
            // The first address of each family wins; later ones are ignored because the slot is no
            // longer empty.
            if (address.AddressFamily == AddressFamily.InterNetwork && ipv4 == string.Empty)
            {
                ipv4 = address.ToString();
            }
            else if (address.AddressFamily == AddressFamily.InterNetworkV6 && ipv6 == string.Empty && !address.IsIPv6LinkLocal)
            {
                // Link-local IPv6 addresses (fe80::/10) are skipped, so the slot holds another
                // address or stays empty.
                ipv6 = address.ToString();
            }
        }
    }
}
