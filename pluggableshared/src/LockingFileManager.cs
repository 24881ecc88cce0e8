/*
 * Wraps a file system helper so that each write is marked by a companion file named after the
 * target with ".lock" appended. Callers that go through this class treat a file carrying that
 * marker as absent. FileWrite creates the marker, writes the content and then removes the marker.
 * FileDelete removes a leftover marker after deleting, and FileExists and EnumerateFiles hide
 * marked files.
 */
using System.Collections.Generic;
using System.Linq;
using Ixbeza.Common;

namespace pluggableshared
{
    /// <summary>
    /// Interface that provides services to the Network Access policy plugin, specifically adds a locking facility for delete and write operations
    /// </summary>
    public class LockingFileManager : ILockingFileManager
    {
        readonly IFileSystemUtils _fileSystemUtils;

        public LockingFileManager(IFileSystemUtils fileSystemUtils) 
        {
            _fileSystemUtils = fileSystemUtils;
        }
        private string LockFile(string file)
        {
            return file + ".lock";
        }

        public bool FileExists(string path)
        {
            // A file being written, for example data.json while data.json.lock exists, reports
            // false.
            return _fileSystemUtils.FileExists(path) && !_fileSystemUtils.FileExists(LockFile(path));
        }

        public bool FileWrite(string path, string content, bool append)
        {
            bool ret = false;
            string lockFile = LockFile(path);

            // The marker is written before the content and removed in finally, so a write that
            // throws still clears it.
            try
            {
                // write the lock file to indicate that this file is currenty being written out
                _fileSystemUtils.FileWrite(lockFile, new byte[1], false);
                ret = _fileSystemUtils.FileWrite(path, content, append);
            }
            finally
            {
                if (_fileSystemUtils.FileExists(lockFile))
                    _fileSystemUtils.FileDelete(lockFile);
            }

            return ret;
        }

        public bool FileDelete(string path, bool deleteReadonly = true)
        {
            bool ret = false;
            string lockFile = LockFile(path);

            try
            {
                // A leftover marker for this path is removed even when the delete throws.
                ret = _fileSystemUtils.FileDelete(path, deleteReadonly);
            }
            finally
            {
                if (_fileSystemUtils.FileExists(LockFile(path)))
                    _fileSystemUtils.FileDelete(lockFile);
            }

            return ret;
        }

        public IEnumerable<string> EnumerateFiles(string path, bool recursive, params string[] exts)
        {
            // Each enumerated file costs one extra existence check for its marker.
            return _fileSystemUtils.EnumerateFiles(path, recursive, exts).Where(r => { string lockfile = LockFile(r); return (!_fileSystemUtils.FileExists(lockfile)); });
        }
    }
}
