/*
 * Loads an AppxManifest.xml and turns it into an AppxPackage. Identity and Properties are looked
 * up as direct children of the root, while Application elements are found anywhere below it, all
 * matched ignoring the XML namespace. A load or parse error is logged and gives null, as does a
 * manifest without Identity.
 */
using Ixbeza.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Reads a Store package's AppxManifest.xml: its identity, display names, whether it is a
    /// framework or resource package, and its applications' executables. Elements are matched by
    /// local name, so every manifest schema version reads the same.
    /// </summary>
    public class AppxManifestParser : IAppxManifestParser
    {
        private readonly ILogService _logger;

        public AppxManifestParser(ILogService logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Null when the file cannot be read or has no Identity.
        /// </summary>
        public AppxPackage Parse(string manifestPath)
        {
            try
            {
                // Load errors such as a missing file or malformed XML fall to the catch below.
                var root = XDocument.Load(manifestPath).Root;
                var identity = Element(root, "Identity");
                if (identity == null)
                {
                    _logger.Log(LogLevel.Warn, "AppxManifestParser: no Identity in " + manifestPath);
                    return null;
                }
                // Properties may be missing; then the display names stay null and both flags stay
                // false.
                var properties = Element(root, "Properties");
                string folder = Path.GetDirectoryName(manifestPath);
                // Missing identity attributes become empty strings, and each flag is true only for
                // the trimmed text "true" in any case. Executables resolves each Application's
                // Executable attribute against the manifest's folder with backslashes turned into
                // the platform separator, e.g. app\x.exe beside C:\P\AppxManifest.xml gives
                // C:\P\app\x.exe, and exact duplicates are dropped.
                return new AppxPackage
                {
                    ManifestPath = manifestPath,
                    Name = (string)identity.Attribute("Name") ?? string.Empty,
                    Publisher = (string)identity.Attribute("Publisher") ?? string.Empty,
                    Version = (string)identity.Attribute("Version") ?? string.Empty,
                    DisplayName = Element(properties, "DisplayName")?.Value.Trim(),
                    PublisherDisplayName = Element(properties, "PublisherDisplayName")?.Value.Trim(),
                    IsFramework = string.Equals(Element(properties, "Framework")?.Value.Trim(), "true", StringComparison.OrdinalIgnoreCase),
                    IsResourcePackage = string.Equals(Element(properties, "ResourcePackage")?.Value.Trim(), "true", StringComparison.OrdinalIgnoreCase),
                    Executables = root.Descendants().Where(e => e.Name.LocalName == "Application" && e.Attribute("Executable") != null)
                        .Select(e => Path.Combine(folder, ((string)e.Attribute("Executable")).Replace('\\', Path.DirectorySeparatorChar))).Distinct().ToList()
                };
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Warn, "AppxManifestParser: cannot read " + manifestPath + ": " + e.Message);
                return null;
            }
        }

        private static XElement Element(XElement parent, string localName)
        {
            // Returns the first direct child whose local name matches, ignoring namespace. It is
            // null when there is none or when parent is null, which lets lookups under a missing
            // Properties yield null.
            return parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
        }
    }

    /// <summary>
    /// What a package's manifest says of it.
    /// </summary>
    public class AppxPackage
    {
        public string ManifestPath { get; set; }
        public string Name { get; set; }
        public string Publisher { get; set; }
        public string Version { get; set; }
        public string DisplayName { get; set; }
        public string PublisherDisplayName { get; set; }
        public bool IsFramework { get; set; }
        public bool IsResourcePackage { get; set; }
        /// <summary>
        /// Always set by Parse; empty when no Application element has an Executable.
        /// </summary>
        public List<string> Executables { get; set; }
    }
}
