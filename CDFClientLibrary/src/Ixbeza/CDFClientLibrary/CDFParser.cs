/*
 * Owns one process-wide CDF collection that callers fill through AddCDF or AddCDFWithNullValue and
 * then flush with CompleteCDFProcessing. Flushing checks the output path, serializes the
 * collection to JSON, writes it as UTF-8 and only then clears the collection, returning the JSON.
 * The output path starts under the common application data folder and can be replaced only by a
 * local absolute path. Steps and errors are also written to the log.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Linq;

namespace Ixbeza.CDFClientLibrary
{
    /// <summary>
    /// Deals with CDF serialization and file writing.
    /// </summary>
    public class CDFParser
    {
        private static CDFCollection collection = new CDFCollection();

        /// <summary>
        /// Defaults to CTES/Components/ANS/cdf.out under the common application data folder, and is
        /// shared by all callers because it is static.
        /// </summary>
        private static string cdfOutputFilePath = GetDefaultCDFOutputFilePath();

        private const string INVALID_FILE_NAME_EXCEPTION_TEXT = "File name is not valid for Windows.";

        private const string EMPTY_COLLECTION_EXCEPTION_TEXT = "Collection is empty. Please, add at least one CDF to be updated.";

        private static string GetDefaultCDFOutputFilePath()
        {
            string ansCommonDataDirectory = String.Format(@"CTES{0}Components{0}ANS", Path.DirectorySeparatorChar);

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ansCommonDataDirectory, "cdf.out");
        }

        public static string GetCDFOutputFilePath()
        {
            return cdfOutputFilePath;
        }

        public static bool SetCDFOutputFilePath(string filePath)
        {
            try
            {
                // Constructing FileInfo throws on null, empty or malformed paths, which the catch
                // turns into false.
                FileInfo fileInfo = new FileInfo(filePath);

                Uri uriPath = null;

                // Only absolute paths that Uri reads as loopback are accepted. A drive-letter path
                // has no host and counts as local, while a relative path or a UNC path naming
                // another host fails and leaves the current path unchanged.
                bool isLocalFile = Uri.TryCreate(filePath, UriKind.Absolute, out uriPath) && uriPath != null && uriPath.IsLoopback;

                if (isLocalFile)
                    cdfOutputFilePath = filePath;

                return isLocalFile;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Parses the CDF collection using default file path
        /// </summary>
        /// <returns>JSON file data as a string</returns>
        public static string CompleteCDFProcessing()
        {
            return ParseCDFCollection(GetCDFOutputFilePath());
        }

        /// <summary>
        /// Add CDF to collection
        /// </summary>
        /// <param name="name">The name of the CDF</param>
        /// <param name="value">The value of the CDF (assumes non-null)</param>
        /// <param name="type">CDF type</param>
        public static void AddCDF(string name, string value, CDFType type)
        {
            // Logs the raw value before validation, so rejected or later-normalized dates still
            // appear in the log as given.
            Logger.WriteLog(String.Format("Adding {{\"{0}\":\"{1}\"}} to collection", name, value));
            collection.AddCDF(name, value, type);
        }

        /// <summary>
        /// Add CDF to collection with null value
        /// </summary>
        /// <param name="name">The name of the CDF</param>
        public static void AddCDFWithNullValue(string name)
        {
            Logger.WriteLog(String.Format("Adding {{\"{0}\":null}} to collection", name));

            // The Text type skips validation, so the entry keeps a null Value and is serialized as
            // a JSON null.
            collection.AddCDF(name, null, CDFType.Text);
        }

        public static string SerializeCDFCollection()
        {
            // An empty collection throws instead of producing JSON, and unlike
            // CompleteCDFProcessing this never clears the collection.
            if (collection.Length > 0)
            {
                string cdfJSON = "";
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(CDFCollection));
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    serializer.WriteObject(memoryStream, collection);
                    byte[] stringData = memoryStream.ToArray();
                    memoryStream.Close();
                    cdfJSON = Encoding.UTF8.GetString(stringData);
                }

                return cdfJSON;
            }
            else
            {
                Logger.WriteLog(String.Format("Error. Collection is empty"));
                throw new Exception(EMPTY_COLLECTION_EXCEPTION_TEXT);
            }
        }

        public static void ClearCDFCollection()
        {
            collection.EmptyCollection();
        }

        private static string ParseCDFCollection(string filePath)
        {
            Logger.WriteLog(String.Format("Writing CDF JSON to \"{0}\"", filePath));

            // The path is checked before serialization, so a bad path throws without touching the
            // collection. If serialization or writing fails, the collection also stays intact,
            // since clearing happens only after a successful write.
            if (String.IsNullOrEmpty(filePath) || filePath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                Logger.WriteLog(String.Format("Error. Invalid file path: \"{0}\"", filePath));
                throw new Exception(INVALID_FILE_NAME_EXCEPTION_TEXT);
            }

            // Serialize the collection
            string CDFJson = SerializeCDFCollection();

            // Write to file
            if (!WriteToFile(filePath, CDFJson))
                throw new Exception(String.Format("Error. Could not write CDF JSON to \"{0}\"", filePath));

            // Empty the CDFCollection object in order to reuse it
            ClearCDFCollection();

            return CDFJson;
        }

        private static bool WriteToFile(string filePath, string text)
        {
            try
            {
                // Writes no byte order mark, and invalid characters such as unpaired surrogates
                // throw rather than being replaced. The file is overwritten each time, and any
                // error, including a missing directory, is logged and reported as false.
                UTF8Encoding utf8Encoding = new UTF8Encoding(false, true);

                File.WriteAllText(filePath, text, utf8Encoding);
                return true;
            }
            catch (Exception e)
            {
                Logger.WriteLog((String.Format("Error. An error has occurred while writing to file: {0}", e.Message)));
                return false;
            }
        }
        
    }
}
