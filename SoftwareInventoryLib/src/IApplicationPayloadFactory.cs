/*
 * Declares creating a payload from a SHA256 configuration hash string, and destroying one.
 */
namespace SoftwareInventoryLib
{
    public interface IApplicationPayloadFactory
    {
        IApplicationPayload Create(string configHashSha256);
        void Destroy(IApplicationPayload component);
    }
}
