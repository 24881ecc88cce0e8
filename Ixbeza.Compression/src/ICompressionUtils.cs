/*
 * Declares zip operations that move data between files, streams, byte arrays and strings in both
 * directions; several overloads differ only in whether the archive comes from a path or a stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ixbeza.Compression
{
    public interface ICompressionUtils
    {
        bool CompressFile(string path, string compressedFile);

        bool DecompressZip(string compressedFile, string path);

        bool DecompressZip(Stream inputStream, string path);

        /// <summary>
        /// The caller supplies the entry name and timestamp here, because a raw stream carries
        /// neither.
        /// </summary>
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
