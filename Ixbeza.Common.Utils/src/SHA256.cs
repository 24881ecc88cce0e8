/*
 * Computes the SHA-256 digest of a string or byte array and returns it as 64 lowercase hex
 * characters, or an empty string when hashing throws. Bytes flow through AddData, which fills a
 * 64-byte pending block and runs processBlock on each full block to update the eight-word state in
 * _H. GetHashUInt32 then appends the padding and the 64-bit bit count and returns that state. All
 * buffers and counters are instance fields reset by Init at the start of each GetHash. One
 * instance therefore must not hash on two threads at once, and data passed to the public AddData
 * before a GetHash call is discarded.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Text;

namespace Ixbeza.Common
{
    /// <summary>
    /// Simple implementation of SHA-2 (SHA-256).
    /// http://en.wikipedia.org/wiki/SHA-2
    /// http://tools.ietf.org/html/rfc6234
    /// </summary>
	public class SHA256
	{
        private readonly ILogService _logger;

        uint ROTLEFT(uint a, byte b) { return (((a) << (b)) | ((a) >> (32 - (b)))); }
        uint ROTRIGHT(uint a, byte b) { return (((a) >> (b)) | ((a) << (32 - (b)))); }

        /// <summary>
        /// CH and MAJ are the per-bit choice and majority functions of the rounds; EP0 and EP1 mix
        /// working variables a and e, and SIG0 and SIG1 expand the message schedule.
        /// </summary>
        uint CH(uint x, uint y, uint z) { return (((x) & (y)) ^ (~(x) & (z))); }
        uint MAJ(uint x, uint y, uint z) { return (((x) & (y)) ^ ((x) & (z)) ^ ((y) & (z))); }
        uint EP0(uint x) { return (ROTRIGHT(x, 2) ^ ROTRIGHT(x, 13) ^ ROTRIGHT(x, 22)); }
        uint EP1(uint x) { return (ROTRIGHT(x, 6) ^ ROTRIGHT(x, 11) ^ ROTRIGHT(x, 25)); }
        uint SIG0(uint x) { return (ROTRIGHT(x, 7) ^ ROTRIGHT(x, 18) ^ ((x) >> 3)); }
        uint SIG1(uint x) { return (ROTRIGHT(x, 17) ^ ROTRIGHT(x, 19) ^ ((x) >> 10)); }

        /// <summary>
        /// Holds input bytes that do not yet form a full block. _pending_block_off counts how many
        /// are filled and is always below 64 between AddData calls.
        /// </summary>
        byte[] _pending_block = new byte[64];
        uint _pending_block_off = 0;

        /// <summary>
        /// Scratch space reused for each block's 16 big-endian words.
        /// </summary>
        uint[] _uint_buffer = new uint[16];

        /// <summary>
        /// Message length in bits. The padding that GetHashUInt32 adds also passes through AddData
        /// and bumps this field, which is why the count is snapshotted before padding.
        /// </summary>
        ulong _bits_processed = 0;

        /// <summary>
        /// Round constants, one added in each of the 64 rounds of processBlock.
        /// </summary>
        readonly uint[] _k = {
                                0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
                                0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
                                0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
                                0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
                                0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
                                0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
                                0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
                                0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2
                              };

        /// <summary>
        /// Running hash state. Init assigns a new array rather than overwriting this one, so a
        /// collection returned by an earlier GetHashUInt32 keeps its digest.
        /// </summary>
        uint[] _H = {
                        0x6a09e667,
                        0xbb67ae85,
                        0x3c6ef372,
                        0xa54ff53a,
                        0x510e527f,
                        0x9b05688c,
                        0x1f83d9ab,
                        0x5be0cd19
                    };

        public SHA256(ILogService logger)
        {
            _logger = logger;
            Init();
        }

        void Init()
        {
            _pending_block = new byte[64];
            _pending_block_off = 0;
            _uint_buffer = new uint[16];
            _bits_processed = 0;

            _H = new uint[]{
                        0x6a09e667,
                        0xbb67ae85,
                        0x3c6ef372,
                        0xa54ff53a,
                        0x510e527f,
                        0x9b05688c,
                        0x1f83d9ab,
                        0x5be0cd19
                    };
        }

        public string GetHash(string input)
        {
            // Resets the state so one instance can hash several strings.
            Init();
            string ret = string.Empty;
            // A null input makes UTF8.GetBytes throw; the exception is logged at debug level along
            // with the input text, and string.Empty is returned.
            try
            {
                // encode into a byte array, then pass that to GetHash(byte[])
                var bytes = System.Text.Encoding.UTF8.GetBytes(input);
                ret = GetHash(bytes);
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.LEVEL_DEBUG, "SHA256.GetHash failed computing string hash for " + input + ". Reason: " + ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Must run exactly once after all data is added, because it changes the state by feeding
        /// the padding through AddData.
        /// </summary>
        ReadOnlyCollection<uint> GetHashUInt32()
        {
            // Snapshot taken before the padding is added, since AddData counts those bytes too.
            ulong numberOfBits = _bits_processed;

            // We need to sort out the rest in _pending_block (pad till 448 bit mod 512 bits is done)
            byte[] padding = { 0x80 };
            AddData(padding, 0, 1);

            // Pads so that the total length becomes a whole number of blocks with the count in the
            // last 8 bytes. For empty input the offset after 0x80 is 1, so 63 more bytes are added
            // (one block). For 56 bytes of input the offset is 57; 7 bytes cannot hold the count,
            // so 71 are added (two blocks).
            uint padding_len = 64 - _pending_block_off;
            if (padding_len < 8) padding_len += 64;
            byte[] final_block = new byte[padding_len];

            // Last 8 Bytes are the count of bits
            for (uint i = 1; i <= 8; i++)
            {
                // Writes the count big-endian: the lowest byte lands in the last slot and each
                // shift moves the next byte forward.
                final_block[final_block.Length - i] = (byte)numberOfBits;
                numberOfBits >>= 8;
            }

            AddData(final_block, 0, (uint)final_block.Length);

            // We are now finished. The hash is now stored in _H (for convenience reasons I return a ReadOnlyCollection)
            return Array.AsReadOnly(_H);
        }

        /// <summary>
        /// A null array returns string.Empty without logging. Each state word becomes four bytes
        /// and each byte two hex digits, giving 64 characters.
        /// </summary>
        public string GetHash(byte[] bytes)
        {
            Init();
            string ret = string.Empty;
            try
            {
                if (bytes != null)
                {
                    AddData(bytes, 0, (uint)bytes.Length);

                    ReadOnlyCollection<byte> byteHash = this.toByteArray(this.GetHashUInt32());

                    StringBuilder hash = new StringBuilder();

                    foreach (byte b in byteHash)
                    {
                        hash.Append(b.ToString("x2"));
                    }

                    ret = hash.ToString().ToLower();
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.LEVEL_DEBUG, "SHA256.GetHash failed computing byte hash. Reason: " + ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// One compression over a 16-word block. It relies on uint addition wrapping modulo 2^32,
        /// which holds in C#'s default unchecked context.
        /// </summary>
        void processBlock(uint[] M)
        {
            uint[] w = new uint[64];
            uint a, b, c, d, e, f, g, h;
            uint t1, t2;

            // Prepare the message schedule
            for (int i = 0; i < 16; i++)
            {
                w[i] = M[i];
            }


            for (int i = 16; i < 64; i++)
            {
                // Each schedule word depends on four earlier ones, so the words must be filled in
                // increasing order.
                w[i] = SIG1(w[i - 2]) + w[i - 7] + SIG0(w[i - 15]) + w[i - 16];
            }

            // Initialize the working variables
            a = _H[0];
            b = _H[1];
            c = _H[2];
            d = _H[3];
            e = _H[4];
            f = _H[5];
            g = _H[6];
            h = _H[7];

            // Process message schedule
            for (int i = 0; i < 64; i++)
            {
                // The shifts that follow must run in this order, since each variable takes the old
                // value of its neighbour before that neighbour is overwritten.
                t1 = h + EP1(e) + CH(e, f, g) + _k[i] + w[i];
                t2 = EP0(a) + MAJ(a, b, c);
                h = g;
                g = f;
                f = e;
                e = d + t1;
                d = c;
                c = b;
                b = a;
                a = t1 + t2;
            }

            // Compute the intermediate hash values 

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
        /// Copies input in chunks that never cross a 64-byte boundary. With 60 bytes pending and
        /// len 10, the first chunk is 4 bytes, which fills and processes the block, and the
        /// remaining 6 stay buffered.
        /// </summary>
        public void AddData(byte[] data, uint offset, uint len)
        {
            if (len == 0) return;

            // The whole len is counted up front, before the loop splits it into chunks.
            _bits_processed += len * 8;

            // Repeat until we've added all data
            while (len > 0)
            {
                uint required_block_size; // The required length to fill the pending_block

                if (len < 64)
                {
                    // we can't fill the pending_block with just one process_block call, so buffer the rest for next time
                    if (_pending_block_off + len > 64)
                    {
                        required_block_size = 64 - _pending_block_off;
                    }
                    else
                    {
                        required_block_size = len;
                    }
                }
                else
                {
                    required_block_size = 64 - _pending_block_off;
                }


                Array.Copy(data, offset, _pending_block, _pending_block_off, required_block_size);

                len -= required_block_size;
                offset += required_block_size;
                _pending_block_off += required_block_size;

                // process if the block is full
                if (_pending_block_off == 64)
                {
                    toUintArray(_pending_block, _uint_buffer);
                    processBlock(_uint_buffer);
                    _pending_block_off = 0;
                }
            }

        }

        /// <summary>
        /// Packs each group of four bytes into one big-endian word, so 0x01,0x02,0x03,0x04 becomes
        /// 0x01020304. It reads 4 × dest.Length bytes from src.
        /// </summary>
        void toUintArray(byte[] src, uint[] dest)
        {
            // note: we do not check if dest is long enough

            uint i = 0;
            uint j = 0;

            while (i < dest.Length)
            {
                dest[i] = ((uint)src[j] << 24) | ((uint)src[j + 1] << 16) | ((uint)src[j + 2] << 8) | src[j + 3];
                i++;
                j = j + 4;
            }
        }

        /// <summary>
        /// Inverse of toUintArray: the eight state words become 32 bytes, most significant byte
        /// first.
        /// </summary>
        ReadOnlyCollection<byte> toByteArray(ReadOnlyCollection<uint> src)
        {
            byte[] ret = new byte[src.Count * 4];

            int j = 0;

            for (int i = 0; i < src.Count; i++)
            {
                ret[j++] = (byte)(src[i] >> 24);
                ret[j++] = (byte)(src[i] >> 16);
                ret[j++] = (byte)(src[i] >> 8);
                ret[j++] = (byte)src[i];
            }

            return Array.AsReadOnly(ret);
        }
	}
}
