/*
 * Contract for Windows registry access through wrappers over Microsoft.Win32 types. OpenBaseKey
 * takes a hive and a RegistryHiveType, which has only the values X86 and X64, and returns an
 * IRegistryKey. That key lists and opens subkeys and reads or writes string, integer and binary
 * values, and each getter takes a default. IRegistryUtils also offers one-call HKLM reads and
 * per-user reads, and it converts QWORD or DWORD values into UTC date strings.
 */
using Microsoft.Win32;
using System;

namespace Ixbeza.Common
{
    public enum RegistryHiveType
    {
        X86 = 0,
        X64 = 1,

        // The names the callers across the tree use for the two views.
        Registry32Bit = X86, Standard = X86, SoftwareWOW6432Node = X86,
        /// <summary>
        /// Every alias on this line equals X64 (1), and those on the line above equal X86 (0), so a
        /// switch cannot tell aliases of the same value apart.
        /// </summary>
        Registry64 = X64, Software = X64, Native = X64, Software6432Node = X64,
    }

    public interface IRegistryKey : IDisposable
    {
        RegistryHive Hive { get; }
        /// <summary>
        /// Nullable, so a key may report no modification date.
        /// </summary>
        DateTime? LastModifiedDateUtc { get; }
        string Name { get; }
        string[] GetSubKeyNames();
        IRegistryKey OpenSubKey(string path, bool writeable = false);
        string GetValueString(string name, string defaultValue = "");
        bool SetValueString(string name, string value);
        int GetValueInt(string name, int defaultValue = 0);
        bool SetValueInt(string name, int value);
        long GetValueInt64(string name, long defaultValue = 0);
        bool SetValueInt64(string name, long value);
        object GetValueBinary(string name, object defaultValue = null);
        bool SetValueBinary(string name, object value);
        string ToString();
    }
    public interface IRegistryUtils
    {
        IRegistryKey OpenBaseKey(RegistryHive hive, RegistryHiveType type);
        string GetRegistryValueHKLM(string registryPath, string registryKey);
        string GetRegistryValueHKLM64(string registryPath, string registryKey);
        long GetRegistryValueHKLMInt64(string registryPath, string registryKey);
        int GetRegistryValueHKLMInt32(string registryPath, string registryKey);
        string GetRegistryValueHKLMToString(string registryPath, string registryKey);
        string ConvertQWORDValueToDateUTC(string registrypath, string key);
        string ConvertDWORDValueToDateUTC(string registrypath, string key);
        string GetRegistryValueHKUString(string user, string registryPath, string registryKey);
    }
}
