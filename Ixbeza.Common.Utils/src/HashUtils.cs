/*
 * Hashes text as UTF-8, or raw bytes, with the algorithm chosen by HashType and returns lower-case
 * hex; FileSystemUtils.FileHash reuses Create and ToHex.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Ixbeza.Common
{
    /// <summary>
    /// Hashes text (as UTF-8) and bytes with MD5, SHA1 or SHA256, as lower-case hex.
    /// </summary>
    public class HashUtils : IHashUtils
    {
        public string GetHash(string input, HashType hashType = HashType.MD5)
        {
            return GetHash(Encoding.UTF8.GetBytes(input), hashType);
        }

        public string GetHash(byte[] input, HashType hashType = HashType.MD5)
        {
            using (HashAlgorithm algorithm = Create(hashType))
            {
                return ToHex(algorithm.ComputeHash(input));
            }
        }

        /// <summary>
        /// Any value other than SHA1 or SHA256 gives MD5.
        /// </summary>
        internal static HashAlgorithm Create(HashType hashType)
        {
            switch (hashType)
            {
                case HashType.SHA1: return System.Security.Cryptography.SHA1.Create();
                case HashType.SHA256: return System.Security.Cryptography.SHA256.Create();
                default: return MD5.Create();
            }
        }

        /// <summary>
        /// Bytes {0xAB, 0x01} become "AB-01", then "AB01", then "ab01".
        /// </summary>
        internal static string ToHex(byte[] hash)
        {
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }
}
