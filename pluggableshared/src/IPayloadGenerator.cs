using System.Collections.Generic;

namespace pluggableshared
{
    /// <summary>
    /// This is used on the client side.
    /// </summary>
    public interface IPayloadGenerator
    {
        /// <summary>
        /// triggerId names the trigger that caused this run, so the payload can record why it was
        /// produced.
        /// </summary>
        Dictionary<string, object> CreatePayloadFromDefinition(IPayloadDefinition payloadDef, string triggerId);
        /// <summary>
        /// Returns false when the payload could not be placed in the outbox.
        /// </summary>
        bool SendPayloadToOutbox(Dictionary<string, object> payload, string hdrContent, IPayloadDefinition payloadDefinition);
    }
}
