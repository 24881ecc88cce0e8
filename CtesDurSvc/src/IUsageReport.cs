/*
 * Contract of one day's report: its date as DateTime and DateTimeOffset, plus event and usage
 * lists.
 */
using System;
using System.Collections.Generic;

namespace CtesUsgSvc
{
    public interface IUsageReport
    {
        DateTime reportDate { get; }
        DateTimeOffset reportDateISO { get; set; }
        List<UsageEvent> events { get; set; }
        List<UsageEntry> usage { get; set; }
    }
}
