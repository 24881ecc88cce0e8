/*
 * Finds an application's install folder from one registry value named in public fields: it reads
 * the value from HKLM or, for Users, from the hive named by userkeyName, turns it into a folder
 * path directly or through a regex, and returns it only if that folder exists. Any exception gives
 * an empty string.
 */
using Microsoft.Win32;
using System;
using System.Text.RegularExpressions;
using Ixbeza.Common;

namespace SoftwareInventoryLib
{
    public class RegistryStrategy : IGetInstallLocation
    {
        private readonly ILogService _logger;
        private readonly IRegistryUtils _registryUtils;
        private readonly IFileSystemUtils _fileSystemUtils;
        /// <summary>
        /// Only LocalMachine and Users are handled; other hives are logged and give an empty
        /// result.
        /// </summary>
        public RegistryHive RegistryHive = RegistryHive.LocalMachine;
        public string RegistryKey;
        public string ValueName;
        /// <summary>
        /// Optional pattern; when set it must define a named group installLocation, whose text
        /// becomes the candidate folder.
        /// </summary>
        public string SelectValueRegex;

        public RegistryStrategy(ILogService logger, IRegistryUtils registryUtils, IFileSystemUtils fileSystemUtils)
        {
            _logger = logger;
            _registryUtils = registryUtils;
            _fileSystemUtils = fileSystemUtils;
        }

        public string GetInstallLocation(string applicationName, string userkeyName)
        {
            string installLocation = String.Empty;
            try
            {
                string resolvedValue = string.Empty;
                if (RegistryHive == RegistryHive.LocalMachine)
                {
                    resolvedValue = _registryUtils.GetRegistryValueHKLM(RegistryKey, ValueName);
                }
                else if (RegistryHive == RegistryHive.Users)
                {
                    resolvedValue = _registryUtils.GetRegistryValueHKUString(userkeyName, RegistryKey, ValueName);
                }
                else
                {
                    _logger.Log(LogLevel.Normal, $"RegistryStrategy.GetInstallLocation: Unsupported hive. appName:{applicationName} RegistryHive:{RegistryHive.ToString()}");
                    resolvedValue = string.Empty;
                }

                if (String.IsNullOrWhiteSpace(resolvedValue))
                    return String.Empty;
                if (String.IsNullOrEmpty(SelectValueRegex))
                {
                    // Strips surrounding spaces, quotes and tabs, then trailing backslashes.
                    // Example: a quoted value C:\App\ followed by a space becomes C:\App.
                    resolvedValue = resolvedValue.Trim(' ', '\"', '\'', '\t');
                    resolvedValue = resolvedValue.TrimEnd('\\');
                    if (_fileSystemUtils.DirectoryExists(resolvedValue))
                    {
                        installLocation = resolvedValue;
                    }
                }
                else
                {
                    // Built on every call; an invalid pattern throws ArgumentException, which the
                    // catch turns into an empty result. Example:
                    // ^"(?<installLocation>[^"]+)\\[^\\]+\.exe" applied to "C:\App\run.exe" /x
                    // captures C:\App.
                    var regex = new Regex(SelectValueRegex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

                    var match = regex.Match(resolvedValue);
                    if (match.Success)
                    {
                        // The captured text is not trimmed, so the pattern itself must leave out
                        // quotes and trailing separators.
                        var applicationLocationValue = match.Groups["installLocation"].Value;
                        if (_fileSystemUtils.DirectoryExists(applicationLocationValue))
                        {
                            installLocation = applicationLocationValue;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                _logger.Log(LogLevel.Normal, $"RegistryStrategy.GetInstallLocation: Exception. appName:{applicationName} msg:{e.Message}");
                installLocation = String.Empty;
            }
            return installLocation;
        }
    }
}
