/*
 * Plays occasional positional laughter around the local player while they are inside the maze.
 * Initialize builds one 3D audio source under the runtime object and starts one loading coroutine
 * per clip slot. Repeated Tick calls track whether the player is inside and play a clip when a
 * seeded timer runs out. BeginVisit and EndVisit reset the per-visit random stream and inside
 * flag, and Dispose tears everything down; all of this state is static.
 */
using System;
using System.Collections;
using System.IO;
using SylaRa.Audio;
using UnityEngine;
using UnityEngine.Networking;

namespace CircusLabyrinth
{
    internal static class CircusAmbience
    {
        private static AudioSource source;
        private static readonly AudioClip[] laughs = new AudioClip[3];
        private static System.Random random;
        private static bool wasInside;
        private static float nextLaugh;

        internal static void Initialize(MonoBehaviour runtime, string directory)
        {
            var host = new GameObject("CircusLabyrinth_MazeLaughter");
            host.transform.SetParent(runtime.transform, false);
            source = host.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            // With linear rolloff a clip is at full volume within 5 units and silent past 24, so a
            // laugh placed 7 units away is heard slightly attenuated.
            source.minDistance = 5f;
            source.maxDistance = 24f;
            source.volume = 0.38f;
            source.priority = 120;
            // Slots 0, 1 and 2 load maze-laugh-01.wav to maze-laugh-03.wav independently; a slot
            // stays null until its load succeeds.
            for (var index = 0; index < laughs.Length; index++)
                runtime.StartCoroutine(Load(Path.Combine(directory, "audio", "effects", "maze-laugh-" + (index + 1).ToString("00") + ".wav"), index));
        }

        private static IEnumerator Load(string path, int index)
        {
            if (!File.Exists(path)) { CircusPlugin.Log.LogWarning("Missing maze laughter: " + path); yield break; }
            // UnityWebRequest takes a URI, so the local path is turned into a file URI first.
            using (var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.WAV))
            {
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.Success)
                    laughs[index] = ProtectedAudio.Own(DownloadHandlerAudioClip.GetContent(request), "MazeLaugh." + index);
                else CircusPlugin.Log.LogWarning("Maze laughter: " + request.error);
            }
        }

        internal static void BeginVisit(int seed)
        {
            // The same seed always gives the same sequence of delays, variants, angles and
            // pitches.
            random = new System.Random(seed ^ 0x5A1236);
            wasInside = false;
        }
        internal static void EndVisit() { if (source != null) source.Stop(); wasInside = false; }
        internal static void Tick()
        {
            if (source == null) return;
            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (!CircusPlugin.Active || CircusPlugin.MazeRoot == null || local == null || !local.isInsideFactory || local.isPlayerDead)
            {
                if (wasInside) source.Stop();
                wasInside = false;
                return;
            }
            if (random == null) BeginVisit(StartOfRound.Instance.randomMapSeed);
            if (!wasInside)
            {
                wasInside = true;
                // The first laugh of a visit comes 20 to 50 seconds after entering and later ones
                // come 45 to 95 seconds apart; for example, NextDouble 0.5 gives 45 and 70.
                nextLaugh = Time.unscaledTime + 20f + (float)random.NextDouble() * 30f;
            }
            if (Time.unscaledTime < nextLaugh) return;
            nextLaugh = Time.unscaledTime + 45f + (float)random.NextDouble() * 50f;
            var variant = random.Next(laughs.Length);
            // The timer has already moved on, so a variant that is not loaded skips this turn
            // instead of retrying on the next call.
            if (laughs[variant] == null) return;
            var angle = (float)random.NextDouble() * Mathf.PI * 2f;
            // Places the source on a circle of radius 7 around the player, 1.3 units up; pitch
            // then varies between 0.94 and 1.06.
            source.transform.position = local.transform.position + new Vector3(Mathf.Cos(angle) * 7f, 1.3f, Mathf.Sin(angle) * 7f);
            source.pitch = 0.94f + (float)random.NextDouble() * 0.12f;
            ProtectedAudio.OneShot(source, laughs[variant]);
            CircusPlugin.Log.LogInfo("CIRCUS_MAZE_LAUGH variant=" + (variant + 1).ToString());
        }
        internal static void Dispose()
        {
            EndVisit();
            if (source != null) UnityEngine.Object.Destroy(source.gameObject);
            for (var index = 0; index < laughs.Length; index++) if (laughs[index] != null) UnityEngine.Object.Destroy(laughs[index]);
            source = null;
        }
    }
}
