using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CircusLabyrinth;

/// Hides the HUD clock while the local player is inside the circus. The native script still
/// keeps time.
[HarmonyPatch]
internal static class CircusClock
{
    internal static bool Hide
    {
        // Hidden only while the circus is active and the local player is inside.
        get { var local = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null; return CircusPlugin.Active && local != null && local.isInsideFactory; }
    }
    [HarmonyPatch(typeof(HUDManager), "SetClockVisible")]
    [HarmonyPrefix]
    private static void Visibility(ref bool visible) { if (Hide) visible = false; }
    [HarmonyPatch(typeof(HUDManager), "Update")]
    [HarmonyPostfix]
    private static void Enforce(HUDManager __instance)
    {
        if (!Hide || __instance.Clock == null) return;
        // Runs after every HUD update, so any path that shows the clock again is forced back to
        // alpha 0.
        __instance.Clock.targetAlpha = 0;
        if (__instance.Clock.canvasGroup != null) __instance.Clock.canvasGroup.alpha = 0;
    }
}
