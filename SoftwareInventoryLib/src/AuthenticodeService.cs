using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using AuthenticodeExaminer;
using Ixbeza.Common;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Checks a file's Authenticode signature and reads its embedded certificates.
    /// </summary>
    public static class AuthenticodeService
    {
        /// <summary>
        /// NoSignature when the file carries no Authenticode signature; else Valid when the
        /// signer's certificate chains to a trusted root, UntrustedRoot when it does not, and
        /// UnknownFailure when the file cannot be read.
        /// </summary>
        public static AuthenticodeResult IsTrusted(string filePath, ILogService logger)
        {
            var result = new AuthenticodeResult { SignStatus = SignatureCheckResult.UnknownFailure };
            if (ReadSignature(filePath) == null)
            {
                result.SignStatus = File.Exists(filePath) ? SignatureCheckResult.NoSignature : SignatureCheckResult.UnknownFailure;
                return result;
            }
            try
            {
                var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
                using (var chain = new X509Chain())
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    result.SignStatus = chain.Build(signer) ? SignatureCheckResult.Valid : SignatureCheckResult.UntrustedRoot;
                }
                result.SignedFile = filePath;
            }
            catch (Exception e)
            {
                logger?.Log(LogLevel.Debug, $"IsTrusted: cannot read the signature of {filePath}: {e.Message}");
            }
            return result;
        }

        /// <summary>
        /// The certificates of the file's Authenticode signature (signer and chain as embedded);
        /// empty when it has none.
        /// </summary>
        public static List<CertInfo> GetEmbeddedCertsForFile(string signedFile, Dictionary<string, SignInfo> cache, ILogService logger)
        {
            var certInfos = new List<CertInfo>();
            var signature = ReadSignature(signedFile);
            if (signature == null)
            {
                return certInfos;
            }
            try
            {
                var signedCms = new SignedCms();
                signedCms.Decode(signature);
                foreach (X509Certificate2 cert in signedCms.Certificates)
                {
                    certInfos.Add(new CertInfo(cert));
                }
            }
            catch (CryptographicException e)
            {
                logger?.Log(LogLevel.Debug, $"GetEmbeddedCertsForFile: bad signature in {signedFile}: {e.Message}");
            }
            return certInfos;
        }

        /// <summary>
        /// The PKCS#7 blob of a PE file's certificate table (data directory 4, a WIN_CERTIFICATE
        /// with an 8-byte header); null for a file that is not a signed PE or cannot be read.
        /// </summary>
        private static byte[] ReadSignature(string filePath)
        {
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(filePath)))
                {
                    var stream = reader.BaseStream;
                    if (stream.Length < 64 || reader.ReadUInt16() != 0x5A4D)
                    {
                        return null;
                    }
                    stream.Seek(60, SeekOrigin.Begin);
                    long peHeader = reader.ReadUInt32();
                    stream.Seek(peHeader, SeekOrigin.Begin);
                    if (reader.ReadUInt32() != 0x00004550)
                    {
                        return null;
                    }
                    // The optional header follows the 20-byte COFF header; its data directories
                    // start at 96 (PE32) or 112 (PE32+), 8 bytes each.
                    long optionalHeader = peHeader + 24;
                    stream.Seek(optionalHeader, SeekOrigin.Begin);
                    long directories = optionalHeader + (reader.ReadUInt16() == 0x20B ? 112 : 96);
                    stream.Seek(directories + 4 * 8, SeekOrigin.Begin);
                    long offset = reader.ReadUInt32();
                    int size = (int)reader.ReadUInt32();
                    if (offset == 0 || size <= 8 || offset + size > stream.Length)
                    {
                        return null;
                    }
                    stream.Seek(offset, SeekOrigin.Begin);
                    int length = (int)reader.ReadUInt32();
                    reader.ReadUInt32(); // revision and certificate type
                    return reader.ReadBytes(Math.Min(length, size) - 8);
                }
            }
            catch (Exception)
            {
                return null;
            }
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
