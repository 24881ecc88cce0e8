/*
 * Contract of a device usage recorder: Init reports success; events default to session
 * uint.MaxValue and no IP change.
 */
using System;

namespace CtesUsgSvc
{
    public interface IDeviceUsage
    {
        bool Init();
        void CollectUsage(DateTime reportTimeLocal);
        void RecordEvent(DateTime eventTimeLocal, UsageEventTypes eventType, uint sessionId = uint.MaxValue, MonitorIpChangeArgs ipChangeArg = null);
        void SetMonitorPowerStatus(bool poweredOn);
    }
}
