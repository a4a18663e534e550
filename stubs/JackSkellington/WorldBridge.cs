// Stand-in for the optional JackSkellington mod's WorldBridge: it keeps the worlds registered with it.
namespace JackSkellington
{
	public static partial class WorldBridge { }
}
