using System;
using System.Collections.Generic;
using System.IO;
using Ixbeza.Common;
using ICSharpCode.SharpZipLib.Zip;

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
        /// Compress the given file to a compressed zip file
        /// </summary>
        /// <param name="path">File to compress</param>
        /// <param name="compressedFile">The full path of the file which will contain the compressed content</param>
        /// <returns>true on success</returns>
        public bool CompressFile(string path, string compressedFile)
        {
            bool retVal = false;
            _logger.Log(LogLevel.Vomit, "CompressFile - Compressing {0} to {1}", path, compressedFile);

            try
            {
                var bytes = CompressToBytes(path);
                // An empty or null result counts as failure, so nothing is written and the target
                // file is left untouched.
                if (bytes != null && bytes.Length > 0)
                {
                    retVal = _fileSystemUtils.FileWriteAtomic(compressedFile, bytes);
                }

                _logger.Log(LogLevel.Vomit, "CompressFile - Finished Compressing {0} to {1}.  Retval={2}", path, compressedFile,
                    retVal);
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Info, "CompressFile - Failed to compress file {0} to {1}: {2}", path, compressedFile,
                    ex.Message);
            }
            return retVal;
        }

        /// <summary>
        /// Compress an input stream into an output stream (which should be a MemoryStream)
        /// </summary>
        /// <param name="inputStream">Stream to compress</param>
        /// <param name="outputStream">Target stream to contain the compressed source</param>
        /// <param name="filenameForZipEntry">The name to use to name the zip entry within the zip file</param>
        /// <param name="datetimeForZipEntry">The time to use within the zip entry for the date/time of the compression</param>
        public bool CompressStreamToStream(Stream inputStream, Stream outputStream, string filenameForZipEntry, DateTime datetimeForZipEntry)
        {
            bool retVal = true;
            try
            {
                // Disposing the ZipOutputStream finishes the entry and writes the central
                // directory. The output is only a complete archive after this block exits.
                using (ZipOutputStream stream = new ZipOutputStream(outputStream))
                {
                    // The caller owns outputStream. Without this, disposing the zip stream would
                    // close it, and a MemoryStream caller could no longer read or seek the result.
                    stream.IsStreamOwner = false;
                    stream.SetLevel(9); // 0 - store only to 9 - means best compression

                    // Only the file name is stored, so directories in the source path never appear
                    // in the entry name. For example, "/data/logs/a.txt" is stored as "a.txt".
                    ZipEntry entry = new ZipEntry(Path.GetFileName(filenameForZipEntry));
                    entry.DateTime = datetimeForZipEntry;
                    stream.PutNextEntry(entry);

                    byte[] buffer = new byte[4096];
                    int numread = 0;
                    // Copies in 4096-byte chunks until Read returns 0. An empty input yields an
                    // archive with one zero-length entry.
                    while ((numread = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        stream.Write(buffer, 0, numread);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Info,
                    $"CompressStreamToStream Failed. filenameForZipEntry:{filenameForZipEntry}, datetimeForZipEntry:{datetimeForZipEntry}, Reason:{e.Message}");
                retVal = false;
            }
            return retVal;
        }

        public bool CompressToStream(string path, Stream outputStream)
        {
        bool retVal=true;
            try
            {
                using (FileStream inputStream = File.OpenRead(path))
                {
                    // The entry keeps the source file's local last-write time rather than the time
                    // of compression.
                    DateTime dt = File.GetLastWriteTime(path);
                    retVal = CompressStreamToStream(inputStream, outputStream, path, dt);
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Info, "CompressToStream - Failed to compress file {0} to stream: {1}", path, ex.Message);
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Compress the given file in to a byte array.
        /// </summary>
        /// <param name="path">Fully-qualified path to a file which should be compressed</param>
        /// <returns>Byte array containing compressed content</returns>
        public byte[] CompressToBytes(string path)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // On failure the partial stream is discarded and null is returned. Callers
                // therefore never see a truncated archive.
                if (CompressToStream(path, memoryStream))
                {
                    return memoryStream.ToArray();
                }
            }
            return null;
        }

        /// <summary>
        /// Decompress the given zip file and extract to a specified path
        /// </summary>
        /// <param name="compressedFile">Path of the zip file</param>
        /// <param name="path">full path of the output path; ensure it ends with / </param>
        /// <returns>true on success and if all files decompressed</returns>
        public bool DecompressZip(string compressedFile, string path)
        {
            bool retVal = true;
            try
            {
                using (FileStream fileStream = File.OpenRead(compressedFile))
                {
                    retVal = DecompressZip(fileStream, path);
                }
            }
            catch (Exception)
            {
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Decompress the given zip stream and extract to a specified path
        /// </summary>
        /// <param name="inputStream">Input stream containing zip data</param>
        /// <param name="path">full path of the output path; ensure it ends with / </param>
        /// <returns>true on success and if all files decompressed</returns>
        public bool DecompressZip(Stream inputStream, string path)
        {
            bool retVal = true;
            try
            {
                // The output folder must already exist. It is not created, and the whole call
                // fails with false before any entry is read.
                if (!_fileSystemUtils.DirectoryExists(path))
                {
                    throw new ArgumentException("The specified output path '" + path + "' does not exist.");
                }

                ZipFile zf = new ZipFile(inputStream);
                foreach (ZipEntry zipEntry in zf)
                {
                    // Each entry has its own catch, so one bad entry is logged and skipped while
                    // the rest are still extracted. The overall result becomes false in that case.
                    try
                    {
                        if (zipEntry.IsDirectory)
                        {
                            // Every entry path is resolved and must stay inside the output folder.
                            // An entry such as "../x" is rejected through the per-entry catch.
                            string dir = Path.Combine(path, zipEntry.Name);
                            if (!IsInsideFolder(path, dir))
                            {
                                throw new InvalidOperationException("Entry resolves outside of the output path");
                            }

                            // entry is directory, ensure it exists
                            try
                            {
                                if (!_fileSystemUtils.DirectoryExists(dir))
                                {
                                    Directory.CreateDirectory(dir);
                                }
                            }
                            catch (Exception)
                            {
                                _logger.Log(LogLevel.Debug,
                                    "Unable to create sub-directory for zip entry " + zipEntry.Name + ", skipping...");
                                continue;
                            }
                        }
                        else if (zipEntry.IsFile)
                        {
                            string filePath = Path.Combine(path, zipEntry.Name);
                            if (!IsInsideFolder(path, filePath))
                            {
                                throw new InvalidOperationException("Entry resolves outside of the output path");
                            }
                            // entry is file
                            byte[] buffer = new byte[4096];
                            using (Stream input = zf.GetInputStream(zipEntry))
                            {
                                // check to see if this file has a sub-folder in it
                                if (filePath.IndexOf('/') != -1)
                                {
                                    // this zip entry has a directory portion, ensure it is present
                                    try
                                    {
                                        if (!_fileSystemUtils.DirectoryExists(Path.GetDirectoryName(filePath)))
                                        {
                                            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        _logger.Log(LogLevel.Debug,
                                            "Unable to create sub-directory for zip entry " + zipEntry.Name + ", skipping...");
                                        retVal = false;
                                        continue;
                                    }
                                }

                                // File.Create overwrites any existing file of the same name.
                                using (FileStream fileStream = File.Create(filePath))
                                {
                                    int retBytes = 0;
                                    // The final Read returns 0, and writing 0 bytes is a no-op, so
                                    // the do/while needs no extra guard.
                                    do
                                    {
                                        retBytes = input.Read(buffer, 0, buffer.Length);
                                        fileStream.Write(buffer, 0, retBytes);
                                    }
                                    while (retBytes > 0);
                                }
                            }
                        }
                    }
                    catch (Exception ee)
                    {
                        _logger.Log(LogLevel.Debug, "Unable to decompress zip entry " + zipEntry.Name + ": " + ee.Message);
                        retVal = false;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Debug, "Failed to decompress file " + path + " : " + e.Message);
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Checks that candidate resolves under baseFolder once both are made ixbeza. A trailing
        /// separator is added to both before the prefix test. Without it, base "/out" would accept
        /// "/outside/x", since "/outside/x/" does not start with "/out/". A null or empty base
        /// resolves against the current directory.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string candidate)
        {
            string separator = Path.DirectorySeparatorChar.ToString();
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!baseFull.EndsWith(separator, StringComparison.Ordinal))
            {
                baseFull += separator;
            }
            string full = Path.GetFullPath(candidate);
            if (!full.EndsWith(separator, StringComparison.Ordinal))
            {
                full += separator;
            }
            // Ordinal comparison is case-sensitive, so on a case-insensitive file system a
            // differently cased but equivalent base is rejected rather than accepted.
            return full.StartsWith(baseFull, StringComparison.Ordinal);
        }

        public byte[] DecompressZipEntryToBytes(string compressedFile, string entryName = "")
        {
            byte[] retVal = null;
            try
            {
                using (FileStream fileStream = File.OpenRead(compressedFile))
                {
                    retVal = DecompressZipEntryToBytes(fileStream, entryName);
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Debug, "Failed to decompress to bytes file " + compressedFile + " : " + e.Message);
                retVal = null;
            }
            return retVal;
        }

        /// <summary>
        /// Gets zip entry from a zip file, if entryName is specified
        /// else it will iterate over the archive entries returning the first file found
        /// </summary>
        /// <param name="inputStream">The stream containing Zip file content</param>
        /// <param name="entryName">The name of the zip entry to locate</param>
        /// <returns>Byte array containing the content of the zip entry if found, null otherwise</returns>
        public byte[] DecompressZipEntryToBytes(Stream inputStream, string entryName = "")
        {
            byte[] retVal = null;
            try
            {
                ZipFile zf = new ZipFile(inputStream);
                foreach (ZipEntry zipEntry in zf)
                {
                    // Entry names are matched case-insensitively. The first match wins, even if it
                    // is a directory entry.
                    if (!string.IsNullOrEmpty(entryName) && string.Compare(entryName, zipEntry.Name, StringComparison.InvariantCultureIgnoreCase) != 0)
                    {
                        continue;
                    }
                    // With no entry name given, directory entries are skipped and the first file
                    // entry is returned.
                    if (string.IsNullOrEmpty(entryName) && !zipEntry.IsFile)
                    {
                        continue;
                    }
                    byte[] buffer = new byte[4096];
                    using (Stream input = zf.GetInputStream(zipEntry))
                    {
                        using (MemoryStream output = new MemoryStream())
                        {
                            var retBytes = 0;
                            do
                            {
                                retBytes = input.Read(buffer, 0, buffer.Length);
                                output.Write(buffer, 0, retBytes);
                                output.Flush();
                            }
                            while (retBytes > 0);
                            retVal = output.ToArray();
                        }
                    }
                    // Only one entry is ever read. If nothing matches, the result stays null.
                    break;
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Info, "Failed to decompress bytes to stream : " + e.Message);
                retVal = null;
            }
            return retVal;
        }

        public string DecompressZipEntryToString(string compressedFile, string entryName = "",
            System.Text.Encoding encoding = null)
        {
            string content = null;
            // The default is UTF-8, matching what CompressStringToFile writes.
            if (encoding == null) encoding = System.Text.Encoding.UTF8;
            var byteContent = DecompressZipEntryToBytes(compressedFile, entryName);
            if (byteContent != null)
            {
                content = encoding.GetString(byteContent);
            }
            return content;
        }

        public bool CompressBytesToFile(byte[] inputBytes, string zipEntryName, string zipFilePath)
        {
            bool retVal = false;
            try
            {
                using (MemoryStream inputStream = new MemoryStream(inputBytes))
                {
                    using (MemoryStream compressedResult = new MemoryStream())
                    {
                        // DateTime.Now gives the entry a local timestamp, which is the same basis
                        // CompressToStream uses.
                        if (!CompressStreamToStream(inputStream, compressedResult, zipEntryName, DateTime.Now))
                        {
                            throw new Exception("failed to compress input data for " + zipFilePath);
                        }

                        // The stream is rewound so the atomic write reads from the start rather
                        // than from the end left by compression.
                        compressedResult.Seek(0, SeekOrigin.Begin);
                        retVal = _fileSystemUtils.FileWriteAtomic(zipFilePath, compressedResult);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Debug, "Unable to compress input data to file: " + e.Message);
            }

            return retVal;
        }

        public bool CompressStringToFile(string inputString, string zipEntryName, string zipFilePath)
        {
            // A null inputString throws here, before CompressBytesToFile's catch is reached.
            var contentBytes = System.Text.Encoding.UTF8.GetBytes(inputString);
            return CompressBytesToFile(contentBytes, zipEntryName, zipFilePath);

        }

        /// <summary>
        /// Exceptions from reading the archive are not caught here and propagate to the caller.
        /// Entries that are neither files nor directories are left out of the list.
        /// </summary>
        public List<ZipFileEntry> ListZipEntries(Stream inputStream)
        {
            List<ZipFileEntry> zipFileEntries = new List<ZipFileEntry>();
            var zf = new ZipFile(inputStream);
            foreach (ZipEntry zipEntry in zf)
            {
                if (zipEntry.IsFile || zipEntry.IsDirectory)
                {
                    zipFileEntries.Add(new ZipFileEntry()
                    {
                        IsFile = zipEntry.IsFile,
                        Name = zipEntry.Name,
                        Size = zipEntry.Size
                    });
                }
                
            }
            return zipFileEntries;
        }

    }
}
