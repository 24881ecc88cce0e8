using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CtesUsgSvc
{
    /// <summary>
    /// Written into the report by name.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum UsageEventTypes
    {
        logon,
        logoff,
        sessionLock,
        unlock,
        sleep,
        wake,
        shutdown,
        publicIpChange
    }
}
