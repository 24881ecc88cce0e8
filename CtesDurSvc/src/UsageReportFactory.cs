using System;
using Ixbeza.Common;

namespace CtesUsgSvc
{
    public class UsageReportFactory : IUsageReportFactory
    {
        readonly IDateTimeUtils _dateTimeUtils;

        public UsageReportFactory(IDateTimeUtils dateTimeUtils)
        {
            _dateTimeUtils = dateTimeUtils;
        }

        /// <summary>
        /// Today's report, with no events and no usage yet.
        /// </summary>
        public IUsageReport Create()
        {
            return new UsageReport() { reportDateISO = new DateTimeOffset(_dateTimeUtils.CurrentTimeLocal.Date) };
        }
    }
}
