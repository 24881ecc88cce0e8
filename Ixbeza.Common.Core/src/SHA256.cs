using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using Ixbeza.Common.Interfaces;

namespace Ixbeza.Common;

/// <summary>
/// Service for computing the hash of a byte array or string.
/// </summary>
public class SHA256
{
    private readonly ILogService _logger;

    public SHA256(ILogService logger)
    {
        _logger = logger;
        // The state is reset so the instance starts from the standard initial hash values.
        Init();
    }

    /// <summary>
    /// b must be between 1 and 31; a shift of 32 - 0 is masked to 0 in C#, which would turn the
    /// rotation into a plain OR.
    /// </summary>
    private uint ROTLEFT(uint a, byte b) => ((a << b) | (a >> (32 - b)));

    private uint ROTRIGHT(uint a, byte b) => ((a >> b) | (a << (32 - b)));

    private uint CH(uint x, uint y, uint z) => (((x) & (y)) ^ (~(x) & (z)));

    private uint MAJ(uint x, uint y, uint z) => (((x) & (y)) ^ ((x) & (z)) ^ ((y) & (z)));

    private uint EP0(uint x) => (ROTRIGHT(x, 2) ^ ROTRIGHT(x, 13) ^ ROTRIGHT(x, 22));

    private uint EP1(uint x) => (ROTRIGHT(x, 6) ^ ROTRIGHT(x, 11) ^ ROTRIGHT(x, 25));

    private uint SIG0(uint x) => (ROTRIGHT(x, 7) ^ ROTRIGHT(x, 18) ^ ((x) >> 3));

    private uint SIG1(uint x) => ((ROTRIGHT(x, 17) ^ ROTRIGHT(x, 19) ^ ((x) >> 10)));

    /// <summary>
    /// The pending block collects input until it holds 64 bytes, i.e. one 512-bit block.
    /// </summary>
    private byte[] _pending_block = new byte[64];
    private uint _pending_block_off = 0;
    private uint[] _uint_buffer = new uint[16];

    /// <summary>
    /// The total input length in bits is written big-endian into the last 8 bytes of the padding.
    /// </summary>
    private ulong _bits_processed = 0;

    private uint[] _H =
    {
        0x6a09e667, 0xbb67ae85, 0x3c6ef372,
        0xa54ff53a, 0x510e527f, 0x9b05688c,
        0x1f83d9ab, 0x5be0cd19
    };

    private readonly uint[] _k =
    {
        0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b,
        0x59f111f1, 0x923f82a4, 0xab1c5ed5, 0xd807aa98, 0x12835b01,
        0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7,
        0xc19bf174, 0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc,
        0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da, 0x983e5152,
        0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147,
        0x06ca6351, 0x14292967, 0x27b70a85, 0x2e1b2138, 0x4d2c6dfc,
        0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
        0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819,
        0xd6990624, 0xf40e3585, 0x106aa070, 0x19a4c116, 0x1e376c08,
        0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f,
        0x682e6ff3, 0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208,
        0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2
    };

    private void Init()
    {
        _pending_block = new byte[64];
        _pending_block_off = 0;
        _uint_buffer = new uint[16];
        _bits_processed = 0;

        // Initial hash values
        _H = new uint[]
        {
            0x6a09e667, 0xbb67ae85, 0x3c6ef372,
            0xa54ff53a, 0x510e527f, 0x9b05688c,
            0x1f83d9ab, 0x5be0cd19
        };
    }

    /// <summary>
    /// Gets the SHA256 hash of a string, taken over its UTF-8 bytes.
    /// </summary>
    /// <param name="input">The input.</param>
    /// <returns>The hash of the string</returns>
    public string GetHash(string input)
    {
        // This string overload resets the state first. The byte[] overload keeps accumulating on
        // top of any earlier AddData calls and resets the state once its hash is finished.
        Init();

        var hexResult = string.Empty;

        try
        {
            var bytes = Encoding.UTF8.GetBytes(input);
            hexResult = GetHash(bytes);
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, "SHA256.GetHash failed computing string hash. Reason: " + ex.Message);
        }

