// Stand-in for LethalLevelLoader: extended mods, levels and items, the setup events and the patched content lists.
namespace LethalLevelLoader
{
	public partial class Plugin : BepInEx.BaseUnityPlugin { }
	public partial class ExtendedContent : UnityEngine.ScriptableObject { }
	public partial class ExtendedMod : UnityEngine.ScriptableObject { }
	public partial class ExtendedLevel : ExtendedContent { }
	public partial class ExtendedItem : ExtendedContent { }
	public partial class LevelMatchingProperties : UnityEngine.ScriptableObject { }
	public partial class StringWithRarity { }
	public static partial class PatchedContent { }
}
