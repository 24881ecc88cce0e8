/*
 * Trace levels that a payload definition can select: error or verbose.
 */
namespace pluggableshared
{
    public enum TraceLevels
    {
        error,
        verbose,
    }
}
