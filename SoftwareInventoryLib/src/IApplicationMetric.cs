/*
 * Declares an empty marker interface that names no members for implementers.
 */
namespace SoftwareInventoryLib
{
    public interface IApplicationMetric
    {
    }
}
