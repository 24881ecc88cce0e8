/*
 * Builds the XML health-check report in memory from a fixed template and writes it to files in the
 * output directory. loadXMLTemplate must run first so that UpdateItemRepairResult and
 * UpdateOverallRepairResult find attributes to set in the current document. Earlier results are
 * read into separate documents: the before-repair snapshot feeds GetItemValue, while the .lst file
 * gets its own document. The save methods write the current document to the .tmp, .before.repair,
 * .lst and main report files, each without an XML declaration.
 */
using System.IO;
using System.Xml;
using System;
using System.Text.RegularExpressions;

namespace DalvoVel
{
    public class XmlParser
    {
        const string HEALTH_CHECK_RESULT_FILE_NAME = "SCCMHealthCheck.xml";
        private string outputDir;
        /// <summary>
        /// A null XmlResolver keeps each document from fetching external resources such as DTDs
        /// while loading.
        /// </summary>
        private XmlDocument resultFileDoc = new XmlDocument(){XmlResolver = null};
        private XmlDocument lastResultFileDoc = new XmlDocument(){XmlResolver = null};
        private XmlDocument lastResultFileDocBeforeRepair = new XmlDocument(){XmlResolver = null};
        /// <summary>
        /// Template for one run: every attribute starts empty or N/A, and the Tests list holds the
        /// descriptions the XPath lookups below must match exactly. Check assigned site alone
        /// starts with an empty RepairResult.
        /// </summary>
        private string XmlOut = @"<SCCMHealthCheck>
        <OverallStatus Health="""" ClientTimestampUTC="""" LastRebootUTC="""" RepairResult=""N/A"" />
        <AgentInfo CCMInstallPath="""" AssignedSite="""" ManagementPoint="""" SCCMClientVersion="""" Domain="""" />
        <InventoryScans LastHWScan="""" LastSoftwareScan="""" />
        <Tests>
        <HealthCheck TestDescription=""Check WMI"" TestStatus="""" TestResultDetails="""" RepairResult=""N/A""/>
        <HealthCheck TestDescription=""Check admin share"" TestStatus="""" TestResultDetails="""" RepairResult=""N/A""/>
        <HealthCheck TestDescription=""Check Local CCM Path"" TestStatus="""" TestResultDetails="""" RepairResult=""N/A""/>
        <HealthCheck TestDescription=""Check client version"" TestStatus="""" TestResultDetails="""" RepairResult=""N/A""/>
        <HealthCheck TestDescription=""Check client variables"" TestStatus="""" TestResultDetails="""" RepairResult=""N/A""/>
        <HealthCheck TestDescription=""Check assigned site"" TestStatus="""" TestResultDetails="""" RepairResult=""""/>
        <HealthCheck TestDescription=""Check CCM Service Status"" TestStatus="""" TestResultDetails="""" RepairResult=""N/A""/>
        <HealthCheck TestDescription=""Check services"" TestStatus="""" TestResultDetails="""" RepairResult=""N/A""/>
        <HealthCheck TestDescription=""Check registry"" TestStatus="""" TestResultDetails="""" RepairResult=""N/A""/>
        <HealthCheck TestDescription=""Check hardware inventory"" TestStatus="""" TestResultDetails="""" RepairResult=""N/A""/>
        <HealthCheck TestDescription=""Check software inventory"" TestStatus="""" TestResultDetails="""" RepairResult=""N/A""/>
        </Tests></SCCMHealthCheck>";
        public XmlParser(string outputDirectory)
        {
            this.outputDir = outputDirectory;
        }

        public void loadXMLTemplate()
        {
            // Replaces any earlier content of the current document, so calling it again discards
            // all updates made since.
            resultFileDoc.LoadXml(this.XmlOut);
        }

        public void loadResultBeforeRepair()
        {
            try
            {
                // The raw file text is logged before parsing. A missing file leaves the
                // before-repair document empty, so GetItemValue then returns empty strings, and a
                // read or parse error is logged rather than thrown.
                string result_out = System.IO.Path.Combine(this.outputDir, "SCCMHealthCheck.xml.before.repair");
                Logger.Log("Load result before repair");

                if (File.Exists(result_out))
                {
                    Logger.Log(File.ReadAllText(result_out));
                    // The true argument lets StreamReader pick the encoding from a byte order
                    // mark.
                    using (StreamReader sr = new StreamReader(result_out, true))
                    {
                        this.lastResultFileDocBeforeRepair.Load(sr);
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Log("Failed to load SCCMHealthCheck.xml.before.repair. error: " + ex.Message);
            }
        }

        public void loadLastResult()
        {
            // Unlike loadResultBeforeRepair, a read or parse error here is not caught and reaches
            // the caller.
            string result_out = System.IO.Path.Combine(this.outputDir, "SCCMHealthCheck.xml.lst");

            if (File.Exists(result_out))
            {
                using (StreamReader sr = new StreamReader(result_out, true))
                {
                    this.lastResultFileDoc.Load(sr);
                }
            }
        }

        public void UpdateItemRepairResult(string testDescription, string attribute, string result)
        {
            // A description or attribute missing from the template makes the lookup return null
            // and the call does nothing; for example ("Check WMI", "RepairResult", v) sets
            // RepairResult on that one test element only.
            string xpath = string.Format("/SCCMHealthCheck/Tests//HealthCheck[@TestDescription='{0}']/@{1}", testDescription, attribute);
            XmlAttribute nd = (XmlAttribute)this.resultFileDoc.SelectSingleNode(xpath);
            if (nd != null) nd.Value = result;
        }

        public string GetItemValue(string testDescription, string attribute)
        {
            string xpath = string.Format("/SCCMHealthCheck/Tests//HealthCheck[@TestDescription='{0}']/@{1}", testDescription, attribute);
            // Reads the before-repair snapshot, not the current document, so it reports what
            // TempSaveRepairResultToFileBeforeRepair last wrote; a missing file or attribute gives
            // an empty string.
            XmlAttribute nd = (XmlAttribute)this.lastResultFileDocBeforeRepair.SelectSingleNode(xpath);
            return nd != null ? nd.Value : string.Empty;
        }

        public void UpdateOverallRepairResult(string info, string attribute, string result)
        {
            // info names a direct child of the root such as OverallStatus or AgentInfo; for
            // example (OverallStatus, Health, v) builds /SCCMHealthCheck/OverallStatus/@Health. No
            // match leaves the document unchanged.
            string xpath = string.Format("/SCCMHealthCheck/{0}/@{1}", info, attribute);
            XmlAttribute nd = (XmlAttribute)this.resultFileDoc.SelectSingleNode(xpath);
            if (nd != null) nd.Value = result;
        }

        public void CopyTo(Stream input, Stream output)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }
            if (output == null)
            {
                throw new ArgumentNullException("output");
            }
            // Copies in 8 KB chunks until Read returns 0; only the count actually read is written,
            // so short reads are handled.
            byte[] array = new byte[8192];
            int count;
            while ((count = input.Read(array, 0, array.Length)) > 0)
            {
                output.Write(array, 0, count);
            }
        }

        /// <summary>
        /// The .lst file is always replaced with the current result. The main file is created once
        /// and afterwards overwritten with a copy of the .lst, so it holds the last run's result.
        /// </summary>
        public void SaveRepairResultToFile()
        {
            // 保存 lst
            string result_out = System.IO.Path.Combine(this.outputDir, "SCCMHealthCheck.xml.lst");
            // The .lst file is deleted and rewritten on every save.
            if (File.Exists(result_out))
            {
                File.Delete(result_out);
            }

            Logger.Log("Save result to file");
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            using (XmlWriter writer = XmlWriter.Create(result_out, settings))
            {
                this.resultFileDoc.Save(writer);
            }

            result_out = Path.Combine(this.outputDir, HEALTH_CHECK_RESULT_FILE_NAME);
            if (!File.Exists(result_out))
            {
                settings = new XmlWriterSettings();
                settings.OmitXmlDeclaration = true;
                using (XmlWriter writer = XmlWriter.Create(result_out, settings))
                {
                    this.resultFileDoc.Save(writer);
                }
            }
            else
            {
                try
                {
                    // result_out + .lst is the file written just above, since the main file name
                    // is SCCMHealthCheck.xml; after the copy both files hold identical bytes. A
                    // copy failure is only logged.
                    using (Stream source = File.OpenRead(result_out + ".lst"))
                    {
                        using (Stream destination = new FileStream(result_out, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            CopyTo(source, destination);
                        }
                    }
                } catch(Exception ex)
                {
                    Logger.Log("Failed to save repair results to file. error: " + ex.Message);
                }
            }
        }

        public void TempSaveRepairResultToFile()
        {
            // Scratch copy of the current document; each call replaces the previous .tmp file.
            string result_out = System.IO.Path.Combine(outputDir, "SCCMHealthCheck.xml.tmp");
            if (File.Exists(result_out))
            {
                File.Delete(result_out);
            }

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            using (XmlWriter writer = XmlWriter.Create(result_out, settings))
            {
                this.resultFileDoc.Save(writer);
            }
        }

        public void TempSaveRepairResultToFileBeforeRepair()
        {
            // Snapshot read back by loadResultBeforeRepair, so calling this before repairs lets
            // GetItemValue report the pre-repair values.
            string result_out = System.IO.Path.Combine(this.outputDir, "SCCMHealthCheck.xml.before.repair");
            if (File.Exists(result_out))
            {
                File.Delete(result_out);
            }

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            using (XmlWriter writer = XmlWriter.Create(result_out, settings))
            {
                this.resultFileDoc.Save(writer);
            }
        }

        public static string ValidateXml(string sXML)
        {
            // Strips control characters other than tab, line feed and carriage return, every
            // character from double quote through comma (which includes the ampersand, apostrophe
            // and parentheses), and < > * ;. The characters are removed, not escaped.
            Regex rRegEx = new Regex("[\\0-\x08\x0b-\x0c\x0e-\x1f\"-,<>\\*;]");

            return rRegEx.Replace(sXML, "");
        }
    }
}
