/*
 * Defines three payload kinds; None is zero, so default values read None.
 */
namespace SoftwareInventoryLib
{
    public enum PayloadTypes
    {
        None = 0,
        Hash = 1,
        Full = 2
    }
}
