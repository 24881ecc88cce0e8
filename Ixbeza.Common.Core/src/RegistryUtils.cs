/*
 * Reads values under HKEY_LOCAL_MACHINE in the 64-bit or 32-bit registry view, wrapping each
 * opened key in the common RegistryKey type. OpenBaseKey maps the hive type to a view and logs and
 * returns null on failure. Each reader opens a base key, then the subkey at the path, reads one
 * value and disposes both. The fallback readers try the 64-bit view first and the 32-bit view only
 * when the path cannot be opened there. The date converters build on the integer readers and
 * format a count of seconds since 1970.
 */
namespace Ixbeza.Common
{
    using System;
	using Microsoft.Win32;
	using System.Runtime.InteropServices;

	public class RegistryUtils : IRegistryUtils
	{
        /// <summary>
        /// The T is not a format specifier, so it is copied as a literal between date and time.
        /// </summary>
        private static readonly string DateTimeString = "yyyy-MM-ddTHH:mm:ss";
		private ILogService _logger;

		public RegistryUtils(ILogService logger)
		{
			// Unlike the key wrapper, no exception is made for Mono here.
			if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
			{
				throw new PlatformNotSupportedException("RegistryUtils is only supported on Windows platforms");
			}

			_logger = logger;
		}

		public IRegistryKey OpenBaseKey(RegistryHive hive, RegistryHiveType type)
		{
			IRegistryKey regKey = null;
			try
			{
				RegistryView HKLMView = RegistryView.Registry32;
				// Only Software6432Node selects the 64-bit view; every other hive type value opens
				// the 32-bit view.
				if (type == RegistryHiveType.Software6432Node)
				{
					HKLMView = RegistryView.Registry64;
				}
				var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, HKLMView);

				if (baseKey != null)
				{
					regKey = new Ixbeza.Common.RegistryKey(baseKey, hive, type);
				}
			}
			catch(Exception e)
			{
				// Failures are logged at Debug level only, and the caller sees a null key.
				_logger.Log(LogLevel.Debug, "RegistryUtils: Failed to open requested registry hive {0} with type {1}: {2}", hive, type, e.Message);
			}
			return regKey;
		}

		public string GetRegistryValueHKLM(string registryPath, string registryKey)
		{
			// We have to do this because Wow6432Node appears to only work with RegistryView.Registry32
			// Running under x64, if we're looking for a HKLM/SOFTWARE key, we have to use Registry32 which gets Wow6432Node\SOFTWARE
			var strOut = "";
			var baseKey = OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.SoftwareWOW6432Node);
			if (baseKey != null)
			{
				using (baseKey)
				{
					using (var subKey = baseKey.OpenSubKey(registryPath))
					{
						if (subKey != null)
						{
							return subKey.GetValueString(registryKey);
						}
					}
				}
			}
			// Empty when the base key or path cannot be opened; a missing value under an existing
			// path also gives empty through GetValueString's default.
			return strOut;
		}

		public string GetRegistryValueHKLM64(string registryPath, string registryKey)
		{
			var strOut = "";
			// Reads only the 64-bit view, with no 32-bit fallback.
			var baseKey = OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.Software6432Node);

			if (baseKey != null)
			{
				using (baseKey)
				{
					using (var subKey = baseKey.OpenSubKey(registryPath))
					{
						if (subKey != null)
						{
							return subKey.GetValueString(registryKey);
						}
					}
				}
			}
			return strOut;
		}

		public Int64 GetRegistryValueHKLMInt64(string registryPath, string registryKey)
		{
			//First check 64 bit subkey and return value if path is found
			var baseKey = OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.Software6432Node);

			if (baseKey != null)
			{
				using (baseKey)
				{
					using (var subKey = baseKey.OpenSubKey(registryPath))
					{
						if (subKey != null)
						{
							// Once the path exists in the 64-bit view this result is final: a
							// missing or unparsable value returns 0 without trying the 32-bit
							// view.
							return subKey.GetValueInt64(registryKey);
						}
					}
				}
			}
			//Second check default key and value
			baseKey = OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.SoftwareWOW6432Node);
			if (baseKey != null)
			{
				using (baseKey)
				{
					using (var subKey = baseKey.OpenSubKey(registryPath))
					{
						if (subKey != null)
						{
							return subKey.GetValueInt64(registryKey);
						}
					}
				}
			}
			// 0 when neither view has the path, which callers cannot tell from a stored zero.
			return 0;
		}

		public Int32 GetRegistryValueHKLMInt32(string registryPath, string registryKey)
		{
			//First check 64 bit subkey and return value if path is found
			var baseKey = OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.Software6432Node);

			if (baseKey != null)
			{
				using (baseKey)
				{
					using (var subKey = baseKey.OpenSubKey(registryPath))
					{
						if (subKey != null)
						{
							// As in the Int64 reader, an existing 64-bit path ends the search even
							// when the value is missing.
							return subKey.GetValueInt(registryKey);
						}
					}
				}
			}
			//Second check default key and value
			baseKey = OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.SoftwareWOW6432Node);
			if (baseKey != null)
			{
				using (baseKey)
				{
					using (var subKey = baseKey.OpenSubKey(registryPath))
					{
						if (subKey != null)
						{
							return subKey.GetValueInt(registryKey);
						}
					}
				}
			}
			return 0;
		}

		public String GetRegistryValueHKLMToString(string registryPath, string registryKey)
		{
			//First check 64 bit subkey and return value if path is found
			var baseKey = OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.Software6432Node);

			if (baseKey != null)
			{
				using (baseKey)
				{
					using (var subKey = baseKey.OpenSubKey(registryPath))
					{
						if (subKey != null)
						{
							// A missing value here also ends the search, returning an empty
							// string.
							return subKey.GetValueString(registryKey);
						}
					}
				}
			}
			//Second check default key and value
			baseKey = OpenBaseKey(RegistryHive.LocalMachine, RegistryHiveType.SoftwareWOW6432Node);

			if (baseKey != null)
			{
				using (baseKey)
				{
					using (var subKey = baseKey.OpenSubKey(registryPath))
					{
						if (subKey != null)
						{
							return subKey.GetValueString(registryKey);
						}
					}
				}
			}
			return "";
		}

		public string ConvertQWORDValueToDateUTC(String registrypath, String key)
		{
			var val = GetRegistryValueHKLMInt64(registrypath, key);
			// Zero counts as absent, so a stored zero, a missing value and a missing path all give
			// an empty string.
			if (val != 0)
			{
				var date = new DateTime(1970, 1, 1, 0, 0, 0);
				// The value counts seconds from the 1970 start: 86400 adds exactly one day. A
				// count past the DateTime range makes AddSeconds throw, and nothing here catches
				// it.
				date = date.AddSeconds(Convert.ToDouble(val.ToString()));
				// A fixed culture keeps the separators the same whatever the thread's culture.
				var myCultureInfo = new System.Globalization.CultureInfo("en-US");
				return date.ToString(DateTimeString, myCultureInfo);
			}

			return string.Empty;
		}

		public string ConvertDWORDValueToDateUTC(String registrypath, String key)
		{
			var val = GetRegistryValueHKLMInt32(registrypath, key);
			if (val != 0)
			{
				var date = new DateTime(1970, 1, 1, 0, 0, 0);
				// A negative DWORD moves before 1970: -86400 lands one day earlier.
				date = date.AddSeconds(Convert.ToDouble(val.ToString()));
				var myCultureInfo = new System.Globalization.CultureInfo("en-US");
				return date.ToString(DateTimeString, myCultureInfo);
			}
			return string.Empty;
		}
	}
}
