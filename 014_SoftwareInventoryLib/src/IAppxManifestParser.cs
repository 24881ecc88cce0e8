namespace SoftwareInventoryLib
{
    public interface IAppxManifestParser
    {
    }
}
