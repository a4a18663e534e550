/*
 * Builds procedural scenery props for a circus scene: pine trees, caravans, door frames and an
 * exit cabin, tiled floors, a visitor map board, boulders and point lights. Most builders place
 * parts around an anchor by rotating local offsets with a yaw quaternion, then hand the geometry
 * to Box, Shape, Rod or Triangle. Group builds a sub-assembly through a child CircusGeometry
 * rooted at a new node, flushes it, and merges its moving parts, clown riders, skies and lamps
 * into this instance. Animate later drives every collected moving part. Boulder meshes are cached
 * per variant in a static array, and LocalGlow records each light in three parallel lamp lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CircusLabyrinth;

public sealed partial class CircusGeometry
{
    /// <summary>
    /// Builds a pine from a visual trunk rod, a separate box collider on layer 8 and eight needle
    /// tiers. index sets the yaw of the tiers and which blades get branch rods.
    /// </summary>
    void Pine(Vector3 p, float height, int index)
    {
        Pines++;
        Rod(p, p + Vector3.up * (height * .92f), .45f, "wood");  // proper trunk, no collider
        // The collider is centred at 0.4 of the height and is 0.8 tall, so it spans from p up to
        // 0.8 of the height. That is shorter than the 0.92 visual trunk.
        var trunk = Node("PineTrunk"); trunk.layer = 8; trunk.transform.localPosition = p + Vector3.up * (height * .4f);
        trunk.AddComponent<BoxCollider>().size = new Vector3(.65f, height * .8f, .65f);
        for (int tier = 0; tier < 8; tier++)
        {
            // Tier heights run from 0.18 to 0.845 of the tree height (0.18 + 7 * 0.095), and radii
            // shrink from 0.25 to 0.089. For a height of 10, tier 0 sits at 1.8 with radius 2.5,
            // and tier 7 sits at 8.45 with radius 0.89.
            float h = height * (.18f + tier * .095f);
            float radius = height * (.25f - tier * .023f);
            var vertices = new List<Vector3>(); var uvs = new List<Vector2>(); var triangles = new List<int>();
            // Each of the 14 blades adds four vertices of its own and two triangles. The vertices
            // are two rim points, a tip 0.22 of the height above the tier and a point 0.55 below
            // it. A tier mesh therefore has 56 vertices and 28 triangles, none shared. On odd
            // tiers the blade angles shift by 0.35 of a step, so neighbouring tiers interleave.
            for (int i = 0; i < 14; i++)
            {
                // Staggered layered blades with a deep cone overlap.
                float a = (i + .35f * (tier % 2)) * MathF.PI * 2 / 14, b = (i + 1 + .35f * (tier % 2)) * MathF.PI * 2 / 14;
                var start = new Vector3(Mathf.Cos(a) * radius, -.35f, Mathf.Sin(a) * radius);
                var end = new Vector3(Mathf.Cos(b) * radius, -.35f, Mathf.Sin(b) * radius);
                int base0 = vertices.Count;
                vertices.AddRange(new[] { start, end, Vector3.up * (height * .22f), Vector3.down * .55f });
                uvs.AddRange(new[] { Vector2.zero, Vector2.right, new Vector2(.5f, 1), new Vector2(.5f, .1f) });
                triangles.AddRange(new[] { base0, base0 + 2, base0 + 1, base0, base0 + 1, base0 + 3 });
                // Only the lower five tiers get branches, on blades where i % 3 matches index % 3.
                // With index 0 that is blades 0, 3, 6, 9 and 12. Each rod reaches 0.38 of the sum
                // of the two rim points, which is 0.76 of the way to the blade's rim midpoint.
                if (tier < 5 && i % 3 == index % 3) Rod(p + Vector3.up * h, p + Vector3.up * h + (start + end) * .38f, .09f, "wood");
            }
            var mesh = new Mesh { name = "LayeredPineNeedles", vertices = vertices.ToArray(), uv = uvs.ToArray(), triangles = triangles.ToArray() };
            mesh.RecalculateNormals(); mesh.RecalculateTangents();
            Shape(mesh, p + Vector3.up * h, Vector3.one, "pine", Quaternion.Euler(0, index * 31, 0));
        }
    }

    void Caravan(Vector3 p, float yaw, int index)
    {
        Caravans++;
        ReserveMarket(p, 5.3f);
        var rotation = Quaternion.Euler(0, yaw, 0);
        // T turns a caravan-local offset (x across, z along the body) into a scene position by
        // yawing it around p. Every part goes through T, so the whole caravan rotates as one.
        Func<Vector3, Vector3> T = v => p + rotation * v;
        Box("CaravanChassis", T(new Vector3(0, .85f, 0)), new Vector3(3.8f, .35f, 7.4f), "wood", true, yaw);
        for (int side = -1; side <= 1; side += 2)
        {
            // The wall colour alternates with index parity: red when index % 2 is 0, purple
            // otherwise.
            Box("CaravanSide", T(new Vector3(side * 1.8f, 2.4f, 0)), new Vector3(.2f, 2.8f, 7.2f), index % 2 == 0 ? "red" : "purple", true, yaw);
            // Twelve slats at 0.6 spacing cover z from -3.3 to 3.3.
            for (int i = 0; i < 12; i++) Box("CaravanSlat", T(new Vector3(side * 1.92f, 2.4f, -3.3f + i * .6f)), new Vector3(.035f, 2.7f, .04f), "wood", false, yaw);
            for (int end = -1; end <= 1; end += 2)
            {
                // There are four wheels, at x ±2.05 and z ±2.45. Each is a Group, so its ring and
                // spokes are built in the XY plane of the wheel's own node. The extra 90° of yaw
                // turns that disc to lie along the caravan's length.
                var wheel = T(new Vector3(side * 2.05f, .7f, end * 2.45f));
                Group("CaravanWheel", wheel, yaw + 90, g => {
                    g.Ring(Vector3.zero, .7f, 20, .11f, "metal");
                    // Eight spokes at 45° steps are 0.66 long, ending just inside the 0.7 ring.
                    for (int spoke = 0; spoke < 8; spoke++) { var a = spoke * MathF.PI / 4; g.Rod(Vector3.zero, new Vector3(Mathf.Cos(a) * .66f, Mathf.Sin(a) * .66f, 0), .06f, "wood"); }
                });
            }
            for (int window = -1; window <= 1; window += 2)
            {
                Box("CaravanBlackWindow", T(new Vector3(side * 1.925f, 2.65f, window * 1.65f)), new Vector3(.04f, .95f, 1.25f), "black", false, yaw);
                Rod(T(new Vector3(side * 1.97f, 2.3f, window * 1.65f - .65f)), T(new Vector3(side * 1.97f, 3, window * 1.65f + .65f)), .1f, "wood");
            }
        }
        Box("CaravanRear", T(new Vector3(0, 2.4f, 3.55f)), new Vector3(3.6f, 2.8f, .2f), "wood", true, yaw);
        Box("CaravanFront", T(new Vector3(0, 2.4f, -3.55f)), new Vector3(3.6f, 2.8f, .2f), "wood", true, yaw);
        Box("CaravanSealedDoor", T(new Vector3(0, 2.1f, -3.69f)), new Vector3(1.4f, 2.1f, .1f), "red", false, yaw);
        for (int step = 0; step < 3; step++) Box("CaravanStep", T(new Vector3(0, .14f + step * .26f, -4.5f + step * .35f)), new Vector3(1.7f, .28f, .55f), "wood", true, yaw);
        // The roof is a half ellipse, with half-width 2 and rise 1.25 above y 3.75, cut into 16
        // slices from angle 0 to π. For example, arc 8 starts at the crown, (0, 5.0). Each slice
        // adds two canvas triangles running from z -3.8 to 3.8, plus wooden end caps fanned from
        // (0, 3.75) at z ±3.55.
        for (int arc = 0; arc < 16; arc++)
        {
            float a0 = arc * MathF.PI / 16, a1 = (arc + 1) * MathF.PI / 16;
            var inner0 = new Vector3(Mathf.Cos(a0) * 2, 3.75f + Mathf.Sin(a0) * 1.25f, 0);
            var inner1 = new Vector3(Mathf.Cos(a1) * 2, 3.75f + Mathf.Sin(a1) * 1.25f, 0);
            Triangle(T(inner0 + Vector3.back * 3.8f), T(inner1 + Vector3.back * 3.8f), T(inner1 + Vector3.forward * 3.8f), "canvas");
            Triangle(T(inner0 + Vector3.back * 3.8f), T(inner1 + Vector3.forward * 3.8f), T(inner0 + Vector3.forward * 3.8f), "canvas");
            for (int end = -1; end <= 1; end += 2) Triangle(T(new Vector3(0, 3.75f, end * 3.55f)), T(inner0 + Vector3.forward * end * 3.55f), T(inner1 + Vector3.forward * end * 3.55f), "wood");
            // Ribs sit on even arcs only, so 8 ribs from angle 0 up to 14π/16. The far edge at π
            // gets none.
            if (arc % 2 == 0) Rod(T(inner0 + Vector3.back * 3.85f), T(inner0 + Vector3.forward * 3.85f), .055f, "wood");
        }
        Pumpkin(T(new Vector3(2.7f, 0, -3.3f)), .65f, index + 57);
        Skull(T(new Vector3(-1, 1.3f, -3.85f)), .55f, yaw);
    }

    /// <summary>
    /// Builds children through a child CircusGeometry on a new node placed at position with the
    /// given yaw. Flush runs before merging, so the child's collections are final. Lamps are copied
    /// index by index, which relies on the child's three lamp lists having equal length. The
    /// optional motion is added after the child's parts and moves the whole group node.
    /// </summary>
    Transform Group(string name, Vector3 position, float yaw, Action<CircusGeometry> build, CircusMotionKind? motion = null, int index = 0)
    {
        var group = Node(name); group.transform.localPosition = position; group.transform.localRotation = Quaternion.Euler(0, yaw, 0);
        var local = new CircusGeometry(group.transform, hdrp, this);
        build(local); local.Flush();
        MovingParts.AddRange(local.MovingParts);
        ClownRiders += local.ClownRiders;
        Skies.AddRange(local.Skies);
        for (int i = 0; i < local.Lamps.Count; i++) { Lamps.Add(local.Lamps[i]); LampLumens.Add(local.LampLumens[i]); LampPositions.Add(local.LampPositions[i]); }
        if (motion.HasValue) MovingParts.Add(new CircusMovingPart(group.transform, motion.Value, index));
        return group.transform;
    }

    /// <summary>
    /// Applies every moving part at the same time value, in the order the parts were collected.
    /// </summary>
    public void Animate(double seconds) { foreach (var part in MovingParts) part.Apply(seconds); }

    /// <summary>
    /// Flattens the frame's left axis onto the ground and returns the yaw that turns forward onto
    /// it. For an identity frame, left is (-1, 0, 0), so forward maps to -x.
    /// </summary>
    public static Quaternion LandingOrientation(Quaternion finalLandingFrame)
    {
        // Horizontal projection of the landing's left axis onto the ground.
        var left = finalLandingFrame * Vector3.left; left.y = 0;
        return Quaternion.FromToRotation(Vector3.forward, left.normalized);
    }

    /// <summary>
    /// Adds two jambs and a lintel, 4.5 apart for a main door and 2.7 otherwise, set 0.22 forward.
    /// It then adds an empty node named NativeDoorSocket_ plus the name, carrying the door's
    /// position and rotation.
    /// </summary>
    void DoorSocket(string name, Vector3 position, float yaw, bool main = false)
    {
        var rot = Quaternion.Euler(0, yaw, 0);
        float width = main ? 4.5f : 2.7f;
        for (int side = -1; side <= 1; side += 2) Box(name + "_Jamb", position + rot * new Vector3(side * width * .5f, 1.8f, .22f), new Vector3(.2f, 3.6f, .4f), "wood", false, yaw);
        // The lintel is 0.2 wider than the opening, so it covers the jambs' outer faces. For width
        // 2.7, the jambs reach ±1.45 and the lintel is 2.9 wide.
        Box(name + "_Top", position + rot * new Vector3(0, 3.6f, .22f), new Vector3(width + .2f, .18f, .4f), "wood", false, yaw);
        var socket = Node("NativeDoorSocket_" + name); socket.transform.localPosition = position; socket.transform.localRotation = rot;
    }

    void DoorCabin(Vector3 door, float yaw)
    {
        var rot = Quaternion.Euler(0, yaw, 0);
        // Offsets are in the door's frame, and the cabin extends in +z behind the door. The two
        // front pieces at x ±1.9, each 1 wide, leave an opening from -1.4 to 1.4.
        Func<Vector3, Vector3> T = v => door + rot * v;
        Box("ExitCabinFoundation", T(new Vector3(0, -.18f, 1.65f)), new Vector3(5.3f, .56f, 4.7f), "rock", true, yaw);
        Box("ExitCabinThreshold", T(new Vector3(0, .055f, -.35f)), new Vector3(3, .11f, 1.25f), "wood", true, yaw);
        Box("ExitCabinBack", T(new Vector3(0, 2.2f, 3.8f)), new Vector3(4.9f, 4.4f, .3f), "wood", true, yaw);
        for (int side = -1; side <= 1; side += 2)
        {
            Box("ExitCabinSide", T(new Vector3(side * 2.35f, 2.2f, 2)), new Vector3(.3f, 4.4f, 4), "red", true, yaw);
            Box("ExitCabinFront", T(new Vector3(side * 1.9f, 2.2f, .15f)), new Vector3(1, 4.4f, .3f), "wood", true, yaw);
        }
        // The lintel is centred at 3.98 and is 0.84 tall, so its top is at 4.4, level with the
        // walls.
        Box("ExitCabinFrontLintel", T(new Vector3(0, 3.98f, .15f)), new Vector3(3, .84f, .32f), "wood", true, yaw);
        // Thick sloped roof closes the proportions without stopping above the front lintel.
        for (int side = -1; side <= 1; side += 2)
        {
            // The two roof halves tilt ±13° about the cabin's rotated z axis, meeting over the
            // centre.
            var slopePosition = T(new Vector3(side * 1.4f, 4.8f, 1.95f));
            Shape(SurfaceBox(new Vector3(3.15f, .22f, 5.1f), "rust"), slopePosition, Vector3.one, "rust",
                rot * Quaternion.Euler(0, 0, side * -13));
            Box("ExitCabinCornerTrim", T(new Vector3(side * 2.52f, 2.2f, .1f)), new Vector3(.2f, 4.5f, .32f), "wood", false, yaw);
            // Seven thin dark strips from y 0.35 to 3.77 mark plank joints along each side wall.
            for (int joint = 0; joint < 7; joint++) Box("ExitCabinPlankJoint", T(new Vector3(side * 2.52f, .35f + joint * .57f, 2)), new Vector3(.025f, .035f, 4.05f), "black", false, yaw);
        }
        Box("ExitCabinGable", T(new Vector3(0, 4.55f, .1f)), new Vector3(5, .5f, .2f), "wood", false, yaw);
        // Gable triangles close the roof at both ends, peaking at 5.15.
        foreach (float end in new[] { -.62f, 4.5f })
            Triangle(T(new Vector3(-2.8f, 4.48f, end)), T(new Vector3(0, 5.15f, end)), T(new Vector3(2.8f, 4.48f, end)), "wood");
        DoorSocket("FerrisEmergency", door, yaw);
        LocalGlow(T(new Vector3(-1.9f, 3.5f, -.3f)), new Color(1, .56f, .21f), 180, 8, "ExitCabinLantern");
    }

    /// <summary>
    /// One box collider on layer 8 covers the whole floor, while the visual surface is split into
    /// tiles no larger than 21 units. For size.x = 50 that gives 3 columns, each 16.67 wide. Tiles
    /// sit on the collider's top face, at center.y + size.y / 2.
    /// </summary>
    void TiledFloor(string name, Vector3 center, Vector3 size, string material)
    {
        var floor = Node(name); floor.layer = 8; floor.transform.localPosition = center; floor.AddComponent<BoxCollider>().size = size;
        int columns = Mathf.CeilToInt(size.x / 21), rows = Mathf.CeilToInt(size.z / 21);
        float tileX = size.x / columns, tileZ = size.z / rows;
        float textureScale = material == "checker" ? .36f : .45f;
        for (int row = 0; row < rows; row++) for (int column = 0; column < columns; column++)
        {
            var origin = center + new Vector3(-size.x * .5f + (column + .5f) * tileX, size.y * .5f,
                -size.z * .5f + (row + .5f) * tileZ);
            // Planar UV is derived from the vertex's actual world coordinate,
            // so every neighbouring edge matches and no tile gets a perspective
            // stretch from relying on Unity's generated quad projection.
            var mesh = new Mesh { name = name + "_Tile", vertices = new[] {
                new Vector3(-tileX * .5f, 0, -tileZ * .5f), new Vector3(-tileX * .5f, 0, tileZ * .5f),
                new Vector3(tileX * .5f, 0, tileZ * .5f), new Vector3(tileX * .5f, 0, -tileZ * .5f)
            }, triangles = new[] { 0, 1, 2, 0, 2, 3 } };
            var uvs = new Vector2[4]; var local = mesh.vertices;
            // UVs come from tile origin plus vertex offset in the parent's space, scaled by 0.36
            // for checker and 0.45 otherwise. The texture therefore runs on across tile edges.
            for (int i = 0; i < 4; i++) uvs[i] = new Vector2((origin.x + local[i].x) * textureScale, (origin.z + local[i].z) * textureScale);
            mesh.uv = uvs; mesh.RecalculateNormals(); mesh.RecalculateTangents();
            Shape(mesh, origin, Vector3.one, material, Quaternion.identity);
        }
    }

    void VisitorMap()
    {
        // Each approach segment has the board projected onto it, with the parameter clamped to the
        // segment. The closest projected point becomes cursor. With a single approach point,
        // cursor stays Approach[0].
        Vector3 board = MapBoard;
        // Find the point on the approach path closest to the board.
        Vector3 cursor = Approach[0]; float bestSquare = float.MaxValue;
        for (int i = 0; i < Approach.Length - 1; i++)
        {
            var delta = Approach[i + 1] - Approach[i];
            float amount = Mathf.Clamp01(Vector3.Dot(board - Approach[i], delta) / delta.sqrMagnitude);
            var projected = Approach[i] + delta * amount;
            float square = (projected - board).sqrMagnitude;
            if (square < bestSquare) { cursor = projected; bestSquare = square; }
        }
        var inward = (cursor - board).normalized; inward.y = 0;
        // yaw points the rotation's forward axis away from the path. For inward = (0, 0, 1), yaw =
        // atan2(0, -1) = 180°.
        float yaw = Mathf.Atan2(-inward.x, -inward.z) * Mathf.Rad2Deg;
        var rotation = Quaternion.Euler(0, yaw, 0);
        // A path of width 3 runs from the nearest approach point to 2.5 in front of the board.
        Path(cursor, board + inward * 2.5f, 3);
        for (int post = -1; post <= 1; post += 2) Box("VisitorMapPost", board + rotation * new Vector3(post * 4.3f, 3.1f, .2f), new Vector3(.28f, 6.2f, .28f), "wood", true, yaw);
        Box("VisitorMapBacking", board + Vector3.up * 3.5f, new Vector3(8.8f, 5.1f, .4f), "wood", true, yaw);
        // The printed map is optional. Without the file, no parkmap material is made, no panels
        // are added and PrintedPanels is left unchanged.
        string texturePath = System.IO.Path.Combine(TextureDirectory ?? "", "circus-night-overview-v040.png");
        if (File.Exists(texturePath))
        {
            // The 2×2 texture is only a starting size; LoadImage resizes it to the image. Mipmaps
            // are requested so trilinear filtering has levels to blend.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            ImageConversion.LoadImage(texture, File.ReadAllBytes(texturePath));
            texture.name = "CircusOverviewV040";
            texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Trilinear;
            var material = new Material(Shader.Find(hdrp ? "HDRP/Unlit" : "Unlit/Texture")) { name = "Circus_parkmap" };
            palette.Add("parkmap", material); Materials.Add(material);
            // Texture and colour are set under both the HDRP and the built-in property names, so
            // either shader picks them up.
            material.SetTexture("_UnlitColorMap", texture); material.SetTexture("_MainTex", texture);
            material.SetColor("_UnlitColor", Color.white); material.SetColor("_Color", Color.white);
            material.EnableKeyword("_UNLIT_COLOR_MAP");
            // The quad is 8 by 4.5, a 16:9 panel that fits on the 8.8 by 5.1 backing.
            var mesh = new Mesh { name = "PrintedParkMap",
                vertices = new[] { new Vector3(-4, -2.25f, 0), new Vector3(-4, 2.25f, 0), new Vector3(4, 2.25f, 0), new Vector3(4, -2.25f, 0) },
                triangles = new[] { 0, 1, 2, 0, 2, 3 }, uv = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right } };
            mesh.RecalculateNormals(); mesh.RecalculateTangents();
            // One panel goes on each face of the 0.4-thick backing, 0.215 out so it sits just past
            // the 0.2 half-thickness. The second is turned 180° to face the other way.
            Shape(mesh, board + Vector3.up * 3.5f + inward * .215f, Vector3.one, "parkmap", rotation);
            Shape(mesh, board + Vector3.up * 3.5f - inward * .215f, Vector3.one, "parkmap", rotation * Quaternion.Euler(0, 180, 0));
            PrintedPanels = 2;
        }
        LocalGlow(board + inward * 2 + Vector3.up * 5.2f, new Color(1, .70f, .40f), 380, 10, "VisitorMapLight");
    }

    /// <summary>
    /// Returns a uniform value from min up to, but not including, max, drawn from rng.
    /// </summary>
    float Random(float min, float max) => min + (float)rng.NextDouble() * (max - min);

    void Boulder(Vector3 ground, Vector3 size, int index)
    {
        Boulders++;
        // Rotating each boulder by 137.508° times its index keeps successive boulders from lining
        // up. index % 8 picks one of eight cached meshes.
        Shape(BoulderMesh(index % 8), ground, size, "boulder", Quaternion.Euler(0, index * 137.508f, 0));
    }

    static Mesh BoulderMesh(int variant)
    {
        // Meshes are cached per variant, so each variant is built once and then shared by every
        // boulder that uses it.
        if (boulderMeshes[variant] != null) return boulderMeshes[variant];
        const int sides = 10, rings = 4;
        var vertices = new Vector3[sides * rings];
        float[] horizontal = { .72f, 1.0f, .84f, .38f }, heights = { -.04f, .18f, .66f, .91f };
        for (int ring = 0; ring < rings; ring++) for (int i = 0; i < sides; i++)
        {
            float angle = i * MathF.PI * 2 / sides + variant * .31f;
            // There are four rings of 10 points, with profile radii 0.72, 1, 0.84 and 0.38 at
            // rising heights. Noise jitters each radius between 0.92 and 1.08 of the profile, and
            // every ring above the base gets a small height jitter.
            float radius = .5f * horizontal[ring] * (.92f + .16f * Noise(i + variant * 17, ring + variant * 3));
            float y = heights[ring] + (ring == 0 ? 0 : .045f * (Noise(i + 41, ring + variant * 7) - .5f));
            vertices[ring * sides + i] = new Vector3(Mathf.Cos(angle) * radius + ring * .014f, y, Mathf.Sin(angle) * radius);
        }
        var points = new List<Vector3>(); var uvs = new List<Vector2>(); var triangles = new List<int>();
        Action<Vector3, Vector3, Vector3> add = (a, b, c) => {
            var n = Vector3.Cross(b - a, c - a);
            // If a face's normal points toward (0, 0.4, 0), its winding is flipped, so every face
            // points outward from the rock's interior.
            if (Vector3.Dot(n, (a + b + c) / 3 - new Vector3(0, .4f, 0)) < 0) { (b, c) = (c, b); n = -n; }
            int o = points.Count;
            // Planar UVs use the two axes across the face's dominant normal direction. Every
            // triangle has its own three vertices, so the rock shades as flat facets.
            foreach (var v in new[] { a, b, c }) { points.Add(v); uvs.Add(Mathf.Abs(n.y) > Mathf.Max(Mathf.Abs(n.x), Mathf.Abs(n.z)) ? new Vector2(v.x, v.z) : Mathf.Abs(n.x) > Mathf.Abs(n.z) ? new Vector2(v.z, v.y) : new Vector2(v.x, v.y)); }
            triangles.AddRange(new[] { o, o + 1, o + 2 });
        };
        for (int i = 0; i < sides; i++)
        {
            int next = (i + 1) % sides;
            // Each side gets a bottom fan triangle to (0, -0.07, 0) and six wall triangles. A top
            // triangle to (0.06, 0.99, 0) uses index 30 + i, the start of ring 3. That gives 80
            // triangles and 240 vertices per variant.
            add(new Vector3(0, -.07f, 0), vertices[next], vertices[i]);
            for (int ring = 0; ring < rings - 1; ring++)
            {
                int a = ring * sides + i, b = ring * sides + next, c = (ring + 1) * sides + i, d = (ring + 1) * sides + next;
                add(vertices[a], vertices[b], vertices[c]); add(vertices[b], vertices[d], vertices[c]);
            }
            add(vertices[30 + i], vertices[30 + next], new Vector3(.06f, .99f, 0));
        }
        var mesh = new Mesh { name = "CircusBoulder_" + variant, vertices = points.ToArray(), triangles = triangles.ToArray(), uv = uvs.ToArray() };
        mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
        return boulderMeshes[variant] = mesh;
    }

    static Mesh FoliageSphere()
    {
        // Deliberately a UV sphere: every point has a finite normal/tangent and
        // the silhouette is broken up by the many overlapping ellipsoids. An
        // icosphere's shared vertices otherwise shade as flat polyhedral facets.
        const int stacks = 10, slices = 16;
        // The grid is 11 × 17 = 187 vertices. The seam column is duplicated, so u runs cleanly
        // from 0 to 1. There are 320 triangles, and the radius is 0.5, with y rising from -0.5 at
        // v = 0 to 0.5.
        var vertices = new Vector3[(stacks + 1) * (slices + 1)];
        var uvs = new Vector2[vertices.Length];
        var triangles = new List<int>();
        for (int y = 0; y <= stacks; y++)
            for (int x = 0; x <= slices; x++)
            {
                float u = x / (float)slices, v = y / (float)stacks;
                float theta = u * MathF.PI * 2, phi = v * MathF.PI;
                int id = y * (slices + 1) + x;
                vertices[id] = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), -Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta)) * .5f;
                uvs[id] = new Vector2(u, v);
                if (x < slices && y < stacks)
                {
                    int next = id + slices + 1;
                    triangles.AddRange(new[] { id, next, id + 1, id + 1, next, next + 1 });
                }
            }
        var mesh = new Mesh { name = "CircusOrganicSphere", vertices = vertices, triangles = triangles.ToArray(), uv = uvs };
        mesh.RecalculateNormals(); mesh.RecalculateTangents();
        return mesh;
    }

    public static float DistanceToApproach(Vector3 p)
    {
        // Returns the horizontal distance from p to the approach polyline, ignoring every height.
        // With fewer than two points the loop never runs, and float.MaxValue is returned.
        float best = float.MaxValue;
        for (int i = 0; i < Approach.Length - 1; i++)
        {
            var a = Approach[i]; var b = Approach[i + 1]; a.y = 0; b.y = 0;
            var pp = p; pp.y = 0; var ab = b - a;
            float u = Mathf.Clamp01(Vector3.Dot(pp - a, ab) / ab.sqrMagnitude);
            best = Mathf.Min(best, (pp - a - ab * u).magnitude);
        }
        return best;
    }

    void Ellipsoid(Vector3 p, Vector3 size, string mat, Quaternion rotation) => Shape(sphereMesh, p, size, mat, rotation);

    void Triangle(Vector3 a, Vector3 b, Vector3 c, string mat)
    {
        // Each triangle is its own mesh whose vertices are already in the parent's space, so it is
        // placed at the origin with no rotation.
        var mesh = new Mesh { name = "CircusDetail", vertices = new[] { a, b, c }, triangles = new[] { 0, 1, 2 }, uv = new[] { Vector2.zero, Vector2.right, Vector2.up } };
        // Roof/tent planes must remain visible from both sides without mirrored
        // normals that darken an otherwise geometrically plausible roll.
        MakeDoubleSided(mesh);
        Shape(mesh, Vector3.zero, Vector3.one, mat, Quaternion.identity);
    }

    /// <summary>Duplicates thin planes with reversed winding and mirrored
    /// normals so caravan roofs/tents remain visible and are not shaded by an
    /// accidental inward normal.</summary>
    static void MakeDoubleSided(Mesh mesh)
    {
        // The second half repeats the vertices and UVs. Back triangles point at the copies, with
        // their last two indices swapped to reverse the winding. For n = 3, triangle (0, 1, 2)
        // gains the back face (3, 5, 4). Because the copies are separate vertices,
        // RecalculateNormals gives them opposite normals.
        var vertices = mesh.vertices; var uvs = mesh.uv; var triangles = mesh.triangles;
        int n = vertices.Length;
        var v = new Vector3[n * 2]; var u = new Vector2[n * 2]; var t = new int[triangles.Length * 2];
        Array.Copy(vertices, v, n); Array.Copy(vertices, 0, v, n, n);
        Array.Copy(uvs, u, n); Array.Copy(uvs, 0, u, n, n); Array.Copy(triangles, t, triangles.Length);
        for (int i = 0; i < triangles.Length; i += 3)
        {
            t[triangles.Length + i] = triangles[i] + n; t[triangles.Length + i + 1] = triangles[i + 2] + n; t[triangles.Length + i + 2] = triangles[i + 1] + n;
        }
        mesh.vertices = v; mesh.uv = u; mesh.triangles = t; mesh.RecalculateNormals(); mesh.RecalculateTangents();
    }

    /// <summary>
    /// Makes a pennant whose top edge is width wide at p. Its tip hangs height below p, offset 0.15
    /// of the width to the right.
    /// </summary>
    void TornPennant(Vector3 p, float width, float height, string mat) => Triangle(p + Vector3.left * width * .5f, p + Vector3.right * width * .5f, p + new Vector3(width * .15f, -height, 0), mat);

    void LocalGlow(Vector3 position, Color color, float lumens, float range, string name)
    {
        var node = Node(name); node.transform.localPosition = position;
        var light = node.AddComponent<Light>(); light.type = LightType.Point; light.color = color; light.range = range;
        // Under HDRP, intensity takes the lumen figure directly; otherwise the figure is divided
        // by 500, so 380 becomes 0.76.
        light.intensity = hdrp ? lumens : lumens / 500f; light.shadows = LightShadows.None;
        // The three lists always grow together, keeping their indexes aligned; Group depends on
        // this. The stored position is the world position at creation time.
        Lamps.Add(light); LampLumens.Add(lumens); LampPositions.Add(node.transform.position);
    }
}
