using System;
using Ixbeza.CDFClientLibrary;

namespace CDFExample
{
    /// <summary>
    /// Example of the CDF client library: collects three custom data fields and writes them as
    /// JSON into cdf.out (the default path, or the absolute path given as the first argument).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length > 0 && !CDFParser.SetCDFOutputFilePath(args[0]))
            {
                Console.Error.WriteLine("Not an absolute local path: " + args[0]);
                return 1;
            }
            CDFParser.AddCDF("AssetOwner", "Finance team", CDFType.Text);
            CDFParser.AddCDF("PurchaseDate", "3-7-2021", CDFType.Date);
            CDFParser.AddCDFWithNullValue("DecommissionDate");
            Console.WriteLine(CDFParser.CompleteCDFProcessing());
            Console.WriteLine("Written to " + CDFParser.GetCDFOutputFilePath());
            return 0;
        }
    }
}
