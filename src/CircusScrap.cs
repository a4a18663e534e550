/*
 * Builds scrap items at startup and registers them with the network manager and the level loader.
 * Native item data serves as templates, and hidden prefabs get mesh LODs, colliders, audio, icons
 * and scan nodes from per-item asset files. Register must run before the manager starts listening:
 * it builds once while Entries is empty and afterwards only adds prefabs still missing. The
 * patches below share Entries: Find maps an Item back to its definition, the spawn patch swaps
 * value ranges on the server for the duration of spawning, and the sync patch clamps synced
 * values. Dispose destroys every built object and empties the shared lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLevelLoader;
using Unity.Netcode;
using Unity.Netcode.Components;
using Unity.Netcode.Samples;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CircusLabyrinth;

internal static class CircusScrap {
    /// <summary>
    /// Links a catalog definition to the Item data and prefab built from it; Find matches on the
    /// Item reference, not on the name.
    /// </summary>
    internal sealed class Entry {
        public HorrorScrapDefinition Definition = null!;
        public Item Item = null!;
        public GameObject Prefab = null!;
    }
    /// <summary>
    /// Filled by Build in catalog order, and each entry's position in the list sets its itemId
    /// offset.
    /// </summary>
    internal static readonly List<Entry> Entries = new();
    /// <summary>
    /// Inactive parent of every built prefab, kept across scene loads until Dispose destroys it.
    /// </summary>
    private static GameObject? storage;
    private static string directory = null!;
    /// <summary>
    /// Built Unity objects that are not children of storage, tracked so Dispose can destroy them.
    /// </summary>
    private static readonly List<Object> assets = new();

    /// <summary>
    /// Must run before Register, because BuildEntry reads the mesh and icon files from this folder.
    /// </summary>
    internal static void Initialize(string pluginDirectory) =>
        directory = Path.Combine(pluginDirectory, "scrap");

    internal static Entry? Find(Item item) =>
        Entries.FirstOrDefault(e => e.Item == item);

    /// <summary>
    /// Throws on a null manager, and throws if a prefab is still missing once the manager is
    /// listening. Prefabs already in the list are skipped, so repeated calls add no duplicates.
    /// </summary>
    internal static void Register(NetworkManager manager) {
        if (manager == null) throw new InvalidOperationException("Missing early NetworkManager for Circus scrap");
        if (Entries.Count == 0) Build(manager);
        foreach (var entry in Entries)
            if (!manager.NetworkConfig.Prefabs.Prefabs.Any(p => p.Prefab == entry.Prefab)) {
                if (manager.IsListening) throw new InvalidOperationException("Circus scrap must register before hosting/joining");
                manager.AddNetworkPrefab(entry.Prefab);
            }
        CircusPlugin.Log.LogInfo($"CIRCUS_SCRAP_REGISTERED items={Entries.Count} nativePhysicsProp=True registeredBeforeListening={!manager.IsListening}");
    }

    /// <summary>
    /// Templates come from native PhysicsProp prefabs already in the network config: the first
    /// one-handed scrap, and for two-handed items the one named Large axle if present, otherwise
    /// the first two-handed scrap. A failure disposes the partial build and rethrows, which leaves
    /// Entries empty so the next Register builds again.
    /// </summary>
    private static void Build(NetworkManager manager) {
        var natives = manager.NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab)
            .Where(p => p != null).Select(p => p.GetComponent<PhysicsProp>())
            .Where(p => p != null && p.itemProperties != null)
            .Select(p => p.itemProperties).ToArray();
        Item? oneTemplate = natives.FirstOrDefault(i => !i.twoHanded && i.isScrap);
        Item? twoTemplate = natives.FirstOrDefault(i => string.Equals(i.itemName, "Large axle", StringComparison.OrdinalIgnoreCase))
            ?? natives.FirstOrDefault(i => i.twoHanded && i.isScrap);
        if (oneTemplate == null || twoTemplate == null) throw new InvalidOperationException("Native one/two-handed PhysicsProp templates missing before lobby");
        // Inactive, hidden and kept across scenes, so the prefabs parented under it stay inactive
        // in the hierarchy and are not saved.
        storage = new GameObject("CircusScrap_PrefabStorage");
        storage.hideFlags = HideFlags.HideAndDontSave;
        storage.SetActive(false);
        Object.DontDestroyOnLoad(storage);
        try {
            foreach (var definition in HorrorScrapCatalog.Items)
                Entries.Add(BuildEntry(definition, definition.TwoHanded ? twoTemplate : oneTemplate, Entries.Count));
            // Each item is wrapped for the level loader and given its definition's rarity for the
            // Circus Labyrinth planet before the mod is registered.
            var contents = Entries.Select(e => (ExtendedContent)ExtendedItem.Create(e.Item)).ToArray();
            foreach (ExtendedItem extendedItem in contents.Cast<ExtendedItem>()) {
                var definition = Find(extendedItem.Item)!.Definition;
                extendedItem.LevelMatchingProperties.planetNames.Add(new StringWithRarity("Circus Labyrinth", definition.Rarity));
            }
            PatchedContent.RegisterExtendedMod(ExtendedMod.Create("Circus Labyrinth", "ExampleAuthor", contents));
        } catch { Dispose(); throw; }
    }

    /// <summary>
    /// Clones the template Item, so native fields not set here keep the template's values, then
    /// overrides value, handling and sync settings from the definition. The asset file's key must
    /// equal the definition key or the build throws.
    /// </summary>
    private static Entry BuildEntry(HorrorScrapDefinition definition, Item template, int index) {
        var data = ScrapAssetData.Read(Path.Combine(directory, definition.Key + ".scrapmesh"));
        if (data.Key != definition.Key) throw new InvalidDataException("Scrap mesh key mismatch");
        var item = Object.Instantiate(template);
        item.name = "CircusScrap_" + definition.Key;
        assets.Add(item);
        // Ids are offset by the entry's position, so the third entry gets 770002.
        item.itemId = 770000 + index;
        item.itemName = definition.Name;
        item.isScrap = true;
        item.minValue = definition.Min;
        // Stored one above the definition's Max, so a Max of 40 becomes 41.
        item.maxValue = definition.Max + 1;
        item.twoHanded = definition.TwoHanded;
        item.twoHandedAnimation = definition.TwoHanded;
        item.weight = definition.Weight;
        item.requiresBattery = false;
        item.saveItemVariable = false;
        item.isConductiveMetal = false;
        item.isDefensiveWeapon = false;
        item.itemIsTrigger = false;
        item.automaticallySetUsingPower = false;
        item.itemSpawnsOnGround = true;
        item.verticalOffset = 0;
        item.floorYOffset = 0;
        item.restingRotation = Vector3.zero;
        item.spawnPositionTypes = new List<ItemGroup>();
        item.meshVariants = Array.Empty<Mesh>();
        item.materialVariants = Array.Empty<Material>();
        item.toolTips = Array.Empty<string>();
        item.holdButtonUse = false;
        item.allowDroppingAheadOfPlayer = true;
        item.canBeInspected = !definition.TwoHanded;
        item.syncGrabFunction = true;
        item.syncDiscardFunction = true;
        item.syncUseFunction = false;
        item.syncInteractLRFunction = false;

        // The prefab is assembled component by component under the inactive storage object and is
        // not instantiated here.
        var prefab = new GameObject("CircusScrap_" + definition.Key);
        prefab.transform.SetParent(storage!.transform, false);
        prefab.tag = "PhysicsProp";
        prefab.layer = 6;
        item.spawnPrefab = prefab;
        var network = prefab.AddComponent<NetworkObject>();
        // GlobalObjectIdHash is set from the definition through reflection. Every peer that builds
        // the same catalog therefore gives an item the same hash, which lets spawned objects be
        // matched across the network.
        AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash").SetValue(network, definition.NetworkHash);
        var prop = prefab.AddComponent<PhysicsProp>();
        prop.itemProperties = item;
        prop.grabbable = true;
        prop.grabbableToEnemies = true;
        prop.insertedBattery = new Battery(false, 1f);
        var body = prefab.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        prop.propBody = body;
        var transform = prefab.AddComponent<ClientNetworkTransform>();
        transform.InLocalSpace = false;
        transform.Interpolate = true;
        var modifier = prefab.AddComponent<NetworkRigidbodyModifiable>();
        modifier.kinematicOnOwner = true;

        var source = prefab.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.dopplerLevel = 0f;
        source.minDistance = 1f;
        source.maxDistance = 12f;
        // The mixer group is copied from the template prefab when it has an AudioSource, so scrap
        // sounds route through the same group as the template item.
        var reference = template.spawnPrefab.GetComponent<AudioSource>();
        if (reference != null) source.outputAudioMixerGroup = reference.outputAudioMixerGroup;

        // One material per material record, named with the key plus its index; submeshes pick
        // materials by that index below.
        var materials = data.Materials.Select((a, i) => Material(a, definition.Key + i)).ToArray();
        var lods = new LOD[data.Lods.Length];
        var largest = default(Bounds);
        var visual = new GameObject("CircusScrapVisual");
        visual.transform.SetParent(prefab.transform, false);
        for (int lod = 0; lod < data.Lods.Length; lod++) {
            var mesh = data.Lods[lod];
            // Vertex data is interleaved as six floats per vertex, position then normal. Twelve
            // floats give two vertices, and trailing floats short of six are dropped by the
            // integer division.
            int count = mesh.Vertices.Length / 6;
            var vertices = new Vector3[count];
            var normals = new Vector3[count];
            for (int i = 0; i < count; i++) {
                vertices[i] = V(mesh.Vertices, i * 6);
                normals[i] = V(mesh.Vertices, i * 6 + 3);
            }
            var unityMesh = new Mesh {
                name = definition.Key + "LOD" + lod,
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                vertices = vertices,
                normals = normals,
                subMeshCount = mesh.Indices.Length
            };
            // Each index array becomes its own submesh, paired with the material at the same
            // position in mesh.Materials.
            for (int i = 0; i < mesh.Indices.Length; i++) unityMesh.SetTriangles(mesh.Indices[i], i);
            unityMesh.RecalculateBounds();
            assets.Add(unityMesh);
            var piece = new GameObject(unityMesh.name) { layer = 6, tag = "DoNotSet" };
            piece.transform.SetParent(visual.transform, false);
            piece.AddComponent<MeshFilter>().sharedMesh = unityMesh;
            var renderer = piece.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = mesh.Materials.Select(i => materials[i]).ToArray();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;
            // Transition heights by LOD index are 0.16 for the first, 0.045 for the second and
            // 0.003 for every later one.
            lods[lod] = new LOD(lod == 0 ? .16f : lod == 1 ? .045f : .003f, new[] { renderer });
            // The first LOD supplies the bounds used by the group, collider, hold offset and scan
            // node, and the renderer the prop treats as its main one.
            if (lod == 0) {
                largest = unityMesh.bounds;
                prop.mainObjectRenderer = renderer;
            }
        }
        var group = visual.AddComponent<LODGroup>();
        group.SetLODs(lods);
        group.localReferencePoint = largest.center;
        // The group size is the largest extent, so bounds of 0.3 by 0.5 by 0.2 give 0.5.
        group.size = Mathf.Max(largest.size.x, Mathf.Max(largest.size.y, largest.size.z));

        var collider = prefab.AddComponent<BoxCollider>();
        collider.center = largest.center;
        // Each axis of the collider is 92% of the first LOD's bounds with a floor of 0.045. An
        // axis of 0.02 gives 0.0184, which is raised to 0.045.
        collider.size = new Vector3(Mathf.Max(.045f, largest.size.x * .92f), Mathf.Max(.045f, largest.size.y * .92f), Mathf.Max(.045f, largest.size.z * .92f));
        item.rotationOffset = Vector3.zero;
        // The held position shifts the mesh down by its bounds centre height and forward by 0.16
        // for two-handed items or 0.08 otherwise.
        item.positionOffset = new Vector3(0, -largest.center.y, definition.TwoHanded ? .16f : .08f);

        // The 2x2 size is only a starting point, since LoadImage resizes the texture to the PNG
        // and the sprite then spans the loaded size.
        var icon = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        icon.LoadImage(File.ReadAllBytes(Path.Combine(directory, definition.Key + "-icon.png")));
        assets.Add(icon);
        item.itemIcon = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f), 100);
        assets.Add(item.itemIcon);

        var scanObject = new GameObject("CircusScrapScanNode") { layer = 22, tag = "DoNotSet" };
        scanObject.transform.SetParent(prefab.transform, false);
        scanObject.transform.localPosition = largest.center;
        var scan = scanObject.AddComponent<ScanNodeProperties>();
        scan.headerText = definition.Name;
        scan.subText = "Value: $0";
        scan.nodeType = 2;
        scan.creatureScanID = -1;
        scan.minRange = 0;
        scan.maxRange = 18;
        scan.requiresLineOfSight = true;
        var scanCollider = scanObject.AddComponent<SphereCollider>();
        scanCollider.isTrigger = true;
        scanCollider.radius = .25f;
        var scanBody = scanObject.AddComponent<Rigidbody>();
        scanBody.isKinematic = true;
        scanBody.useGravity = false;

        return new Entry { Definition = definition, Item = item, Prefab = prefab };
    }

    /// <summary>
    /// Reads three consecutive floats starting at i as a vector.
    /// </summary>
    private static Vector3 V(float[] a, int i) => new(a[i], a[i + 1], a[i + 2]);

    /// <summary>
    /// Throws if the HDRP/Lit shader cannot be found, which aborts the whole build. Materials are
    /// double-sided with culling off, using the record's RGBA colour and the first three emission
    /// values.
    /// </summary>
    private static Material Material(ScrapMaterialData data, string key) {
        var shader = Shader.Find("HDRP/Lit");
        if (shader == null) throw new InvalidOperationException("HDRP/Lit not available for scrap");
        var material = new Material(shader) { name = "CircusScrap_" + key };
        material.SetColor("_BaseColor", new Color(data.Color[0], data.Color[1], data.Color[2], data.Color[3]));
        material.SetFloat("_Metallic", 0);
        material.SetFloat("_Smoothness", .16f);
        material.SetFloat("_DoubleSidedEnable", 1);
        material.SetFloat("_CullMode", 0);
        material.SetFloat("_CullModeForward", 0);
        material.SetVector("_DoubleSidedConstants", new Vector4(1, 1, -1, 0));
        material.EnableKeyword("_DOUBLESIDED_ON");
        material.SetColor("_EmissiveColor", new Color(data.Emission[0], data.Emission[1], data.Emission[2]));
        material.SetFloat("_UseEmissiveIntensity", 0);
        assets.Add(material);
        return material;
    }

    /// <summary>
    /// Destroying storage takes every prefab with it. Clearing Entries makes the next Register
    /// rebuild from scratch, and a failed Build calls this too.
    /// </summary>
    internal static void Dispose() {
        if (storage != null) Object.Destroy(storage);
        storage = null;
        Entries.Clear();
        foreach (var asset in assets) if (asset != null) Object.Destroy(asset);
        assets.Clear();
    }
}

/// <summary>
/// After the game toggles an item's meshes, also toggles the visual child and the scan node of
/// scrap built here. Lookups go by child name, so the names must match those given in BuildEntry.
/// </summary>
[HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.EnableItemMeshes))]
internal static class CircusScrapVisibility {
    [HarmonyPostfix]
    internal static void Postfix(GrabbableObject __instance, bool enable) {
        if (CircusScrap.Find(__instance.itemProperties) == null) return;
        var visual = __instance.transform.Find("CircusScrapVisual");
        if (visual != null) visual.gameObject.SetActive(enable);
        var scan = __instance.transform.Find("CircusScrapScanNode");
        if (scan != null) {
            scan.GetComponent<ScanNodeProperties>().enabled = enable;
            scan.GetComponent<SphereCollider>().enabled = enable;
        }
    }
}

/// <summary>
/// Registers the scrap in a prefix ordered first and ahead of the level loader's patch, so the
/// prefabs are in the list before hosting or joining begins.
/// </summary>
[HarmonyPatch(typeof(GameNetworkManager), "Start")]
internal static class CircusScrapRegistration {
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyBefore("imabatby.lethallevelloader")]
    static void Prefix(GameNetworkManager __instance) => CircusScrap.Register(__instance.GetComponent<NetworkManager>());
}

[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
internal static class CircusScrapPrices {
    internal sealed class Saved { public readonly List<(Item item, int min, int max)> Ranges = new(); }
    [HarmonyPrefix]
    internal static void Prefix(RoundManager __instance, out Saved? __state) {
        // A null __state, left when the layer is inactive or this is not the server, tells the
        // finalizer there is nothing to restore.
        __state = null;
        if (!CircusPlugin.Active || !__instance.IsServer) return;
        __state = new Saved();
        foreach (var entry in CircusScrap.Entries) {
            var item = entry.Item;
            __state.Ranges.Add((item, item.minValue, item.maxValue));
            (item.minValue, item.maxValue) = entry.Definition.SpawnBounds(__instance.scrapValueMultiplier);
        }
    }
    /// <summary>
    /// Runs only when spawning finishes without an exception, and adds the parkour reward items.
    /// </summary>
    [HarmonyPostfix]
    internal static void Postfix(RoundManager __instance) => CircusParkourRewards.Spawn(__instance);

    /// <summary>
    /// Runs even when spawning throws, restoring the saved ranges so the scaled bounds never
    /// persist. Returning the exception unchanged lets it keep propagating.
    /// </summary>
    [HarmonyFinalizer]
    internal static Exception? Finalizer(Exception? __exception, Saved? __state) {
        if (__state != null) foreach (var range in __state.Ranges) {
            range.item.minValue = range.min;
            range.item.maxValue = range.max;
        }
        return __exception;
    }
}

[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SyncScrapValuesClientRpc))]
internal static class CircusScrapValueSync {
    [HarmonyPrefix]
    internal static void Prefix(RoundManager __instance, ref NetworkObjectReference[] spawnedScrap, ref int[] allScrapValue) {
        // Rewards are appended first, so any reward that is a circus item is clamped below too.
        // Because the arrays are passed by reference, the enlarged arrays are the ones sent on.
        CircusParkourRewards.Append(__instance, ref spawnedScrap, ref allScrapValue);
        if (!__instance.IsServer || spawnedScrap == null || allScrapValue == null) return;
        // Only indices present in both arrays are checked, and unresolved references and
        // non-circus items keep their values. Clamping rewrites both the array entry and the
        // server object's own value.
        for (int i = 0; i < Math.Min(spawnedScrap.Length, allScrapValue.Length); i++)
            if (spawnedScrap[i].TryGet(out var network)) {
                var item = network.GetComponent<GrabbableObject>();
                var entry = item == null ? null : CircusScrap.Find(item.itemProperties);
                if (entry != null) {
                    allScrapValue[i] = entry.Definition.ClampValue(allScrapValue[i]);
                    item.SetScrapValue(allScrapValue[i]);
                }
            }
    }
}
