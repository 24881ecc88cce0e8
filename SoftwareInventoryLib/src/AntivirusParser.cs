/*
 * Collects antivirus products registered with WMI and then fills in or corrects each product's
 * version before fetching further details. GetAllAntivirus must run first: it builds AVProduct
 * records from the AntivirusProduct class at the given WMI scope. AVProductDetails then changes
 * those same records in place. It fills a missing version from a file, the registry, or a
 * corrected exe path, applies name-based overrides, and passes each product to the detailed-info
 * service when that service returns a non-empty action.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;
using Ixbeza.Common;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Query WMI to retreive all Antivirus softwares
    /// </summary>
    public class AntivirusParser : IAntivirusParser
    {
        private readonly ILogService _logger;
        private readonly IAvDetailedInfo _avDetailedInfo;
        private readonly IAvEsUtils _avUtils;
        private readonly IRegistryUtils _registryUtils;

        public AntivirusParser(ILogService logger, IAvDetailedInfo avDetailedInfo, IAvEsUtils avUtils, IRegistryUtils registryUtils)
        {
            _logger = logger;
            _avDetailedInfo = avDetailedInfo;
            _avUtils = avUtils;
            _registryUtils = registryUtils;
        }

        /// <summary>
        /// Get Antivirus information
        /// </summary>
        public List<AVProduct> GetAllAntivirus(string wmipath)
        {
            List<AVProduct> products = new List<AVProduct>();
            try
            {
                // The wmipath argument is the management scope for the query, so the namespace
                // searched depends entirely on the caller.
                using (ManagementObjectSearcher managementObjSearcher = new ManagementObjectSearcher(wmipath, "SELECT * FROM AntivirusProduct"))
                {
                    using (ManagementObjectCollection managementObjCollection = managementObjSearcher.Get())
                    {
                        foreach (ManagementObject obj in managementObjCollection)
                        {
                            // Reading a property absent from the WMI class throws, which is caught
                            // by the outer handler and ends the whole enumeration.
                            string displayName = obj.GetPropertyValue("DisplayName").ToString();
                            string version;
                            try
                            {
                                // A missing version property throws here and is turned into null,
                                // so AVProductDetails later treats the product as having no
                                // version and looks it up.
                                version = obj.GetPropertyValue("versionNumber").ToString();
                            }
                            catch (Exception)
                            {
                                version = null;
                            }

                            AVProduct product = new AVProduct()
                            {
                                Name = displayName,
                                Status = obj.GetPropertyValue("ProductState").ToString(),
                                Version = version,
                                ExePath = obj.GetPropertyValue("pathToSignedProductExe").ToString(),
                                ReportingPath = obj.GetPropertyValue("pathToSignedReportingExe").ToString()
                            };
                            products.Add(product);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are logged rather than rethrown, so the caller gets whatever products
                // were added before the exception, possibly an empty list.
                _logger.Log(LogLevel.Error, string.Format("GetAllAntivirus: An exception has occured: {0}", e));
            }
            return products;
        }


        public void AVProductDetails(List<AVProduct> products)
        {
            if (products.Count == 0)
            {
                return;
            }
            
            foreach (var product in products)
            {
                _logger.Log(LogLevel.Trace, "Obtaining AVProduct details for " + product.Name);
                try
                {
                    // Products that already carry a version from WMI skip this block but still go
                    // through the name-based overrides below.
                    if (string.IsNullOrEmpty(product.Version))
                    {
                        // With no exe path, the version can only come from a fixed file lookup or
                        // a registry value chosen by product name.
                        if (string.IsNullOrEmpty(product.ExePath))
                        {
                            if (product.Name.ToUpperInvariant().Contains("McAfee Anti-Virus and Anti-Spyware".ToUpperInvariant()))
                            {
                                _logger.Log(LogLevel.Debug, "AVProductDetails: product name not found for McAfee AV, searching using default file.");
                                string version = _avUtils.GetVersionFromFile("McAfee Anti-Virus and Anti-Spyware", "");
                                product.Version = version.Replace(',', '.');
                            }
                            if (product.Name.ToUpperInvariant().Contains("Check Point Endpoint Security Antivirus".ToUpperInvariant()))
                            {
                                _logger.Log(LogLevel.Debug, "AVProductDetails: product exe path for Check Point Endpoint Security Antivirus not found. Get version with Registry.");
                                product.Version = _registryUtils.GetRegistryValueHKLMToString(@"Software\CheckPoint\Endpoint Security\Device Agent", "Version");
                            }
                            if (product.Name.ToUpperInvariant().Contains("Panda Cloud".ToUpperInvariant()) ||
                                product.Name.ToUpperInvariant().Contains("Panda Endpoint Protection".ToUpperInvariant()))
                            {
                                _logger.Log(LogLevel.Debug, "AVProductDetails: product exe path for Panda not found. Get version with Registry.");
                                // The registry value is split on dots and its first three parts
                                // are parsed as integers, so "08.02.05" becomes "8.2.5". A value
                                // with fewer than three parts or a non-numeric part throws, and
                                // the per-product catch skips the rest of this product.
                                var pandaVersionNormal = _registryUtils.GetRegistryValueHKLMToString(@"Software\Panda Software\Setup", "Normal").Split('.');
                                product.Version = string.Format("{0,1:D1}.{1,1:D1}.{2,1:D1}", int.Parse(pandaVersionNormal[0]),
                                    int.Parse(pandaVersionNormal[1]), int.Parse(pandaVersionNormal[2]));
                            }
                        }
                        else
                        {
                            if (product.Name.ToUpperInvariant().Contains("Computer Security".ToUpperInvariant()))
                            {
                                if (product.ExePath.ToUpperInvariant().Contains("F-Secure".ToUpperInvariant()))
                                {
                                    product.Name = "F-Secure Internet Security";
                                }
                            } else if (product.Name.ToUpperInvariant().Contains("Windows Defender".ToUpperInvariant()))
                            {
                                // The exe path is replaced with a fixed location before the file
                                // version is read.
                                product.ExePath = @"C:\Program Files\Windows Defender\MsMpEng.exe";
                            }
                            string version = _avUtils.GetVersionFromFile(product.Name, product.ExePath);
                            // Whitespace is stripped before commas become dots, so "1, 2, 3" ends
                            // as "1.2.3".
                            version = Regex.Replace(version, @"\s+", "");
                            product.Version = version.Replace(',', '.');
                            // An empty result triggers a second attempt against a different
                            // executable in the same folder, but only the two name branches below
                            // change the path first.
                            if (product.Version.Length == 0)
                            {
                                if (product.Name.ToUpperInvariant().Contains("Cisco AMP".ToUpperInvariant()))
                                {
                                    _logger.Log(LogLevel.Debug, "AVProductDetails: product version for Cisco is 0, changing the AVFile name.");
                                    // Every occurrence of the current file name in the path is
                                    // replaced, so "C:\X\sfc.exe" becomes "C:\X\iptray.exe".
                                    product.ExePath = product.ExePath.Replace(System.IO.Path.GetFileName(product.ExePath), "iptray.exe");
                                }
                                else if (product.Name.ToUpperInvariant().Contains("Faronics".ToUpperInvariant()))
                                {
                                    // The path is cut at the first "\SBA", so "C:\P\SBA\a.exe"
                                    // becomes "C:\P\SBAMSvc.exe". If that marker is absent, the
                                    // path is kept and the retry reads the same file again.
                                    int sbaIndex = product.ExePath.IndexOf(@"\SBA");
                                    if (-1 != sbaIndex)
                                    {
                                        string dirpath = product.ExePath.Substring(0, sbaIndex);
                                        product.ExePath = dirpath + @"\SBAMSvc.exe";
                                    }
                                }
                                version = _avUtils.GetVersionFromFile(product.Name, product.ExePath);
                                version = Regex.Replace(version, @"\s+", "");
                                product.Version = version.Replace(',', '.');
                            }
                        }
                    }
                    // The steps from here on run for every product, whether its version came from
                    // WMI or from the lookups above.
                    if (product.Name.ToUpperInvariant().Contains("McAfee".ToUpperInvariant()))
                    {
                        product.Name = GlobalAVDefinition.RemoveNonASCII(product.Name);
                    }

                    if (product.Name.ToUpperInvariant().Contains("Total Defense Anti-Virus".ToUpperInvariant()) &&
                      product.Version.Contains("Version "))
                    {
                        // The prefix length is removed from the start, so "Version 12.0" becomes
                        // "12.0". This assumes the prefix sits at the beginning of the string.
                        product.Version = product.Version.Substring("Version ".Length);
                    }

                    if (product.Name.ToUpperInvariant().Contains("Bitdefender Endpoint Security".ToUpperInvariant()))
                    {
                        // This file lookup replaces any version found earlier for names matching
                        // this check.
                        string version = _avUtils.GetVersionFromFile("Bitdefender Endpoint Security", "");
                        product.Version = version.Replace(',', '.');
                    }

                    if (product.Name.ToUpperInvariant().Contains("Avast".ToUpperInvariant()))
                    {
                        // This registry value also replaces any earlier version unconditionally,
                        // with commas turned into dots.
                        string version = _registryUtils.GetRegistryValueHKLMToString(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Avast Antivirus", "DisplayVersion");
                        product.Version = version.Replace(',', '.');
                    }

                    string action = _avDetailedInfo.GetActionFromXml(product.Name, product.Version);
                    // An empty action means no detail rule applies, so definition date and file
                    // lookup are skipped for this product.
                    if (action != "")
                    {
                        _avDetailedInfo.VirusDefDateAndFile(product, action);
                    }
                }
                catch (Exception ex)
                {
                    // Each product has its own handler, so an error on one product logs only the
                    // message and the loop continues with the next one.
                    _logger.Log(LogLevel.Error, string.Format("AVProductDetails: Exception: {0}", ex.Message));
                }
            }
        }
    }
}
