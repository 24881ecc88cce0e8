/*
 * Turns file version resources, file and directory timestamps, and date strings into text, using
 * one of two formats: yyyy-MM-ddTHH:mm:ss stamps or compact yyyyMMdd dates. GetFileInfo first runs
 * the path through ValidatePath. It then reads the version resource through FileVersionInfo, and
 * falls back to the native version API when that yields nothing. GetVersionFromFile chooses a file
 * for a product and passes it to GetFileInfo. Registry values and the WOW64 check come from
 * utilities injected into the constructor. Several methods log failures and return an empty
 * string, or "N/A" for process output, instead of throwing.
 */
using Ixbeza.Common;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace SoftwareInventoryLib
{
    public class AvEsUtils : IAvEsUtils
    {
        /// <summary>
        /// Main output format. It is always applied with the en-US culture, so the ':' time
        /// separator does not follow the machine's regional settings.
        /// </summary>
        private static readonly string DateTimeString = "yyyy-MM-ddTHH:mm:ss";
        /// <summary>
        /// Date-only format, used only by VirusDefinitionFromFileTimeStamp.
        /// </summary>
        private static readonly string DateTimeStringDef = "yyyyMMdd";
        private readonly ILogService _logger;
        private readonly IRegistryUtils _registryUtils;
        private readonly IOperatingSystemUtils _operatingSystemUtils;

        /// <summary>
        /// Native version-resource functions. GetFileInfo uses the size and info pair to load a
        /// file's whole version block, then queries entries inside it with VerQueryValue.
        /// </summary>
        [DllImport("version.dll", SetLastError = true)]
        static extern bool GetFileVersionInfo(string sFileName, int handle, int size, byte[] infoBuffer);

        [DllImport("version.dll", SetLastError = true)]
        static extern int GetFileVersionInfoSize(string sFileName, out int handle);

        [DllImport("version.dll", SetLastError = true)]
        static extern bool VerQueryValue(byte[] pBlock, string pSubBlock, out string pValue, out uint len);

        /// <summary>
        /// This overload returns a raw pointer, which is needed for the translation table because
        /// that entry is binary data, not a string.
        /// </summary>
        [DllImport("version.dll", SetLastError = true)]
        static extern bool VerQueryValue(byte[] pBlock, string pSubBlock, out IntPtr Value, out uint len);

        public AvEsUtils(ILogService logger, IRegistryUtils registryUtils, IOperatingSystemUtils operatingSystemUtils)
        {
            _logger = logger;
            _registryUtils = registryUtils;
            _operatingSystemUtils = operatingSystemUtils;
        }

        /// <summary>
        /// Takes date text that DateTime.Parse accepts under the invariant culture, not a numeric
        /// count of seconds. It converts the value to UTC, treating text without a zone as local
        /// time, and formats it with DateTimeString. Unparseable or null input is logged and yields
        /// an empty string.
        /// </summary>
        public string UnixTimeToDateTime(string time)
        {
            try
            {
                DateTime dt = DateTime.Parse(time, CultureInfo.InvariantCulture).ToUniversalTime();
                CultureInfo provider = new CultureInfo("en-US");
                return dt.ToString(DateTimeString, provider);
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, string.Format("UnixTimeToDateTime: An exception has occured: {0}", ex));
            }
            return string.Empty;

        }

        /// <summary>
        /// Adds value seconds to the Unix epoch and formats the result, with no zone conversion.
        /// Example: 90061 is 86400 + 3600 + 60 + 1, so it gives 01:01:01 on the day after the
        /// epoch. Negative values give times before the epoch.
        /// </summary>
        public string UnixTimeToUTC(int value)
        {
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
            dt = dt.AddSeconds(value);
            CultureInfo provider = new CultureInfo("en-US");
            return dt.ToString(DateTimeString, provider);
        }

        /// <summary>
        /// Parses defdate against exactly pattern, converts it to UTC (a value without zone
        /// information counts as local time) and formats it with DateTimeString. A mismatch or a
        /// null argument is logged and returns an empty string.
        /// </summary>
        public string ConvertStringToUTC(string defdate, string pattern)
        {
            string result = string.Empty;
            try
            {
                CultureInfo provider = CultureInfo.InvariantCulture;
                result = DateTime.ParseExact(defdate, pattern, provider).ToUniversalTime().ToString(DateTimeString, provider);
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, string.Format("ConvertStringToUTC: An exception has occured: {0}", ex));
            }
            return result;
        }

        /// <summary>
        /// Finds the position of ":\". When it is present, the text is cut to start at the drive
        /// letter one character before it. Otherwise any %VAR% references are expanded. A null path
        /// takes neither branch and comes back as null.
        /// </summary>
        public string ValidatePath(string path)
        {
            int pathDriveIndex = path?.IndexOf(":\\") ?? -1;

            // if ":\" is in path then
            if (pathDriveIndex != -1)
            {
                // At index 0 no drive letter precedes ":\", so the text is returned unchanged.
                if (pathDriveIndex == 0)
                {
                    return path;
                }

                // When a double quote comes after the drive, the substring ends just before the
                // last quote. Example: "\"C:\\App\\x.exe\" -run" has ":\" at 2 and its last quote
                // at 13, so Substring(1, 12) gives C:\App\x.exe.
                int lastDQ = path.LastIndexOf('"');
                if (lastDQ != -1 && lastDQ > pathDriveIndex)
                {
                    return path.Substring(pathDriveIndex - 1, lastDQ - pathDriveIndex + 1);
                }
                else
                {
                    // With no quote after the drive, everything from the drive letter to the end
                    // is kept, including any trailing arguments.
                    return path.Substring(pathDriveIndex - 1);
                }
            }

            // otherwise, expand '%'
            pathDriveIndex = path?.IndexOf('%') ?? -1;
            // The same variable now holds the position of the first '%'.
            if (pathDriveIndex != -1)
            {
                string tmp = Environment.ExpandEnvironmentVariables(path);
                // If the expanded text names no existing file and IsWow64() is true, ProgramFiles
                // is replaced by ProgramW6432 and the text is expanded again; no existence check
                // follows this second expansion. The Contains test is case-sensitive, while the
                // replacement ignores case. If neither branch applies, the original unexpanded
                // text is returned.
                if (!File.Exists(tmp))
                {
                    if (path.Contains("ProgramFiles") &&
                        _operatingSystemUtils.IsWow64())
                    {
                        path = Regex.Replace(path, "ProgramFiles", "ProgramW6432", RegexOptions.IgnoreCase);
                        path = Environment.ExpandEnvironmentVariables(path);
                    }
                }
                else
                {
                    path = tmp;
                }
            }

            return path;
        }

        /// <summary>
        /// Reads the version-resource entry named by info from the file at fullpath, after
        /// ValidatePath has normalized it. FileVersionInfo handles five known names; any other
        /// name, or an empty result, falls through to the native lookup. A missing file is logged
        /// as a warning. Both finally blocks make sure the method returns empty text, never null.
        /// </summary>
        public string GetFileInfo(string fullpath, string info)
        {
            string result = "";
            string path = ValidatePath(fullpath);
            if (!File.Exists(path))
            {
                _logger.Log(LogLevel.Warning, "GetFileInfo: Unable to get property [" + info + "]. File does not exist: " + path);
                return result;
            }

            try
            {
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(path);
                switch (info)
                {
                    case "CompanyName":
                        result = versionInfo.CompanyName;
                        break;
                    case "FileVersion":
                        // The four numeric parts are preferred and joined with dots, for example
                        // 5, 2, 0 and 17 give 5.2.0.17. The free-text FileVersion is used only
                        // when all four parts are zero.
                        if (versionInfo.FileMajorPart != 0 ||
                            versionInfo.FileMinorPart != 0 ||
                            versionInfo.FileBuildPart != 0 ||
                            versionInfo.FilePrivatePart != 0)
                        {
                            result = string.Format("{0}.{1}.{2}.{3}", versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart);
                        }
                        else
                        {
                            result = versionInfo.FileVersion;
                        }
                        break;
                    case "ProductVersion":
                        // The same rule is applied to the product version parts.
                        if (versionInfo.ProductMajorPart != 0 ||
                            versionInfo.ProductMinorPart != 0 ||
                            versionInfo.ProductBuildPart != 0 ||
                            versionInfo.ProductPrivatePart != 0)
                        {
                            result = string.Format("{0}.{1}.{2}.{3}", versionInfo.ProductMajorPart, versionInfo.ProductMinorPart, versionInfo.ProductBuildPart, versionInfo.ProductPrivatePart);
                        }
                        else
                        {
                            result = versionInfo.ProductVersion;
                        }
                        break;
                    case "FileDescription":
                        result = versionInfo.FileDescription;
                        break;
                    case "ProductName":
                        result = versionInfo.ProductName;
                        break;
                    default:
                        // Unlisted names stay empty here, so the native lookup below resolves them
                        // by their string key.
                        result = "";
                        break;
                }
            }
            catch (System.Exception ex)
            {
                _logger.Log(LogLevel.Error, string.Format("GetFileInfo: An exception has occured (e1): {0}. FullPath = {1}. Path = {2}. Info = {3}", ex, fullpath, path, info));
            }
            finally
            {
                result = result ?? "";
            }

            // Queries the raw version block directly. This also serves names that FileVersionInfo
            // does not expose.
            if (string.IsNullOrEmpty(result))
            {
                int handle = 0;
                try
                {
                    // A size of zero means the file has no version resource, so result stays
                    // empty.
                    int size = GetFileVersionInfoSize(path, out handle);
                    if (size != 0)
                    {
                        byte[] array = new byte[size];
                        if (GetFileVersionInfo(path, handle, size, array))
                        {
                            uint length = 0;
                            IntPtr rLangCode = IntPtr.Zero;

                            // The translation table holds language and code-page pairs. Only the
                            // first pair is used, and the reported length must be above 2 before
                            // its four bytes are read.
                            if (VerQueryValue(array, @"\VarFileInfo\Translation", out rLangCode, out length) && length > 2)
                            {
                                // Each 16-bit word is rebuilt as high byte * 256 + low byte and
                                // printed as four uppercase hex digits. Example: bytes 34 12 give
                                // 0x1234, printed as 1234. The key is the language followed by the
                                // code page.
                                short firstPart = (short)((Marshal.ReadByte(rLangCode, 1) * 256) + Marshal.ReadByte(rLangCode, 0));
                                short secondPart = (short)((Marshal.ReadByte(rLangCode, 3) * 256) + Marshal.ReadByte(rLangCode, 2));
                                string subBlock = "\\StringFileInfo\\" + firstPart.ToString("X4") + secondPart.ToString("X4") + "\\" + info;

                                if (VerQueryValue(array, subBlock, out IntPtr infoOutPtr, out length))
                                {
                                    // The entry is read as an ANSI string from the pointer into
                                    // the loaded block.
                                    result = Marshal.PtrToStringAnsi(infoOutPtr);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, string.Format("GetFileInfo: An exception has occured (e2): {0}. FullPath = {1}. Path = {2}. Info = {3}.", ex, fullpath, path, info));
                }
                finally
                {
                    result = result ?? "";
                }
            }
            return result;
        }

        /// <summary>
        /// For three fixed vendor names, builds the path of a known file from a registry value read
        /// through _registryUtils, or from Constants.GetProgramFilesPath. For any other name it
        /// uses avFilename as given. The file's FileVersion comes from GetFileInfo, and is empty
        /// when the file is missing.
        /// </summary>
        public string GetVersionFromFile(string avVendor, string avFilename)
        {
            string fileName = avFilename;
            switch (avVendor)
            {
                case "Sophos Anti-Virus":
                    // This registry value is joined with no separator, so it has to end with a
                    // backslash already; the next case inserts one.
                    fileName = _registryUtils.GetRegistryValueHKLMToString("Software\\Sophos\\SAVService\\Application", "Path") + "VirusDetection.dll";
                    break;
                case "McAfee Anti-Virus and Anti-Spyware":
                    fileName = _registryUtils.GetRegistryValueHKLMToString("Software\\McAfee\\VirusScan\\InstallSettings", "Install Dir") + "\\mvsdeflt.dll";
                    break;
                case "Bitdefender Endpoint Security":
                    fileName = Constants.GetProgramFilesPath() + "\\Bitdefender\\Endpoint Security\\product.console.exe";
                    break;
            }


            return GetFileInfo(fileName, "FileVersion");
        }

        /// <summary>
        /// Gives the file's last-write time in local time as yyyyMMdd. A write time before the year
        /// 2000 is replaced by the last-access time, which is not checked further. A missing file
        /// yields an empty string.
        /// </summary>
        public string VirusDefinitionFromFileTimeStamp(string file)
        {
            if (File.Exists(file))
            {
                DateTime sys2000 = new DateTime(2000, 1, 1);
                DateTime myDate = File.GetLastWriteTime(file);
                if (myDate < sys2000)
                {
                    myDate = File.GetLastAccessTime(file);
                }

                CultureInfo provider = new CultureInfo("en-US"); // https://www.codetab.org/csharp/datetimeformatinfo
                return myDate.ToString(DateTimeStringDef, provider);
            }

            return String.Empty;
        }

        /// <summary>
        /// Uses the same pre-2000 fallback as VirusDefinitionFromFileTimeStamp, but converts both
        /// times to UTC first and formats them with DateTimeString.
        /// </summary>
        public string GetTimeStampFromFile(string file)
        {
            if (File.Exists(file))
            {
                DateTime sys2000 = new DateTime(2000, 1, 1);
                DateTime myDate = File.GetLastWriteTime(file).ToUniversalTime();
                if (myDate < sys2000)
                {
                    myDate = File.GetLastAccessTime(file).ToUniversalTime();
                }
                CultureInfo provider = new CultureInfo("en-US");
                return myDate.ToString(DateTimeString, provider);
            }

            return String.Empty;
        }

        /// <summary>
        /// Directories get no pre-2000 fallback. The last-write time is converted to UTC, and a
        /// missing directory yields an empty string.
        /// </summary>
        public string GetTimeStampFromDirectory(string directory)
        {
            if (Directory.Exists(directory))
            {
                DateTime myDate = Directory.GetLastWriteTime(directory).ToUniversalTime();
                CultureInfo provider = new CultureInfo("en-US");
                return myDate.ToString(DateTimeString, provider);
            }

            return String.Empty;
        }

        public static string RemoveControlCharAndSymbols(string sXML)
        {
            //http://www.w3.org/TR/2008/REC-xml-20081126/#charsets
            //http://www.regular-expressions.info/reference.html
            //http://www.xmpp.org/errata/Errata-01.xml //indicates illegal characters must be removed from the stream
            //---------------------------------------------------------
            //0                           0 \u0000-x00
            //1                           1 \u0001-x01 Start Header             x
            //2                           2 \u0002-x02 Start Text               x
            //3                           3 \u0003-x03 End text                 x
            //4                           4 \u0004-x04 End of Transmission      x
            //5                           5 \u0005-x05 Enquiry                  x
            //6                           6 \u0006-x06 Acknowledge              x
            //7                           7 \u0007-x07 Bell                     x
            //8                           8 \u0008-x08 BackSpace                x
            //9   horizontal Tab            \x09-\x09 
            //0x0a Line Feed               \x0A
            //11                           \u000B-x0B Vertical Tab 
            //12    new Page               \u000C-x0C
            //0x0d Carriage Return         \x0D-u000D
            //14                          \x0E-u000E
            //15                          \x1F-u001F unit seperator
            //-----------------------------------------------
            //127                         \x7F-\x7F delete control
            //128-159 are the c1 Controls         \x80-\x84 \x86 - \x9F
            //Print Character     x20-x7D-x21-x27-x28-x2C-x3b-x3e-sp <-;-> <-,-> space
            //Newline             xa
            // Null               x00

            Regex stripThese = new Regex(@"[\0-\x08\x0b-\x0c\x0e-\x1f\x22-\x2c\x3c\x3e\x3b]");
            return stripThese.Replace(sXML, "");
        }

        /// <summary>
        /// Runs command with args, with no shell and no window, and returns everything it wrote to
        /// standard output once it exits; the exit code is not checked. A failure to start or read
        /// is logged and returns "N/A".
        /// </summary>
        public string ExecuteToOutputString(string command, string args)
        {
            try
            {
                Process process = new Process();
                process.StartInfo.FileName = command;
                process.StartInfo.Arguments = args;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WorkingDirectory = "/tmp/..";
                process.StartInfo.UseShellExecute = false;
                process.Start();
                process.BeginErrorReadLine();
                // The whole of stdout is read before WaitForExit so the child cannot block on a
                // full pipe. Stderr is drained asynchronously and discarded.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, string.Format("ExecuteToOutputString: Exception: {0}", e));
            }

            return "N/A";
        }
    }
}
