/*
 * Provides two helpers for the .NET side: a logger that meets ILogService but discards every
 * message, and a lookup from the framework's NetworkInterfaceType enum to fixed string names. The
 * logger keeps no state except its IsConsole flag, so the level it reports never changes. The
 * network table is built on the first read of its property and cached in a static field. Every
 * later read returns that same dictionary instance.
 */
using System;
using System.Collections.Generic;

using System.Net.NetworkInformation;
using System.Net.Sockets;
using Ixbeza.Common;

namespace builtin
{
    /// <summary>
    /// Implements ILogService with empty bodies, so it can be passed wherever a log service is
    /// required without producing any output.
    /// </summary>
    public class FakeLogger : ILogService
    {
        /// <summary>
        /// Plain auto-property; whatever is assigned is stored and returned, and none of the
        /// logging methods here read it.
        /// </summary>
        public bool IsConsole
        {
            set;
            get;
        }

        /// <summary>
        /// Always returns 6. SetLogLevel stores nothing, so an earlier call to it does not change
        /// this result.
        /// </summary>
        public int GetCurrentLogLevel()
        {
            return 6;

        }
        /// <summary>
        /// Ignores the message and the format arguments, so no formatting work runs and a
        /// mismatched argument list cannot throw here.
        /// </summary>
        public void Log(LogLevel logLevel, string message, params object[] args)
        { 
        }

        public void Log(LogLevel logLevel, string message)
        { 
        }

        /// <summary>
        /// Has no effect; the requested level is not recorded anywhere.
        /// </summary>
        public void SetLogLevel(LogLevel logLevel)
        { 
        }
    }

    /// <summary>
    /// Each constant is the string form of one NetworkInterfaceType member and is used as a value
    /// in the lookup table below.
    /// </summary>
    public class DotnetSupportedNetworkTypes
    {
        public const String NETWORK_TYPE_ETHERNET = "Ethernet";
        public const String NETWORK_TYPE_ETHER3MEGA = "Ethernet3Megabit";
        public const String NETWORK_TYPE_FASTETHERT = "FastEthernetT";
        public const String NETWORK_TYPE_FASTETHERNETFX = "FastEthernetFx";
        public const String NETWORK_TYPE_ATM = "Atm";
        public const String NETWORK_TYPE_BASICISDN = "BasicIsdn";
        public const String NETWORK_TYPE_FDDI = "Fddi";
        public const String NETWORK_TYPE_ISDN = "Isdn";
        public const String NETWORK_TYPE_PRIMARYISDN = "PrimaryIsdn";
        public const String NETWORK_TYPE_GIBABITETHERNET = "GigabitEthernet";
        public const String NETWORK_TYPE_ASYMDSL = "AsymmetricDsl";
        public const String NETWORK_TYPE_SYMDSL = "SymmetricDsl";
        public const String NETWORK_TYPE_MULTIRATESYMDSL = "MultiRateSymmetricDsl";
        public const String NETWORK_TYPE_RATEADAPTDSL = "RateAdaptDsl";
        public const String NETWORK_TYPE_VERYHIGHSPEEDDSL = "VeryHighSpeedDsl";
        public const String NETWORK_TYPE_GENERICMODEM = "GenericModem";
        public const String NETWORK_TYPE_HIGHPERFSERIALBUS = "HighPerformanceSerialBus";
        public const String NETWORK_TYPE_IPOVERATM = "IPOverAtm";
        public const String NETWORK_TYPE_PPP = "Ppp";
        public const String NETWORK_TYPE_TOKENRING = "TokenRing";
        public const String NETWORK_TYPE_SLIP = "Slip";
        public const String NETWORK_TYPE_TUNNEL = "Tunnel";
        public const String NETWORK_TYPE_WWANPP = "Wwanpp";
        public const String NETWORK_TYPE_WWANPP2 = "Wwanpp2";
        public const String NETWORK_TYPE_WMAN = "Wman";
        /// <summary>
        /// This is the only name that differs from its enum member: Wireless80211 maps to "WiFi".
        /// </summary>
        public const String NETWORK_TYPE_WIRELESS = "WiFi";
        public const String NETWORK_TYPE_UNKNOWN = "Unknown";


