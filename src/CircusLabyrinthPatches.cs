/*
 * Hooks the game's level generation, prop, exit, navmesh and entrance steps with Harmony so the
 * plugin's maze takes over while CircusPlugin.Active is set. A prefix returning false skips the
 * game's method.
 */
using BepInEx;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace CircusLabyrinth;

[HarmonyPatch(typeof(RuntimeDungeon), "Generate")]
internal static class ScaffoldPatch
{
	[HarmonyPrefix]
	private static void Prefix(RuntimeDungeon __instance)
	{
		if (CircusPlugin.Active)
		{
			CircusPlugin.PrepareScaffold(__instance);
		}
	}
}

[HarmonyPatch(typeof(StartOfRound), "Awake")]
internal static class MoonReferencePatch
{
	/// <summary>
	/// First priority and the ordering before the listed Harmony ID let ConfigureFrom read the
	/// level list before that ID's prefix on Awake runs.
	/// </summary>
	[HarmonyPrefix]
	[HarmonyPriority(Priority.First)]
	[HarmonyBefore(new string[] { "imabatby.lethallevelloader" })]
	private static void Prefix(StartOfRound __instance)
	{
		CircusPlugin.ConfigureFrom(__instance.levels);
	}
}

[HarmonyPatch(typeof(RoundManager), "FinishGeneratingLevel")]
internal static class MazePatch
{
	[HarmonyPrefix]
	[HarmonyPriority(Priority.First)]
	private static void Prefix(RoundManager __instance)
	{
		if (CircusPlugin.Active)
		{
			CircusPlugin.ReplaceDungeon(__instance);
		}
	}
}

[HarmonyPatch(typeof(RoundManager), "SpawnSyncedProps")]
internal static class PropsPatch
{
	[HarmonyPrefix]
	private static bool Prefix(RoundManager __instance)
	{
		if (!CircusPlugin.Active)
		{
			return true;
		}
		// The plugin spawns the props itself, and returning false skips the game's own spawning.
		CircusPlugin.SpawnProps(__instance);
		return false;
	}
}

[HarmonyPatch(typeof(RoundManager), "SetExitIDs")]
internal static class ExitIdsPatch
{
	[HarmonyPrefix]
	private static bool Prefix()
	{
		// Exit IDs are left unset while active, because returning false skips SetExitIDs.
		return !CircusPlugin.Active;
	}
}

[HarmonyPatch(typeof(RoundManager), "BakeDunGenNavMesh")]
internal static class MazeNavigationPatch
{
	[HarmonyPrefix]
	private static bool Prefix()
	{
		// BakeInterior runs even when inactive, and its result decides whether the game's navmesh
		// bake still runs.
		return CircusPlugin.BakeInterior();
	}
}

[HarmonyPatch(typeof(EntranceTeleport), "Awake")]
internal static class PortalPatch
{
	[HarmonyPostfix]
	private static void Postfix(EntranceTeleport __instance)
	{
		// Runtime must exist to host the coroutine, and the portal is configured from there rather
		// than inside Awake.
		if (CircusPlugin.Active && CircusPlugin.Runtime != null)
		{
			CircusPlugin.Runtime.StartCoroutine(CircusPlugin.ConfigurePortalAfterSpawn(__instance));
		}
	}
}
