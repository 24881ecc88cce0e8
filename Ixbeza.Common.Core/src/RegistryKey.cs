/*
 * Wraps a Win32 registry key so callers get defaults or false instead of exceptions. Getters fall
 * back to their default argument when a value is missing, of another type or unreadable, and
 * setters write with a fixed value kind and report success as a bool. Subkeys opened through
 * OpenSubKey carry the same hive and hive type, which ToString and LastModifiedDateUtc use to
 * rebuild paths.
 */
namespace Ixbeza.Common
{
	using System;
	using System.Runtime.InteropServices;
	using Microsoft.Win32;

	/// <summary>
	/// Wraps a Microsoft.Win32.RegistryKey and keeps the hive and hive type it was opened with, so
	/// subkeys and the last-modified lookup reuse them. Construction throws on any platform other
	/// than Windows, unless Mono's registry serves it.
	/// </summary>
	public class RegistryKey : IRegistryKey
	{
		private Microsoft.Win32.RegistryKey _regKey;
        private readonly RegistryHive _hive;
		private readonly RegistryHiveType _hiveType;

        public RegistryHive Hive => _hive;
		public RegistryHiveType HiveType => _hiveType;

        public RegistryKey(Microsoft.Win32.RegistryKey regkey, RegistryHive hive, RegistryHiveType hiveType)
		{
			if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) && Type.GetType("Mono.Runtime") == null)
			{
				throw new PlatformNotSupportedException("RegistryKey is only supported on Windows platforms");
			}

			_regKey = regkey;
            _hive = hive;
			_hiveType = hiveType;
		}

		public void Dispose()
		{
			_regKey.Close();
			_regKey?.Dispose();
		}

		public string[] GetSubKeyNames()
		{
			return _regKey.GetSubKeyNames();
		}

		/// <summary>
		/// Returns null both when the subkey does not exist and when opening it throws, for example
		/// on denied access. The returned wrapper owns the new handle, and the caller must dispose
		/// it.
		/// </summary>
		public IRegistryKey OpenSubKey(string path, bool writeable = false)
		{
			IRegistryKey regKeyOut = null;
			try
			{
				Microsoft.Win32.RegistryKey subKey = _regKey.OpenSubKey(path, writeable);
				if (subKey != null)
				{
					regKeyOut = new Ixbeza.Common.RegistryKey(subKey, _hive, _hiveType);
				}
			}
			catch (Exception)
			{
			}
			return regKeyOut;
		}

		public string GetValueString(string name, string defaultValue = "")
		{
			string strOut = defaultValue;
			try
			{
				// A missing value makes GetValue return null, so ToString throws and the catch
				// leaves the default; any stored type comes back as text.
				strOut = _regKey.GetValue(name).ToString();
			}
			catch (Exception)
			{
			}
			return strOut;
		}
				
		/// <summary>
		/// Returns false instead of throwing when the write fails, for example when this key was
		/// opened without writeable set.
		/// </summary>
		public bool SetValueString(string name, string value)
		{
			var result = false;
			try
			{
				_regKey.SetValue(name, value, RegistryValueKind.String);
				result = true;
			}
			catch (Exception)
			{
			}
			return result;
		}

		public int GetValueInt(string name, int defaultValue = 0)
		{
			int intOut = defaultValue;
			try
			{
				object value = _regKey.GetValue(name);
				// A DWORD comes back as an int and is used directly. A string such as "42" is
				// parsed to 42, while "abc" fails to parse and keeps the default, as does any
				// other stored type.
				if (value.GetType() == typeof(int))
				{
					intOut = (int)value;
				}
				else if (value.GetType() == typeof(String))
				{
					intOut = int.Parse((String)value);
				}
			}
			catch (Exception)
			{
			}
			return intOut;
		}

		public bool SetValueInt(string name, int value)
		{
			var result = false;
			try
			{
				_regKey.SetValue(name, value, RegistryValueKind.DWord);
				result = true;
			}
			catch (Exception)
			{
			}
			return result;
		}
				
		public long GetValueInt64(string name, long defaultValue = 0)
		{
			long longOut = defaultValue;
			try
			{
				object value = _regKey.GetValue(name);
				// Only a QWORD (long) or a numeric string is accepted; any other stored type,
				// including a DWORD's int, keeps the default.
				if (value.GetType() == typeof(long))
				{
					longOut = (long)value;
				}
				else if (value.GetType() == typeof(String))
				{
					longOut = long.Parse((String)value);
				}
			}
			catch (Exception)
			{
			}
			return longOut;
		}

		public bool SetValueInt64(string name, long value)
		{
			var result = false;
			try
			{
				_regKey.SetValue(name, value, RegistryValueKind.QWord);
				result = true;
			}
			catch (Exception)
			{
			}
			return result;
		}

		public object GetValueBinary(string name, object defaultValue)
		{
			object objOut = defaultValue;
			try
			{
				// The default also goes to GetValue, so a missing name returns it directly; the
				// stored object is returned whatever its kind.
				objOut = _regKey.GetValue(name, defaultValue);
			}
			catch (Exception)
			{
			}
			return objOut;
		}

		public bool SetValueBinary(string name, object value)
		{
			var result = false;
			try
			{
				_regKey.SetValue(name, value, RegistryValueKind.Binary);
				result = true;
			}
			catch (Exception)
			{
			}
			return result;
		}

		public override string ToString()
		{
			string strOut = "UNKNOWN";
			switch (_hive)
			{
				case RegistryHive.ClassesRoot:
					{
						strOut = "HKEY_CLASSES_ROOT";
						break;
					}
				case RegistryHive.CurrentConfig:
					{
						strOut = "HKEY_CURRENT_CONFIG";
						break;
					}
				case RegistryHive.CurrentUser:
					{
						strOut = "HKEY_CURRENT_USER";
						break;
					}
				case RegistryHive.LocalMachine:
					{
						strOut = "HKEY_LOCAL_MACHINE";
						break;
					}
				case RegistryHive.PerformanceData:
					{
						strOut = "HKEY_PERFORMANCE_DATA";
						break;
					}
				case RegistryHive.Users:
					{
						strOut = "HKEY_USERS";
						break;
					}
			}
			// The wrapped key's name starts with its own hive name: keep only the path after it.
			int separator = _regKey.Name.IndexOf('\\');
			// For HKEY_LOCAL_MACHINE\SOFTWARE\X the separator sits at index 18, giving the hive
			// prefix plus \SOFTWARE\X. A hive not listed above gives UNKNOWN as the prefix.
			return strOut + (separator < 0 ? "" : _regKey.Name.Substring(separator));
		}

		public DateTime? LastModifiedDateUtc
		{
			get
			{
				// Reduces the full name to a hive-relative path: a leading separator is dropped,
				// then the hive segment, so HKEY_LOCAL_MACHINE\SOFTWARE\X becomes SOFTWARE\X. A
				// name without a separator gives IndexOf -1, and Substring(0) keeps it whole.
				string strPath = _regKey.ToString();
				if (strPath.StartsWith("\\"))
				{
					strPath = strPath.Substring(1);
				}
				if (strPath.StartsWith("HKEY_"))
				{
					strPath = strPath.Substring(strPath.IndexOf('\\') + 1);
				}
				return this.Hive.GetRegistryKeyLastModifiedDate(this.HiveType, strPath);
			}
		}

        public string Name
        {
            get
            {
              // return the last part of the path
              var index = _regKey.Name.LastIndexOf('\\') + 1;
              // With no separator, as on a base key, LastIndexOf gives -1 and the whole name is
              // returned.
              return _regKey.Name.Substring(index);
            }
        }
	}
}
