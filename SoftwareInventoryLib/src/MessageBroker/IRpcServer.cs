namespace SoftwareInventoryLib.MessageBroker
{
    /// <summary>
    /// The service's message-broker RPC endpoint. Program registers it and nothing here calls it,
    /// so it has no members.
    /// </summary>
    public interface IRpcServer
    {
    }
}
