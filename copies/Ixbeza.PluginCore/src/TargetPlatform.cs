/*
 * Operating system flags combined with bitwise OR, so Windows | Linux is 5.
 */
namespace Ixbeza.PluginCore
{
    [System.Flags]
	public enum TargetPlatform
	{
		Windows = 1,
		Mac = 2,
		Linux = 4
	}
}
