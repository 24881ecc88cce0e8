/*
 * Pairs a named policy and its hash with its version-1 content.
 */
namespace pluggableshared
{
    public interface IPolicy
    {
        IPolicyV1 PolicyVersion1 { get; set; }
        string PolicyHash { get; set; }
        string Name { get; set; }
    }
}
