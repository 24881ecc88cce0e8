/*
 * Contract for turning objects into JSON text and back again.
 */
namespace CtesUsgSvc
{
    public interface IJSONLib
    {
        string ToJson(object obj);
        T FromJsonToObject<T>(string json);
    }
}
