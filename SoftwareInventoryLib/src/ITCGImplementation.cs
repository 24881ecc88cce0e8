/*
 * Declares a single yes-or-no query for TCG support.
 */
namespace SoftwareInventoryLib
{
    public interface ITCGImplementation
    {
        bool GetTCGSupport();
    }
}
