/*
 * Contract for a factory whose Create returns an IUsageReport.
 */
namespace CtesUsgSvc
{
    public interface IUsageReportFactory
    {
        IUsageReport Create();
    }
}
