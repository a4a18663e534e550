// Stand-in for LethalLevelLoader: extended mods, levels and items, the setup events and the patched content lists.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LethalLevelLoader
{
	[BepInPlugin(ModGUID, "LethalLevelLoader", "1.4.11")]
	public partial class Plugin : BaseUnityPlugin
	{
		public const string ModGUID = "imabatby.lethallevelloader";
		public static event Action onBeforeSetup;
		public static event Action onSetupComplete;
		public static bool IsLobbyInitialized { get; private set; }

		private void Awake()
		{
			Harmony.CreateAndPatchAll(typeof(Plugin).Assembly, ModGUID);
			Logger.LogInfo("LethalLevelLoader loaded.");
		}

		// Runs once, on the first lobby: mods add their content, then custom moons join the game's level list.
		internal static void SetupLobby(StartOfRound startOfRound)
		{
			if (IsLobbyInitialized) return;
			onBeforeSetup?.Invoke();
			var custom = PatchedContent.ExtendedLevels.Select(l => l.SelectableLevel).Where(l => l != null && !startOfRound.levels.Contains(l));
			startOfRound.levels = startOfRound.levels.Concat(custom).ToArray();
			IsLobbyInitialized = true;
			onSetupComplete?.Invoke();
		}
	}

	[HarmonyPatch(typeof(StartOfRound), "Awake")]
	internal static class StartOfRoundAwakePatch
	{
		[HarmonyPrefix]
		private static void Prefix(StartOfRound __instance) => Plugin.SetupLobby(__instance);
	}

	public partial class ExtendedContent : ScriptableObject { }

	public partial class ExtendedMod : ScriptableObject
	{
		public string ModName;
		public List<ExtendedLevel> ExtendedLevels = new List<ExtendedLevel>();
		public List<ExtendedItem> ExtendedItems = new List<ExtendedItem>();

		/// <summary>
		/// The authorName argument is dropped here and never stored, while LethalLevelLoader's
		/// ExtendedMod keeps it as its AuthorName.
		/// </summary>
		public static ExtendedMod Create(string modName, string authorName) => Create(modName, authorName, new ExtendedContent[0]);

		public static ExtendedMod Create(string modName, string authorName, ExtendedContent[] extendedContents)
		{
			var mod = CreateInstance<ExtendedMod>();
			mod.name = modName;
			mod.ModName = modName;
			foreach (var content in extendedContents) mod.RegisterExtendedContent(content);
			return mod;
		}

		public void RegisterExtendedContent(ExtendedContent content)
		{
			if (content is ExtendedLevel level && !ExtendedLevels.Contains(level)) ExtendedLevels.Add(level);
			else if (content is ExtendedItem item && !ExtendedItems.Contains(item)) ExtendedItems.Add(item);
		}
	}

	public partial class ExtendedLevel : ExtendedContent
	{
		public SelectableLevel SelectableLevel;
		public int RoutePrice;
		public string OverrideRouteNoun;
		public bool OverrideDynamicRiskLevelAssignment;
		public bool IsRouteHidden;
		public bool IsRouteLocked;
		public float OverrideCameraFarPlaneDistanceOutside;
		public bool GenerateAutomaticConfigurationOptions = true;
	}

	public partial class ExtendedItem : ExtendedContent
	{
		public Item Item;
		public LevelMatchingProperties LevelMatchingProperties;

		public static ExtendedItem Create(Item newItem)
		{
			var extended = CreateInstance<ExtendedItem>();
			extended.name = newItem.name + "ExtendedItem";
			extended.Item = newItem;
			extended.LevelMatchingProperties = CreateInstance<LevelMatchingProperties>();
			return extended;
		}
	}

	public partial class LevelMatchingProperties : ScriptableObject
	{
		public List<StringWithRarity> planetNames = new List<StringWithRarity>();
	}

	[Serializable]
	public partial class StringWithRarity
	{
		public string Name;
		public int Rarity;
		public StringWithRarity(string newName, int newRarity) { Name = newName; Rarity = newRarity; }
	}

	public static partial class PatchedContent
	{
		public static List<ExtendedMod> ExtendedMods { get; } = new List<ExtendedMod>();
		public static List<ExtendedLevel> ExtendedLevels { get; } = new List<ExtendedLevel>();
		public static List<ExtendedItem> ExtendedItems { get; } = new List<ExtendedItem>();

		// A mod registered under a name already known merges into it, as LethalLevelLoader does.
		public static void RegisterExtendedMod(ExtendedMod extendedMod)
		{
			var known = ExtendedMods.FirstOrDefault(m => m.ModName == extendedMod.ModName);
			if (known == null) ExtendedMods.Add(known = extendedMod);
			foreach (var level in extendedMod.ExtendedLevels) known.RegisterExtendedContent(level);
			foreach (var item in extendedMod.ExtendedItems) known.RegisterExtendedContent(item);
			ExtendedLevels.AddRange(extendedMod.ExtendedLevels.Where(l => !ExtendedLevels.Contains(l)));
			ExtendedItems.AddRange(extendedMod.ExtendedItems.Where(i => !ExtendedItems.Contains(i)));
			foreach (var item in ExtendedItems) foreach (var level in ExtendedLevels) AddToLevel(item, level.SelectableLevel);
		}

		// An item spawns on every level whose planet name contains one of its planet names, at the highest matching rarity.
		private static void AddToLevel(ExtendedItem item, SelectableLevel level)
		{
			if (level == null || level.PlanetName == null || item.Item == null || level.spawnableScrap.Any(s => s.spawnableItem == item.Item)) return;
			var matches = item.LevelMatchingProperties.planetNames.Where(p => !string.IsNullOrEmpty(p.Name) && level.PlanetName.IndexOf(p.Name, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
			if (matches.Count > 0) level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = item.Item, rarity = matches.Max(p => p.Rarity) });
		}
	}
}