        /// <summary>
        /// Backing field for the lazily built table; it stays null until the first read of the
        /// property.
        /// </summary>
        private static Dictionary<NetworkInterfaceType, String> dictNetworkInterfaceTypeEnumToStr_;
        public static Dictionary<NetworkInterfaceType, String> dictNetworkInterfaceTypeEnumToStr
        {
            get
            {
                // Builds the table only on the first read. After that the cached instance is
                // returned, so changes a caller makes to the dictionary are seen by every later
                // caller.
                if (dictNetworkInterfaceTypeEnumToStr_ == null)
                {
                    // NetworkInterfaceType.Loopback has no entry. Looking it up with the indexer
                    // throws KeyNotFoundException, while TryGetValue returns false.
                    dictNetworkInterfaceTypeEnumToStr_ = new Dictionary<NetworkInterfaceType, string>()
                    {
                        { NetworkInterfaceType.Atm, NETWORK_TYPE_ATM },
                        { NetworkInterfaceType.Ethernet, NETWORK_TYPE_ETHERNET },
                        { NetworkInterfaceType.GigabitEthernet, NETWORK_TYPE_GIBABITETHERNET },
                        { NetworkInterfaceType.Ethernet3Megabit, NETWORK_TYPE_ETHER3MEGA },
                        { NetworkInterfaceType.FastEthernetFx, NETWORK_TYPE_FASTETHERNETFX },
                        { NetworkInterfaceType.FastEthernetT, NETWORK_TYPE_FASTETHERT },
                        { NetworkInterfaceType.Fddi, NETWORK_TYPE_FDDI },
                        { NetworkInterfaceType.BasicIsdn, NETWORK_TYPE_BASICISDN },
                        { NetworkInterfaceType.Isdn, NETWORK_TYPE_ISDN },
                        { NetworkInterfaceType.PrimaryIsdn, NETWORK_TYPE_PRIMARYISDN },
                        { NetworkInterfaceType.GenericModem, NETWORK_TYPE_GENERICMODEM },
                        { NetworkInterfaceType.HighPerformanceSerialBus, NETWORK_TYPE_HIGHPERFSERIALBUS },
                        { NetworkInterfaceType.IPOverAtm, NETWORK_TYPE_IPOVERATM },
                        { NetworkInterfaceType.AsymmetricDsl, NETWORK_TYPE_ASYMDSL },
                        { NetworkInterfaceType.SymmetricDsl, NETWORK_TYPE_SYMDSL },
                        { NetworkInterfaceType.MultiRateSymmetricDsl, NETWORK_TYPE_MULTIRATESYMDSL },
                        { NetworkInterfaceType.VeryHighSpeedDsl, NETWORK_TYPE_VERYHIGHSPEEDDSL },
                        { NetworkInterfaceType.Ppp, NETWORK_TYPE_PPP },
                        { NetworkInterfaceType.RateAdaptDsl, NETWORK_TYPE_RATEADAPTDSL },
                        { NetworkInterfaceType.Slip, NETWORK_TYPE_SLIP },
                        { NetworkInterfaceType.TokenRing, NETWORK_TYPE_TOKENRING },
                        { NetworkInterfaceType.Tunnel, NETWORK_TYPE_TUNNEL },
                        { NetworkInterfaceType.Wireless80211, NETWORK_TYPE_WIRELESS },
                        { NetworkInterfaceType.Wman, NETWORK_TYPE_WMAN },
                        { NetworkInterfaceType.Wwanpp, NETWORK_TYPE_WWANPP },
                        { NetworkInterfaceType.Wwanpp2, NETWORK_TYPE_WWANPP2 },
                        { NetworkInterfaceType.Unknown, NETWORK_TYPE_UNKNOWN}
                    };
                }
                // Returns the shared instance itself, not a copy.
                return dictNetworkInterfaceTypeEnumToStr_;
            }
        }
    }
}
