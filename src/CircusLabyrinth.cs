/*
 * Connects the circus maze to an optional mob mod through reflection, spawns parkour reward scrap,
 * and adds extra scan nodes that the HUD scanner picks up. The mob bridge has three steps.
 * PrepareNavigation adds nav mesh exclusion volumes under the maze root. BeginVisit registers
 * spawn points and ground-test callbacks. EndVisit unregisters with the transform stored at
 * registration. Parkour rewards are queued per visit, spawned once on the server, and appended to
 * the round's loot arrays. Scan targets share one static list: Configure fills it, destroyed
 * targets remove themselves, and the HUD postfix scans each target that is in range and in view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using DunGen;
using HarmonyLib;
using LethalLevelLoader;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using GameNetcodeStuff;
using Unity.Netcode;

namespace CircusLabyrinth;

internal static class CircusMobBridge
{
    /// <summary>
    /// Nav mesh area index given to every modifier volume built by PrepareNavigation.
    /// </summary>
    private const int ExcludedArea = 31;
    /// <summary>
    /// The maze transform passed to a successful Register call, or null when nothing is registered.
    /// </summary>
    private static Transform registered;
    /// <summary>
    /// Resolved again on every access by scanning the loaded assemblies. It is null when the
    /// assembly or type is absent, and then every bridge method returns early.
    /// </summary>
    private static Type Api => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "JackSkellington")?.GetType("JackSkellington.WorldBridge");

    /// <summary>
    /// Reads the mod's public static Status property by reflection and falls back to fixed text
    /// when the type or property is missing.
    /// </summary>
    internal static string Status => Api?.GetProperty("Status", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)?.ToString() ?? "Jack Skellington mod not installed";

    internal static void PrepareNavigation()
    {
        if (Api is null) return;
        var root = CircusPlugin.MazeRoot;
        var stack = CircusPlugin.Stack;
        // Volumes are built once per maze root: an existing JackNavigationAreas child means the
        // work is already done.
        if (root == null || stack is null || root.transform.Find("JackNavigationAreas") != null) return;
        var areas = new GameObject("JackNavigationAreas");
        areas.transform.SetParent(root.transform, false);
        // Each volume is a child object whose modifier box is centred on the object itself, so the
        // localPosition alone places it.
        void Volume(string name, Vector3 center, Vector3 size)
        {
            GameObject go = new(name) { layer = 8 };
            go.transform.SetParent(areas.transform, false);
            go.transform.localPosition = center;
            var volume = go.AddComponent<NavMeshModifierVolume>();
            volume.center = Vector3.zero;
            volume.size = size;
            volume.area = ExcludedArea;
        }
        foreach (var hazard in stack.Hazards)
        {
            // Every hazard cell gets a 6.9 by 12 by 6.9 box. The second and third cells are
            // skipped when negative, which marks them as unused.
            Volume("JackAvoidPit", CircusPlugin.Interior.StackCell(stack, hazard.Floor, hazard.Cell), new Vector3(6.9f, 12f, 6.9f));
            if (hazard.SecondCell >= 0) Volume("JackAvoidPit", CircusPlugin.Interior.StackCell(stack, hazard.Floor, hazard.SecondCell), new Vector3(6.9f, 12f, 6.9f));
            if (hazard.ThirdCell >= 0) Volume("JackAvoidPit", CircusPlugin.Interior.StackCell(stack, hazard.Floor, hazard.ThirdCell), new Vector3(6.9f, 12f, 6.9f));
        }
        for (int floor = 0; floor < stack.Count; floor++)
        {
            // Half the floor's extent, and it also serves for z. A width of 10 gives 35, so a
            // one-floor roof spans -35 to 35 on both axes.
            float half = stack.Floors[floor].Width * 3.5f;
            // Roof height sits 5.4 above the floor's base height.
            float y = floor * MazeStack.FloorSpacing + 5.4f;
            void Roof(float x0, float x1, float z0, float z1)
            {
                // Rectangles that are empty or inverted are skipped, so the strip left of -45.5
                // disappears when half is 45.5 or less.
                if (x1 <= x0 || z1 <= z0) return;
                Volume("JackAvoidRoof", new Vector3((x0 + x1) / 2f, y, (z0 + z1) / 2f), new Vector3(x1 - x0, 2.5f, z1 - z0));
            }
            // With several floors the four rectangles cover everything except x -45.5 to -24.5 by
            // z -17.5 to 17.5, which stays unroofed.
            if (stack.Count == 1) Roof(-half, half, -half, half);
            else { Roof(-half, -45.5f, -half, half); Roof(-24.5f, half, -half, half); Roof(-45.5f, -24.5f, -half, -17.5f); Roof(-45.5f, -24.5f, 17.5f, half); }
        }
        // One box covers the slides across all floors. With three floors its centre is at y 14 and
        // its height is 2 * FloorSpacing + 12.
        if (stack.Count > 1) Volume("JackAvoidSlides", new Vector3(35f, (stack.Count - 1) * 6f + 2f, 14f), new Vector3(21f, (stack.Count - 1) * MazeStack.FloorSpacing + 12f, 35f));
    }

    /// <summary>
    /// Maps a world point to a maze floor and cell, then accepts it only on plain ground or, when
    /// connectors is true, also on connector cells. Connector code 2 and hazard cells are always
    /// rejected.
    /// </summary>
    private static bool SafeGround(Vector3 world, bool connectors = false)
    {
        var stack = CircusPlugin.Stack;
        if (stack is null) return false;
        Vector3 local = world - CircusPlugin.MazeOffset;
        int floor = Mathf.RoundToInt(local.y / MazeStack.FloorSpacing);
        if (floor < 0 || floor >= stack.Count) return false;
        var layout = stack.Floors[floor];
        // The grid is centred on the maze origin, so local x of 0 maps to column Width / 2.
        int x = Mathf.FloorToInt(local.x / CircusGeometry.CellSize + layout.Width / 2f);
        int z = Mathf.FloorToInt(local.z / CircusGeometry.CellSize + layout.Height / 2f);
        if (x < 0 || x >= layout.Width || z < 0 || z >= layout.Height) return false;
        int cell = z * layout.Width + x;
        int owner = stack.ConnectorRoom(floor, cell);
        if (owner == 2 || !connectors && owner != 0 || stack.IsHazardCell(floor, cell)) return false;
        // Connector cells allow 0.65 of height difference from the floor, plain cells only 0.3. A
        // point 0.5 above floor 0 passes only in a connector cell.
        if (owner != 0 && Mathf.Abs(local.y - floor * MazeStack.FloorSpacing) > 0.65f) return false;
        if (owner == 0 && Mathf.Abs(local.y - floor * MazeStack.FloorSpacing) > 0.3f) return false;
        return true;
    }

    internal static void BeginVisit()
    {
        var api = Api;
        var stack = CircusPlugin.Stack;
        if (api is null || stack is null) return;
        var spawns = new List<Vector3>();
        // The cell count of each floor comes from the length of its Openings array.
        for (int floor = 0; floor < stack.Count; floor++)
            for (int cell = 0; cell < stack.Floors[floor].Openings.Length; cell++)
                if (stack.ConnectorRoom(floor, cell) == 0 && !stack.IsHazardCell(floor, cell))
                {
                    var cellPosition = CircusPlugin.MazeOffset + CircusPlugin.Interior.StackCell(stack, floor, cell);
                    // A cell becomes a spawn point only if the nav mesh lies within 1 unit of its
                    // centre and no more than 0.6 above or below it.
                    if (NavMesh.SamplePosition(cellPosition, out var sample, 1f, NavMesh.AllAreas) && Mathf.Abs(sample.position.y - cellPosition.y) < 0.6f)
                        spawns.Add(sample.position);
                }
        // Without any spawn point nothing is registered, and EndVisit later has nothing to
        // unregister.
        if (spawns.Count == 0) return;
        try
        {
            // Arguments are passed positionally to the mod's Register. Arrival 3 goes first, then
            // every arrival after it, followed by the strict ground test, the connector-tolerant
            // test and the slide-riding check.
            api.GetMethod("Register").Invoke(null, new object[] { "77 Circus Labyrinth", CircusPlugin.Layout.Seed, CircusPlugin.MazeRoot.transform, spawns.ToArray(), CircusPlugin.Arrivals[3], CircusPlugin.Arrivals.Skip(3).ToArray(), (Func<Vector3, bool>)(p => SafeGround(p)), (Func<Vector3, bool>)(p => SafeGround(p, true)), (Func<PlayerControllerB, bool>)CircusSlides.IsRiding, int.MaxValue });
            // This is set only after Register returns. A thrown call is logged and leaves
            // registered unchanged.
            registered = CircusPlugin.MazeRoot.transform;
            CircusPlugin.Log.LogInfo("CIRCUS_MOB_BRIDGE " + Status);
        }
        catch (Exception e) { CircusPlugin.Log.LogError("CIRCUS_MOB_BRIDGE_FAILED " + e); }
    }

    internal static void EndVisit()
    {
        // Unregisters by the same maze transform that was passed to Register, kept since then:
        // once the scene has unloaded, the maze root is already destroyed.
        if ((object)registered != null) Api?.GetMethod("Unregister")?.Invoke(null, new object[] { registered });
        // Cleared unconditionally, so calling EndVisit again sends no second Unregister.
        registered = null;
    }
}

/// <summary>
/// Optional scrap at parkour hazards. Each reward has a fixed value between 70 and 90 and is
/// added to the ship loot list once spawned.
/// </summary>
internal static class CircusParkourRewards
{
    /// <summary>
    /// A reward still waiting to spawn, with the world position computed once at visit start.
    /// </summary>
    private sealed class Pending
    {
        public MazeHazardPlan Plan;
        public Vector3 Position;
    }

    /// <summary>
    /// The network object and value of a spawned reward, kept for Append.
    /// </summary>
    private sealed class Spawned
    {
        public NetworkObject Net;
        public int Value;
    }

    private static readonly List<Pending> pending = new();
    /// <summary>
    /// Keyed by hazard plan Id, so repeated Spawn calls never spawn the same reward twice.
    /// </summary>
    private static readonly Dictionary<int, Spawned> spawned = new();

    internal static void BeginVisit(MazeStack stack, Func<MazeHazardPlan, Vector3> worldPosition)
    {
        // Any earlier visit's state is dropped first. Only parkour hazards that carry a reward get
        // queued.
        EndVisit();
        foreach (var hazard in stack.Hazards)
            if (hazard.Kind == MazeHazardKind.Parkour && hazard.Reward is not null)
                pending.Add(new Pending { Plan = hazard, Position = worldPosition(hazard) });
    }

    internal static void EndVisit()
    {
        pending.Clear(); spawned.Clear();
    }

    internal static void Spawn(RoundManager round)
    {
        // Runs only on the server while the maze is active.
        if (!CircusPlugin.Active || round == null || !round.IsServer) return;
        foreach (var reward in pending)
        {
            if (spawned.ContainsKey(reward.Plan.Id)) continue;
            var entry = CircusScrap.Entries.FirstOrDefault(e => e.Definition.Key == reward.Plan.Reward!.ItemKey);
            if (entry is null) throw new InvalidOperationException("Missing registered parkour reward: " + reward.Plan.Reward!.ItemKey);
            int value = reward.Plan.Reward!.Value;
            // A missing item or an out-of-range value throws and ends the loop. Rewards spawned
            // before it in this call stay recorded.
            if (value < MazeStack.RewardMinValue || value > MazeStack.RewardMaxValue || entry.Definition.ClampValue(value) != value) throw new InvalidOperationException("Invalid parkour reward value");
            // The item is placed 0.35 above the hazard position, and fallTime is zeroed on the
            // next line.
            var go = UnityEngine.Object.Instantiate(entry.Prefab, reward.Position + Vector3.up * 0.35f, Quaternion.Euler(entry.Item.restingRotation));
            var grab = go.GetComponent<GrabbableObject>(); grab.fallTime = 0f; grab.SetScrapValue(value);
            var net = go.GetComponent<NetworkObject>(); net.Spawn();
            spawned.Add(reward.Plan.Id, new Spawned { Net = net, Value = value });
            CircusPlugin.Log.LogInfo("CIRCUS_PARKOUR_REWARD id=" + reward.Plan.Id + " item=" + entry.Definition.Key + " value=" + value + " floor=" + (reward.Plan.Floor + 1));
        }
    }

    /// <summary>
    /// Adds each spawned reward to the round's reference and value arrays. Both arrays must exist
    /// and have equal length, so that index i keeps pairing an object with its value.
    /// </summary>
    internal static void Append(RoundManager round, ref NetworkObjectReference[] references, ref int[] values)
    {
        if (!CircusPlugin.Active || round == null || !round.IsServer || references is null || values is null || references.Length != values.Length) return;
        var refs = references.ToList(); var vals = values.ToList();
        foreach (var reward in spawned.Values)
            if (reward.Net != null && reward.Net.IsSpawned && !refs.Any(r => r.TryGet(out var other) && other == reward.Net))
            { refs.Add(new NetworkObjectReference(reward.Net)); vals.Add(reward.Value); }
        references = refs.ToArray(); values = vals.ToArray();
    }
}

/// <summary>Mod-owned ScanNodeProperties targets.</summary>
public sealed class CircusScanTarget : MonoBehaviour
{
    /// <summary>
    /// The HUD scans a target only while the player's inside-factory flag matches Inside.
    /// </summary>
    internal ScanNodeProperties Node; internal bool Inside;
    private void OnDestroy() => CircusScanNodes.Forget(this);
}

[HarmonyPatch(typeof(HUDManager), "AssignNewNodes")]
internal static class CircusScanner
{
    /// <summary>
    /// Bound once to HUDManager's private AttemptScanNode method.
    /// </summary>
    private static readonly Action<HUDManager, ScanNodeProperties, int, PlayerControllerB> attempt = AccessTools.MethodDelegate<Action<HUDManager, ScanNodeProperties, int, PlayerControllerB>>(AccessTools.Method(typeof(HUDManager), "AttemptScanNode"));
    [HarmonyPostfix]
    private static void Postfix(HUDManager __instance, PlayerControllerB playerScript)
    {
        if (!CircusPlugin.Active || playerScript == null || playerScript.isPlayerDead || playerScript.gameplayCamera == null) return;
        foreach (var target in CircusScanNodes.Targets)
        {
            // Destroyed, disabled or wrong-side targets are skipped.
            if (target == null || target.Node == null || !target.Node.isActiveAndEnabled || target.Inside != playerScript.isInsideFactory) continue;
            var node = target.Node;
            // Squared distances avoid a square root. A target must be strictly closer than
            // maxRange.
            if ((node.transform.position - playerScript.transform.position).sqrMagnitude >= node.maxRange * node.maxRange) continue;
            var viewport = playerScript.gameplayCamera.WorldToViewportPoint(node.transform.position);
            // The node must be in front of the camera, with viewport coordinates inside 0 to 1 on
            // both axes.
            if (viewport.z > 0f && viewport.x >= 0f && viewport.x <= 1f && viewport.y >= 0f && viewport.y <= 1f) attempt(__instance, node, 0, playerScript);
        }
    }
}

internal static class CircusScanNodes
{
    internal const string MobHeader = "Surprise surprise, not a monster";
    internal const int MobRange = 45, DoorRange = 60;
    internal static readonly List<CircusScanTarget> Targets = new();

    /// <summary>
    /// Reuses the named child and any components it already has, so calling this twice for the same
    /// parent updates one node rather than adding another.
    /// </summary>
    internal static ScanNodeProperties Configure(Transform parent, string name, Vector3 position, string header, int type, bool inside, int range)
    {
        Transform t = parent.Find(name);
        if (t == null) { t = new GameObject(name).transform; t.SetParent(parent, false); }
        t.localPosition = position; t.localRotation = Quaternion.identity; t.localScale = Vector3.one;
        // Layer 22 is used when no layer named ScanNode exists.
        int layer = LayerMask.NameToLayer("ScanNode"); t.gameObject.layer = layer >= 0 ? layer : 22;
        var node = t.GetComponent<ScanNodeProperties>() ?? t.gameObject.AddComponent<ScanNodeProperties>();
        node.enabled = true; node.headerText = header; node.subText = ""; node.nodeType = type; node.creatureScanID = -1;
        node.scrapValue = 0; node.minRange = 0; node.maxRange = range; node.requiresLineOfSight = true;
        var collider = t.GetComponent<SphereCollider>() ?? t.gameObject.AddComponent<SphereCollider>();
        collider.enabled = true; collider.isTrigger = true; collider.radius = .45f; collider.center = Vector3.zero;
        // A kinematic rigidbody without gravity keeps the trigger collider in place.
        var body = t.GetComponent<Rigidbody>() ?? t.gameObject.AddComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false;
        var target = t.GetComponent<CircusScanTarget>() ?? t.gameObject.AddComponent<CircusScanTarget>();
        target.Node = node; target.Inside = inside;
        if (!Targets.Contains(target)) Targets.Add(target);
        return node;
    }

    internal static void Door(EntranceTeleport portal, int index)
    {
        // Index 0 and 3 are main entrances and any other index is a fire exit; index 3 and up
        // counts as inside. Index 4 gives an inside fire exit.
        var node = Configure(portal.transform, "CircusDoorScanNode", new Vector3(0, 1.65f, -0.9f), index % 3 == 0 ? "Main entrance" : "Fire exit", 0, index >= 3, DoorRange);
        foreach (var old in portal.GetComponentsInChildren<ScanNodeProperties>(true))
            if (old != node)
            {
                old.enabled = false;
                // Colliders of the other nodes are disabled only when they share the new node's
                // layer.
                if (old.gameObject.layer == node.gameObject.layer) foreach (var collider in old.GetComponents<Collider>()) collider.enabled = false;
            }
    }
    /// <summary>
    /// Called from CircusScanTarget.OnDestroy, so destroyed targets leave the list.
    /// </summary>
    internal static void Forget(CircusScanTarget target) => Targets.Remove(target);
    /// <summary>
    /// Drops every target at the end of a visit.
    /// </summary>
    internal static void EndVisit() => Targets.Clear();
}

/// <summary>Frame tick owner. It forwards each frame to the plugin's gameplay tick.</summary>
public sealed class CircusRuntime : MonoBehaviour
{
    /// <summary>
    /// Unity calls this once per frame while the object is active.
    /// </summary>
    private void Update()
    {
        CircusPlugin.TickGameplay();
    }
    private void OnApplicationQuit()
    {
        // The diagnostics entry is written before Shutdown runs.
        CircusDiagnostics.Write("APPLICATION_QUIT", "Cleaning up persistent subscriptions.");
        CircusPlugin.Shutdown();
    }
    /// <summary>
    /// Logs only the scene name and does no cleanup.
    /// </summary>
    private void OnDestroy() => CircusDiagnostics.Write("RUNTIME_DESTROY", "scene=" + gameObject.scene.name);
}
