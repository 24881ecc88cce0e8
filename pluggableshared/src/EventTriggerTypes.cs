/*
 * Kinds of event trigger, each given an explicit value from zero through seven.
 */
namespace pluggableshared
{
    public enum EventTriggerTypes
    {
        PayloadChange = 0,
        PublicIpChange = 1,
        SSIDChange = 2,
        SystemRestart = 3,
        UserLogon = 4,
        MonitorPowerStatusChange = 5,
        DataPoint = 6,
        Custom = 7
    }
}
