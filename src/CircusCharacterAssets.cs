/*
 * Loads rigged character meshes, materials and animation clips from .cskin files and textures in
 * the plugin's characters folder, then spawns and animates skinned actors. Initialize only records
 * the folder and registers Create as the geometry factory. The first Create or CreateCaine call
 * runs EnsureReady, which loads every key once. Spawn builds a bone hierarchy and an LODGroup with
 * one renderer per loaded mesh, then adds the actor to a shared list. Tick walks that list each
 * frame and blends walk and idle poses through Apply. EndVisit and ForgetCaine only drop actors
 * from the list, while Dispose also destroys the loaded meshes, materials and textures and allows
 * a later reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace CircusLabyrinth;

/// Imported character LODs and animation clips.
internal static class CircusCharacterAssets
{
    /// <summary>
    /// Loaded assets keyed by character key; a key whose load failed is absent, so Spawn returns
    /// null for it.
    /// </summary>
    private static readonly Dictionary<string, Asset> assets = new();
    private static readonly List<Actor> actors = new();
    /// <summary>
    /// Every texture created by Texture is kept here so Dispose can destroy it; materials do not
    /// own them.
    /// </summary>
    private static readonly List<Texture2D> textures = new();
    private static string directory; private static bool initialized;
    /// <summary>
    /// Create picks entries by position: indices 0 to 2 for ordinary kinds and 3 or 4 for mummies,
    /// so the order matters.
    /// </summary>
    private static readonly string[] keys = { "horror_clown", "killer_clown", "pomni", "mummy", "wraith", "caine", "killer_clown_walker" };
    public static int ActorCount => actors.Count;
    private sealed class Asset { public CharacterAssetData Data; public Mesh[] Meshes; public Material[] Materials; }
    /// <summary>
    /// Runtime state of one spawned character; Blend runs from 0 (idle pose) to 1 (walk pose), and
    /// NextTick and LastTick throttle its updates.
    /// </summary>
    private sealed class Actor { public Transform Root; public Transform[] Bones; public Asset Asset; public CircusPatrol Patrol; public int Index; public float Blend; public float NextTick; public float LastTick; public bool Inside; public CharacterClipData WalkClip; public CharacterClipData IdleClip; }
    public static void Initialize(string pluginDirectory) { directory = Path.Combine(pluginDirectory, "characters"); CircusGeometry.CharacterFactory = Create; }
    private static void EnsureReady()
    {
        // The flag is set before loading, so a key that fails is logged once and never retried
        // until Dispose resets it.
        if (initialized) return; initialized = true;
        foreach (string key in keys) try { assets.Add(key, Load(key)); }
            catch (Exception exception) { CircusPlugin.Log.LogError("CIRCUS_CHARACTER_ASSET_FAILED " + key + ": " + exception); }
        CircusPlugin.Log.LogInfo("CIRCUS_CHARACTER_ASSETS loaded=" + assets.Count + "/" + keys.Length + "; weighted rigs and three LODs.");
    }
    private static Vector3 V(float[] a, int offset = 0) => new Vector3(a[offset], a[offset + 1], a[offset + 2]);
    private static Quaternion Q(float[] a, int offset) => new Quaternion(a[offset], a[offset + 1], a[offset + 2], a[offset + 3]);
    /// <summary>
    /// Returns null for an empty name so that materials simply skip that map.
    /// </summary>
    private static Texture2D Texture(string name, bool normal)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // Rejects any name with a directory part, so files are read only from the characters
        // folder.
        if (Path.GetFileName(name) != name) throw new InvalidDataException("Invalid character texture path");
        // Normal maps are created as linear textures; colour maps are not.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, normal) { name = name, filterMode = FilterMode.Trilinear, anisoLevel = 2 };
        if (!texture.LoadImage(File.ReadAllBytes(Path.Combine(directory, name)), false)) throw new InvalidDataException("Cannot decode " + name);
        // Only albedo maps are compressed; normal maps keep full RGBA32 precision.
        if (!normal) texture.Compress(highQuality: true);
        // Applying with makeNoLongerReadable true rebuilds the mipmaps and drops the CPU copy of
        // the pixels.
        texture.Apply(true, true); textures.Add(texture); return texture;
    }
    private static Asset Load(string key)
    {
        var data = CharacterAssetData.Read(Path.Combine(directory, key + ".cskin"));
        // The key stored inside the file must match its file name, which guards against renamed or
        // swapped files.
        if (data.Key != key) throw new InvalidDataException("Character key mismatch");
        var asset = new Asset
        {
            Data = data,
            Materials = new Material[data.Materials.Length],
            Meshes = new Mesh[data.Lods.Length],
        };
        var shader = Shader.Find("HDRP/Lit");
        if (shader == null) throw new InvalidOperationException("HDRP/Lit is not loaded");
        for (var index = 0; index < asset.Materials.Length; index++)
        {
            var spec = data.Materials[index];
            var material = new Material(shader) { name = "CircusImported_" + key + "_" + spec.Name };
            // Base colour is darkened to 88 percent, metallic is capped at 0.15, and smoothness is
            // one minus the second surface value, clamped to 0..1.
            material.SetColor("_BaseColor", new Color(spec.Color[0] * .88f, spec.Color[1] * .88f, spec.Color[2] * .88f, 1f));
            material.SetFloat("_Metallic", Mathf.Min(.15f, spec.Surface[0]));
            material.SetFloat("_Smoothness", Mathf.Clamp01(1f - spec.Surface[1]));
            var albedo = Texture(spec.Albedo, false);
            if (albedo != null) material.SetTexture("_BaseColorMap", albedo);
            var normal = Texture(spec.Normal, true);
            // Tangent-space normal maps need the keyword enabled and the tangents that are
            // recalculated for each mesh below.
            if (normal != null) { material.SetTexture("_NormalMap", normal); material.SetFloat("_NormalMapSpace", 0); material.SetFloat("_NormalScale", .7f); material.EnableKeyword("_NORMALMAP_TANGENT_SPACE"); }
            // Both faces are rendered, with culling disabled in every pass.
            material.SetFloat("_DoubleSidedEnable", 1f); material.SetFloat("_CullMode", 0f); material.SetFloat("_CullModeForward", 0f);
            material.SetVector("_DoubleSidedConstants", new Vector4(1f, 1f, -1f, 0f));
            material.EnableKeyword("_DOUBLESIDED_ON"); asset.Materials[index] = material;
        }
        for (var level = 0; level < asset.Meshes.Length; level++)
        {
            // Each vertex takes 8 floats: position xyz, normal xyz, then uv; Bones and Weights
            // hold 4 entries per vertex.
            var lod = data.Lods[level]; int count = lod.Vertices.Length / 8;
            var positions = new Vector3[count]; var normals = new Vector3[count]; var uv = new Vector2[count]; var weights = new BoneWeight[count];
            for (var vi = 0; vi < count; vi++)
            {
                positions[vi] = V(lod.Vertices, vi * 8); normals[vi] = V(lod.Vertices, vi * 8 + 3);
                uv[vi] = new Vector2(lod.Vertices[vi * 8 + 6], lod.Vertices[vi * 8 + 7]); int bi = vi * 4;
                weights[vi] = new BoneWeight { boneIndex0 = (int)lod.Bones[bi], boneIndex1 = (int)lod.Bones[bi + 1], boneIndex2 = (int)lod.Bones[bi + 2], boneIndex3 = (int)lod.Bones[bi + 3], weight0 = lod.Weights[bi], weight1 = lod.Weights[bi + 1], weight2 = lod.Weights[bi + 2], weight3 = lod.Weights[bi + 3] };
            }
            // 32-bit indices let one LOD exceed 65535 vertices.
            var mesh = new Mesh { name = "CircusSkin_" + key + "_LOD" + level, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.vertices = positions; mesh.normals = normals; mesh.uv = uv; mesh.boneWeights = weights;
            // Each bind pose is just the inverse translation to that bone's bind position, so
            // bind-pose bone rotations are treated as identity.
            mesh.bindposes = data.BindPositions.Select(p => Matrix4x4.Translate(-V(p))).ToArray();
            // One submesh is created per index array; Spawn later maps each submesh to a material
            // through the LOD's material list.
            mesh.subMeshCount = lod.Indices.Length;
            for (var sub = 0; sub < lod.Indices.Length; sub++) mesh.SetTriangles(lod.Indices[sub], sub);
            mesh.RecalculateTangents(); mesh.RecalculateBounds(); asset.Meshes[level] = mesh;
        }
        CircusPlugin.Log.LogInfo("CIRCUS_CHARACTER_READY " + key + " bones=" + data.Parents.Length + " triangles=" + string.Join(",", data.Lods.Select(l => l.Indices.Sum(s => s.Length) / 3)));
        return asset;
    }
    private static bool Create(Transform parent, string kind, int index, CircusPatrol patrol)
    {
        EnsureReady(); bool inside = kind == "clown_walker_inside";
        // A mummy kind alternates between mummy and wraith by index parity, while any other kind
        // cycles through the first three keys.
        string key = kind == "mummy" ? keys[3 + index % 2] : keys[index % 3];
        if (patrol != null)
        {
            // The per-key height goes to the mob component. The killer clown is measured under its
            // own key and only then swapped for the walker rig.
            CircusHarmlessMob.Attach(parent, inside, key == "pomni" ? 2.15F : key == "horror_clown" ? 2.35F : key == "killer_clown" ? 2.4F : key == "wraith" ? 2.6F : 2.5F, .4f);
            if (key == "killer_clown") key = "killer_clown_walker";
        }
        // Returns false when the chosen key failed to load.
        return Spawn(parent, key, index, patrol, inside) != null;
    }
    internal static bool CreateCaine(Transform parent, float height)
    {
        EnsureReady();
        var actor = Spawn(parent, "caine", 0, null, true);
        if (actor == null) return false;
        // Scale is half the requested height, so a height of 5 gives a uniform scale of 2.5.
        actor.Root.localScale = Vector3.one * (height / 2F);
        return true;
    }
    /// <summary>
    /// Only removes Caine from the tick list; its objects are left in the scene.
    /// </summary>
    internal static void ForgetCaine() => actors.RemoveAll(a => a.Asset.Data.Key == "caine");
    private static Actor Spawn(Transform parent, string key, int index, CircusPatrol patrol, bool inside)
    {
        if (!assets.TryGetValue(key, out var asset)) return null;
        var root = new GameObject("Imported_" + key).transform; root.SetParent(parent, false);
        var data = asset.Data; var bones = new Transform[data.Parents.Length];
        // A bone's parent must come earlier in the array, because the parent transform has to
        // exist already; a negative parent attaches the bone to the root.
        for (var i = 0; i < bones.Length; i++) { bones[i] = new GameObject(data.BoneNames[i]).transform; bones[i].SetParent(data.Parents[i] < 0 ? root : bones[data.Parents[i]], false); bones[i].localPosition = V(data.LocalPositions[i]); }
        // Screen-height thresholds for successive LODs, from most to least detailed.
        var lods = new LOD[asset.Meshes.Length]; var ratios = new[] { .15F, .055F, .008f };
        for (var level = 0; level < lods.Length; level++)
        {
            var go = new GameObject("CharacterLOD" + level); go.transform.SetParent(root, false);
            var renderer = go.AddComponent<SkinnedMeshRenderer>(); renderer.sharedMesh = asset.Meshes[level]; renderer.bones = bones; renderer.rootBone = bones[0];
            // Fixed local bounds, combined with no offscreen updates, avoid recomputing bounds
            // from each pose.
            renderer.sharedMaterials = data.Lods[level].Materials.Select(m => asset.Materials[m]).ToArray(); renderer.quality = SkinQuality.Bone4; renderer.localBounds = new Bounds(new Vector3(0, 1, 0), new Vector3(5, 6, 5));
            renderer.updateWhenOffscreen = false; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = true; lods[level] = new LOD(ratios[level], new[] { renderer });
        }
        var group = root.gameObject.AddComponent<LODGroup>(); group.SetLODs(lods); group.localReferencePoint = Vector3.up; group.size = 3.4F;
        // Clip fallback: wave, else the first clip. A non-patrolling actor uses wave for both
        // slots, so its blend value has no effect.
        var wave = data.Clips.FirstOrDefault(c => c.Name == "wave") ?? data.Clips[0];
        var walk = patrol == null ? wave : data.Clips.FirstOrDefault(c => c.Name == "walk") ?? wave;
        var idle = patrol == null ? wave : data.Clips.FirstOrDefault(c => c.Name == "idle") ?? walk;
        // Patrolling actors start fully in the walk pose.
        var actor = new Actor { Root = root, Bones = bones, Asset = asset, Patrol = patrol, Index = index, Inside = inside, WalkClip = walk, IdleClip = idle, Blend = patrol != null ? 1 : 0 };
        actors.Add(actor);
        // Poses the actor at time zero so it does not show the bind pose before its first tick.
        Apply(actor, 0);
        return actor;
    }
    public static void Tick(double clock)
    {
        var local = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
        if (local == null) return;
        var now = Time.unscaledTime;
        foreach (var actor in actors)
        {
            // Skips destroyed roots, actors on the other side of the inside/outside split from the
            // local player, and actors not yet due.
            if (actor.Root == null || actor.Inside != local.isInsideFactory || now < actor.NextTick) continue;
            float distanceSq = (actor.Root.position - local.transform.position).sqrMagnitude;
            // Within 35 units (1225 is 35 squared) actors tick at 30 Hz, or 60 Hz for Caine;
            // farther away they tick at 12 Hz, or 24 Hz for Caine.
            actor.NextTick = now + (distanceSq < 1225F ? (actor.Asset.Data.Key == "caine" ? 1F / 60 : 1F / 30) : (actor.Asset.Data.Key == "caine" ? 1F / 24 : 1F / 12));
            // Beyond 170 units the pose is frozen, but the schedule above still advances.
            if (distanceSq > 170F * 170F) continue;
            // Capping dt at 0.2 s means that after a long gap the blend moves at most 1, which is
            // a full switch.
            float dt = Mathf.Clamp(now - actor.LastTick, 0, .2f); actor.LastTick = now;
            // The index offsets desynchronise patrol sampling and the animation phase between
            // actors.
            float target = actor.Patrol != null && actor.Patrol.Sample(clock + actor.Index * 17).Walking ? 1 : 0;
            actor.Blend = Mathf.MoveTowards(actor.Blend, target, dt * 5); Apply(actor, clock + actor.Index * .73);
        }
    }
    private static void Sample(CharacterClipData clip, double time, int stride, out int a, out int b, out float blend)
    {
        // Wraps time into the clip, including negative time, then maps it onto the frame range.
        // For example, a duration of 2 with 5 frames and a time of -0.5 gives 1.5, then 0.75, then
        // cursor 3.
        double cursor = (time % clip.Duration + clip.Duration) % clip.Duration / clip.Duration * (clip.Frames - 1);
        // The next frame is clamped at the last frame, so the final interval does not blend back
        // to frame 0.
        int frame = (int)cursor; a = frame * stride; b = Math.Min(frame + 1, clip.Frames - 1) * stride; blend = (float)(cursor - frame);
    }
    private static void Apply(Actor actor, double time)
    {
        var data = actor.Asset.Data;
        // Each frame holds the root offset (3 floats) followed by one quaternion (4 floats) per
        // bone.
        int stride = 3 + actor.Bones.Length * 4;
        var walk = actor.WalkClip; var idle = actor.IdleClip;
        Sample(walk, time, stride, out int wa, out int wb, out float wblend);
        Sample(idle, time, stride, out int ia, out int ib, out float iblend);
        // Only the first bone gets translation: its rest position plus the blended clip offset.
        actor.Bones[0].localPosition = V(data.LocalPositions[0]) + Vector3.Lerp(Vector3.Lerp(V(idle.Samples, ia), V(idle.Samples, ib), iblend), Vector3.Lerp(V(walk.Samples, wa), V(walk.Samples, wb), wblend), actor.Blend);
        for (var i = 0; i < actor.Bones.Length; i++)
        {
            int offset = 3 + i * 4;
            var moving = Quaternion.Slerp(Q(walk.Samples, wa + offset), Q(walk.Samples, wb + offset), wblend);
            var standing = Quaternion.Slerp(Q(idle.Samples, ia + offset), Q(idle.Samples, ib + offset), iblend);
            // Each clip is interpolated between its own frames first, then idle and walk are
            // slerped by Blend.
            actor.Bones[i].localRotation = Quaternion.Slerp(standing, moving, actor.Blend);
        }
    }
    /// <summary>
    /// Forgets every actor without destroying its objects; the loaded assets stay cached.
    /// </summary>
    public static void EndVisit() => actors.Clear();
    public static void Dispose()
    {
        actors.Clear(); CircusGeometry.CharacterFactory = null;
        foreach (var asset in assets.Values) { foreach (var mesh in asset.Meshes) UnityEngine.Object.Destroy(mesh); foreach (var material in asset.Materials) UnityEngine.Object.Destroy(material); }
        foreach (var texture in textures) UnityEngine.Object.Destroy(texture);
        // Resetting the flag makes the next spawn reload everything from disk.
        textures.Clear(); assets.Clear(); initialized = false;
    }
}
