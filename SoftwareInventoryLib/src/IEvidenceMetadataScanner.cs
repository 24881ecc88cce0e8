/*
 * Declares reading one metadata value for an Application, chosen by a type string.
 */
namespace SoftwareInventoryLib
{
    public interface IEvidenceMetadataScanner
    {
        string GetMetadataValue(Application app, string type);
    }
}
