/*
 * Contract for a payload trigger that also carries a settable cron string.
 */
namespace pluggableshared
{
    public interface ICronTrigger : IPayloadTrigger
    {
        string CronString{ get; set; }
    }
}
