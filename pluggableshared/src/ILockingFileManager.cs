/*
 * Declares calls to check, write, delete and list files by extension, where write and delete
 * return success as a bool.
 */
using System.Collections.Generic;

namespace pluggableshared
{
    public interface ILockingFileManager
    {
        bool FileExists(string path);
        bool FileWrite(string path, string content, bool append);
        bool FileDelete(string path, bool deleteReadonly = true);
        IEnumerable<string> EnumerateFiles(string path, bool recursive, params string[] exts);
    }
}
