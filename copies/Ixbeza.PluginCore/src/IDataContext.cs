/*
 * Declares getting and setting named values, optionally per named store, plus a trigger id.
 */
namespace Ixbeza.PluginCore
{
    public interface IDataContext
    {
        object get(string name, string storeName = "");

        void set(string name, object value, string storeName = "");

        string triggerId { get; }
    }
}
