/*
 * Access levels with fixed numeric values: User zero, Standard one.
 */
namespace pluggableshared
{
    public enum AccessLevel
    {
        User = 0,
        Standard = 1
    }
}
