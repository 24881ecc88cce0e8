/*
 * Holds a policy's payload list and routes raised events to payload triggers. Each overload calls
 * Set(args) on every IEventTrigger of the given event type across all payloads, and the second
 * overload does so only on triggers whose Id also matches.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace pluggableshared
{
    public class PolicyV1 : IPolicyV1
    {
        [JsonProperty("payloads")]
        public List<IPayloadDefinition> Payloads { get; set; }

        public void RaisePayloadEventTrigger(EventTriggerTypes eventTriggerType, object args)
        {
            // A null or empty payload list makes the call do nothing, and the filter below skips
            // payloads whose PayloadTriggers is null.
            if (this.Payloads != null && this.Payloads.Count > 0)
            {
                //find by event type
                this.Payloads.Where(p => p.PayloadTriggers != null && 
                p.PayloadTriggers.Count(t => t is IEventTrigger && ((IEventTrigger)t).EventType == eventTriggerType) > 0)
                        .ToList()
                        .ForEach(e =>
                        {
                            e.PayloadTriggers.Where(t => t is IEventTrigger && ((IEventTrigger)t).EventType == eventTriggerType)
                            .Select(t => t as IEventTrigger)
                            .ToList()
                            .ForEach(t => t.Set(args));
                        });

            }
        }
        
        public void RaisePayloadEventTrigger(EventTriggerTypes eventTriggerType, string id, object args)
        {
            if (this.Payloads != null && this.Payloads.Count > 0)
            {
                //find by event type and id
                this.Payloads.Where(p => p.PayloadTriggers != null &&
                p.PayloadTriggers.Count(t => t is IEventTrigger && ((IEventTrigger)t).EventType == eventTriggerType) > 0)
                        .ToList()
                        .ForEach(e =>
                        {
                            // Payloads are pre-filtered on event type only, so a payload with a
                            // matching type but no matching id is visited and nothing in it is
                            // set.
                            e.PayloadTriggers.Where(t => t is IEventTrigger && ((IEventTrigger)t).EventType == eventTriggerType && ((IEventTrigger)t).Id == id)
                            .Select(t => t as IEventTrigger)
                            .ToList()
                            .ForEach(t => t.Set(args));
                        });
            }
        }

    }
}
