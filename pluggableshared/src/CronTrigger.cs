/*
 * Decides from a cron expression that includes a seconds field whether a scan is due and when the
 * next one falls, comparing times in UTC. IsTriggerSatisfied is true once the first occurrence
 * after the last scan is at or before now. NextTriggerTime returns that occurrence, or
 * DateTime.MaxValue when there is none. The expression is parsed once in the constructor, so an
 * invalid string throws there, and setting CronString later does not change the schedule.
 */
using Ixbeza.Common;
using System;
using Cronos;
using Autofac;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace pluggableshared
{
    public class CronTrigger : ICronTrigger, IPayloadTrigger
    {
        private ILogService _logger;
        public const string TriggerName = "cron";
        public string CronString { get; set; }
        private CronExpression cronExpression;

        public CronTrigger(string cronString, ILogService logger)
        {
            _logger = logger;
            CronString = cronString;
            cronExpression = CronExpression.Parse(CronString, CronFormat.IncludeSeconds);
        }

        public string Name
        {
            get
            {
                    return $"Cron ({CronString})";
            }
        }

        public bool IsTriggerSatisfied(DateTime lastScanTime, DateTime timeNowUtc)
        {
            bool satisfied = false;
            if (cronExpression != null)
            {
                // convert to UTC
                if (lastScanTime.Kind != DateTimeKind.Utc)
                {
                    // Cronos expects a DateTime of Utc kind. Local and Unspecified values are
                    // converted here, with Unspecified treated as local time.
                    lastScanTime = lastScanTime.ToUniversalTime();
                }
                if (timeNowUtc.Kind != DateTimeKind.Utc)
                {
                    timeNowUtc = timeNowUtc.ToUniversalTime();
                }
                _logger.Log(LogLevel.INFO, $"Checking if cron trigger satisfied - lastScanTime: {lastScanTime.ToString("O")} timeNowUtc: {timeNowUtc.ToString("O")}");
                var nextOccurrence = cronExpression.GetNextOccurrence(lastScanTime);
                if (nextOccurrence <= timeNowUtc)
                {
                    satisfied = true;
                }
            }
            return satisfied;
        }

        public DateTimeOffset NextTriggerTime(DateTime lastTriggerTime)
        {
            DateTime nextTriggerTimeUtc = DateTime.MaxValue;
            if (cronExpression != null)
            {
                // As in IsTriggerSatisfied, the input is converted to UTC here. With no next
                // occurrence the result is DateTime.MaxValue.
                if (lastTriggerTime.Kind != DateTimeKind.Utc)
                {
                    lastTriggerTime = lastTriggerTime.ToUniversalTime();
                }
                var nextOccurrence = cronExpression.GetNextOccurrence(lastTriggerTime);
                if (nextOccurrence != null)
                {
                    nextTriggerTimeUtc = nextOccurrence.Value;
                }
            }
            return nextTriggerTimeUtc;
        }

        /// <summary>
        /// The trigger holds no state besides the parsed expression, so there is nothing to reset.
        /// </summary>
        public void Reset()
        {
            
        }
    }

}
