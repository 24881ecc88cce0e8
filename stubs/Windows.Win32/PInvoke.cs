// Stands in for the CsWin32-generated Windows.Win32.PInvoke class (version.dll's file version
// resource calls), which no registry here serves. Only the members the tree calls. The version
// resource is read through System.Diagnostics.FileVersionInfo (which Mono reads from the file's
// PE resources); the block that GetFileVersionInfoEx fills holds its string values as name/value
// pairs in the platform's default character set, for VerQueryValue to look up by the last part
// of a \StringFileInfo\<language>\<name> path.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Windows.Win32.Storage.FileSystem
{
    [Flags]
    public enum GET_FILE_VERSION_INFO_FLAGS : uint
    {
    }
}

namespace Windows.Win32
{
    public static unsafe class PInvoke
    {
        static readonly Encoding Text = Marshal.SystemDefaultCharSize == 2 ? Encoding.Unicode : Encoding.UTF8;

        /// <summary>
        /// The block: name, value, name, value ..., each ended by a null character; an empty name
        /// ends it. Null when the file has no version resource.
        /// </summary>
        static byte[] VersionBlock(string fileName)
        {
            FileVersionInfo info;
            try
            {
                info = FileVersionInfo.GetVersionInfo(fileName);
            }
            catch (Exception)
            {
                return null;
            }
            var values = new[]
            {
                ("CompanyName", info.CompanyName), ("FileDescription", info.FileDescription), ("FileVersion", info.FileVersion),
                ("InternalName", info.InternalName), ("LegalCopyright", info.LegalCopyright), ("OriginalFilename", info.OriginalFilename),
                ("ProductName", info.ProductName), ("ProductVersion", info.ProductVersion),
            };
            var block = new StringBuilder();
            foreach (var (name, value) in values)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    block.Append(name).Append('\0').Append(value).Append('\0');
                }
            }
            return block.Length == 0 ? null : Text.GetBytes(block.Append('\0').ToString());
        }

        public static uint GetFileVersionInfoSizeEx(Storage.FileSystem.GET_FILE_VERSION_INFO_FLAGS dwFlags, string lpwstrFilename, out uint lpdwHandle)
        {
            lpdwHandle = 0;
            return (uint)(VersionBlock(lpwstrFilename)?.Length ?? 0);
        }

        public static bool GetFileVersionInfoEx(Storage.FileSystem.GET_FILE_VERSION_INFO_FLAGS dwFlags, string lpwstrFilename, uint dwLen, void* lpData)
        {
            var block = VersionBlock(lpwstrFilename);
            if (block == null || block.Length > dwLen)
            {
                return false;
            }
            Marshal.Copy(block, 0, (IntPtr)lpData, block.Length);
            return true;
        }

        public static bool VerQueryValue(void* pBlock, string lpSubBlock, out void* lplpBuffer, out uint puLen)
        {
            string wanted = lpSubBlock.Substring(lpSubBlock.LastIndexOf('\\') + 1);
            byte* position = (byte*)pBlock;
            while (true)
            {
                string name = Marshal.PtrToStringAuto((IntPtr)position);
                if (string.IsNullOrEmpty(name))
                {
                    lplpBuffer = null;
                    puLen = 0;
                    return false;
                }
                position += Text.GetByteCount(name) + Marshal.SystemDefaultCharSize;
                string value = Marshal.PtrToStringAuto((IntPtr)position);
                if (string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    lplpBuffer = position;
                    puLen = (uint)value.Length + 1;
                    return true;
                }
                position += Text.GetByteCount(value) + Marshal.SystemDefaultCharSize;
            }
        }
    }
}
