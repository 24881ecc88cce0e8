/*
 * Finds an application's install folder from one known file: if ExactFileSysnative exists, it
 * climbs ParentCount levels up from ExactFile's folder and returns that folder only when it
 * exists, otherwise an empty string.
 */
using System;
using System.IO;
using Ixbeza.Common;

namespace SoftwareInventoryLib
{
    public class ExactFileStrategy : IGetInstallLocation
    {
        private readonly ILogService _logger;
        private readonly IFileSystemUtils _fileSystemUtils;
        /// <summary>
        /// ExactFile, ExactFileSysnative and ParentCount are public fields the caller sets before
        /// GetInstallLocation; the existence test uses ExactFileSysnative while the path climbed is
        /// ExactFile.
        /// </summary>
        public string ExactFile;
        public string ExactFileSysnative;
        public int ParentCount;

        public ExactFileStrategy(ILogService logger, IFileSystemUtils fileSystemUtils)
        {
            _logger = logger;
            _fileSystemUtils = fileSystemUtils;
        }

        public string GetInstallLocation(string applicationName, string userkeyName)
        {
            string installLocation = String.Empty;
            try
            {
                if (_fileSystemUtils.FileExists(ExactFileSysnative))
                {
                    string resultDirectory = Path.GetDirectoryName(ExactFile);
                    // Example: ExactFile C:\A\B\bin\app.exe with ParentCount 1 starts at
                    // C:\A\B\bin and ends at C:\A\B; a count of zero or less keeps the file's own
                    // folder.
                    for (int i = 0; i < ParentCount; i++)
                    {
                        // Climbing past a root yields null, which stops the loop and then fails
                        // the whitespace check below, so the result is empty.
                        if (String.IsNullOrEmpty(resultDirectory))
                            break;
                        resultDirectory = Path.GetDirectoryName(resultDirectory);
                    }

                    if (!String.IsNullOrWhiteSpace(resultDirectory) && _fileSystemUtils.DirectoryExists(resultDirectory))
                    {
                        installLocation = resultDirectory;
                    }
                }
            }
            catch(Exception e)
            {
                _logger.Log(LogLevel.Normal, $"ExactFileStrategy.GetInstallLocation: Exception. appName:{applicationName} msg:{e.Message}");
                installLocation = String.Empty;
            }
            return installLocation;
        }
    }
}
