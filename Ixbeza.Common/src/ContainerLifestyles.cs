/*
 * Names the two lifestyles that IContainer.Register accepts, with Singleton as its default.
 */
namespace Ixbeza.Common
{
    public enum ContainerLifestyles
    {
        Singleton, Transient
    }
}
