/*
 * Contract for zip work that compresses a file, path, stream, byte array or string into a file,
 * stream or byte array. It also decompresses to a folder, reads a single entry as bytes or as a
 * string, and lists entries. ZipFileEntry carries the name, the size and the file flag for each
 * entry that ListZipEntries returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ixbeza.Compression
{
    /// <summary>
    /// All three properties have public setters, so a returned entry can be changed after listing.
    /// </summary>
    public class ZipFileEntry
    {
        public bool IsFile { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
    }
    public interface ICompressionUtils
    {
        bool CompressFile(string path, string compressedFile);
        bool DecompressZip(string compressedFile, string path);
        bool DecompressZip(Stream inputStream, string path);
        bool CompressStreamToStream(Stream inputStream, Stream outputStream, string filenameForZipEntry, DateTime datetimeForZipEntry);
        bool CompressToStream(string path, Stream outputStream);
        byte[] CompressToBytes(string path);
        bool CompressBytesToFile(byte[] inputBytes, string zipEntryName, string zipFilePath);
        bool CompressStringToFile(string inputString, string zipEntryName, string zipFilePath);
        byte[] DecompressZipEntryToBytes(string compressedFile, string entryName = "");
        byte[] DecompressZipEntryToBytes(Stream inputStream, string entryName = "");
        string DecompressZipEntryToString(string compressedFile, string entryName = "", Encoding encoding = null);
        List<ZipFileEntry> ListZipEntries(Stream inputStream);
    }
}
