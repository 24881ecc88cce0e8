using Ixbeza.Common;

namespace SoftwareInventoryService
{
    /// <summary>
    /// The service's own logger.
    /// </summary>
    public interface ISngLogger : ILogService
    {
    }
}
