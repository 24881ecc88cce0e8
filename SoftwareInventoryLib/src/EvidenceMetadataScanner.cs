/*
 * Chooses one version, product or company string for an application from the metadata of its
 * executable file records, by grouping the records on that field and taking the most frequent
 * value. When the two largest groups are the same size, the application's own Version, Name or
 * Publisher breaks the tie. The injected file utilities decide which records count as executables,
 * and the logger records unsupported field types and failures.
 */
using Ixbeza.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoftwareInventoryLib
{
    public class EvidenceMetadataScanner : IEvidenceMetadataScanner
    {
        private readonly ILogService _logger;
        /// <summary>
        /// Used only to decide which file records count as executables.
        /// </summary>
        private readonly IFileRecordUtils _fileRecordUtils;

        public EvidenceMetadataScanner(ILogService logger,
            IFileRecordUtils fileRecordUtils)
        {
            _logger = logger;
            _fileRecordUtils = fileRecordUtils;
        }

        /// <summary>
        /// Returns the most common non-null value of the field across the app's executables.
        /// Returns null for an unsupported type and "" when nothing can be chosen or on exception.
        /// </summary>
        public string GetMetadataValue(Application app, string type)
        {
            string metadataValue = null;
            // Only records whose path ends in .exe, .sys, .com or .dll take part; null records and
            // paths are filtered out.
            List<FileRecord> fileRecords = app.Evidence.FileSystem.Files.FindAll(x => _fileRecordUtils.IsExecutableFile(x?.Path));
            // The record filter above runs before this try, so an exception there reaches the
            // caller instead of producing "".
            try
            {
                IOrderedEnumerable<IGrouping<string, FileRecord>> fileGroups = null;
                if (type == "version")
                {
                    // Files with a null value are dropped; groups are ordered by file count,
                    // largest first.
                    fileGroups = fileRecords.GroupBy(i => i.Version).Where(i => i.Key != null).OrderByDescending(group => group.Count());
                }
                else if (type == "product")
                {
                    fileGroups = fileRecords.GroupBy(i => i.Product).Where(i => i.Key != null).OrderByDescending(group => group.Count());
                }
                else if (type == "company")
                {
                    fileGroups = fileRecords.GroupBy(i => i.Company).Where(i => i.Key != null).OrderByDescending(group => group.Count());
                }
                else
                {
                    _logger.Log(LogLevel.Warn, "GetMetadataValue - Unsupported fieldtype:" + type + ".");
                    return metadataValue;
                }
                // The grouping query is deferred, so Count and ElementAt each re-run it over
                // fileRecords.
                if (fileGroups.Count() == 0)
                {
                    metadataValue = "";
                }
                else if (fileGroups.Count() == 1)
                {
                    // Null keys were filtered out, so the helper returns this key unchanged, or ""
                    // if it is empty.
                    metadataValue = GetValidMetadataValue(fileGroups.First().Key, fileGroups);
                }
                else if (fileGroups.ElementAt(0).Count() / (double)fileGroups.ElementAt(1).Count() == 1)
                {
                    var appListProperty = "";
                    if (type == "version")
                    {
                        appListProperty = app.Version;
                    }
                    else if(type == "product")
                    {
                        appListProperty = app.Name;
                    }
                    else if (type == "company")
                    {
                        appListProperty = app.Publisher;
                    }
                    // An empty application property cannot break the tie, so the result is "".
                    if (appListProperty != "")
                    {
                        // Every group is checked, not only the tied ones, and the match is exact
                        // and case-sensitive. A null application property never matches, because
                        // no key is null.
                        foreach (IGrouping<string, FileRecord> grp in fileGroups)
                        {
                            if (grp.Key == appListProperty)
                            {
                                metadataValue = grp.Key;
                                break;
                            }
                        }
                        // Still null here means no group matched the application's value.
                        if (metadataValue == null)
                        {
                            metadataValue = "";
                        }
                    }
                    else
                    {
                        metadataValue = "";
                    }
                }
                else
                {
                    // A single largest group wins outright.
                    metadataValue = GetValidMetadataValue(fileGroups.First().Key, fileGroups);
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Warn,
                    $"Failed to obtain metadata info for field:{type} in app:{app.Name}, exception:{ex}.");
                metadataValue = "";
            }
            return metadataValue;
        }

        /// <summary>
        /// A non-empty value is returned as is and an empty value yields "".
        /// </summary>
        private string GetValidMetadataValue(string metaDataStr, IOrderedEnumerable<IGrouping<string, FileRecord>> groups)
        {
            if (!(string.IsNullOrEmpty(metaDataStr)))
            {
                return metaDataStr;
            }
            if (metaDataStr == "")
            {
                return string.Empty;
            }
            groups.GetEnumerator().MoveNext();
            if (groups.GetEnumerator().MoveNext())
            {
                return groups.GetEnumerator().Current.Key;
            }
            return string.Empty;
        }
    }
}
