using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;

namespace Ixbeza.Common
{
    /// <summary>
    /// Opens a hive in the view that a RegistryHiveType names, and reads a key's last write time.
    /// </summary>
    public static class RegistryExtensions
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegQueryInfoKey(Microsoft.Win32.SafeHandles.SafeRegistryHandle hKey, IntPtr lpClass, IntPtr lpcchClass,
            IntPtr lpReserved, IntPtr lpcSubKeys, IntPtr lpcbMaxSubKeyLen, IntPtr lpcbMaxClassLen, IntPtr lpcValues,
            IntPtr lpcbMaxValueNameLen, IntPtr lpcbMaxValueLen, IntPtr lpcbSecurityDescriptor, out long lpftLastWriteTime);

        public static Microsoft.Win32.RegistryKey OpenBaseKey(RegistryHive hive, RegistryHiveType type)
        {
            return Microsoft.Win32.RegistryKey.OpenBaseKey(hive, type == RegistryHiveType.X64 ? RegistryView.Registry64 : RegistryView.Registry32);
        }

        /// <summary>
        /// Null when the key can't be opened or its last write time can't be read.
        /// </summary>
        public static DateTime? GetRegistryKeyLastModifiedDate(this RegistryHive hive, RegistryHiveType type, string path)
        {
            // Mono's registry keeps no last write time (no RegQueryInfoKey), and closing the second
            // handle opened below would invalidate the caller's open handle on the same key.
            if (Type.GetType("Mono.Runtime") != null)
            {
                return null;
            }
            try
            {
                using (var baseKey = OpenBaseKey(hive, type))
                using (var key = baseKey.OpenSubKey(path, false))
                {
                    if (key != null && RegQueryInfoKey(key.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                        IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out long fileTime) == 0)
                    {
                        return DateTime.FromFileTimeUtc(fileTime);
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
