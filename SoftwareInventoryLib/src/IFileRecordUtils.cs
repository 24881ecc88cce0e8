/*
 * Declares file helpers: building a FileRecord, with a hash if asked, getting its SignInfo through
 * a shared cache, mapping a path to its sysnative form, and testing whether a path is executable.
 */
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    public interface IFileRecordUtils
    {
        SignInfo GetCertificateInfo(FileRecord fileRecord, ref Dictionary<string, SignInfo> cache);
        FileRecord GetFileRecord(string filePath, bool isFileHash = false);
        string GetSysnativeFilepath(string filePath);
        bool IsExecutableFile(string path);
    }
}
