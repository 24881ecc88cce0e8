/*
 * xUnit tests of CDFParser, which is called through its type, so both tests share its state and
 * each sets its own output path first. AddCDF and AddCDFWithNullValue collect fields, and
 * CompleteCDFProcessing returns them as a {"CDFs":[...]} JSON string and writes that string to the
 * output file.
 */
using System;
using System.IO;
using Ixbeza.CDFClientLibrary;
using Xunit;

namespace Ixbeza.CDFClientLibrary.Tests
{
    public class CDFParserTests
    {
        [Fact]
        public void WritesNormalisedFieldsToTheOutputFileAndDropsBadDates()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var output = Path.Combine(dir, "cdf.out");
            Assert.True(CDFParser.SetCDFOutputFilePath(output));
            Assert.False(CDFParser.SetCDFOutputFilePath("relative/cdf.out"));

            CDFParser.AddCDF("Owner", "old", CDFType.Text);
            // A second Owner replaces the first: the expected JSON holds a single Owner, with
            // value Finance, in the first place.
            CDFParser.AddCDF("Owner", "Finance", CDFType.Text);
            CDFParser.AddCDF("Bought", "3-7-2021", CDFType.Date);
            // The expected JSON has "3-7-2021" as 03\/07\/2021 (JSON escapes the slash) and leaves
            // out Broken, so this form of date is dropped.
            CDFParser.AddCDF("Broken", "2021-07-03", CDFType.Date);
            CDFParser.AddCDFWithNullValue("Retired");
            var json = CDFParser.CompleteCDFProcessing();

            const string expected = "{\"CDFs\":[{\"name\":\"Owner\",\"value\":\"Finance\"},{\"name\":\"Bought\",\"value\":\"03\\/07\\/2021\"},{\"name\":\"Retired\",\"value\":null}]}";
            Assert.Equal(expected, json);
            Assert.Equal(expected, File.ReadAllText(output));
            // After a successful write, completing again with nothing added throws exactly
            // Exception.
            Assert.Throws<Exception>(() => CDFParser.CompleteCDFProcessing());
            Directory.Delete(dir, true);
        }

        [Fact]
        public void KeepsTheCollectionWhenTheOutputFileCannotBeWritten()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Assert.True(CDFParser.SetCDFOutputFilePath(Path.Combine(dir, "missing", "cdf.out")));
            CDFParser.AddCDF("Owner", "Finance", CDFType.Text);
            // Writing fails because the folder does not exist, but Owner stays collected, so the
            // later call with a valid path still outputs it.
            Assert.Throws<Exception>(() => CDFParser.CompleteCDFProcessing());

            Directory.CreateDirectory(dir);
            var output = Path.Combine(dir, "cdf.out");
            Assert.True(CDFParser.SetCDFOutputFilePath(output));
            Assert.Equal("{\"CDFs\":[{\"name\":\"Owner\",\"value\":\"Finance\"}]}", CDFParser.CompleteCDFProcessing());
            Assert.True(File.Exists(output));
            Directory.Delete(dir, true);
        }
    }
}
