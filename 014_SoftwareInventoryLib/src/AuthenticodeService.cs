using System;
using System.Collections.Generic;
using Ixbeza.Common;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Checks a file's Authenticode signature and reads its embedded certificates. Signature
    /// checks belong to the inventory scans; until that work fills them they throw.
    /// </summary>
    public static class AuthenticodeService
    {
        public static AuthenticodeResult IsTrusted(string filePath, ILogService logger)
        {
            throw new NotImplementedException();
        }

        public static List<CertInfo> GetEmbeddedCertsForFile(string signedFile, Dictionary<string, SignInfo> cache, ILogService logger)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Outcome of IsTrusted: the check's result and the file whose signature was checked.
    /// </summary>
    public class AuthenticodeResult
    {
        public AuthenticodeExaminer.SignatureCheckResult SignStatus { get; set; }
        public string SignedFile { get; set; }
    }
}
