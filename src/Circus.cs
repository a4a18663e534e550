/*
 * Tracks DunGen generation for the circus map, sets up inert "mob" colliders, plays local
 * hedge-rustle sounds and runs falling floor panels and spike traps. CircusLoading hooks the
 * generator's events and polls once a second until the ship lands, logging progress and stalls.
 * CircusHedgeAmbience loads three WAV clips in the background and, while the local player is
 * inside, plays one near them at random intervals. CircusHazards keeps one start time per falling
 * panel, which the host sets and shares through Netcode named messages. Every peer animates panels
 * from that shared time and kills its own player on spikes or after falling below the maze.
 */
using BepInEx;
using BepInEx.Configuration;
using DunGen;
using HarmonyLib;
using LethalLevelLoader;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Networking;

namespace CircusLabyrinth
{
    /// <summary>
    /// Holds one generator at a time; Begin must precede Stop, and Stop undoes its event
    /// subscriptions and the watch coroutine.
    /// </summary>
    internal static class CircusLoading
    {
        /// <summary>
        /// Generator whose events are hooked; the watch coroutine ends once this changes.
        /// </summary>
        private static DungeonGenerator current;
        private static Coroutine watcher;
        /// <summary>
        /// Retries seen for the current generator, used to throttle status logs.
        /// </summary>
        private static int retries;
        private static float lastStatusLog;
        /// <summary>
        /// Returns early for the generator already tracked, so repeated calls don't subscribe the
        /// handlers twice.
        /// </summary>
        internal static void Begin(DungeonGenerator generator)
        {
            if (current == generator) return;
            Stop();
            current = generator;
            retries = 0;
            // Starting at -10 leaves the ten-second log gate open from the first status change.
            lastStatusLog = -10f;
            current.OnGenerationStatusChanged += StatusChanged;
            current.Retrying += Retrying;
            CircusPlugin.Log.LogInfo("CIRCUS_GENERATION_BEGIN seed=" + StartOfRound.Instance.randomMapSeed +
                "; length=" + generator.LengthMultiplier + "; restricted=" + generator.RestrictDungeonToBounds + ".");
            watcher = CircusPlugin.Runtime.StartCoroutine(Watch(generator));
        }
        /// <summary>
        /// Logs every status for the first three retries; after that only Complete, Failed, or a
        /// status at least 10 s after the last logged one.
        /// </summary>
        static void StatusChanged(DungeonGenerator generator, GenerationStatus status)
        {
            if (retries < 3 || status == GenerationStatus.Complete || status == GenerationStatus.Failed ||
                Time.realtimeSinceStartup - lastStatusLog >= 10f)
            {
                CircusPlugin.Log.LogInfo("CIRCUS_GENERATION_STATUS " + status + "; retries=" + retries + ".");
                lastStatusLog = Time.realtimeSinceStartup;
            }
        }
        /// <summary>
        /// Warns only on retry 1, 5, 20 and 100, so a long retry loop writes four warnings rather
        /// than hundreds.
        /// </summary>
        static void Retrying()
        {
            retries++;
            if (retries == 1 || retries == 5 || retries == 20 || retries == 100)
                CircusPlugin.Log.LogWarning("CIRCUS_GENERATION_RETRY count=" + retries + ".");
        }
        /// <summary>
        /// Polls once a second for up to 90 real seconds and ends early if another generator takes
        /// over, the map goes inactive or a game singleton is gone.
        /// </summary>
        static IEnumerator Watch(DungeonGenerator generator)
        {
            float started = Time.realtimeSinceStartup;
            for (int seconds = 0; seconds < 90; seconds++)
            {
                yield return new WaitForSecondsRealtime(1f);
                RoundManager rounds = RoundManager.Instance;
                StartOfRound start = StartOfRound.Instance;
                if (current != generator || !CircusPlugin.Active || rounds == null || start == null) yield break;
                // Success needs every player's dungeon done and the ship landed; it then logs the
                // elapsed time and how the elevator lines up with the outside door.
                if (rounds.dungeonFinishedGeneratingForAllPlayers && start.shipHasLanded)
                {
                    CircusPlugin.Log.LogInfo("CIRCUS_LANDING_COMPLETE seed=" + start.randomMapSeed +
                        "; elapsed=" + (Time.realtimeSinceStartup - started).ToString("F1") + "s.");
                // The elevator's left axis, flattened to the ground plane, is compared with the
                // exterior's forward axis; a dot near 1 means they face the same way.
                Vector3 elevatorWall = start.elevatorTransform.TransformDirection(Vector3.left);
                elevatorWall.y = 0f;
                Vector3 outsideNormal = CircusPlugin.ExteriorRoot.transform.TransformDirection(Vector3.forward);
                // The door position in exterior-local space gives the sideways distance from the
                // expected ship x.
                Vector3 door = CircusPlugin.ExteriorRoot.transform.InverseTransformPoint(start.outsideDoorPosition.position);
                CircusPlugin.Log.LogInfo("CIRCUS_LANDING_ALIGNMENT normalDot=" +
                    Vector3.Dot(elevatorWall.normalized, outsideNormal).ToString("F4") + " lateralOffset=" +
                    Mathf.Abs(door.x - CircusGeometry.Ship.x).ToString("F2") + "m.");
                    yield break;
                }
                // Reports on seconds 9, 19, … 89. From second 59 on, i.e. about a minute without
                // landing, the report is an error instead of info.
                if (seconds % 10 == 9)
                {
                    string status = "status=" + generator.Status + "; generating=" + generator.IsGenerating +
                        "; retries=" + retries + "; localDone=" + rounds.dungeonCompletedGenerating +
                        "; allDone=" + rounds.dungeonFinishedGeneratingForAllPlayers + "; shipLanded=" + start.shipHasLanded;
                    if (seconds >= 59) CircusPlugin.Log.LogError("CIRCUS_LOADING_STALLED " + status);
                    else CircusPlugin.Log.LogInfo("CIRCUS_LOADING_WAIT " + status);
                }
            }
        }
        /// <summary>
        /// Safe to call with nothing tracked; clears both references so the next Begin starts
        /// fresh.
        /// </summary>
        internal static void Stop()
        {
            if (current != null)
            {
                current.OnGenerationStatusChanged -= StatusChanged;
                current.Retrying -= Retrying;
            }
            if (watcher != null && CircusPlugin.Runtime != null) CircusPlugin.Runtime.StopCoroutine(watcher);
            current = null;
            watcher = null;
        }
    }
    /// <summary>
    /// Gives a transform enemy-like physics and a scan node without any behaviour of its own.
    /// </summary>
    public sealed class CircusHarmlessMob : MonoBehaviour, IHittable
    {
        /// <summary>
        /// Reuses existing components, so calling it twice on one root leaves one mob, collider and
        /// body.
        /// </summary>
        internal static CircusHarmlessMob Attach(Transform root, bool inside = false, float height = 2.55f, float radius = 0.40f)
        {
            var mob = root.GetComponent<CircusHarmlessMob>();
            if (mob == null) mob = root.gameObject.AddComponent<CircusHarmlessMob>();
            int enemies = LayerMask.NameToLayer("Enemies");
            // Falls back to layer 19 when no layer is named "Enemies".
            root.gameObject.layer = enemies >= 0 ? enemies : 19;
            root.gameObject.tag = "Enemy";
            CapsuleCollider capsule = root.GetComponent<CapsuleCollider>() ?? root.gameObject.AddComponent<CapsuleCollider>();
            capsule.enabled = true;
            capsule.isTrigger = false;
            // Direction 1 is the Y axis; centring at half the height puts the capsule's base on
            // the root. With the default 2.55 the centre is 1.275 and the scan node sits at 1.7.
            capsule.direction = 1;
            capsule.height = height;
            capsule.radius = radius;
            capsule.center = Vector3.up * (height * 0.5f);
            Rigidbody body = root.GetComponent<Rigidbody>() ?? root.gameObject.AddComponent<Rigidbody>();
            // Kinematic with no gravity, so the body blocks and receives hits but is never moved
            // by physics.
            body.isKinematic = true;
            body.useGravity = false;
            CircusScanNodes.Configure(root, "CircusMobScanNode", Vector3.up * (height * 2f / 3f),
                CircusScanNodes.MobHeader, 1, inside, CircusScanNodes.MobRange);
            return mob;
        }
        /// <summary>
        /// Returns true only for positive force and changes no state.
        /// </summary>
        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null,
            bool playHitSFX = false, int hitID = -1) => force > 0;
    }
    /// <summary>
    /// All state is static; Initialize (re)creates the audio source, and BeginVisit/EndVisit
    /// bracket one visit's random timing.
    /// </summary>
    internal static class CircusHedgeAmbience
    {
        static readonly AudioClip[] clips = new AudioClip[3];
        static AudioSource source;
        static System.Random random;
        static bool wasInside;
        static float nextRustle;
        /// <summary>
        /// Index of the clip played last, kept so the next pick prefers a different clip.
        /// </summary>
        static int lastClip = -1;
        /// <summary>
        /// Incremented by Dispose; each clip load carries the value it started with, so loads
        /// finishing after a re-initialize are discarded.
        /// </summary>
        static int generation;

        internal static void Initialize(MonoBehaviour runtime, string directory)
        {
            // Dispose first bumps the generation, so the token taken next belongs only to this
            // initialization's loads.
            Dispose();
            int token = generation;
            var parent = new GameObject("CircusLabyrinth_PrivateHedgeRustle");
            parent.transform.SetParent(runtime.transform, false);
            source = parent.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            // Fully 3D with linear falloff: full volume within 3 m and silent beyond 18 m.
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 3f;
            source.maxDistance = 18f;
            source.volume = 0.55f;
            source.priority = 125;
            for (int index = 0; index < clips.Length; index++)
            {
                // Each slot prefers the hedge folder and falls back to the effects folder when
                // that file is absent.
                string hedge = Path.Combine(directory, "audio", "hedge", "hedge-rustle-" + (index + 1).ToString("00") + ".wav");
                string legacy = Path.Combine(directory, "audio", "effects", "maze-rustle-" + (index + 1).ToString("00") + ".wav");
                runtime.StartCoroutine(Load(File.Exists(hedge) ? hedge : legacy, index, token));
            }
        }
        static IEnumerator Load(string path, int index, int token)
        {
            // A missing file leaves its slot null; Tick skips null slots.
            if (!File.Exists(path)) {
                CircusPlugin.Log.LogWarning("CIRCUS_HEDGE_AUDIO_MISSING " + path);
                yield break;
            }
            using (var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.WAV)) {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success) {
                    CircusPlugin.Log.LogWarning("CIRCUS_HEDGE_AUDIO_FAILED " + request.error);
                    yield break;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                // A clip from an older generation is destroyed instead of being stored in the
                // array that Dispose now owns.
                if (token == generation)
                    clips[index] = SylaRa.Audio.ProtectedAudio.Own(clip, "HedgeRustle." + index);
                else if (clip != null)
                    UnityEngine.Object.Destroy(clip);
            }
        }
        internal static void BeginVisit(int seed)
        {
            EndVisit();
            // Mixing in a fresh Guid hash makes timing differ between visits and players even with
            // the same seed.
            random = new System.Random(seed ^ Guid.NewGuid().GetHashCode());
        }
        internal static void EndVisit()
        {
            if (source != null) source.Stop();
            wasInside = false;
            nextRustle = 0f;
            lastClip = -1;
            random = null;
        }
        /// <summary>
        /// Stops any clip and resets the inside flag whenever the map, stack or local player is
        /// unusable or the player is outside, so re-entering restarts the initial delay.
        /// </summary>
        internal static void Tick()
        {
            if (source == null) return;
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (!CircusPlugin.Active || CircusPlugin.MazeRoot == null || CircusPlugin.Stack == null ||
                local == null || !local.isPlayerControlled || !local.isInsideFactory || local.isPlayerDead) {
                if (source.isPlaying) source.Stop();
                wasInside = false;
                return;
            }
            // Seeds from the first floor when no visit was begun explicitly.
            if (random == null) BeginVisit(CircusPlugin.Stack.Floors[0].Seed);
            if (!wasInside) {
                wasInside = true;
                // The first rustle comes 12–25 s after entering.
                nextRustle = Time.unscaledTime + 12f + (float)random.NextDouble() * 13f;
            }
            // Nothing new starts while a clip is still playing.
            if (Time.unscaledTime < nextRustle || source.isPlaying) return;
            // Short 3–5 s retry set before positioning, so a failed position or clip pick tries
            // again soon.
            nextRustle = Time.unscaledTime + 3f + (float)random.NextDouble() * 2f;
            Transform maze = CircusPlugin.MazeRoot.transform;
            if (!CircusHedgeRustle.TryPosition(CircusPlugin.Stack, maze.InverseTransformPoint(local.transform.position),
                random, out Vector3 position)) return;
            int selected = -1;
            int candidates = 0;
            for (int index = 0; index < clips.Length; index++) {
                // Reservoir pick: the k-th eligible clip replaces the choice with chance 1/k,
                // giving each loaded clip other than the last an equal chance. With clips 0 and 2
                // eligible, 0 is taken first, then 2 replaces it half the time.
                if (clips[index] != null && index != lastClip && random.Next(++candidates) == 0) selected = index;
            }
            // With only the last-played clip loaded, it is reused rather than skipping the rustle.
            if (selected < 0 && lastClip >= 0 && clips[lastClip] != null) selected = lastClip;
            if (selected < 0) return;
            source.transform.position = maze.TransformPoint(position);
            SylaRa.Audio.ProtectedAudio.Bind(source, clips[selected]);
            // Pitch varies over 0.96–1.04 and volume over 0.48–0.62.
            source.pitch = 0.96f + (float)random.NextDouble() * 0.08f;
            source.volume = 0.48f + (float)random.NextDouble() * 0.14f;
            SylaRa.Audio.ProtectedAudio.Play(source, clips[selected]);
            lastClip = selected;
            // After a successful play the next rustle waits 22–48 s.
            nextRustle = Time.unscaledTime + 22f + (float)random.NextDouble() * 26f;
            CircusPlugin.Log.LogInfo("CIRCUS_HEDGE_RUSTLE local=True variant=" + (selected + 1));
        }
        /// <summary>
        /// Destroys the source object and every loaded clip; Initialize calls it before rebuilding.
        /// </summary>
        internal static void Dispose()
        {
            generation++;
            EndVisit();
            if (source != null) UnityEngine.Object.Destroy(source.gameObject);
            source = null;
            for (int index = 0; index < clips.Length; index++) {
                if (clips[index] != null) UnityEngine.Object.Destroy(clips[index]);
                clips[index] = null;
            }
        }
    }
    /// <summary>
    /// Started values are Netcode server times; -1 means the panel has not been triggered.
    /// </summary>
    internal static class CircusHazards
    {
        private const string StateMessage = "SylaRa.Circus.FloorState";
        private const string SyncMessage = "SylaRa.Circus.FloorSync";
        /// <summary>
        /// Per-panel rest pose and colliders, captured at visit start so animation is always an
        /// offset from rest.
        /// </summary>
        sealed class PanelState
        {
            public CircusFallingGeometry Geometry;
            public Vector3 Rest;
            public Quaternion Rotation;
            public Collider[] Colliders;
            public double Started = -1.0;
        }
        /// <summary>
        /// Keyed by platform Id; Add throws if two platforms share an Id.
        /// </summary>
        private static readonly Dictionary<int, PanelState> panels = new Dictionary<int, PanelState>();
        private static NetworkManager registered;
        /// <summary>
        /// Set once the host's full snapshot arrives, which stops the client's once-a-second
        /// requests.
        /// </summary>
        private static bool requestedSnapshot;
        private static float nextSnapshot;
        /// <summary>
        /// Needs CircusPlugin.Interior already built; every panel begins untriggered.
        /// </summary>
        internal static void BeginVisit()
        {
            panels.Clear();
            requestedSnapshot = false;
            nextSnapshot = 0f;
            foreach (CircusHazardGeometry hazard in CircusPlugin.Interior.Hazards)
                foreach (CircusFallingGeometry platform in hazard.FallingPlatforms)
                    panels.Add(platform.Id, new PanelState { Geometry = platform, Rest = platform.Panel.localPosition,
                        Rotation = platform.Panel.localRotation, Colliders = platform.Panel.GetComponentsInChildren<Collider>() });
        }
        internal static void EndVisit() { panels.Clear(); requestedSnapshot = false; }
        /// <summary>
        /// Re-registers only when the NetworkManager instance changes, dropping handlers from the
        /// old one first.
        /// </summary>
        private static void Register(NetworkManager net)
        {
            if (registered == net || net == null || net.CustomMessagingManager == null) return;
            Unregister();
            registered = net;
            net.CustomMessagingManager.RegisterNamedMessageHandler(StateMessage, ReceiveState);
            net.CustomMessagingManager.RegisterNamedMessageHandler(SyncMessage, ReceiveSync);
        }
        private static void ReceiveState(ulong sender, FastBufferReader reader)
        {
            // Only the server's messages are accepted, and only for the layout with a matching
            // seed.
            if (sender != NetworkManager.ServerClientId || !CircusPlugin.Active || CircusPlugin.Layout == null) return;
            reader.ReadValueSafe(out int seed);
            reader.ReadValueSafe(out int id);
            reader.ReadValueSafe(out double started);
            if (seed == CircusPlugin.Layout.Seed) ApplyStart(id, started);
        }
        /// <summary>
        /// One message name serves both directions: on the server it is a request answered with all
        /// panel times, on a client it is that answer.
        /// </summary>
        private static void ReceiveSync(ulong sender, FastBufferReader reader)
        {
            if (registered == null || !CircusPlugin.Active || CircusPlugin.Layout == null) return;
            reader.ReadValueSafe(out int seed);
            if (seed != CircusPlugin.Layout.Seed) return;
            if (registered.IsServer)
            {
                // Capacity is the seed and count (4+4 bytes) plus an int id and double time (12
                // bytes) per panel; 10 panels need 128 bytes.
                using (var writer = new FastBufferWriter(8 + panels.Count * 12, Unity.Collections.Allocator.Temp, -1))
                {
                    writer.WriteValueSafe(seed);
                    writer.WriteValueSafe(panels.Count);
                    foreach (var pair in panels) {
                        writer.WriteValueSafe(pair.Key);
                        writer.WriteValueSafe(pair.Value.Started);
                    }
                    registered.CustomMessagingManager.SendNamedMessage(SyncMessage, sender, writer);
                }
                return;
            }
            if (sender != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out int received);
            // A count that is negative or above the local panel count is dropped before reading
            // entries.
            if (received < 0 || received > panels.Count) return;
            for (int index = 0; index < received; index++) {
                reader.ReadValueSafe(out int id);
                reader.ReadValueSafe(out double started);
                ApplyStart(id, started);
            }
            requestedSnapshot = true;
        }
        /// <summary>
        /// Rejects non-finite, negative or unknown entries and keeps the earliest start, so
        /// duplicate or late messages never delay a fall already in progress.
        /// </summary>
        private static void ApplyStart(int id, double started)
        {
            if (double.IsNaN(started) || double.IsInfinity(started) || started < 0.0 || !panels.TryGetValue(id, out PanelState state)) return;
            if (state.Started < 0.0 || started < state.Started) state.Started = started;
        }
        /// <summary>
        /// Without a client it broadcasts to all; either way it carries the layout seed so
        /// receivers can drop stale layouts.
        /// </summary>
        private static void Send(int id, double started, ulong? client = null)
        {
            if (registered == null || !registered.IsListening) return;
            using (var writer = new FastBufferWriter(32, Unity.Collections.Allocator.Temp, -1))
            {
                writer.WriteValueSafe(CircusPlugin.Layout.Seed);
                writer.WriteValueSafe(id);
                writer.WriteValueSafe(started);
                if (client.HasValue) registered.CustomMessagingManager.SendNamedMessage(StateMessage, client.Value, writer);
                else registered.CustomMessagingManager.SendNamedMessageToAll(StateMessage, writer);
            }
        }
        internal static void Tick()
        {
            if (!CircusPlugin.Active || CircusPlugin.Interior == null || CircusPlugin.MazeRoot == null) return;
            NetworkManager net = NetworkManager.Singleton;
            Register(net);
            // Server time when networked, so host and clients compute the same elapsed time for a
            // shared start.
            double now = net != null && net.IsListening ? net.ServerTime.Time : Time.time;
            // Without a listening network the local game decides triggers itself, as a host would.
            bool authority = net == null || !net.IsListening || net.IsServer;
            // Clients ask the host for a snapshot at most once per second until one arrives.
            if (!authority && !requestedSnapshot && registered != null && Time.unscaledTime >= nextSnapshot)
            {
                nextSnapshot = Time.unscaledTime + 1f;
                using (var writer = new FastBufferWriter(8, Unity.Collections.Allocator.Temp, -1))
                {
                    writer.WriteValueSafe(CircusPlugin.Layout.Seed);
                    registered.CustomMessagingManager.SendNamedMessage(SyncMessage, NetworkManager.ServerClientId, writer);
                }
            }
            foreach (var pair in panels)
            {
                PanelState state = pair.Value;
                CircusFallingGeometry platform = state.Geometry;
                // Only the authority triggers panels, starting one at the first living,
                // controlled, inside player standing on it.
                if (authority && state.Started < 0.0)
                {
                    foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                    {
                        if (player == null || !player.isPlayerControlled || player.isPlayerDead || !player.isInsideFactory) continue;
                        Vector3 local = LocalPoint(platform.Hazard, player);
                        if (!platform.OnSurface(local)) continue;
                        state.Started = now;
                        Send(pair.Key, now);
                        CircusPlugin.Log.LogInfo("CIRCUS_FRAGILE_STARTED id=" + pair.Key + " round=" + (platform.Radius > 0f));
                        break;
                    }
                }
                if (state.Started < 0.0) continue;
                float elapsed = (float)(now - state.Started);
                // During the warning the panel shakes: a 0.025 vertical bob at 44 rad/s and a roll
                // of up to 2.8° at 35 rad/s.
                if (elapsed < MazeHazardPlan.WarningSeconds)
                {
                    platform.Panel.localPosition = state.Rest + Vector3.up * Mathf.Sin(elapsed * 44f) * 0.025f;
                    platform.Panel.localRotation = state.Rotation * Quaternion.Euler(0f, 0f, Mathf.Sin(elapsed * 35f) * 2.8f);
                    continue;
                }
                // Colliders go off as soon as the warning ends, so players drop through while the
                // panel is still visible.
                foreach (Collider collider in state.Colliders) if (collider != null) collider.enabled = false;
                // The drop is capped at 2.2 s of fall, moving fall²×5 down: 5 units after 1 s and
                // 24.2 at the cap, tilting 28° and 18° per second.
                float fall = Mathf.Min(2.2f, elapsed - MazeHazardPlan.WarningSeconds);
                platform.Panel.localPosition = state.Rest + Vector3.down * (fall * fall * 5f);
                platform.Panel.localRotation = state.Rotation * Quaternion.Euler(fall * 28f, 0f, fall * 18f);
                // The panel is hidden once more than 3.1 s have passed since the start.
                if (elapsed > 3.1f && platform.Panel.gameObject.activeSelf) platform.Panel.gameObject.SetActive(false);
            }
            PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Spike and fall deaths apply only to this machine's player, so each peer kills only
            // its own player.
            if (localPlayer == null || localPlayer.isPlayerDead || !localPlayer.isInsideFactory) return;
            foreach (CircusHazardGeometry hazard in CircusPlugin.Interior.Hazards)
            {
                Vector3 local = LocalPoint(hazard, localPlayer);
                // Hit box in the hazard's local frame: within the half-width in x, half the plan
                // length in z, and between the bottom and top offsets in y.
                if (Mathf.Abs(local.x) >= CircusGeometry.SpikeHitHalfX ||
                    Mathf.Abs(local.z) >= hazard.Plan.Length * 0.5f ||
                    local.y >= CircusGeometry.SpikeHitTopOffset ||
                    local.y <= CircusGeometry.SpikeHitBottomOffset) continue;
                CircusPlugin.Log.LogInfo("CIRCUS_SPIKE_DEATH id=" + hazard.Plan.Id);
                localPlayer.KillPlayer(Vector3.down * 5f, true, CauseOfDeath.Crushing);
                return;
            }
            // Falling more than 8 units below the maze origin height kills the player.
            if (localPlayer.transform.position.y < CircusPlugin.MazeOffset.y - 8f)
                localPlayer.KillPlayer(Vector3.down * 5f, true, CauseOfDeath.Suffocation);
        }
        /// <summary>
        /// Maps the player into maze space, then into the hazard's frame by removing its centre and
        /// undoing its rotation.
        /// </summary>
        private static Vector3 LocalPoint(CircusHazardGeometry hazard, PlayerControllerB player) =>
            Quaternion.Inverse(hazard.Rotation) *
            (CircusPlugin.MazeRoot.transform.InverseTransformPoint(player.transform.position) - hazard.Center);
        private static void Unregister()
        {
            if (registered != null && registered.CustomMessagingManager != null)
            {
                registered.CustomMessagingManager.UnregisterNamedMessageHandler(StateMessage);
                registered.CustomMessagingManager.UnregisterNamedMessageHandler(SyncMessage);
            }
            registered = null;
        }
        /// <summary>
        /// Drops the message handlers and the panel table together.
        /// </summary>
        internal static void Dispose() { Unregister(); EndVisit(); }
    }
}
