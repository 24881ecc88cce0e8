namespace Ixbeza.Common.Interfaces.Serialization
{
    /// <summary>
    /// Marker for the settings that an IObjectSerializer implementation understands.
    /// </summary>
    public interface IObjectSerializerSettings
    {
    }
}
