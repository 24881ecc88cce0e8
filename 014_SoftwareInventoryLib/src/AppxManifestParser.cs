namespace SoftwareInventoryLib
{
    /// <summary>
    /// Reads a Store package's AppxManifest.xml. Nothing calls it yet; the Store scan of the
    /// inventory scans gives it its members.
    /// </summary>
    public class AppxManifestParser : IAppxManifestParser
    {
    }
}
