/*
 * Declares the file-system contract for reading, writing, copying, moving and hashing files, for
 * reading file and directory timestamps, for creating, cleaning, copying and enumerating
 * directories, and for a walk over the whole machine. Most members report success as a bool rather
 * than returning data, so a caller should check that flag before relying on any side effect. The
 * atomic write overloads differ in input type, byte array or Stream, and in whether they report a
 * byte count through a ref parameter or take a temporary-file flag.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Ixbeza.Common
{
    public interface IFileSystemUtils
    {
        bool FileDelete(string path, bool deleteReadonly = true);
        bool FileExists(string path);
        bool FileCopy(string source, string dest, bool overwrite);
        bool FileMove(string source, string dest, bool overwrite);
        string FileReadAllText(string path);
        byte[] FileReadAllBytes(string path);
        long FileLength(string path);
        /// <summary>
        /// Hashes with MD5 when no HashType is passed, and the HashType values are the same enum
        /// that IHashUtils uses.
        /// </summary>
        string FileHash(string path, HashType hashType = HashType.MD5);
        bool FileWrite(string path, string content, bool append = false);
        bool FileWrite(string path, byte[] content, bool append);
        /// <summary>
        /// Obsolete marks this overload, so each call to it raises a compiler warning and points
        /// callers to the other FileWriteAtomic overloads.
        /// </summary>
        [Obsolete("It is recommended to use the other FileWriteAtomic overrides which will fallback to standard write on failure!")]
        bool FileWriteAtomic(string destFilePath, Stream content, ref int bytesWritten);
        bool FileWriteAtomic(string destFilePath, byte[] data);
        bool FileWriteAtomic(string destFilePath, Stream content);
        bool FileWriteAtomicNoFallback(string destFilePath, byte[] data, ref int bytesWritten, bool useTempFile);
        DateTime FileLastWriteTimeUtc(string path);
        DateTime DirectoryLastWriteTimeUtc(string path);
        /// <summary>
        /// Because exts is params, callers may pass no extensions at all, or pass several of them
        /// inline.
        /// </summary>
        IEnumerable<string> EnumerateFiles(string path, bool recursive, params string[] exts);
        IEnumerable<DirectoryInfo> EnumerateDirectories(string path, bool recursive);
        bool DirectoryDelete(string path, bool recursive = true);
        bool DirectoryExists(string path);
        bool DirectoryCreate(string path);
        bool DirectoryClean(string path, string searchPattern);
        bool DirectoryClean(string path);
        IEnumerable<string> DirectorySubDirs(string path);
        bool DirectoryCopy(string sourcePath, string destPath, bool recursive = false);
        /// <summary>
        /// Walks every file on the computer's fixed drives, less the folders under the excluded
        /// paths, and hands each path to the callback until it returns false.
        /// </summary>
        void TraverseComputer(List<string> excludedPaths, Func<string, bool> callback);
    }
}
