/*
 * Records startup state to a text file in the plugin folder to help trace how loading proceeds.
 * Write appends timestamped lines, and Audit gathers a single snapshot line. That snapshot covers
 * plugin and runtime presence, whether LethalLevelLoader's running plugin comes from the same
 * assembly this code references, and the listener counts of two private static delegates read by
 * reflection. It also lists the Harmony owners patching StartOfRound.Awake, the active scene and
 * every loaded LethalLevelLoader assembly. A hidden watcher object that survives scene loads
 * repeats the audit until the lobby and runtime both exist.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LethalLevelLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CircusLabyrinth;

internal static class CircusDiagnostics
{
    private static readonly string Report = Path.Combine(Paths.PluginPath, "CircusLabyrinth-startup.txt");

    internal static void Write(string stage, string body)
    {
        // The round-trip "O" format gives sortable UTC timestamps. Write failures are only logged,
        // so diagnostics never stop startup.
        try { File.AppendAllText(Report, DateTime.UtcNow.ToString("O") + " [" + stage + "] " + body + "\n"); }
        catch (Exception exception) { CircusPlugin.Log?.LogWarning("Diagnostic write failed: " + exception.Message); }
    }

    internal static void StartWatcher(CircusPlugin plugin)
    {
        // Hidden and kept across scene loads, so auditing continues through scene changes.
        var host = new GameObject("CircusStartupWatcher"); host.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(host); host.AddComponent<CircusStartupWatcher>();
    }

    internal static void Audit(string stage)
    {
        var plugin = CircusPlugin.Instance;
        var bootstrapAssembly = Chainloader.PluginInfos.TryGetValue("imabatby.lethallevelloader", out var info) ? info.Instance?.GetType().Assembly : null;
        var currentAssembly = typeof(Plugin).Assembly;
        var matching = string.Join(" | ", AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name == "LethalLevelLoader").Select(a => a.FullName + " at " + a.Location));
        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(StartOfRound), "Awake"));
        var awakePatchOwners = patches == null ? "none" : string.Join(",", patches.Owners);
        const BindingFlags bindings = BindingFlags.NonPublic | BindingFlags.Static;
        // A field that is not found yields null and is reported as 0 listeners.
        var beforeSetup = currentAssembly.GetType("LethalLevelLoader.Plugin").GetField("onBeforeSetup", bindings)?.GetValue(null) as Delegate;
        var setupComplete = currentAssembly.GetType("LethalLevelLoader.Plugin").GetField("onSetupComplete", bindings)?.GetValue(null) as Delegate;
        Write(stage, $"bootstrapAlive={plugin != null}; runtimeAlive={CircusPlugin.Runtime != null}; runtimeActive={(CircusPlugin.Runtime != null && CircusPlugin.Runtime.gameObject.activeInHierarchy)}; sameLoaderAssembly={bootstrapAssembly == currentAssembly}; beforeListeners={beforeSetup?.GetInvocationList().Length ?? 0}; completeListeners={setupComplete?.GetInvocationList().Length ?? 0}; awakePatchOwners={awakePatchOwners}; scene={SceneManager.GetActiveScene().name}; loaderAssemblies={matching}");
    }
}

public sealed class CircusStartupWatcher : MonoBehaviour
{
    private float next; private string lastScene;
    private void Update()
    {
        var scene = SceneManager.GetActiveScene().name;
        // Audits every 10 seconds, or at once when the active scene changes.
        if (Time.realtimeSinceStartup < next && scene == lastScene) return;
        next = Time.realtimeSinceStartup + 10; lastScene = scene; CircusDiagnostics.Audit("WATCH");
        // Stops itself once the lobby is initialised and the runtime exists.
        if (global::LethalLevelLoader.Plugin.IsLobbyInitialized && CircusPlugin.Runtime != null) enabled = false;
    }
}
