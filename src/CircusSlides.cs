/*
 * Moves the local player along a slide path inside the active maze, driven each frame from the
 * player's LateUpdate. Tick starts a ride when the player is near a slide, then steers the
 * character controller along sampled points until progress reaches the end, and EndVisit restores
 * input. The static fields hold the single current ride, and the jump patch blocks jumping while
 * it lasts.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CircusLabyrinth;

internal static class CircusSlides {
    private static PlayerControllerB? rider;
    private static CircusSlideGeometry? slide;
    private static float progress;
    /// <summary>
    /// Unscaled time before which no new ride may start, set 0.6 s after a ride ends.
    /// </summary>
    private static float cooldown;
    private static bool previousMoveInput;

    internal static bool IsRiding(PlayerControllerB? player) => player == rider && slide != null;

    internal static void Tick(PlayerControllerB? player) {
        if (GameNetworkManager.Instance == null ||
            player != GameNetworkManager.Instance.localPlayerController) return;
        if (!CircusPlugin.Active || CircusPlugin.Interior == null || CircusPlugin.MazeRoot == null ||
            !player.isInsideFactory || player.isPlayerDead) { EndVisit(); return; }
        if (slide == null) {
            if (Time.unscaledTime < cooldown || player.inSpecialInteractAnimation ||
                player.isClimbingLadder || player.inTerminalMenu) return;
            var local = CircusPlugin.MazeRoot.transform.InverseTransformPoint(player.transform.position);
            foreach (var candidate in CircusPlugin.Interior.Slides) {
                var value = candidate.NearestProgress(local, out float distance);
                // A slide is taken only within 1.05 units of its path, before 98.5% along it, and
                // no more than 0.2 below its last point.
                if (distance > 1.05f || value > .985f || local.y < candidate.Points[^1].y - .2f) continue;
                slide = candidate; rider = player; progress = value;
                // The previous input flag is saved so that EndVisit can restore it.
                previousMoveInput = player.disableMoveInput; player.disableMoveInput = true;
                CircusPlugin.Log.LogInfo($"CIRCUS_SLIDE_START upperFloor={candidate.UpperFloor + 1} lowerFloor={candidate.UpperFloor}");
                break;
            }
        }
        if (slide == null) return;
        // The whole path takes 3.6 s, so a ride starting at 0.5 lasts 1.8 s.
        progress = Mathf.Min(1, progress + Time.deltaTime / 3.6f);
        var target = CircusPlugin.MazeRoot.transform.TransformPoint(slide.Sample(progress) + Vector3.up * .1f);
        // Fall values are zeroed every frame so the steered descent builds up no fall state.
        player.fallValue = 0; player.fallValueUncapped = 0;
        if (player.thisController != null && player.thisController.enabled)
            player.thisController.Move(target - player.transform.position);
        if (progress >= 1) {
            CircusPlugin.Log.LogInfo($"CIRCUS_SLIDE_END lowerFloor={slide.UpperFloor}");
            EndVisit(); cooldown = Time.unscaledTime + .6f;
        }
    }

    internal static void EndVisit() {
        // A dead rider's input is left untouched, but the ride state is always cleared.
        if (rider != null && !rider.isPlayerDead) {
            rider.disableMoveInput = previousMoveInput; rider.fallValue = 0; rider.fallValueUncapped = 0;
        }
        rider = null; slide = null; progress = 0;
    }
}

[HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
internal static class CircusSlideMovementPatch {
    [HarmonyPostfix]
    private static void Postfix(PlayerControllerB __instance) => CircusSlides.Tick(__instance);
}

/// <summary>
/// Returning false skips the game's jump handler while the player is riding.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
internal static class CircusSlideJumpPatch {
    [HarmonyPrefix]
    private static bool Prefix(PlayerControllerB __instance) => !CircusSlides.IsRiding(__instance);
}
