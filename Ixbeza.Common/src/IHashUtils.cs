/*
 * HashType names the algorithms, and IHashUtils hashes a string or a byte array, using MD5 by
 * default.
 */
namespace Ixbeza.Common
{
    public enum HashType
    {
        MD5,
        SHA1,
        SHA256,
        /// <summary>
        /// Sha256 shares its value with SHA256, so the two compare equal.
        /// </summary>
        Sha256 = SHA256,
    }

    public interface IHashUtils
    {
        string GetHash(string input, HashType hashType = HashType.MD5);
        string GetHash(byte[] input, HashType hashType = HashType.MD5);
    }
}
