/*
 * Wraps System.IO file and folder calls so that callers get a result instead of an exception. Each
 * mutating or reading member runs its work through Try, which logs a warning naming the operation
 * and path and turns any exception into false; readers then return an empty string, null or 0. The
 * existence checks, last-write-time getters, enumerations and TraverseComputer run outside Try,
 * and so does the stream copy in the Stream overloads, so their exceptions reach the caller.
 * Atomic writes go to a temporary file beside the target, which then replaces it; the
 * FileWriteAtomic overloads without bytesWritten fall back to a plain overwrite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixbeza.Common
{
    /// <summary>
    /// File and folder operations that log a failure and return false (or an empty value) instead
    /// of throwing.
    /// </summary>
    public class FileSystemUtils : IFileSystemUtils
    {
        /// <summary>
        /// Every failure caught by Try is logged here at Warning level.
        /// </summary>
        private readonly ILogService _logger;

        public FileSystemUtils(ILogService logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Returns true when action completes and false on any exception. Readers capture their
        /// result inside the lambda, so it keeps its initial value on failure.
        /// </summary>
        private bool Try(string operation, string path, Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Warning, "FileSystemUtils.{0} failed for {1}: {2}", operation, path, ex.Message);
                return false;
            }
        }

        public bool FileDelete(string path, bool deleteReadonly = true)
        {
            return Try("FileDelete", path, () =>
            {
                // A missing file counts as deleted, so this returns true.
                if (!File.Exists(path)) return;
                // Clearing the attributes first lets a read-only file be deleted; otherwise
                // File.Delete would throw and this would return false.
                if (deleteReadonly) File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            });
        }

        public bool FileExists(string path) => File.Exists(path);

        public bool FileCopy(string source, string dest, bool overwrite)
        {
            return Try("FileCopy", source, () => File.Copy(source, dest, overwrite));
        }

        public bool FileMove(string source, string dest, bool overwrite)
        {
            return Try("FileMove", source, () =>
            {
                // File.Move alone throws when dest exists, so overwrite deletes dest first.
                if (overwrite && File.Exists(dest)) File.Delete(dest);
                File.Move(source, dest);
            });
        }

        public string FileReadAllText(string path)
        {
            string text = string.Empty;
            // On failure the result stays empty, which callers can't tell apart from an empty
            // file; only the log shows the difference.
            Try("FileReadAllText", path, () => text = File.ReadAllText(path));
            return text;
        }

        public byte[] FileReadAllBytes(string path)
        {
            byte[] bytes = null;
            // Null on failure, unlike FileReadAllText's empty string.
            Try("FileReadAllBytes", path, () => bytes = File.ReadAllBytes(path));
            return bytes;
        }

        public long FileLength(string path)
        {
            long length = 0;
            // 0 on failure, the same as an empty file.
            Try("FileLength", path, () => length = new FileInfo(path).Length);
            return length;
        }

        public string FileHash(string path, HashType hashType = HashType.MD5)
        {
            string hash = string.Empty;
            Try("FileHash", path, () =>
            {
                // The file is hashed as a stream rather than loaded whole; on failure the hash
                // stays empty.
                using (var algorithm = HashUtils.Create(hashType))
                using (var stream = File.OpenRead(path))
                {
                    hash = HashUtils.ToHex(algorithm.ComputeHash(stream));
                }
            });
            return hash;
        }

        public bool FileWrite(string path, string content, bool append = false)
        {
            return Try("FileWrite", path, () =>
            {
                // Both calls create a missing file; WriteAllText replaces any existing content.
                if (append) File.AppendAllText(path, content);
                else File.WriteAllText(path, content);
            });
        }

        public bool FileWrite(string path, byte[] content, bool append)
        {
            return Try("FileWrite", path, () =>
            {
                // FileMode.Create truncates an existing file; Append creates one if it is missing.
                using (var stream = new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    stream.Write(content, 0, content.Length);
                }
            });
        }

        /// <summary>
        /// Buffers the whole stream, then tries only the temp-file write, with no fallback.
        /// </summary>
        [Obsolete("It is recommended to use the other FileWriteAtomic overrides which will fallback to standard write on failure!")]
        public bool FileWriteAtomic(string destFilePath, Stream content, ref int bytesWritten)
        {
            using (var memory = new MemoryStream())
            {
                content.CopyTo(memory);
                return FileWriteAtomicNoFallback(destFilePath, memory.ToArray(), ref bytesWritten, true);
            }
        }

        public bool FileWriteAtomic(string destFilePath, byte[] data)
        {
            int bytesWritten = 0;
            // If the atomic attempt fails (already logged), the data is written straight over the
            // destination, so a failed replace can still return true without the half-written-file
            // guarantee.
            return FileWriteAtomicNoFallback(destFilePath, data, ref bytesWritten, true) || FileWrite(destFilePath, data, false);
        }

        public bool FileWriteAtomic(string destFilePath, Stream content)
        {
            using (var memory = new MemoryStream())
            {
                // The whole stream, from its current position, is held in memory before the write.
                content.CopyTo(memory);
                return FileWriteAtomic(destFilePath, memory.ToArray());
            }
        }

        /// <summary>
        /// With useTempFile the data goes to a temporary file beside the destination, which then
        /// replaces it, so a reader never sees a half-written file.
        /// </summary>
        public bool FileWriteAtomicNoFallback(string destFilePath, byte[] data, ref int bytesWritten, bool useTempFile)
        {
            int written = 0;
            bool ok = Try("FileWriteAtomic", destFilePath, () =>
            {
                // The temp name is the destination plus a dot, 32 hex digits and ".tmp", so it
                // sits in the same folder; e.g. "a.json" becomes "a.json.<32 hex>.tmp".
                string target = useTempFile ? destFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp" : destFilePath;
                try
                {
                    using (var stream = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        stream.Write(data, 0, data.Length);
                        // Flush(true) pushes the bytes to disk before the file is swapped in.
                        stream.Flush(true);
                        // Set as soon as the bytes are written, so bytesWritten can equal
                        // data.Length even when the replace below fails and false is returned.
                        written = data.Length;
                    }
                    if (useTempFile)
                    {
                        // File.Replace needs an existing destination, so a new file is moved into
                        // place instead; no backup is kept.
                        if (File.Exists(destFilePath)) File.Replace(target, destFilePath, null);
                        else File.Move(target, destFilePath);
                    }
                }
                finally
                {
                    // After success the temp file has already been moved away, so this only
                    // removes leftovers from a failed write or replace.
                    if (useTempFile && File.Exists(target)) File.Delete(target);
                }
            });
            bytesWritten = written;
            return ok;
        }

        /// <summary>
        /// Not wrapped in Try, so exceptions reach the caller.
        /// </summary>
        public DateTime FileLastWriteTimeUtc(string path) => File.GetLastWriteTimeUtc(path);

        public DateTime DirectoryLastWriteTimeUtc(string path) => Directory.GetLastWriteTimeUtc(path);

        public IEnumerable<string> EnumerateFiles(string path, bool recursive, params string[] exts)
        {
            // A missing folder gives an empty sequence rather than an exception; other errors
            // appear lazily while the result is iterated.
            if (!Directory.Exists(path)) return Enumerable.Empty<string>();
            var files = Directory.EnumerateFiles(path, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            // With no extensions every file is returned. Otherwise "*.json" and ".json" both
            // become ".json", "json" gains a dot, and a lone "*" becomes "", which matches every
            // name.
            if (exts == null || exts.Length == 0) return files;
            // Callers pass patterns such as "*.json": the part after the leading '*' must end the name.
            return files.Where(f => exts.Any(e => f.EndsWith(e.StartsWith("*") ? e.Substring(1) : e.StartsWith(".") ? e : "." + e, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Missing folder gives an empty sequence.
        /// </summary>
        public IEnumerable<DirectoryInfo> EnumerateDirectories(string path, bool recursive)
        {
            if (!Directory.Exists(path)) return Enumerable.Empty<DirectoryInfo>();
            return new DirectoryInfo(path).EnumerateDirectories("*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        }

        public bool DirectoryDelete(string path, bool recursive = true)
        {
            return Try("DirectoryDelete", path, () =>
            {
                // A missing folder counts as deleted; a non-empty one with recursive false throws,
                // and this returns false.
                if (Directory.Exists(path)) Directory.Delete(path, recursive);
            });
        }

        public bool DirectoryExists(string path) => Directory.Exists(path);

        public bool DirectoryCreate(string path)
        {
            // Creates any missing parent folders and succeeds when the folder already exists.
            return Try("DirectoryCreate", path, () => Directory.CreateDirectory(path));
        }

        public bool DirectoryClean(string path, string searchPattern)
        {
            return Try("DirectoryClean", path, () =>
            {
                // Top level only. The first failure stops the loop and earlier deletions stay; a
                // missing folder makes the enumeration throw, so this returns false.
                foreach (var file in Directory.EnumerateFiles(path, searchPattern))
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
            });
        }

        public bool DirectoryClean(string path)
        {
            return Try("DirectoryClean", path, () =>
            {
                // Files are cleared first, then subfolders are deleted with their contents; the
                // folder itself stays.
                foreach (var file in Directory.EnumerateFiles(path))
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                foreach (var dir in Directory.EnumerateDirectories(path))
                {
                    Directory.Delete(dir, true);
                }
            });
        }

        public IEnumerable<string> DirectorySubDirs(string path)
        {
            // Full paths of direct subfolders, or empty when the folder is missing.
            return Directory.Exists(path) ? Directory.EnumerateDirectories(path) : Enumerable.Empty<string>();
        }

        public bool DirectoryCopy(string sourcePath, string destPath, bool recursive = false)
        {
            // A failure partway leaves the files already copied in place.
            return Try("DirectoryCopy", sourcePath, () => CopyDirectory(new DirectoryInfo(sourcePath), destPath, recursive));
        }

        private static void CopyDirectory(DirectoryInfo source, string destPath, bool recursive)
        {
            Directory.CreateDirectory(destPath);
            foreach (var file in source.GetFiles())
            {
                // Existing destination files are overwritten; files found only in the destination
                // are kept.
                file.CopyTo(Path.Combine(destPath, file.Name), true);
            }
            if (recursive)
            {
                foreach (var dir in source.GetDirectories())
                {
                    // Nested folders are always copied recursively once recursion has started.
                    CopyDirectory(dir, Path.Combine(destPath, dir.Name), true);
                }
            }
        }

        public void TraverseComputer(List<string> excludedPaths, Func<string, bool> callback)
        {
            // Depth-first walk over fixed drives only, using a stack; being last-in first-out, the
            // last root or subfolder pushed is visited first.
            var pending = new Stack<string>(DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed).Select(d => d.RootDirectory.FullName));
            while (pending.Count > 0)
            {
                string dir = pending.Pop();
                // Plain case-insensitive prefix test, so excluding "C:\Data" also skips
                // "C:\Database".
                if (excludedPaths.Any(e => dir.StartsWith(e, StringComparison.OrdinalIgnoreCase))) continue;
                try
                {
                    foreach (var file in Directory.EnumerateFiles(dir))
                    {
                        // The callback returning false ends the whole traversal, not just this
                        // folder.
                        if (!callback(file)) return;
                    }
                    foreach (var sub in Directory.EnumerateDirectories(dir))
                    {
                        // Junctions and symbolic links are not followed, which keeps a link cycle
                        // from being walked forever.
                        if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) == 0) pending.Push(sub);
                    }
                }
                catch (Exception)
                {
                    // A folder that can't be read is passed over.
                }
            }
        }
    }
}