        return hexResult;
    }

    /// <summary>
    /// Pads the pending data and gets the resulting SHA256 hash
    /// </summary>
    /// <returns>A UInt32 array of the hashed value where each segment is concatenated to form W0 W1 ... W7 (32-bytes when concatenated)</returns>
    private ReadOnlyCollection<uint> GetHashUInt32()
    {
        // Get the size of the padding for adding the length
        var bitsProcessed = _bits_processed;
        AddData(
            new byte[]
            {
                0x80
            }, 0, 1);

        // Get the padding bits
        var padBytes = 64 - _pending_block_off;
        // At least 8 bytes are needed for the length field. Example: with 57 bytes pending after
        // the 0x80 marker, 64 - 57 = 7 < 8, so 71 bytes of padding are added and two blocks are
        // produced.
        if (padBytes < 8)
            padBytes += 64;

        var lenPad = new byte[padBytes];
        for (uint i = 1; i <= 8; i++)
        {
            // The mask is wider than a byte, but the cast keeps only the low 8 bits.
            lenPad[lenPad.Length - i] = (byte)(bitsProcessed & 0xFFFFFFFF);
            bitsProcessed >>= 8;
        }

        AddData(lenPad, 0, (uint)lenPad.Length);

        // After the final AddData the pending offset is 0, so _H holds the complete digest.
        return Array.AsReadOnly(_H);
    }

    /// <summary>
    /// Gets the SHA256 hash of a byte array
    /// </summary>
    /// <returns>The hashed value as a lowercase hexadecimal string</returns>
    public string GetHash(byte[] bytes)
    {
        var stringResult = string.Empty;

        try
        {
            // A null input returns an empty string and touches no state.
            if (bytes != null)
            {
                AddData(bytes, 0, (uint)bytes.Length);
                var hashResult = toByteArray(GetHashUInt32());
                Init();
                var sb = new StringBuilder();

                foreach (var b in hashResult) sb.Append(b.ToString("x2"));

                // The "x2" format is already lowercase, so ToLower changes nothing.
                stringResult = sb.ToString().ToLower();
            }
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, "SHA256.GetHash failed computing byte hash. Reason: " + ex.Message);
        }

        return stringResult;
    }

    /// <summary>
    /// Process a block of data to update the hash.
    /// </summary>
    /// <param name="M">The data from which to hash</param>
    private void processBlock(uint[] M)
    {
        var W = new uint[64];
        uint a, b, c, d, e, f, g, h;

        // Prepare message schedule
        for (var t = 0; t < 16; t++) W[t] = M[t];

        // Schedule words 16 to 63 are derived from earlier words. Uint addition wraps modulo 2^32,
        // which the algorithm requires, and this requires an unchecked build.
        for (var t = 16; t < 64; t++)
            W[t] = SIG1(W[t - 2]) + W[t - 7] + SIG0(W[t - 15]) + W[t - 16];

        // Initialize variables with current hash value
        a = _H[0];
        b = _H[1];
        c = _H[2];
        d = _H[3];
        e = _H[4];
        f = _H[5];
        g = _H[6];
        h = _H[7];

        // Perform compression function
        for (var t = 0; t < 64; t++)
        {
            var T1 = h + EP1(e) + CH(e, f, g) + _k[t] + W[t];
            var T2 = EP0(a) + MAJ(a, b, c);

            h = g;
            g = f;
            f = e;
            e = d + T1;
            d = c;
            c = b;
            b = a;
            a = T1 + T2;
        }

        // Compute next hash value
        _H[0] = a + _H[0];
        _H[1] = b + _H[1];
        _H[2] = c + _H[2];
        _H[3] = d + _H[3];
        _H[4] = e + _H[4];
        _H[5] = f + _H[5];
        _H[6] = g + _H[6];
        _H[7] = h + _H[7];
    }

    /// <summary>
    /// Add arbitrary data to system to be hashed. This function is designed to
    /// be used to add massive amounts of data to be hashed.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="offset"></param>
    /// <param name="len"></param>
    public void AddData(byte[] data, uint offset, uint len)
    {
        // The bit counter adds len * 8 before any copy; offset + len must lie inside data or
        // Array.Copy throws partway through, leaving the state corrupted.
        if (len == 0) return;

        _bits_processed += (ulong)len * 8;

        while (len > 0)
        {
            uint copyBytes;

            // Each pass copies at most enough bytes to fill the pending block, so a block is
            // always compressed as soon as it reaches 64 bytes.
            if (len < 64)
            {
                if (_pending_block_off + len > 64)
                    copyBytes = 64 - _pending_block_off;
                else
                    copyBytes = len;
            }
            else
            {
                copyBytes = 64 - _pending_block_off;
            }

            Array.Copy(data, offset, _pending_block, _pending_block_off, copyBytes);

            len -= copyBytes;
            offset += copyBytes;
            _pending_block_off += copyBytes;

            if (_pending_block_off == 64)
            {
                toUintArray(_pending_block, _uint_buffer);
                processBlock(_uint_buffer);
                _pending_block_off = 0;
            }
        }
    }

    /// <summary>
    /// Converts an array of bytes to an array of big-endian UInt32 values.
    /// 
    /// For each index, dest <- src:
    ///  0 <- 0,1,2,3
    ///  1 <- 4,5,6,7
    ///  .
    ///  .
    ///  .
    /// 15 <- 60,61,62,63
    /// </summary>
    /// <param name="src">Array of bytes</param>
    /// <param name="dest">Target array. This must be atleast 1/4 the size of the src array.</param>
    private void toUintArray(byte[] src, uint[] dest)
    {
        // dest.Length decides how many words are read, so src needs at least 4 × dest.Length
        // bytes.
        for (uint i = 0, j = 0; i < dest.Length; i++, j += 4)
            dest[i] = (uint)(src[j] << 24 | src[j + 1] << 16 | src[j + 2] << 8 | src[j + 3]);
    }

    /// <summary>
    /// Reverse of toUintArray function.
    /// </summary>
    /// <param name="src">Array of UInt32 to convert to array of bytes</param>       
    /// <returns>Array of bytes, four times the size of the src array.</returns>
    private ReadOnlyCollection<byte> toByteArray(ReadOnlyCollection<uint> src)
    {
        var dest = new byte[src.Count * 4];

        for (int i = 0, j = 0; i < src.Count; i++)
        {
            dest[j++] = (byte)(src[i] >> 24);
            dest[j++] = (byte)(src[i] >> 16);
            dest[j++] = (byte)(src[i] >> 8);
            dest[j++] = (byte)src[i];
        }

        return Array.AsReadOnly(dest);
    }
}
