/*
 * Declares parsing the manifest at a file path into an AppxPackage.
 */
namespace SoftwareInventoryLib
{
    public interface IAppxManifestParser
    {
        AppxPackage Parse(string manifestPath);
    }
}
