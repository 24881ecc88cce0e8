/*
 * Declares an empty interface that names no members for implementers.
 */
namespace SoftwareInventoryLib
{
    public interface IApplicationUsagePayload
    {
    }
}
