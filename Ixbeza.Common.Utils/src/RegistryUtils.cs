/*
 * Reads string and integer values from the local machine, current user and users registry hives
 * through the IRegistryKey wrapper. Each read opens a base key with OpenBaseKey for a hive and an
 * X64 or X86 view, then opens the subkey read-only and reads one value with a default. Both keys
 * are disposed by using blocks. Most readers try the X64 view first and fall back to X86 only when
 * the base key or subkey could not be opened. The two plain local-machine string readers use one
 * view each, and the per-user readers use only the X86 view of the users hive. A missing hive,
 * subkey or value gives an empty string or zero rather than an exception. Two converters turn a
 * stored count of seconds since 1970 into formatted text.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;

namespace Ixbeza.Common
{
	public class RegistryUtils : IRegistryUtils
    {
		// Date/Time UTC format for humans
        private static readonly string DateTimeString = "yyyy-MM-ddTHH:mm:ss";

        /// <summary>
        /// Used only by OpenBaseKey to report open failures; the reader methods never log on their
        /// own.
        /// </summary>
        private ILogService _logger;
        public RegistryUtils(ILogService logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Wraps the platform key together with the hive and view it was opened for. Any exception
        /// while opening is logged as a warning and swallowed. Callers therefore get null both for
        /// a failed open and for a null platform key, and must check before use, as every reader
        /// here does.
        /// </summary>
        public IRegistryKey OpenBaseKey(RegistryHive hive, RegistryHiveType type)
        {
            IRegistryKey ret = null;
            try
            {
                Microsoft.Win32.RegistryKey r = RegistryExtensions.OpenBaseKey(hive, type);
                if (r != null)
                {
                    ret = new RegistryKey(r, hive, type);
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.LEVEL_WARNING, "RegistryUtils: Failed to open requested registry hive {0} with type {1}: {2}", 
                    hive, type, ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Reads the X86 view of the local machine hive only, with no X64 fallback.
        /// </summary>
        public string GetRegistryValueHKLM(string registryPath, string registryKey)
        {
            var key = OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.X86);

            if (key != null)
            {
                // The using block disposes the base key even when the return inside the subkey
                // block leaves early.
                using (key)
                {
                    using (var subKey = key.OpenSubKey(registryPath, false))
                    {
                        if (subKey != null)
                        {
                            // A missing value under an existing subkey yields "" exactly like a
                            // missing subkey, so callers cannot tell the two apart.
                            return subKey.GetValueString(registryKey, "");
                        }
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Same as GetRegistryValueHKLM but on the X64 view only, again without fallback.
        /// </summary>
        public string GetRegistryValueHKLM64(string registryPath, string registryKey)
        {
            var key = OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.X64);

            if (key != null)
            {
                using (key)
                {
                    using (var subKey = key.OpenSubKey(registryPath, false))
                    {
                        if (subKey != null)
                        {
                            return subKey.GetValueString(registryKey, "");
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Looks in the X64 view first. If the X64 subkey exists but lacks the value, the result is
        /// 0 even when the X86 view holds it, because the fallback runs only when the X64 base key
        /// or subkey could not be opened.
        /// </summary>
        public long GetRegistryValueHKLMInt64(string registryPath, string registryKey)
        {
            var key64 = OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.X64);
            if (key64 != null)
            {
                using (key64)
                {
                    using (var subKey = key64.OpenSubKey(registryPath, false))
                    {
                        if (subKey != null)
                        {
                            return subKey.GetValueInt64(registryKey, 0L);
                        }
                    }
                }
            }

            // Reached only when the X64 base key or subkey was null.
            var key86 = OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.X86);
            if (key86 != null)
            {
                using (key86)
                {
                    using (var subKey = key86.OpenSubKey(registryPath, false))
                    {
                        if (subKey != null)
                        {
                            return subKey.GetValueInt64(registryKey, 0L);
                        }
                    }
                }
            }
            // Zero here is indistinguishable from a stored zero.
            return default(Int64);
        }

        /// <summary>
        /// Same lookup order and fallback rule as GetRegistryValueHKLMInt64, reading through
        /// GetValueInt with a default of 0.
        /// </summary>
        public int GetRegistryValueHKLMInt32(string registryPath, string registryKey)
        {
            var key64 = OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.X64);
            if (key64 != null)
            {
                using (key64)
                {
                    using (var subKey = key64.OpenSubKey(registryPath, false))
                    {
                        if (subKey != null)
                        {
                            return subKey.GetValueInt(registryKey, 0);
                        }
                    }
                }
            }

            var key86 = OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.X86);
            if (key86 != null)
            {
                using (key86)
                {
                    using (var subKey = key86.OpenSubKey(registryPath, false))
                    {
                        if (subKey != null)
                        {
                            return subKey.GetValueInt(registryKey, 0);
                        }
                    }
                }
            }
            return default(Int32);
        }

        /// <summary>
        /// Unlike GetRegistryValueHKLM and GetRegistryValueHKLM64, which use one view each, this
        /// tries X64 and then X86.
        /// </summary>
        public string GetRegistryValueHKLMToString(string registryPath, string registryKey)
        {
            var key = OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.X64);
            if (key != null)
            {
                using (key)
                {
                    using (var subKey = key.OpenSubKey(registryPath, false))
                    {
                        if (subKey != null)
                        {
                            return subKey.GetValueString(registryKey, "");
                        }
                    }
                }
            }

            var key86 = OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.X86);
            if (key86 != null)
            {
                using (key86)
                {
                    using (var subKey = key86.OpenSubKey(registryPath, false))
                    {
                        if (subKey != null)
                        {
                            return subKey.GetValueString(registryKey, "");
                        }
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Zero doubles as the "not found" marker, so a stored value of 0 also returns string.Empty
        /// rather than the 1970 date. Negative values produce dates before 1970.
        /// </summary>
        public string ConvertQWORDValueToDateUTC(string registrypath, string key)
        {
            long epochInSeconds = this.GetRegistryValueHKLMInt64(registrypath, key);
            if (epochInSeconds != default(long))
            {
                // The DateTime has no kind set and no time-zone conversion is applied, so the
                // output is the raw offset from 1970. For example, 86400 prints as
                // 1970-01-02T00:00:00, and 1000000000 as 2001-09-09T01:46:40.
                DateTime baseDateTimeUTC = new DateTime(1970, 1, 1, 0, 0, 0);
                // Past about 253402300799 seconds the result would exceed DateTime.MaxValue, and
                // AddSeconds throws to the caller.
                baseDateTimeUTC = baseDateTimeUTC.AddSeconds(Convert.ToDouble(epochInSeconds.ToString()));

                // The fixed culture pins the calendar and the ':' time separator, so the text does
                // not depend on the thread's culture.
                CultureInfo enUSCulture = new CultureInfo("en-US");
                return baseDateTimeUTC.ToString(RegistryUtils.DateTimeString, enUSCulture);
            }
            return string.Empty;
        }

        /// <summary>
        /// Same conversion through the Int32 reader. Values are therefore limited to roughly 68
        /// years either side of 1970, the largest being 2147483647, which prints as
        /// 2038-01-19T03:14:07.
        /// </summary>
        public string ConvertDWORDValueToDateUTC(string registrypath, string key)
        {
            int epochInSeconds = this.GetRegistryValueHKLMInt32(registrypath, key);
            if (epochInSeconds != default(int))
            {
                DateTime baseDateTimeUTC = new DateTime(1970, 1, 1, 0, 0, 0);
                baseDateTimeUTC = baseDateTimeUTC.AddSeconds(Convert.ToDouble(epochInSeconds.ToString()));

                CultureInfo enUSCulture = new CultureInfo("en-US");
                return baseDateTimeUTC.ToString(RegistryUtils.DateTimeString, enUSCulture);
            }
            return string.Empty;
        }

        /// <summary>
        /// Current-user string read, trying X64 and then X86 under the same fallback rule as the
        /// local machine readers.
        /// </summary>
        public string GetRegistryValueHKCUString(string registryPath, string registryKey)
        {
            var key64 = OpenBaseKey(RegistryHive.CurrentUser, RegistryHiveType.X64);
            if (key64 != null)
            {
                using (key64)
                {
                    using (var subKey = key64.OpenSubKey(registryPath, false))
                    {
                        if (subKey != null)
                        {
                            return subKey.GetValueString(registryKey, "");
                        }
                    }
                }
            }

            var key86 = OpenBaseKey(RegistryHive.CurrentUser, RegistryHiveType.X86);
            if (key86 != null)
            {
                using (key86)
                {
                    using (var subKey = key86.OpenSubKey(registryPath, false))
                    {
                        if (subKey != null)
                        {
                            return subKey.GetValueString(registryKey, "");
                        }
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Current-user Int32 read with X64-then-X86 fallback; 0 when neither subkey opens or the
        /// value is absent.
        /// </summary>
        public int GetRegistryValueHKCUInt32(string registryPath, string registryKey)
        {
            var key64 = OpenBaseKey(RegistryHive.CurrentUser, RegistryHiveType.X64);
            if (key64 != null)
            {
                using (key64)
                {
                    using (var subKey = key64.OpenSubKey(registryPath, false))
                    {
                        if (subKey != null)
                        {
                            return subKey.GetValueInt(registryKey, 0);
                        }
                    }
                }
            }

            var key86 = OpenBaseKey(RegistryHive.CurrentUser, RegistryHiveType.X86);
            if (key86 != null)
            {
                using (key86)
                {
                    using (var subKey = key86.OpenSubKey(registryPath, false))
                    {
                        if (subKey != null)
                        {
                            return subKey.GetValueInt(registryKey, 0);
                        }
                    }
                }
            }
            return default(Int32);
        }

        /// <summary>
        /// Current-user Int64 read with the same order and defaults as the Int32 variant.
        /// </summary>
        public long GetRegistryValueHKCUInt64(string registryPath, string registryKey)
        {
            var key64 = OpenBaseKey(RegistryHive.CurrentUser, RegistryHiveType.X64);
            if (key64 != null)
            {
                using (key64)
                {
                    using (var subKey = key64.OpenSubKey(registryPath, false))
                    {
                        if (subKey != null)
                        {
                            return subKey.GetValueInt64(registryKey, 0L);
                        }
                    }
                }
            }

            var key86 = OpenBaseKey(RegistryHive.CurrentUser, RegistryHiveType.X86);
            if (key86 != null)
            {
                using (key86)
                {
                    using (var subKey = key86.OpenSubKey(registryPath, false))
                    {
                        if (subKey != null)
                        {
                            return subKey.GetValueInt64(registryKey, 0L);
                        }
                    }
                }
            }

            return default(Int64);
        }

        /// <summary>
        /// Reads under the users hive in the X86 view only; user becomes the first path segment
        /// beneath the hive root.
        /// </summary>
        public string GetRegistryValueHKUString(string user, string registryPath, string registryKey)
        {
            var key = OpenBaseKey(RegistryHive.Users, RegistryHiveType.X86);
            if (key != null)
            {
                using (key)
                {
                    // Path.Combine joins with a backslash on Windows, so "S-1-5-18" and
                    // "Software\X" become "S-1-5-18\Software\X". A registryPath starting with a
                    // backslash counts as rooted, and Path.Combine then drops user entirely. A
                    // null argument throws ArgumentNullException, which this method does not
                    // catch.
                    var path = Path.Combine(user, registryPath);
                    using (var subKey = key.OpenSubKey(path, false))
                    {
                        if (subKey != null)
                        {
                            return subKey.GetValueString(registryKey, "");
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Int32 counterpart of GetRegistryValueHKUString, with the same path joining; 0 when the
        /// subkey or value is missing.
        /// </summary>
        public int GetRegistryValueHKUInt32(string user, string registryPath, string registryKey)
        {
            var key = OpenBaseKey(RegistryHive.Users, RegistryHiveType.X86);
            if (key != null)
            {
                using (key)
                {
                    var path = Path.Combine(user, registryPath);
                    using (var subKey = key.OpenSubKey(path, false))
                    {
                        if (subKey != null)
                        {
                            return subKey.GetValueInt(registryKey, 0);
                        }
                    }
                }
            }
            return default(Int32);
        }

        /// <summary>
        /// Int64 counterpart of GetRegistryValueHKUString; 0 when the subkey or value is missing.
        /// </summary>
        public long GetRegistryValueHKUInt64(string user, string registryPath, string registryKey)
        {
            var key = OpenBaseKey(RegistryHive.Users, RegistryHiveType.X86);
            if (key != null)
            {
                using (key)
                {
                    var path = Path.Combine(user, registryPath);
                    using (var subKey = key.OpenSubKey(path, false))
                    {
                        if (subKey != null)
                        {
                            return subKey.GetValueInt64(registryKey, 0L);
                        }
                    }
                }
            }
            return default(Int64);
        }
    }
}
