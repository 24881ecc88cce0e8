/*
 * Display power states, where minus one stands for an unknown state.
 */
using System;

namespace pluggableshared
{
    [Flags]
    public enum MonitorPowerStatus
    {
        MonitorUnknown = -1,
        MonitorOff = 0,
        MonitorOn = 1,
        MonitorDimmed = 2
    }
}
