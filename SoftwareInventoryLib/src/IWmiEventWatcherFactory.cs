/*
 * Declares an empty factory interface that names no members.
 */
namespace SoftwareInventoryLib
{
    public interface IWmiEventWatcherFactory
    {
    }
}
