/*
 * Reads PRI resource index files and resolves a resource reference to its text. LoadPriFile parses
 * a file and keeps its path, which FindResourceValue needs because it reopens the file to read
 * each candidate's bytes. FindResourceValue matches the reference against resource map items,
 * decodes inline string candidates and keeps the one whose language or home-region qualifier has
 * the highest fallback score.
 */
using System;
using System.IO;
using System.Text;
using PriFormat;
using Ixbeza.Common;

namespace SoftwareInventoryLib
{
    public class PriScanner : IPriScanner
    {
        private readonly ILogService _logger;

        public PriScanner(ILogService logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Returns null when the file can't be opened or parsed; the error is logged rather than
        /// thrown, so callers must check for null.
        /// </summary>
        public PriFile LoadPriFile(string path)
        {
            _logger.Log(LogLevel.Trace, $"Loading pri file {path}...");
            PriFile result = null;
            try
            {
                using (FileStream fs = File.OpenRead(path))
                {
                    result = PriFile.Parse(fs);
                    // Set here because FindResourceValue reopens the file by this path for every
                    // inline candidate.
                    result.Filepath = path;
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, $"Failed to load pri file '{path}': " + ex.Message);
            }

            return result;
        }

        public string FindResourceValue(string resourcePath, PriFile priFile)
        {
            string fileDescription = string.Empty;
            // new Uri needs an absolute URI; a relative string throws, and this method does not
            // catch it.
            Uri resourceUri = new Uri(resourcePath);
            string resPath = resourceUri.LocalPath;
            string resPath2 = resourceUri.LocalPath;
            // Two names are tried. Example: a LocalPath of AppDescription gives /AppDescription
            // and /Resources/AppDescription; a LocalPath that already starts with / or contains
            // /resources only gains a leading slash.
            if (!resPath2.StartsWith("/") && !resPath2.ToLower().Contains("/resources"))
            {
                resPath2 = $"Resources/{resPath2}";
            }

            if (!resPath.StartsWith("/"))
            {
                resPath = "/" + resPath;
            }

            if (!resPath2.StartsWith("/"))
            {
                resPath2 = "/" + resPath2;
            }

            foreach (SectionRef<ResourceMapSection> rm in priFile.PriDescriptorSection.ResourceMapSections)
            {
                ResourceMapSection map = priFile.GetSectionByRef(rm);
                // Maps that reference a hierarchical schema are skipped; only maps without one are
                // searched.
                if (map.HierarchicalSchemaReference != null)
                {
                    continue;
                }

                DecisionInfoSection decisions = priFile.GetSectionByRef(map.DecisionInfoSection);
                foreach (var resSet in map.CandidateSets.Values)
                {
                    ResourceMapItem item = priFile.GetResourceMapItemByRef(resSet.ResourceMapItem);
                    // Item names are compared ignoring case against both forms of the name.
                    if (String.Compare(item.FullName, resPath2, true) != 0 && String.Compare(item.FullName, resPath, true) != 0)
                    {
                        continue;
                    }

                    //Find highest fallback value
                    float priority = -1;
                    // priority restarts at -1 for each matching candidate set, so a later matching
                    // set overwrites fileDescription with its own best candidate.
                    foreach (Candidate candidate in resSet.Candidates)
                    {
                        string tagValue = string.Empty;
                        // External candidates get placeholder text but are never scored, so only
                        // inline candidates can become the result.
                        if (candidate.SourceFile != null)
                        {
                            tagValue = $"<external in {priFile.GetReferencedFileByRef(candidate.SourceFile.Value).FullName}>";
                        }
                        else
                        {                            
                            // The file is reopened per candidate; disposing the BinaryReader also
                            // closes this stream.
                            using (FileStream fs = File.OpenRead(priFile.Filepath))
                            {
                                ByteSpan location;
                                if(candidate.DataItem != null)
                                {
                                    location = priFile.GetDataItemByRef(candidate.DataItem.Value);
                                }
                                else
                                {
                                    location = candidate.Data.Value;
                                }
                                fs.Seek((long)location.Offset, SeekOrigin.Begin);
                                byte[] bytes;
                                using (var stream = new BinaryReader(fs, Encoding.Default))
                                {
                                    bytes = stream.ReadBytes((int)location.Length);
                                }
                                // Value types not listed leave tagValue empty, which excludes the
                                // candidate below; embedded data yields only a byte count.
                                switch (candidate.Type)
                                {
                                    case ResourceValueType.AsciiString:
                                    case ResourceValueType.AsciiPath:
                                        tagValue = Encoding.ASCII.GetString(bytes).TrimEnd('\0');
                                        break;
                                    case ResourceValueType.Utf8String:
                                    case ResourceValueType.Utf8Path:
                                        tagValue = Encoding.UTF8.GetString(bytes).TrimEnd('\0');
                                        break;
                                    case ResourceValueType.String:
                                    case ResourceValueType.Path:
                                        tagValue = Encoding.Unicode.GetString(bytes).TrimEnd('\0');
                                        break;
                                    case ResourceValueType.EmbeddedData:
                                        tagValue = $"<{bytes.Length} bytes>";
                                        break;
                                }

                                float fallbackScore = 0.0f;
                                // If several Language or HomeRegion qualifiers exist, the last
                                // one's score is used; a candidate with none scores 0.
                                foreach (Qualifier qualifier in decisions.QualifierSets[candidate.QualifierSet].Qualifiers)
                                {
                                    if (qualifier.Type == QualifierType.Language || qualifier.Type == QualifierType.HomeRegion)
                                    {
                                        fallbackScore = qualifier.FallbackScore;
                                    }
                                }

                                // Strict greater-than keeps the earlier candidate on ties.
                                // Example: scores 0 for a neutral value and 0.8 for a language
                                // match select the 0.8 text; a lone neutral value still beats the
                                // starting -1.
                                if (!String.IsNullOrEmpty(tagValue) && fallbackScore > priority)
                                {
                                    fileDescription = tagValue;
                                    priority = fallbackScore;
                                }
                            }
                        }
                    }
                }
            }

            return fileDescription;
        }
    }
}
