/*
 * Contract returning a stored policy's text and a policy hash.
 */
namespace CtesDurSvc
{
    public interface IPolicyStorage
    {
        string GetPolicyHash();
        string ReadPolicyFromStorage();
    }
}
