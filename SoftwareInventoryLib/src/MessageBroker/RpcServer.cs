/*
 * Gives the memberless IRpcServer an empty class implementation.
 */
namespace SoftwareInventoryLib.MessageBroker
{
    public class RpcServer : IRpcServer
    {
    }
}
