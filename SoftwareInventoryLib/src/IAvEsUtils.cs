/*
 * Declares string-returning helpers for dates and files: converting definition dates and Unix
 * times to UTC or date-time text, reading file information, timestamps and versions, and
 * validating a path.
 */
namespace SoftwareInventoryLib
{
    public interface IAvEsUtils
    {
        string ConvertStringToUTC(string defdate, string pattern);
        string GetFileInfo(string fullpath, string info);
        string GetTimeStampFromDirectory(string directory);
        string GetTimeStampFromFile(string file);
        string GetVersionFromFile(string avVendor, string avFilename);
        string UnixTimeToDateTime(string time);
        string UnixTimeToUTC(int value);
        string ValidatePath(string path);
        string VirusDefinitionFromFileTimeStamp(string file);
    }
}
