// Stands in for the CsWin32-generated Windows.Win32.PInvoke class (version.dll's file version
// resource calls), which no registry here serves. Only the members the tree calls. Reading a
// version resource belongs to the inventory scans; until that work fills them they throw.
using System;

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
        public static uint GetFileVersionInfoSizeEx(Storage.FileSystem.GET_FILE_VERSION_INFO_FLAGS dwFlags, string lpwstrFilename, out uint lpdwHandle)
        {
            throw new NotImplementedException();
        }

        public static bool GetFileVersionInfoEx(Storage.FileSystem.GET_FILE_VERSION_INFO_FLAGS dwFlags, string lpwstrFilename, uint dwLen, void* lpData)
        {
            throw new NotImplementedException();
        }

        public static bool VerQueryValue(void* pBlock, string lpSubBlock, out void* lplpBuffer, out uint puLen)
        {
            throw new NotImplementedException();
        }
    }
}
