using System;

namespace CDFClientLibrary
{
    public static class CDFParser
    {
        // This method is deprecated. Please use the CDF Parser method: AddCDF
        [Obsolete("This method is deprecated, please use Ixbeza.CDFClientLibrary.CDFParser.AddCDF instead.")]
        public static void addCDF(string name, string value, string type)
        {
            Ixbeza.CDFClientLibrary.CDFType cdfType = Ixbeza.CDFClientLibrary.CDFType.Unknown;

            // Matching ignores case, e.g. "Date" or "TEXT"; a null type throws
            // NullReferenceException.
            switch (type.ToLower())
            {
                case "text":
                    cdfType = Ixbeza.CDFClientLibrary.CDFType.Text;
                    break;
                case "date":
                    cdfType = Ixbeza.CDFClientLibrary.CDFType.Date;
                    break;
                default:
                    // Unlike the new API, which silently drops Unknown, unsupported strings are
                    // rejected here with an exception.
                    throw new Exception(String.Format("Provided type \"{0}\" is unsupported. Supported types are: date and text.", type));
            }

            // Delegates to the shared static collection, so legacy and new callers add to the same
            // set.
            Ixbeza.CDFClientLibrary.CDFParser.AddCDF(name, value, cdfType);
        }

        // This method is deprecated. Please use the CDF Parser method: AddCDFWithNullValue
        [Obsolete("This method is deprecated, please use Ixbeza.CDFClientLibrary.CDFParser.AddCDFWithNullValue instead.")]
        public static void addCDFWithNullValue(string name)
        {
            Ixbeza.CDFClientLibrary.CDFParser.AddCDFWithNullValue(name);
        }

        // This method is deprecated. Please use the CDF Parser method: CompleteCDFProcessing
        [Obsolete("This method is deprecated, please use Ixbeza.CDFClientLibrary.CDFParser.CompleteCDFProcessing instead.")]
        public static string completeCDFProcessing()
        {
            return Ixbeza.CDFClientLibrary.CDFParser.CompleteCDFProcessing();
        }
    }
}
