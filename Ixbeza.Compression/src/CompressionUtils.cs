/*
 * Builds and reads zip archives with SharpZipLib for files, streams, byte arrays and strings. On
 * the compression side, paths are opened in CompressToStream and passed to CompressStreamToStream,
 * which writes a single-entry archive. CompressToBytes gathers that archive in memory, and
 * CompressFile and CompressBytesToFile hand the result to the injected FileWriteAtomic. On the
 * decompression side, a ZipFile is opened over a stream, and the code either extracts all entries
 * under an existing folder, checking each target with IsWithinDirectory, or reads one entry into
 * memory. Errors thrown inside the try blocks are logged and come back as false or null, but
 * ListZipEntries has no such handler.
 */
using Ixbeza.Common;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;

namespace Ixbeza.Compression
{
    public class CompressionUtils : ICompressionUtils
    {
        private readonly ILogService _logger;
        private readonly IFileSystemUtils _fileSystemUtils;
        public CompressionUtils(ILogService logger, IFileSystemUtils fileSystemUtils)
        {
            _logger = logger;
            _fileSystemUtils = fileSystemUtils;
        }

        /// <summary>
        /// Returns true only when compression produced a non-empty byte array and FileWriteAtomic
        /// reported success; a null or empty result means no write is attempted and the method
        /// returns false.
        /// </summary>
        public bool CompressFile(string path, string compressedFile)
        {
            var success = false;

            _logger.Log(LogLevel.Verbose, "CompressFile - Compressing {0} to {1}", path, compressedFile);

            try
            {
                // Null means CompressToStream failed, for example because the source file is
                // missing, and an empty array is handled the same way.
                var compressedBytes = CompressToBytes(path);
                if (compressedBytes != null && compressedBytes.Length > 0)
                {
                    success = _fileSystemUtils.FileWriteAtomic(compressedFile, compressedBytes);
                }

                _logger.Log(LogLevel.Verbose, "CompressFile - Finished Compressing {0} to {1}.  Retval={2}", path, compressedFile, success);
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Fatal, "CompressFile - Failed to compress file {0} to {1}: {2}", path, compressedFile, ex.Message);
            }

            return success;
        }

