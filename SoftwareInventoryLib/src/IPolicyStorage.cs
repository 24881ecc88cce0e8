/*
 * Declares reading the stored policy text and its hash, both as strings.
 */
namespace SoftwareInventoryLib
{
    public interface IPolicyStorage
    {
        string GetPolicyHash();
        string ReadPolicyFromStorage();
    }
}
