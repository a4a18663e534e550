/*
 * Keeps registered audio sources on the clips this assembly gave them, and keeps owned clips under
 * unique names. Own names a clip from the assembly name, a cue and a GUID. Bind, Play and OneShot
 * record each source-to-clip pairing, and a persistent runtime object calls Tick every LateUpdate
 * to restore any clip or name that changed. On the first Tick, if LCSoundTool's patch type is
 * loaded, Harmony prefixes make its replacement logic skip registered sources and owned clips.
 * Initialize must run first so that the runtime exists; Shutdown removes the patches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SylaRa.Audio
{
    internal static class ProtectedAudio
    {
        /// <summary>
        /// The weak tables do not keep clips or sources alive; the channels list is what Tick
        /// walks.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<AudioClip, ClipIdentity> clips = new();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<AudioSource, Channel> sources = new();
        private static readonly List<Channel> channels = new();
        private static readonly string owner = "SylaRa." + typeof(ProtectedAudio).Assembly.GetName().Name;
        private static bool compatibilityChecked;
        private static Action<string> warning = _ => { };
        private static AudioIsolationRuntime runtime;
        internal static void Initialize(Action<string> report)
        {
            // Each call replaces the warning callback, but the host is created only once and
            // survives scene loads.
            warning = report ?? (_ => { });
            if (runtime != null) return;
            var host = new GameObject(owner + ".AudioIsolation");
            UnityEngine.Object.DontDestroyOnLoad(host);
            runtime = host.AddComponent<AudioIsolationRuntime>();
        }
        internal static AudioClip Own(AudioClip clip, string cue)
        {
            if (clip == null) return null;
            // An identity is created only the first time a clip is seen, so repeated Own calls
            // keep the same name; cue MazeLaugh.0 becomes the owner prefix, MazeLaugh.0 and 32 hex
            // digits.
            var identity = clips.GetValue(clip, _ => new ClipIdentity { Name = owner + "." + cue + "." + Guid.NewGuid().ToString("N") });
            clip.name = identity.Name;
            return clip;
        }
        internal static void Bind(AudioSource source, AudioClip clip)
        {
            if (source == null) return;
            // A source gets one channel on its first bind; later binds only change the recorded
            // clip.
            if (!sources.TryGetValue(source, out var channel))
            {
                channel = new Channel { Source = source };
                sources.Add(source, channel);
                channels.Add(channel);
            }
            channel.Clip = clip;
            // Clips that are not yet owned are named under the generic cue OwnedClip.
            if (clip != null && !clips.TryGetValue(clip, out _)) Own(clip, "OwnedClip");
            if (source.clip != clip) source.clip = clip;
        }
        internal static void Play(AudioSource source, AudioClip clip)
        {
            if (source == null || clip == null) return;
            Bind(source, clip);
            source.Play();
        }
        internal static void OneShot(AudioSource source, AudioClip clip, float volume = 1f)
        {
            if (source == null || clip == null) return;
            Bind(source, clip);
            source.PlayOneShot(clip, volume);
        }
        internal static void Tick()
        {
            // The lookup runs on the first Tick rather than in Initialize, and only once, whether
            // or not the type is found.
            if (!compatibilityChecked)
            {
                compatibilityChecked = true;
                var type = AccessTools.TypeByName("LCSoundTool.Patches.AudioSourcePatch");
                if (type != null) InstallCompatibility(type);
            }
            // Walks backwards so that RemoveAt does not shift unvisited entries; a destroyed
            // source compares equal to null and is dropped.
            for (var index = channels.Count - 1; index >= 0; index--)
            {
                var channel = channels[index];
                if (channel.Source == null) { channels.RemoveAt(index); continue; }
                var intended = channel.Clip;
                if (intended == null) continue;
                if (clips.TryGetValue(intended, out var identity) && intended.name != identity.Name) intended.name = identity.Name;
                if (channel.Source.clip != intended)
                {
                    // Only a looping source that was playing is restarted; other sources stay
                    // stopped after the reset.
                    var resume = channel.Source.isPlaying && channel.Source.loop;
                    channel.Source.Stop();
                    channel.Source.clip = intended;
                    if (resume) channel.Source.Play();
                    // Warns once per channel, not on every restoration.
                    if (!channel.Reported)
                    {
                        channel.Reported = true;
                        warning("AUDIO_ISOLATION_RESTORED source=" + channel.Source.gameObject.name + " clip=" + intended.name);
                    }
                }
            }
        }
        internal static bool InstallCompatibility(Type type)
        {
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            var dynamicReplacement = type.GetMethod("RunDynamicClipReplacement", flags, null, new[] { typeof(AudioSource) }, null);
            var replaceClip = type.GetMethod("ReplaceClipWithNew", flags, null, new[] { typeof(AudioClip), typeof(AudioSource) }, null);
            // Both methods must exist with the expected parameter and return types; otherwise
            // nothing is patched.
            if (dynamicReplacement == null || replaceClip == null || dynamicReplacement.ReturnType != typeof(void) || replaceClip.ReturnType != typeof(AudioClip))
            {
                warning("AUDIO_ISOLATION_COMPATIBILITY_UNAVAILABLE: unsupported LCSoundTool replacement API; private clip names remain active.");
                return false;
            }
            try
            {
                var harmony = new Harmony(owner + ".AudioIsolation");
                harmony.Patch(dynamicReplacement, prefix: new HarmonyMethod(typeof(ProtectedAudio), nameof(DynamicPrefix)));
                harmony.Patch(replaceClip, prefix: new HarmonyMethod(typeof(ProtectedAudio), nameof(SelectionPrefix)));
                return true;
            }
            catch (Exception error)
            {
                // Unpatching by the same Harmony id removes any prefix applied before the failure.
                new Harmony(owner + ".AudioIsolation").UnpatchSelf();
                warning("AUDIO_ISOLATION_COMPATIBILITY_FAILED: " + error);
                return false;
            }
        }
        /// <summary>
        /// Harmony skips the original when a prefix returns false, so dynamic replacement runs only
        /// for null or unregistered sources. The __0 and __1 parameters bind the original's
        /// arguments by position.
        /// </summary>
        private static bool DynamicPrefix(AudioSource __0) => __0 == null || !sources.TryGetValue(__0, out _);
        private static bool SelectionPrefix(AudioClip __0, AudioSource __1, ref AudioClip __result)
        {
            // A registered source gets its bound clip and an owned clip is returned unchanged; any
            // other case goes to the original method.
            if (__1 != null && sources.TryGetValue(__1, out var channel)) { __result = channel.Clip; return false; }
            if (__0 != null && clips.TryGetValue(__0, out _)) { __result = __0; return false; }
            return true;
        }
        internal static void Shutdown()
        {
            new Harmony(owner + ".AudioIsolation").UnpatchSelf();
            // Only the channel list is cleared; the weak tables keep their entries.
            channels.Clear();
        }
        private sealed class ClipIdentity { internal string Name; }
        private sealed class Channel { internal AudioSource Source; internal AudioClip Clip; internal bool Reported; }
    }

    internal sealed class AudioIsolationRuntime : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate runs after every Update, so changes made during that frame's Update are
        /// undone before rendering.
        /// </summary>
        private void LateUpdate() => ProtectedAudio.Tick();
        private void OnApplicationQuit() => ProtectedAudio.Shutdown();
    }
}
