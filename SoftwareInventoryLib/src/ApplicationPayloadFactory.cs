/*
 * Creates payloads stamped with an uppercased config hash; Destroy does nothing.
 */
namespace SoftwareInventoryLib
{
    public class ApplicationPayloadFactory : IApplicationPayloadFactory
    {
        public IApplicationPayload Create(string configHashSha256)
        {
            var retVal = new ApplicationPayload();
            // A null hash stays null.
            retVal.ConfigHashSha256 = configHashSha256?.ToUpper();
            return retVal;
        }

        public void Destroy(IApplicationPayload component)
        {
        }
    }
}