        /// <summary>
        /// Writes one entry holding everything read from inputStream, from its current position to
        /// its end. Only the file-name part of filenameForZipEntry is used, so "C:\data\log.txt"
        /// becomes the entry "log.txt".
        /// </summary>
        public bool CompressStreamToStream(Stream inputStream, Stream outputStream, string filenameForZipEntry, DateTime datetimeForZipEntry)
        {
            var success = true;

            try
            {
                using (var zipOutputStream = new ZipOutputStream(outputStream))
                {
                    // Keeps outputStream open when the using block disposes the zip stream; that
                    // dispose is what completes the archive, so callers can read a finished
                    // archive only after this method returns.
                    zipOutputStream.IsStreamOwner = false;
                    // Level 9 is SharpZipLib's strongest deflate setting.
                    zipOutputStream.SetLevel(9);
                    
                    var entry = new ZipEntry(Path.GetFileName(filenameForZipEntry));
                    entry.DateTime = datetimeForZipEntry;
                    zipOutputStream.PutNextEntry(entry);

                    byte[] buffer = new byte[4096];
                    int count;
                    // Copies the input in 4096-byte blocks until Read returns 0, which marks the
                    // end of the input.
                    while ((count = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        zipOutputStream.Write(buffer, 0, count);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Fatal, $"CompressStreamToStream Failed. filenameForZipEntry:{filenameForZipEntry}, datetimeForZipEntry:{datetimeForZipEntry}, Reason:{ex.Message}");
                success = false;
            }

            return success;

        }
         
        /// <summary>
        /// The entry takes its name and timestamp from the source file, using the file's last write
        /// time. An unreadable or missing file throws inside the try, so the method returns false.
        /// </summary>
        public bool CompressToStream(string path, Stream outputStream)
        {
            var success = true;

            try
            {
                using (var fileInputStream = File.OpenRead(path))
                {
                    var lwt = File.GetLastWriteTime(path);
                    success = CompressStreamToStream(fileInputStream, outputStream, path, lwt);
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Fatal, "CompressToStream - Failed to compress file {0} to stream: {1}", path, ex.Message);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Returns the whole archive as a new array, or null when CompressToStream reports failure.
        /// </summary>
        public byte[] CompressToBytes(string path)
        {
            using (var memoryStream = new MemoryStream())
            {
                if (CompressToStream(path, memoryStream))
                {
                    // ToArray copies the full contents whatever the stream's position, so no
                    // rewind is needed here.
                    return memoryStream.ToArray();
                }
            }

            return null;
        }

        /// <summary>
        /// Failures here, such as a missing archive, return false without being logged; failures
        /// inside the stream overload are logged there.
        /// </summary>
        public bool DecompressZip(string compressedFile, string path)
        {
            var success = true;
            try
            {
                using (var fileInputStream = File.OpenRead(compressedFile))
                {
                    success = DecompressZip(fileInputStream, path);
                }
            }
            catch (Exception)
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Returns false only when the output folder is missing or the archive cannot be opened or
        /// enumerated. A failure on one entry is logged and skipped, so true does not mean every
        /// entry was written.
        /// </summary>
        public bool DecompressZip(Stream inputStream, string path)
        {
            var success = true;

            try
            {
                // The target folder has to exist beforehand; if it doesn't, the ArgumentException
                // is caught by the outer handler and the method returns false.
                if (!_fileSystemUtils.DirectoryExists(path))
                {
                    throw new ArgumentException("The specified output path '" + path + "' does not exist.");
                }

                var zipFile = new ZipFile(inputStream);
                foreach (ZipEntry zipEntry in zipFile)
                {
                    try
                    {
                        if (zipEntry.IsDirectory)
                        {
                            // If an entry name is rooted, Path.Combine returns it unchanged, and
                            // the containment check below then rejects it.
                            string entryFileName = Path.Combine(path, zipEntry.Name);

                            // Example: with base "C:\out", the entry "../x" combines to
                            // "C:\out\../x", which resolves to "C:\x"; that does not start with
                            // "C:\out\", so the entry is skipped.
                            if (!IsWithinDirectory(path, entryFileName))
                            {
                                _logger.Log(LogLevel.Error, "Zip entry " + zipEntry.Name + " resolves outside the output path, skipping...");
                                continue;
                            }

                            try
                            {

                                if (!_fileSystemUtils.DirectoryExists(entryFileName))
                                {
                                    Directory.CreateDirectory(entryFileName);
                                }
                            }
                            catch (Exception)
                            {
                                _logger.Log(LogLevel.Error, "Unable to create sub-directory for zip entry " + zipEntry.Name + ", skipping...");
                                // continue jumps straight to the next entry, leaving the rest of
                                // this one unprocessed.
                                continue;
                            }
                        }

                        if (zipEntry.IsFile)
                        {
                            var entryFileName = Path.Combine(path, zipEntry.Name);

                            if (!IsWithinDirectory(path, entryFileName))
                            {
                                _logger.Log(LogLevel.Error, "Zip entry " + zipEntry.Name + " resolves outside the output path, skipping...");
                                continue;
                            }

                            var buffer = new byte[4096];
                            using (var zipStreamReader = zipFile.GetInputStream(zipEntry))
                            {
                                // Zip entry names use '/' between folders, so a slash means the
                                // parent folder may need creating first. A name without a slash
                                // lands directly in path, which was already checked to exist.
                                if (entryFileName.IndexOf('/') != -1)
                                {
                                    try
                                    {
                                        if (!_fileSystemUtils.DirectoryExists(Path.GetDirectoryName(entryFileName)))
                                        {
                                            Directory.CreateDirectory(Path.GetDirectoryName(entryFileName));
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        _logger.Log(LogLevel.Error, "Unable to create sub-directory for zip entry " + zipEntry.Name + ", skipping...");
                                        // Leaving through continue still disposes zipStreamReader
                                        // through its using block.
                                        continue;
                                    }
                                }

                                // File.Create replaces any existing file of the same name, so
                                // extracting again overwrites earlier output.
                                using (var unzippedFileStream = File.Create(entryFileName))
                                {
                                    var count = 0;

                                    // The last pass writes zero bytes when Read returns 0, which
                                    // leaves the file unchanged.
                                    do
                                    {
                                        count = zipStreamReader.Read(buffer, 0, buffer.Length);
                                        unzippedFileStream.Write(buffer, 0, count);
                                    } while (count > 0);
                                }
                            }
                                 
                        }
                    }
                    catch (Exception ex)
                    {
                        // A per-entry failure is only logged; the loop goes on and the method's
                        // result stays true.
                        _logger.Log(LogLevel.Error, "Unable to decompress zip entry " + zipEntry.Name + ": " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, "Failed to decompress file " + path + " : " + ex.Message);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Guards against entries such as "../x" escaping the output folder. Both paths are made
        /// ixbeza and stripped of trailing separators before comparing, so "C:\out\" and "C:\out"
        /// match; a candidate equal to the base counts as inside.
        /// </summary>
        private static bool IsWithinDirectory(string basePath, string candidatePath)
        {
            // On platforms with a backslash separator, paths are compared ignoring case; elsewhere
            // the comparison is exact.
            var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // An empty or null base resolves against the current directory.
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var candidateFull = Path.GetFullPath(candidatePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            if (string.Equals(baseFull, candidateFull, comparison))
            {
                return true;
            }

            // Appending the separator stops a sibling such as "C:\out2" from passing as inside
            // "C:\out".
            return candidateFull.StartsWith(baseFull + Path.DirectorySeparatorChar, comparison);
        }

        /// <summary>
        /// Errors opening the archive are logged and give null, the same result as when no entry
        /// matches.
        /// </summary>
        public byte[] DecompressZipEntryToBytes(string compressedFile, string entryName = "")
        {
            byte[] decompressedBytes = null;

            try
            {
                using (var fileInputStream = File.OpenRead(compressedFile))
                {
                    decompressedBytes = DecompressZipEntryToBytes(fileInputStream, entryName);
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, "Failed to decompress to bytes file " + compressedFile + " : " + ex.Message);
                decompressedBytes = null;
            }

            return decompressedBytes;
        }

        /// <summary>
        /// Returns the bytes of the first matching entry. With an empty entryName that is the first
        /// file entry, with directories skipped; with a name it is the first entry whose name
        /// matches ignoring case. Gives null when nothing matches or on error.
        /// </summary>
        public byte[] DecompressZipEntryToBytes(Stream inputStream, string entryName = "")
        {
            byte[] decompressedBytes = null;

            try
            {
                var zipFile = new ZipFile(inputStream);
                foreach (ZipEntry zipEntry in zipFile)
                {
                    // Trace: with entryName "" the name test passes and IsFile decides; with
                    // "A.TXT" an entry "a.txt" matches, and because the name is non-empty the
                    // IsFile test is bypassed.
                    if ((string.IsNullOrEmpty(entryName)
                        || string.Compare(entryName, zipEntry.Name, StringComparison.InvariantCultureIgnoreCase) == 0)
                        && (!String.IsNullOrEmpty(entryName) || (zipEntry.IsFile)))
                    {
                        var buffer = new byte[4096];
                        using (var zipStreamReader = zipFile.GetInputStream(zipEntry))
                        {
                            using (var outputStream = new MemoryStream())
                            {
                                var count = 0;

                                do
                                {
                                    count = zipStreamReader.Read(buffer, 0, buffer.Length);
                                    outputStream.Write(buffer, 0, count);
                                    outputStream.Flush();
                                } while (count > 0);

                                decompressedBytes = outputStream.ToArray();
                            }

                            // Stopping at the first match means any later entries with the same
                            // name are ignored.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Fatal, "Failed to decompress bytes to stream : " + ex.Message);
                decompressedBytes = null;
            }

            return decompressedBytes;
        }

                        /// <summary>
                        /// Encoding defaults to UTF-8, and a null byte result, from a failure or no
                        /// match, comes back as a null string.
                        /// </summary>
                        public string DecompressZipEntryToString(string compressedFile, string entryName = "", System.Text.Encoding encoding = null)
        {
            string returnString = null;

            if (encoding == null) { encoding = System.Text.Encoding.UTF8; }

            var decompressedBytes = DecompressZipEntryToBytes(compressedFile, entryName);

            if (decompressedBytes != null)
            {
                returnString = encoding.GetString(decompressedBytes);
            }

            return returnString;
        }

        /// <summary>
        /// The entry is stamped with the current local time. A null inputBytes makes the
        /// MemoryStream constructor throw, which is caught, so the method returns false.
        /// </summary>
        public bool CompressBytesToFile(byte[] inputBytes, string zipEntryName, string zipFilePath)
        {
            bool success = false;
            try
            {
                using (var inputStream = new MemoryStream(inputBytes))
                {
                    using (var zippedStream = new MemoryStream())
                    {
                        if (!CompressStreamToStream(inputStream, zippedStream, zipEntryName, DateTime.Now))
                        {
                            throw new Exception("failed to compress input data for " + zipFilePath);
                        }

                        // CompressStreamToStream leaves the position at the end of the archive;
                        // rewinding makes the whole archive available to the write that follows.
                        zippedStream.Seek(0, SeekOrigin.Begin);
                        if (!_fileSystemUtils.FileWriteAtomic(zipFilePath, zippedStream))
                        {
                            throw new Exception("failed to write compressed data to " + zipFilePath);
                        }
                    }
                }
                // success is set only after both the compression and the write have succeeded;
                // either failure throws past this line.
                success = true;
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Fatal, "Unable to compress input data to file: " + ex.Message);
            }

            return success;
        }

        /// <summary>
        /// A null inputString makes GetBytes throw before any handler is reached, so the exception
        /// goes to the caller.
        /// </summary>
        public bool CompressStringToFile(string inputString, string zipEntryName, string zipFilePath)
        {
            var inputBytes = System.Text.Encoding.UTF8.GetBytes(inputString);
            return CompressBytesToFile(inputBytes, zipEntryName, zipFilePath);
        }

        /// <summary>
        /// Lists name, size and kind for each file and directory entry. There is no exception
        /// handling, so an unreadable archive throws to the caller.
        /// </summary>
        public System.Collections.Generic.List<ZipFileEntry> ListZipEntries(Stream inputStream)
        {
            System.Collections.Generic.List<ZipFileEntry> returnList = new System.Collections.Generic.List<ZipFileEntry>();
            var zipFile = new ZipFile(inputStream);
            foreach (ZipEntry zipEntry in zipFile)
            {
                if (zipEntry.IsFile || zipEntry.IsDirectory)
                {
                    returnList.Add(new ZipFileEntry()
                    {
                        IsFile = zipEntry.IsFile,
                        Name = zipEntry.Name,
                        Size = zipEntry.Size
                    });
                }
            }

            return returnList;
        }
    }
}
