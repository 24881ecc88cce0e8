/*
 * Decides when a periodic schedule is due, from a period given as "hourly", "daily", "monthly" or
 * a positive number of seconds. The constructor stores the period text and converts it once to
 * seconds. An unusable period becomes int.MaxValue, which IsTriggerSatisfied treats as never due
 * while NextTriggerTime still adds it.
 */
using Ixbeza.Common;
using System.Collections.Generic;

namespace pluggableshared
{
    public class PeriodicTrigger : IPeriodicTrigger
    {
        public const string TriggerName = "periodic";
        private readonly ILogService _logger;

        public string Name => "Periodic (" + _nameOrVal + ")";
        private List<string> _knownPeriods = new List<string>()
        {
            "hourly",
            "daily",
            "monthly"
        };
        /// <summary>
        /// True for a listed name or an integer above zero; e.g. "900" is valid, while "0" and
        /// "weekly" are not.
        /// </summary>
        public bool Valid
        {
            get
            {
                bool ret = _knownPeriods.Contains(_nameOrVal);
                if (!ret)
                {
                    if (int.TryParse(_nameOrVal, out int val))
                    {
                        if (val > 0)
                        {
                            ret = true;
                        }
                    }
                }

                return ret;
            }
        }
        private string _nameOrVal = string.Empty;
        /// <summary>
        /// int.MaxValue marks an unusable period.
        /// </summary>
        private int _numSecondsInPeriod = int.MaxValue;
        public PeriodicTrigger(ILogService logger, string triggerNameOrVal)
        {
            _logger = logger;
            _nameOrVal = triggerNameOrVal;
            // _nameOrVal is assigned first because NumSecondsInPeriod, and the Name used in its
            // log, read it.
            _numSecondsInPeriod = NumSecondsInPeriod();
        }

        /// <summary>
        /// Due once at least a full period has elapsed; e.g. hourly with a last scan at 10:00 and
        /// now 11:00 gives 3600 &gt;= 3600, true, while 10:59:59 gives false.
        /// </summary>
        public bool IsTriggerSatisfied(System.DateTime lastScanTimeUtc, System.DateTime timeNowUtc)
        {
            double diffTotalSeconds = (timeNowUtc - lastScanTimeUtc).TotalSeconds;
            bool ret = false;
            if (_numSecondsInPeriod != int.MaxValue)
            {
                ret = diffTotalSeconds >= _numSecondsInPeriod;
            }

            return ret;
        }
       
        public System.DateTimeOffset NextTriggerTime(System.DateTime lastScanTimeUtc)
        {
            // The DateTime result converts implicitly to DateTimeOffset; with the int.MaxValue
            // sentinel this lands about 68 years after the last scan.
            return lastScanTimeUtc.AddSeconds(_numSecondsInPeriod);
  
        }

        /// <summary>
        /// Numeric text is taken as seconds, and zero or negatives are logged and mapped to
        /// int.MaxValue. Names are lowercased first, and "monthly" counts as 30 days (30 × 86400 =
        /// 2592000).
        /// </summary>
        public int NumSecondsInPeriod()
        {
            int ret = 0;
            if (int.TryParse(_nameOrVal, out int val))
            {
                ret = val;
                if (val <= 0)
                {
                    ret = int.MaxValue;
                    _logger.Log(LogLevel.info, $"PeriodicTrigger - NumSecondsInPeriod invalid period for {Name}. Setting to:{ret}");
                }
            }
            else
            {
                switch (_nameOrVal.ToLower())
                {
                    case "daily":
                        ret = 86400;
                        break;
                    case "hourly":
                        ret = 3600;
                        break;
                    case "monthly":
                        ret = 2592000;
                        break;
                    default:
                        ret = int.MaxValue;
                        _logger.Log(LogLevel.info, $"PeriodicTrigger - NumSecondsInPeriod cannot determine period for {Name}. Setting to:{ret}");
                        break;
                }
            }

            return ret;
        }
        public void Reset() { }
    }
}
