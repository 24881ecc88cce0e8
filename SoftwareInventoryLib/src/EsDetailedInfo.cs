/*
 * Each of the three public scans walks one source (WMI system drivers, running processes, or the
 * service and device controllers it is given) and appends a finding to the caller's list for every
 * supported name. A product seen by several sources is therefore added once per source. Every
 * finding goes through NewProduct, which maps the name to its product and registry version through
 * the Products table and reads ScanType, so ScanType must be set before any scan runs. In a full
 * scan NewProduct also queries the TrueCrypt driver and writes the static
 * GlobalEncDefinition.fVeraCrypt and bitlockerDetails fields, so the last finding processed
 * decides their values. The detectedBy strings it records are the ones
 * Evidence.AddEncryptionEvidence switches on.
 */
using Ixbeza.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Xml.Linq;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Detects encryption products from the drivers WMI lists, the running processes and the
    /// services and devices of the service control manager, by the names in GlobalEncDefinition's
    /// driver and process lists. Every finding carries its product's name and version and what
    /// found it; a full scan also fills its state (where it is seen), hardware encryption, algorithm and key size (a
    /// change scan only matches findings against the evidence it has).
    /// </summary>
    public class EsDetailedInfo : IEsDetailedInfo
    {
        /// <summary>
        /// The registry helper reads product versions and service image paths, the Win32 helper
        /// queries the TrueCrypt driver, and the OS info says whether BitLocker can run.
        /// </summary>
        private readonly ILogService _logger;
        private readonly IRegistryUtils _registryUtils;
        private readonly IWin32Utils _win32Utils;
        private readonly IOSInfo _osInfo;

        /// <summary>
        /// The product of each known driver, service and process (its name in
        /// GlobalEncDefinition.xmlEncryption) and the registry key and value holding its version,
        /// when it has one. A supported name missing here is reported under its display name.
        /// </summary>
        private static readonly Dictionary<string, string[]> Products = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "truecrypt", new[] { "TrueCrypt", GlobalEncDefinition.stringRegistryPathToVersionTrueCrypt, GlobalEncDefinition.stringVersionTrueCrypt } },
            { "veracrypt", new[] { "VeraCrypt", GlobalEncDefinition.stringRegistryPathToVersionVeraCrypt, GlobalEncDefinition.stringVersionTrueCrypt } },
            { "PGPdisk", new[] { "PGP Desktop", GlobalEncDefinition.stringRegistryPathToVersionPGP, GlobalEncDefinition.stringVersionPGP } },
            { "MfeEpePc", new[] { "McAfee Endpoint Encryption", GlobalEncDefinition.stringRegistryPathToMcAfee6, GlobalEncDefinition.stringMcAfeeInstallVersion } },
            { "MfeEpeHost", new[] { "McAfee Endpoint Encryption", GlobalEncDefinition.stringRegistryPathToMcAfee6, GlobalEncDefinition.stringMcAfeeInstallVersion } },
            { "prot_2k", new[] { "Pointsec for PC", GlobalEncDefinition.stringRegistryPathToPointSec, GlobalEncDefinition.stringRegistryPathToCheckVersion } },
            { "Prot_srv", new[] { "Pointsec for PC", GlobalEncDefinition.stringRegistryPathToPointSec, GlobalEncDefinition.stringRegistryPathToCheckVersion } },
            { "SgeFlt", new[] { "SafeGuard Easy", GlobalEncDefinition.stringRegistryPathSafeGuardEasy, GlobalEncDefinition.stringSafeGuardEasyVersion } },
            { "SgeCtl", new[] { "SafeGuard Easy", GlobalEncDefinition.stringRegistryPathSafeGuardEasy, GlobalEncDefinition.stringSafeGuardEasyVersion } },
            { "Sophos SafeGuard", new[] { "Sophos SafeGuard" } },
            { "SBAlg", new[] { "SafeBoot Device Encryption" } },
            { "SDDisk2K", new[] { "SecureDoc Disk Encryption", GlobalEncDefinition.stringRegistryPathToSecureDoc, GlobalEncDefinition.stringWinMagicVersion } },
            { "SDFltDrv", new[] { "SecureDoc Disk Encryption", GlobalEncDefinition.stringRegistryPathToSecureDoc, GlobalEncDefinition.stringWinMagicVersion } },
            { "EPHDXLAT", new[] { "GuardianEdge Hard Disk", GlobalEncDefinition.stringRegistryPathToGuardianEdge, GlobalEncDefinition.stringWinGuardianEdgeVersion } },
            { "eedDiskEncryptionDriver", new[] { "Symantec Endpoint Encryption", GlobalEncDefinition.stringRegistryPathToSymantecEE, GlobalEncDefinition.stringSymantecEEVersion } },
            { "BeFlt", new[] { "BeCrypt DISK Protect", GlobalEncDefinition.stringRegistryPathBeCrypt, GlobalEncDefinition.stringBecryptVersion } },
            { "MAWHDD", new[] { "DataArmor" } },
            { "cmgfve", new[] { "Credant Mobile Guardian" } },
            { "CmgShieldCEF", new[] { "Credant Mobile Guardian" } },
            { "CmgShieldFFE", new[] { "Credant Mobile Guardian" } },
            { "CredCEF", new[] { "Credant Mobile Guardian" } },
            { "DellFDE", new[] { "Dell Encryption", GlobalEncDefinition.stringDDP8, GlobalEncDefinition.stringDDPVersion } },
            { "Dell.SecurityFramework.Agent", new[] { "Dell Encryption", GlobalEncDefinition.stringDDP8, GlobalEncDefinition.stringDDPVersion } },
            { "DPAgent", new[] { "Dell Encryption", GlobalEncDefinition.stringDDP8, GlobalEncDefinition.stringDDPVersion } },
            { "dcpp2k", new[] { "DriveCrypt Plus Pack" } },
            { "dcppvist", new[] { "DriveCrypt Plus Pack" } },
            { "dlpfde", new[] { "CenterTools DriveLock" } },
            { "DLCrypt", new[] { "CenterTools DriveLock" } },
            { "klfde", new[] { "Kaspersky", GlobalEncDefinition.stringRegistryPathToKES_10_0, GlobalEncDefinition.stringKES_10_0Version } },
            { "dcrypt", new[] { "DiskCryptor" } },
            { "fvevol", new[] { "BitLocker Drive Encryption" } }
        };

        public EsDetailedInfo(ILogService logger, IRegistryUtils registryUtils, IWin32Utils win32Utils, IOSInfo osInfo)
        {
            _logger = logger;
            _registryUtils = registryUtils;
            _win32Utils = win32Utils;
            _osInfo = osInfo;
        }

        /// <summary>
        /// NewProduct reads this for every finding. Any value other than Full yields only name,
        /// version, detection source and path, and leaves the other fields at EsProduct's defaults.
        /// </summary>
        public ScanTypes ScanType { get; set; }

        /// <summary>
        /// The system drivers that WMI lists (Win32_SystemDriver). A failing query throws, so the
        /// caller can retry it.
        /// </summary>
        public void ProcessAllWmiDrivers(List<EsProduct> products, bool f64Bit, bool tcgSupport, ServiceController[] controllersService, ServiceController[] controllersDevice)
        {
            // The searcher and the result collection are both disposed even when the query or an
            // item read throws, but the exception itself is not caught here.
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SystemDriver"))
            using (var drivers = searcher.Get())
            {
                foreach (ManagementObject driver in drivers)
                {
                    // Any WMI property may be null, so each is read with ?. and passed on as is.
                    // The driver's State value becomes the full scan's status.
                    string name = driver["Name"]?.ToString();
                    if (GlobalEncDefinition.stringSupportedDrivers.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        // Hardware encryption is Yes only when the machine reports TCG support and
                        // the driver is also in the hardware driver list. Without TCG support
                        // every finding gets No.
                        products.Add(NewProduct(name, driver["DisplayName"]?.ToString(), "wmi", driver["PathName"]?.ToString(), driver["State"]?.ToString(),
                            tcgSupport && GlobalEncDefinition.stringSupportedDriversHW.Contains(name, StringComparer.OrdinalIgnoreCase)));
                    }
                }
            }
        }

        public void ProcessAllProcesses(List<EsProduct> products, bool tcgSupport, ServiceController[] controllersDevice)
        {
            // The process list is a snapshot, so a process started after this call is not seen.
            foreach (var process in Process.GetProcesses())
            {
                // A process that ends while the list is read is skipped.
                try
                {
                    // ProcessName carries no file extension, and the match against the supported
                    // list is case-insensitive.
                    string name = process.ProcessName;
                    if (GlobalEncDefinition.stringSupportedProcesses.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        // The process name doubles as the display name, so a process missing from
                        // Products is reported under that name. Reading MainModule can throw for a
                        // process this one cannot open, and the catch below turns that into a
                        // skipped entry. The status is always Running.
                        products.Add(NewProduct(name, name, "process", process.MainModule?.FileName, "Running",
                            tcgSupport && GlobalEncDefinition.stringSupportedProcessesHW.Contains(name, StringComparer.OrdinalIgnoreCase)));
                    }
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Debug, $"ProcessAllProcesses: process {process.Id} skipped: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Services are matched by the process and driver names, devices by the driver names; the
        /// binary path is the one the service's registry key holds.
        /// </summary>
        public void ProcessAllServicesDevices(List<EsProduct> products, bool f64Bit, bool tcgSupport, ServiceController[] controllersService, ServiceController[] controllersDevice)
        {
            // Null controller arrays count as empty. Services are handled before devices, and the
            // tag is passed on as detectedBy.
            var found = (controllersService ?? new ServiceController[0]).Select(c => new { c, by = "service" })
                .Concat((controllersDevice ?? new ServiceController[0]).Select(c => new { c, by = "device" }));
            foreach (var item in found)
            {
                string name = item.c.ServiceName;
                // A name in the driver list counts as a driver from either source, and that also
                // decides that the driver hardware list is checked. A process name matches only
                // when it comes from a service.
                bool isDriver = GlobalEncDefinition.stringSupportedDrivers.Contains(name, StringComparer.OrdinalIgnoreCase);
                if (isDriver || (item.by == "service" && GlobalEncDefinition.stringSupportedProcesses.Contains(name, StringComparer.OrdinalIgnoreCase)))
                {
                    // If no ImagePath is read, the finding gets no path, because NewProduct skips
                    // null or empty paths.
                    string path = _registryUtils.GetRegistryValueHKLMToString(@"SYSTEM\CurrentControlSet\Services\" + name, "ImagePath");
                    bool hw = tcgSupport && (isDriver ? GlobalEncDefinition.stringSupportedDriversHW : GlobalEncDefinition.stringSupportedProcessesHW).Contains(name, StringComparer.OrdinalIgnoreCase);
                    // No state is passed, so in a full scan Status stays null for service and
                    // device findings unless the BitLocker branch sets it.
                    products.Add(NewProduct(name, item.c.DisplayName, item.by, path, null, hw));
                }
            }
        }

        /// <summary>
        /// A finding named after its product, with its version from the registry; a full scan adds
        /// the details.
        /// </summary>
        private EsProduct NewProduct(string name, string displayName, string detectedBy, string path, string state, bool hwEncryption)
        {
            // On a miss, known stays null, so the name falls back to the display name and then to
            // the raw name. For example, dcrypt maps to DiskCryptor with an empty version, because
            // its entry has one element. MfeEpePc maps to McAfee Endpoint Encryption, and its
            // version is read from the registry key and value named in elements 1 and 2.
            Products.TryGetValue(name, out string[] known);
            var product = new EsProduct
            {
                Name = known?[0] ?? displayName ?? name,
                Ver = known?.Length > 2 ? _registryUtils.GetRegistryValueHKLMToString(known[1], known[2]) : "",
                DetectedBy = detectedBy,
                DetectedValue = name
            };
            // Only non-empty paths are recorded, so PathNames may stay empty.
            if (!string.IsNullOrEmpty(path))
            {
                product.PathNames.Add(path);
            }
            _logger.Log(LogLevel.Debug, $"EsDetailedInfo: {product.Name} {product.Ver} found by {detectedBy} {name}");
            if (ScanType != ScanTypes.Full)
            {
                return product;
            }

            product.Status = state;
            product.HWEncryption = hwEncryption ? "Yes" : "No";
            // Drive encryption coverage is not worked out here, so every full finding starts as
            // Unknown.
            product.AllDrivesEncrypted = GlobalEncDefinition.AllDrivesStatus.Unknown.ToString();
            // The check uses the mapped product name, so the truecrypt and veracrypt keys reach
            // this branch whatever their case.
            if (product.Name == "TrueCrypt" || product.Name == "VeraCrypt")
            {
                // Both answer through the TrueCrypt driver interface; the index names the algorithm.
                GlobalEncDefinition.fVeraCrypt = product.Name == "VeraCrypt";
                // fVeraCrypt is a static flag set before the driver call. It keeps the value from
                // the last TrueCrypt or VeraCrypt finding, across all instances.
                int index = _win32Utils.CallDriver(out string debugStr);
                product.DebugString = debugStr;
                // The algorithm table is parsed on every call and searched across all its elements
                // for the first Index attribute equal to the returned number. For example, an
                // index of 2 picks the element with Index="2".
                var algorithm = XDocument.Parse(GlobalEncDefinition.XmlTrueCryptAlgorihms).Descendants()
                    .FirstOrDefault(e => e.Attribute("Index")?.Value == index.ToString());
                if (algorithm != null)
                {
                    product.Algorithm = algorithm.Attribute("Algorithm").Value;
                    product.KeySize = algorithm.Attribute("KeySize").Value;
                }
                else
                {
                    // With no matching index, Algorithm and KeySize stay unset and only this error
                    // string records why.
                    product.ErrorString = "The driver gave no boot drive properties";
                }
            }
            else if (product.Name == "BitLocker Drive Encryption" && !_osInfo.IsOperatingSystemBitlockerCapable())
            {
                // For a BitLocker finding on an OS that cannot run BitLocker, this sets the shared
                // static status and copies it into Status, replacing the state WMI gave. On a
                // capable OS nothing here changes.
                GlobalEncDefinition.bitlockerDetails = GlobalEncDefinition.BitlockerStatus.BitLockerNotCapable.ToString();
                product.Status = GlobalEncDefinition.bitlockerDetails;
            }
            return product;
        }
    }
}
