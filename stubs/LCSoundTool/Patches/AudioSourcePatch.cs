// Stand-in for the optional LCSoundTool mod's AudioSourcePatch: it swaps clips on audio sources.
namespace LCSoundTool.Patches
{
	public static partial class AudioSourcePatch { }
}
