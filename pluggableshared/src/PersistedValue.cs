/*
 * Pairs a value of any type with a numeric age.
 */
namespace pluggableshared
{
    public class PersistedValue
    {
        public object value { get; set; }
        public long age { get; set; }
    }
}
