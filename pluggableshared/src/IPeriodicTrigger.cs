/*
 * Marks periodic payload triggers and adds a Valid flag to them.
 */
namespace pluggableshared
{
    public interface IPeriodicTrigger : IPayloadTrigger
    {
        bool Valid { get; }
    }
}
