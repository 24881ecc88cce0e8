/*
 * Gathers metadata about files on disk: executable-name matching, PE machine type, version and
 * product strings, a SHA-256 hash and Authenticode signature details. GetFileRecord builds a
 * FileRecord from file-system and version info. GetCertificateInfo then takes that record's Path,
 * Size and Sha256, hashes the file when needed, and memoises results in a caller-owned dictionary
 * keyed by hash. Several methods retry a missing System32 path as sysnative, and IsWow64 is fixed
 * at construction to decide whether GetSysnativeFilepath rewrites. The hashing, PE-reading,
 * product-name and certificate helpers catch exceptions, log them and return null, default or
 * UNKNOWN.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Ixbeza.Common;
using Windows.Win32;

using SHA256 = System.Security.Cryptography.SHA256;

namespace SoftwareInventoryLib
{
    public class FileRecordUtils : IFileRecordUtils
    {
        /// <summary>
        /// Values match the COFF header Machine field, a little-endian ushort read straight after
        /// the PE signature. ALPHA64 and AXP64 share 0x284, so turning that value into a name can
        /// give either one.
        /// </summary>
        public enum MachineType : ushort
        {
            // UNKNOWN
            IMAGE_FILE_MACHINE_UNKNOWN = 0x0,

            // ALPHA
            IMAGE_FILE_MACHINE_ALPHA = 0x184,

            // ALPHA64
            IMAGE_FILE_MACHINE_ALPHA64 = 0x284,

            // AXP
            IMAGE_FILE_MACHINE_AXP64 = 0x284,

            // AM33
            IMAGE_FILE_MACHINE_AM33 = 0x1d3,

            // AMD64
            IMAGE_FILE_MACHINE_AMD64 = 0x8664,

            // ARM
            IMAGE_FILE_MACHINE_ARM = 0x1c0,

            // ARMNT
            IMAGE_FILE_MACHINE_ARMNT = 0x1c4,

            // ARM64
            IMAGE_FILE_MACHINE_ARM64 = 0xAA64,

            // EBC
            IMAGE_FILE_MACHINE_EBC = 0xebc,

            // I386
            IMAGE_FILE_MACHINE_I386 = 0x14c,

            // IA64
            IMAGE_FILE_MACHINE_IA64 = 0x200,

            // LOONGARCH32
            IMAGE_FILE_MACHINE_LOONGARCH32 = 0x6232,

            // LOONGARCH64
            IMAGE_FILE_MACHINE_LOONGARCH64 = 0x6264,

            // M32R
            IMAGE_FILE_MACHINE_M32R = 0x9041,

            // MIPS16
            IMAGE_FILE_MACHINE_MIPS16 = 0x266,

            // MIPSFPU
            IMAGE_FILE_MACHINE_MIPSFPU = 0x366,

            // MIPSFPU16
            IMAGE_FILE_MACHINE_MIPSFPU16 = 0x466,

            // POWERPC
            IMAGE_FILE_MACHINE_POWERPC = 0x1f0,

            // POWERPCFP
            IMAGE_FILE_MACHINE_POWERPCFP = 0x1f1,

            // R4000
            IMAGE_FILE_MACHINE_R4000 = 0x166,

            // RISCV32
            IMAGE_FILE_MACHINE_RISCV32 = 0x5032,

            // RISCV64
            IMAGE_FILE_MACHINE_RISCV64 = 0x5064,

            // RISCV128
            IMAGE_FILE_MACHINE_RISCV128 = 0x5128,

            // SH3
            IMAGE_FILE_MACHINE_SH3 = 0x1a2,

            // SH3DSP
            IMAGE_FILE_MACHINE_SH3DSP = 0x1a3,

            // SH4
            IMAGE_FILE_MACHINE_SH4 = 0x1a6,

            // SH5
            IMAGE_FILE_MACHINE_SH5 = 0x1a8,

            // THUMB
            IMAGE_FILE_MACHINE_THUMB = 0x1c2,

            // WCEMIPSV2
            IMAGE_FILE_MACHINE_WCEMIPSV2 = 0x169
        }

        /// <summary>
        /// Mirrors the first 64 bytes of an MZ header: two magic bytes, 58 skipped bytes, then the
        /// 4-byte offset of the PE signature at file offset 0x3C (1 + 1 + 58 = 60). Pack = 2 keeps
        /// that uint at byte 60 with no padding, so Marshal.SizeOf gives 64.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct IMAGE_DOS_STUB
        {
            public byte magic_1;
            public byte magic_2;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 58)]
            public byte[] not_needed;
            public uint pe_sig_offset;
        }

        /// <summary>
        /// The 4-byte signature plus the 2-byte machine field; with Pack = 2, Marshal.SizeOf is 6,
        /// so ReadStruct consumes exactly those bytes and no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct IMAGE_COFF_INFO
        {
            public uint pe_signature;
            public MachineType machine_type;
        }

        private readonly ILogService _logger;
        private readonly IOperatingSystemUtils _operatingSystemUtils;

        /// <summary>
        /// Needs at least one character before the final dot and one of four extensions at the very
        /// end, ignoring case; \Z also accepts a single trailing newline. For example, "a.DLL"
        /// matches, while ".dll" and "a.dll.bak" do not.
        /// </summary>
        private Regex _ExecutableRegex = new Regex(@"^..*[.](exe|sys|com|dll)\Z", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>True if running under WOW64 on a 64-bit OS.</summary>
        public bool IsWow64 { get; private set; }

        public FileRecordUtils(ILogService logger, IOperatingSystemUtils operatingSystemUtils)
        {
            _logger = logger;
            _operatingSystemUtils = operatingSystemUtils;
            // A null operatingSystemUtils gives false, which turns off sysnative rewriting; the
            // value is read once here and never refreshed.
            IsWow64 = _operatingSystemUtils?.IsWow64() ?? false;
        }

        /// <summary>
        /// Does file path end in .exe, .sys, .com or .dll?
        /// </summary>
        public bool IsExecutableFile(string path)
        {
            return !string.IsNullOrEmpty(path) && _ExecutableRegex.IsMatch(path);
        }

        /// <summary>
        /// Reads the DOS header, follows its offset to the PE signature and returns the machine
        /// field that comes right after it. An empty path, a missing MZ, a wrong signature or any
        /// I/O exception each give IMAGE_FILE_MACHINE_UNKNOWN.
        /// </summary>
        public MachineType GetWinPeMachineType(string filePath)
        {
            var type = MachineType.IMAGE_FILE_MACHINE_UNKNOWN;
            if (string.IsNullOrEmpty(filePath))
            {
                _logger.Log(LogLevel.Debug, $"GetWinPeMachineType Empty filePath. filePath:{filePath} type:{type}");
                return MachineType.IMAGE_FILE_MACHINE_UNKNOWN;
            }
            try
            {
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    using (var br = new BinaryReader(fs))
                    {
                        var dosStruct = ReadStruct<IMAGE_DOS_STUB>(br);
                        // A file shorter than 64 bytes makes ReadStruct return the default struct
                        // with zero magic bytes, so it is rejected here as well.
                        if (dosStruct.magic_1 != 'M' || dosStruct.magic_2 != 'Z')
                        {
                            _logger.Log(LogLevel.Debug, $"GetWinPeMachineType No MZ. filePath:{filePath} type:{type}");
                            return MachineType.IMAGE_FILE_MACHINE_UNKNOWN;
                        }
                        // Seeking past the end is allowed. The read that follows then comes back
                        // short, the signature is zero, and UNKNOWN is returned.
                        fs.Seek(dosStruct.pe_sig_offset, SeekOrigin.Begin);

                        var coffInfo = ReadStruct<IMAGE_COFF_INFO>(br);
                        if(coffInfo.pe_signature != 0x00004550U) //PE\0\0
                        {
                            return MachineType.IMAGE_FILE_MACHINE_UNKNOWN;
                        }
                        type = coffInfo.machine_type;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Warn, "GetWinPeMachineType exception. filePath:" + filePath + " msg:" + e.Message);
                type = MachineType.IMAGE_FILE_MACHINE_UNKNOWN;
            }
            _logger.Log(LogLevel.Debug, $"GetWinPeMachineType filePath:{filePath} type:{type}");
            return type;
        }

        /// <summary>
        /// Reads Marshal.SizeOf(T) bytes from the reader's current position and marshals them into
        /// T. If fewer bytes remain, they are still consumed but default(T) is returned; a
        /// marshalling exception is logged and also gives default(T).
        /// </summary>
        public T ReadStruct<T>(BinaryReader reader)
        {
            T rv = default;
            try
            {
                var buffSize = Marshal.SizeOf(typeof(T));
                unsafe
                {
                    var bytes = reader.ReadBytes(buffSize);
                    fixed (byte* p = bytes)
                    {
                        // Fixing an empty array yields a null pointer, and a short buffer would
                        // let PtrToStructure read beyond it, so both cases keep the default.
                        if (p != null && bytes.Length >= buffSize)
                        {
                            rv = (T)Marshal.PtrToStructure(new IntPtr(p), typeof(T));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Warn, "ReadStruct exception. msg:" + e.Message);
            }
            return rv;
        }

        /// <summary>
        /// Under WOW64, System32 is first mapped to sysnative so the header comes from the real
        /// system file. Only I386, AMD64 and the three ARM types count as compatible; UNKNOWN from
        /// any read failure returns false.
        /// </summary>
        public bool IsExecutableCompatible(string filePath)
        {
            var imageActFilePath = GetSysnativeFilepath(filePath);
            var type = GetWinPeMachineType(imageActFilePath);
            switch (type)
            {
                case MachineType.IMAGE_FILE_MACHINE_ARM:
                case MachineType.IMAGE_FILE_MACHINE_ARM64:
                case MachineType.IMAGE_FILE_MACHINE_ARMNT:
                case MachineType.IMAGE_FILE_MACHINE_I386:
                case MachineType.IMAGE_FILE_MACHINE_AMD64:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// After this point we should always use sysnative and never System32 since
        /// we're WOW64.
        /// </summary>        
        public string GetSysnativeFilepath(string filePath)
        {
            // Rewrites only under WOW64, and only when "system32" appears in any letter case. A
            // null path falls through because the lifted comparison is false. Every occurrence is
            // replaced, e.g. C:\Windows\SYSTEM32\drivers\x.sys becomes
            // C:\Windows\sysnative\drivers\x.sys.
            if (IsWow64 && filePath?.IndexOf("system32", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Regex.Replace(filePath, "System32", "sysnative", RegexOptions.IgnoreCase);
            }
            return filePath;
        }

        /// <summary>
        /// Reads ProductName straight from the raw version resource, from the StringFileInfo block
        /// named 00000000. GetFileVersionInfoSizeEx sizes the buffer, GetFileVersionInfoEx fills
        /// it, and VerQueryValue returns a pointer into that same buffer. That is why the string is
        /// copied before the finally block frees the buffer.
        /// </summary>
        public unsafe string GetProductNameDefaultLang(string path)
        {
            string productName = null;
            var pVerInfo = IntPtr.Zero;
            try
            {
                var size = PInvoke.GetFileVersionInfoSizeEx(default(Windows.Win32.Storage.FileSystem.GET_FILE_VERSION_INFO_FLAGS), path, out _);
                if (size == 0)
                {
                    return null;
                }
                // Freed in finally; for the early return when size is 0, pVerInfo is still
                // IntPtr.Zero, and FreeHGlobal does nothing with that.
                pVerInfo = Marshal.AllocHGlobal((int)size);
                if (!PInvoke.GetFileVersionInfoEx(default(Windows.Win32.Storage.FileSystem.GET_FILE_VERSION_INFO_FLAGS), path, size, pVerInfo.ToPointer()))
                {
                    return null;
                }
                void* temp;
                if (!PInvoke.VerQueryValue(pVerInfo.ToPointer(), @"\StringFileInfo\00000000\ProductName", out temp, out var length))
                {
                    return null;
                }
                // The string is copied while pVerInfo is still allocated; a blank value becomes
                // null, so callers only need an empty check.
                productName = Marshal.PtrToStringAuto((IntPtr)temp);
                if (string.IsNullOrWhiteSpace(productName))
                {
                    productName = null;
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Warn, $"GetProductNameDefaultLang exception. path:{path} msg:{ex.Message}");
                productName = null;
            }
            finally
            {
                Marshal.FreeHGlobal(pVerInfo);
            }
            return productName;
        }

        /// <summary>
        /// Create FileRecord given file path. Metadata attributes which can't be obtained would return a null value.
        /// </summary>
        public FileRecord GetFileRecord(string filePath, bool isFileHash = false)
        {
            var fileRecord = new FileRecord { Path = filePath };
            var isSuccess = File.Exists(filePath);
            // The retry path replaces "system32" in any letter case. Path keeps the caller's value
            // even when the sysnative file is used.
            if (!isSuccess && filePath.IndexOf("system32", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                filePath = Regex.Replace(filePath, "system32", "sysnative", RegexOptions.IgnoreCase);
                isSuccess = File.Exists(filePath);
            }
            // When neither path exists, only Path is set and every metadata field keeps its
            // initial value.
            if (isSuccess)
            {
                var fileInfo = new FileInfo(filePath);
                fileRecord.Size = fileInfo.Length;
                fileRecord.Created = fileInfo.CreationTimeUtc;
                fileRecord.Modified = fileInfo.LastWriteTimeUtc;
                if (isFileHash)
                {
                    fileRecord.Sha256 = GetSha256HashOfFile(filePath);
                }

                var fileVersionInfo = FileVersionInfo.GetVersionInfo(filePath);
                if (fileVersionInfo != null)
                {
                    fileRecord.Company = fileVersionInfo.CompanyName?.Trim();
                    fileRecord.Copyright = fileVersionInfo.LegalCopyright?.Trim();
                    fileRecord.Description = fileVersionInfo.FileDescription?.Trim();
                    // These are empty in Managed FileVersionInfo, revert to P/Invoke based method
                    fileRecord.Product = fileVersionInfo.ProductName?.Trim();
                    if (string.IsNullOrEmpty(fileRecord.Product))
                    {
                        fileRecord.Product = GetProductNameDefaultLang(filePath);
                    }
                    if (fileVersionInfo.FileMajorPart == 0
                        && fileVersionInfo.FileMinorPart == 0
                        && fileVersionInfo.FileBuildPart == 0
                        && fileVersionInfo.FilePrivatePart == 0)
                    {
                        fileRecord.Version = fileVersionInfo.FileVersion?.Trim();
                    }
                    else
                    {
                        fileRecord.Version = string.Format("{0}.{1}.{2}.{3}", fileVersionInfo.FileMajorPart,
                            fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart,
                            fileVersionInfo.FilePrivatePart);
                    }
                    // The same rule applies to the product version: an all-zero binary version
                    // falls back to the ProductVersion string.
                    if (fileVersionInfo.ProductMajorPart == 0
                        && fileVersionInfo.ProductMinorPart == 0
                        && fileVersionInfo.ProductBuildPart == 0
                        && fileVersionInfo.ProductPrivatePart == 0)
                    {
                        fileRecord.ProductVersion = fileVersionInfo.ProductVersion?.Trim();
                    }
                    else
                    {
                        fileRecord.ProductVersion = string.Format("{0}.{1}.{2}.{3}", fileVersionInfo.ProductMajorPart,
                            fileVersionInfo.ProductMinorPart, fileVersionInfo.ProductBuildPart,
                            fileVersionInfo.ProductPrivatePart);
                    }
                }
            }
            return fileRecord;
        }

        /// <summary>
        /// Given the full path of the file, obtain the certs used to sign the file. An empty SignInfo is returned when the
        /// file is empty or does not exist. Null is returned when not able to access the file or not able to parse the
        /// digital signature of the file. Empty cert list is returned when the signature can be parsed but no cert found.
        /// Cached lookups are done for files which have non-empty hash values.
        /// </summary>
        public SignInfo GetCertificateInfo(FileRecord fileRecord, ref Dictionary<string, SignInfo> cache)
        {
            // A blank path, a zero size or a missing file return an empty SignInfo; only an
            // exception inside the try returns null. The timing in finally covers only the try, so
            // those early returns are not timed.
            var signInfo = new SignInfo();
            var stopWatch = new Stopwatch();
            long duration = 0;
            stopWatch.Start();
            var filePath = fileRecord?.Path;
            var hash = fileRecord?.Sha256;
            if (String.IsNullOrWhiteSpace(fileRecord?.Path))
            {
                _logger.Log(LogLevel.Warn, "GetCertificateInfo Invalid fileRecord.");
                return signInfo;
            }
            if (fileRecord.Size == 0)
            {
                _logger.Log(LogLevel.Trace, "GetCertificateInfo File has 0 bytes. filePath: " + filePath );
                return signInfo;
            }
            var isFound = !string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath);
            // The search is case-insensitive, and so is the Replace below.
            if (!isFound && filePath.IndexOf("system32", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                filePath = Regex.Replace(filePath, "system32", "sysnative", RegexOptions.IgnoreCase);
                isFound = File.Exists(filePath);
            }
            if (!isFound)
            {
                _logger.Log(LogLevel.Warn, "File " + filePath + " not found");
                return signInfo;
            }
            try
            {
                // A failed hash returns null, and that null skips both the cache lookup and the
                // cache insert, so the file is checked again on every call.
                if (string.IsNullOrWhiteSpace(hash))
                {
                    hash = GetSha256HashOfFile(filePath);
                }
                // Keys are the hash strings as given. Hashes from GetSha256HashOfFile are
                // uppercase hex, so the same contents at different paths share one cache entry.
                if (!String.IsNullOrWhiteSpace(hash) && cache.ContainsKey(hash))
                {
                    // If we get a cached result, return it. Even if the return is an empty SignInfo. Empty SignInfo results
                    // from the file having no signature, or that we cannot access the file for some reason.
                    if (!cache.TryGetValue(hash, out signInfo))
                    {
                        _logger.Log(LogLevel.Trace, "GetCertificateInfo: Cache lookup error. path:" + filePath);
                    }
                }
                else
                {
                    // NoSignature leaves SignStatus null. Any other result is written as the
                    // enum's numeric value in hex without padding, e.g. 26 becomes "0x1A".
                    var trustResult = AuthenticodeService.IsTrusted(filePath, _logger);
                    if (trustResult.SignStatus == AuthenticodeExaminer.SignatureCheckResult.NoSignature)
                    {
                        signInfo.SignStatus = null; //don't set a sign status when we cannot validate the signature;
                    }
                    else
                    {
                        signInfo.SignStatus = "0x" + ((uint)trustResult.SignStatus).ToString("X");
                    }

                    // Certificates are read only when a signature was found, the result is not
                    // UnknownFailure, and IsTrusted named a signed file; the cache is passed to
                    // that call as well.
                    if (trustResult.SignStatus != AuthenticodeExaminer.SignatureCheckResult.UnknownFailure &&
                    trustResult.SignStatus != AuthenticodeExaminer.SignatureCheckResult.NoSignature &&
                    !string.IsNullOrEmpty(trustResult.SignedFile))
                    {
                        signInfo.CertInfos = AuthenticodeService.GetEmbeddedCertsForFile(trustResult.SignedFile, cache, _logger);
                    }
                    else
                    {
                        _logger.Log(LogLevel.Trace, $"GetCertificateInfo: No digital signature found for file at path:{filePath} signStatus:{trustResult.SignStatus} signedFile:{trustResult.SignedFile}");
                    }

                    // Only cache valid hashes.
                    if (!String.IsNullOrWhiteSpace(hash))
                    {
                        // Unsigned results are cached too, so another file with the same hash is
                        // not checked again.
                        cache.Add(hash, signInfo);
                    }
                }
            }
            catch (Exception e)
            {
                // Don't log crash
                if (e.GetType() == typeof(CryptographicException) && e.Message.Contains("Cannot find the requested object"))
                {
                    _logger.Log(LogLevel.Trace, "GetCertificateInfo: No digital signature found for file at path:" + filePath);
                }
                else
                {
                    _logger.Log(LogLevel.Error, "GetCertificateInfo: Encountered exception: " + e.Message);
                }
                return null;
            }
            finally
            {
                // Runs on every exit from the try, including cache hits and the null return, so
                // each timed call logs its elapsed milliseconds once.
                stopWatch.Stop();
                duration = stopWatch.ElapsedMilliseconds;
                _logger.Log(LogLevel.Trace, $"Obtaining cert info for {filePath} took {duration}ms");
                stopWatch.Reset();
            }
            return signInfo;
        }

        /// <summary>
        /// Streams the whole file through SHA-256 and formats the 32-byte digest as 64 uppercase
        /// hex characters. BitConverter's dashes are removed, e.g. bytes 0A FF become "0A-FF" and
        /// then "0AFF". A missing file, denied access or a null path is logged, and null is
        /// returned.
        /// </summary>
        public string GetSha256HashOfFile(string filePath)
        {
            string hash = null;
            try
            {
                using (var sha256Hash = SHA256.Create())
                {
                    using (FileStream stream = File.OpenRead(filePath))
                    {
                        stream.Position = 0;
                        hash = BitConverter.ToString(sha256Hash.ComputeHash(stream)).Replace("-", "").ToUpperInvariant();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, $"GetSha256HashOfFile {e.GetType()} Exception: {e.Message}");
            }
            return hash;
        }
    }
}
