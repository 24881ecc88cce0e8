using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ixbeza.PluginCore;
using Ixbeza.Common;

namespace pluggableshared
{
    /// <summary>
    /// Each call to Set queues its argument and sets the trigger. The single instance per event should never hold
    /// onto the Args var as value as there could be many things in the queue; use the Arg accessor to get the first arg in the queue.
    /// </summary>
    public abstract class EventTrigger : IEventTrigger, IPayloadTrigger
    {
        protected readonly ILogService _logger;
        public abstract EventTriggerTypes EventType {get;}
        virtual public string Id
        {
            get{
                return this.EventType.ToString();
            }
        }

        /// <summary>
        /// Parameters for the trigger. Must be JSON-serializable
        /// </summary>
        private List<object> _argQueue = new List<object>();
        /// <summary>
        /// Flag and token source are both swapped under the _argQueue lock in Set and Reset.
        /// </summary>
        private bool _isTriggered = false;
        private CancellationTokenSource _waitTokenSource;

        /// <summary>
        /// First argument in the queue of arguments passed to the event
        /// </summary>
        public object Arg { 
            get{
                lock(_argQueue)
                {
                    if(_argQueue.Count > 0)
                    {
                        return _argQueue.FirstOrDefault();
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Description of the Argument arg passed to the event.
        /// Only valid if Arg is a string, otherwise the Id is returned.
        /// </summary>
        public string Name
        {
            get{
                var strArg = Arg as string;
                if(!String.IsNullOrEmpty(strArg))
                {
                    return strArg;
                }
                return Id;
            }
        }

        /// <summary>
        /// Token triggered when the trigger has been set
        /// </summary>
        public CancellationToken WaitToken => _waitTokenSource.Token;

        public EventTrigger(ILogService logger)
        {
            _logger = logger;
            _waitTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Both times are ignored. Only Set and Reset change the result.
        /// </summary>
        public bool IsTriggerSatisfied(DateTime lastScanTime, DateTime timeNowUtc)
        {
            return _isTriggered;
        }

        /// <summary>
        /// Set the trigger. Wait dataitems will unblock when this is called.
        /// </summary>
        /// <param name="args">Parameters to be stored. Must be serializable</param>
        public void Set(object args)
        {
            lock (_argQueue)
            {
                // A null argument still sets the trigger but queues nothing. The following Reset
                // therefore does not re-set it from the queue.
                if (args != null)
                {
                    _argQueue.Add(args);
                }
                SetInternal();
                _logger.Log(LogLevel.Debug, $"EventTrigger: {Id} set. Args: '{(args==null?"null":args)}', arg queue={_argQueue.Count}");
            }
        }

        private void SetInternal()
        {
            _isTriggered = true;
            // A cancelled token cannot be un-cancelled, which is why Reset creates a new source.
            this._waitTokenSource.Cancel();
        }

        /// <summary>
        /// Reset the trigger after it's been consumed. If further arguments
        /// are queued the trigger is set again.
        /// </summary>
        public void Reset()
        {
            lock (_argQueue)
            {
                _isTriggered = false;
                if(_argQueue.Count > 0)
                {
                    _argQueue.RemoveAt(0);
                }
                _waitTokenSource = new CancellationTokenSource();
                _logger.Log(LogLevel.Debug, $"EventTrigger: {Id} Reset, {_argQueue.Count} queued events remaining.");

                // Re-sets immediately for each remaining queued argument, so every Set gets its
                // own triggered cycle, with Arg as the next item.
                if(_argQueue.Count > 0)
                {
                    this.SetInternal();
                }
            }
        }


        /// <summary>
        /// Rarely used - def of this returns DateTimeOffset.MaxValue
        /// </summary>
        public virtual DateTimeOffset NextTriggerTime(DateTime lastScanTimeUtc)
        {
            return DateTimeOffset.MaxValue;
        }

        /// <summary>
        /// Some triggers like the schedule one need to remove everything
        /// except the latest if there are several.
        /// </summary>
        public void CatchUpToLatest()
        {
            lock (_argQueue)
            {
                // Drops all but the newest argument. The trigger state is left as it is.
                while (_argQueue.Count > 1)
                {
                    _argQueue.RemoveAt(0);
                }
            }
        }
    }
}
