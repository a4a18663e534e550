/*
 * Builds procedural circus props and characters from primitive helpers: bandaged mummies and
 * clowns that walk fixed patrols, a seated clown with a waving hand, zig-zag parkour stepping
 * stones with mirrored decoys, and downhill slides between stacked maze floors. Patrol routes come
 * either from the Approach path, offset sideways, or from seeded random walks through a floor's
 * open cell doors. Each character first offers CharacterFactory the chance to supply its own
 * model, and the primitive figure is built only when that hook is unset or returns false. Moving
 * pieces go into MovingParts with a motion kind, an index and the patrol they follow. Each slide
 * goes into Slides with its polyline and summed length.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CircusLabyrinth;

/// <summary>Procedural square decorations, circular rods, and a ruled parkour surface.</summary>
public sealed partial class CircusGeometry
{
    /// <summary>
    /// Optional hook that takes a parent transform, a character kind ("mummy", "clown",
    /// "clown_walker" or "clown_walker_inside"), an index and a patrol, which is null for the
    /// seated clown. Returning true makes the caller skip its primitive figure; null or false falls
    /// through to it.
    /// </summary>
    public static Func<Transform, string, int, CircusPatrol, bool>? CharacterFactory;
    /// <summary>
    /// SeatedClown increments this once per call, before the factory is consulted, so riders built
    /// by the factory are counted too.
    /// </summary>
    public int ClownRiders;
    public const float ParkourRadius = 0.55f;
    public const float CellSize = 7f;
    public const float HedgeHeight = 4.8f;
    public const float HedgeThickness = 1.05f;
    // The spike volume in hazard space: out to the pit lining in x, from the pit bottom box up to
    // the spike tips (spikes stand at -5 and reach 1.7 up).
    public const float SpikeHitHalfX = 3.45f;
    /// <summary>
    /// Evaluates to -3.3, so the hit volume is 1.9 tall, from -5.2 up to -3.3.
    /// </summary>
    public const float SpikeHitTopOffset = -5f + 1.7f;
    public const float SpikeHitBottomOffset = -5.2f;
    public readonly Transform Root;
    static Mesh? cubeMesh;
    static Mesh? sphereMesh;
    static Mesh? cylinderMesh;
    readonly bool hdrp;

    public int MountainSegments, HorrorScenes, Pines, Caravans, MarketStalls, GrassClumps, Booths, Pumpkins, Corpses, EyePairs, HedgeSections, Boulders;
    static Mesh? blade;
    static Mesh? leafSpray;
    public static string TextureDirectory = string.Empty;
    public int OpaqueCeilings, PrintedPanels;


    void WanderingMummies()
    {
        // Six mummies, each with a six-point route taken from consecutive Approach samples. Route
        // m starts at sample 8 + 6m (8, 14, ..., 38), so the windows abut without overlapping.
        for (int m = 0; m < 6; m++)
        {
            int first = 8 + m * 6;
            Vector3[] pts = new Vector3[6];
            for (int i = 0; i < pts.Length; i++)
            {
                // Clamped to Length - 2 so that s + 1 stays in range. On a short Approach the tail
                // points collapse onto the last segment's start and repeat the same position.
                // Approach needs at least two points.
                int s = Math.Min(Approach.Length - 2, first + i);
                Vector3 forward = (Approach[s + 1] - Approach[s]).normalized;
                // Crossing the segment direction with up gives a horizontal perpendicular. Even
                // mummies step 1.65 to one side of the path and odd ones to the other.
                pts[i] = Approach[s] + Vector3.Cross(forward, Vector3.up) * (m % 2 == 0 ? 1.65f : -1.65f);
                // Flattened to ground height whatever the height of the Approach sample.
                pts[i].y = 0.04f;
            }
            CircusPatrol patrol = new(pts);
            MummyRoutes.Add(patrol);
            // Copy of the loop variable. A for-loop variable is shared by every closure created in
            // the loop, so capturing m directly could let the lambda see a later value.
            int index = m;
            Transform spectator = Group("HarmlessWanderingMummy_" + index, pts[0], 0f, g => g.Mummy(index, patrol));
            MovingParts.Add(new CircusMovingPart(spectator, CircusMotionKind.Mummy, index) { Patrol = patrol });
        }
    }

    void Mummy(int index, CircusPatrol patrol)
    {
        // When the factory supplies a model, nothing primitive is built, and the MummyLeg and
        // MummyArm moving parts below are not registered either.
        if (CharacterFactory?.Invoke(Root, "mummy", index, patrol) == true) return;
        Ellipsoid(new Vector3(0f, 1.45f, 0f), new Vector3(0.70f, 1.05f, 0.42f), "rags",
            Quaternion.Euler(9f, 0f, 0f));
        // Torso wrap from the hips to the chest, made of ten bandage bands.
        WrapLimb(new Vector3(0f, 1.12f, 0f), new Vector3(0f, 1.90f, 0.04f), 0.31f, 10);
        Group("MummyWrappedHead", new Vector3(0.04f, 2.16f, -0.08f), 0f, g =>
        {
            g.Ellipsoid(Vector3.zero, new Vector3(0.48f, 0.65f, 0.46f), "black",
                Quaternion.Euler(0f, 0f, -9f));
            g.WrapLimb(Vector3.down * 0.23f, Vector3.up * 0.26f, 0.265f, 9);
            for (int side = -1; side <= 1; side += 2)
                g.Ellipsoid(new Vector3(side * 0.105f, 0.05f, -0.252f), new Vector3(0.14f, 0.11f, 0.025f),
                    "black", Quaternion.identity);
            g.TornPennant(new Vector3(0.19f, -0.12f, -0.15f), 0.13f, 0.60f, "bandage");
        });
        for (int side = -1; side <= 1; side += 2)
        {
            Transform leg = Group("MummyLeg", new Vector3(side * 0.18f, 1.12f, 0f), 0f, g =>
            {
                g.WrapLimb(Vector3.zero, new Vector3(0f, -0.48f, 0.09f), 0.15f, 6);
                g.WrapLimb(new Vector3(0f, -0.48f, 0.09f), new Vector3(0.015f, -1.02f, 0f), 0.11f, 7);
                // Curved, non-triangular toe wraps reading as bare feet.
                g.Ellipsoid(new Vector3(0f, -1.02f, -0.14f), new Vector3(0.22f, 0.16f, 0.46f), "rags", Quaternion.identity);
            });
            // Leg indices pair up per mummy: left is index*2 and right is index*2+1, so mummy 3
            // gives 6 and 7. The arms use the same numbers under their own kind.
            MovingParts.Add(new CircusMovingPart(leg, CircusMotionKind.MummyLeg, index * 2 + (side > 0 ? 1 : 0)) { Patrol = patrol });
            Transform arm = Group("MummyArm", new Vector3(side * 0.34f, 1.84f, 0.02f), 0f, g =>
            {
                g.WrapLimb(Vector3.zero, new Vector3(side * 0.18f, -0.43f, -0.10f), 0.105f, 6);
                g.WrapLimb(new Vector3(side * 0.18f, -0.43f, -0.10f), new Vector3(side * 0.12f, -0.72f, -0.28f), 0.085f, 5);
                // Exposed fingers.
                for (int i = 0; i < 4; i++)
                    g.Rod(new Vector3(side * 0.12f + i * 0.035f, -0.72f, -0.28f),
                        new Vector3(side * 0.14f + i * 0.035f, -0.92f, -0.35f), 0.024f, "bone");
                g.TornPennant(new Vector3(side * 0.15f, -0.40f, -0.10f), 0.13f, 0.65f, "rags");
            });
            MovingParts.Add(new CircusMovingPart(arm, CircusMotionKind.MummyArm, index * 2 + (side > 0 ? 1 : 0)) { Patrol = patrol });
        }
        // Front: loose torn fabric.
        for (int i = 0; i < 5; i++)
            TornPennant(new Vector3(-0.30f + i * 0.14f, 1.30f, -0.23f), 0.20f, 0.55f + i % 2 * 0.18f,
                i % 2 == 0 ? "bandage" : "rags");
    }

    /// <summary>
    /// Each band is a separate ring of 14 quads at the given radius. It is built around local Y,
    /// then turned onto the limb axis and moved to its slot, so its radius does not depend on the
    /// dowel's.
    /// </summary>
    void WrapLimb(Vector3 a, Vector3 b, float radius, int bands)
    {
        // A stiff dowel along the limb, wrapped in bent bandage strips.
        Rod(a, b, radius * 1.8f, "rags");
        Quaternion rotation = Quaternion.FromToRotation(Vector3.up, (b - a).normalized);
        for (int i = 0; i < bands; i++)
        {
            Vector3 center = Vector3.Lerp(a, b, (i + .5f) / bands);
            // Bands are 20% taller than their slot, so neighbours overlap. For example, the torso
            // wrap (length about 0.78, 10 bands) gives bands about 0.094 tall, spaced 0.078 apart.
            float width = Vector3.Distance(a, b) / bands * 1.2f;
            List<Vector3> v = [];
            List<Vector2> uv = [];
            List<int> t = [];
            for (int j = 0; j < 14; j++)
            {
                float a0 = j * 6.2831853f / 14f, a1 = (j + 1) * 6.2831853f / 14f;
                int k = v.Count;
                // Only the starting edge of each quad is raised or lowered by this bow, so the
                // quad seams don't line up and the ring looks ragged. Adding i shifts the wave
                // from band to band.
                float bow = .04f * Mathf.Sin(a0 + i);
                v.AddRange([
                    new(Mathf.Cos(a0) * radius, -width * .5f + bow, Mathf.Sin(a0) * radius),
                    new(Mathf.Cos(a0) * radius,  width * .5f + bow, Mathf.Sin(a0) * radius),
                    new(Mathf.Cos(a1) * radius,  width * .5f, Mathf.Sin(a1) * radius),
                    new(Mathf.Cos(a1) * radius, -width * .5f, Mathf.Sin(a1) * radius),
                ]);
                uv.AddRange([new(j / 14f, 0), new(j / 14f, 1), new((j + 1) / 14f, 1), new((j + 1) / 14f, 0)]);
                // Vertices aren't shared between quads, so RecalculateNormals gives each quad its
                // own flat normals.
                t.AddRange([k, k + 1, k + 2, k, k + 2, k + 3]);
            }
            Mesh band = new() { name = "FrayedMummyBandage", vertices = v.ToArray(), uv = uv.ToArray(), triangles = t.ToArray() };
            band.RecalculateNormals();
            band.RecalculateTangents();
            // Every fourth band (0, 4, 8, ...) uses rags instead of bandage.
            Shape(band, center, Vector3.one, i % 4 == 0 ? "rags" : "bandage", rotation);
        }
    }

    /// <summary>
    /// Builds a clown sitting at (-0.1, 0.55, 0), turned -90 degrees. Even indices get a purple
    /// body and odd ones red.
    /// </summary>
    void SeatedClown(int index)
    {
        ClownRiders++;
        Group("SeatedHorrorClown_" + index, new Vector3(-0.1f, 0.55f, 0f), -90f, c =>
        {
            // The factory gets the group's root and no patrol, since a seated clown doesn't walk.
            if (CharacterFactory?.Invoke(c.Root, "clown", index, null) == true) return;
            // Seated, bent limbs and a face oriented toward -Z.
            c.Ellipsoid(new Vector3(0, .55f, 0), new(.62f, 1.05f, .43f), index % 2 == 0 ? "purple" : "red",
                Quaternion.Euler(8, 0, 0));
            for (int i = 0; i < 3; i++) c.Ball(new(0, .38f + i * .21f, -.24f), Vector3.one * .115f, "bone");
            for (int side = -1; side <= 1; side += 2)
            {
                c.Rod(new(side * .17f, .10f, 0), new(side * .49f, -.17f, -.10f), .27f, "purple");
                c.Rod(new(side * .49f, -.17f, -.10f), new(side * .47f, -.66f, -.08f), .20f, "red");
                c.Ellipsoid(new(side * .47f, -.65f, -.26f), new(.26f, .23f, .60f), "black", Quaternion.identity);
                c.Ellipsoid(new(side * .34f, .83f, 0), Vector3.one * .32f, "red", Quaternion.identity);
            }
            for (int i = 0; i < 12; i++)
            {
                // Twelve collar ruffles, 30 degrees apart, on an ellipse 0.35 wide in x and 0.24
                // deep in z.
                float a = i * Mathf.PI / 6;
                c.Ellipsoid(new(Mathf.Cos(a) * .35f, 1.03f, Mathf.Sin(a) * .24f),
                    new(.20f, .09f, .22f), "bone", Quaternion.identity);
            }
            c.Ellipsoid(new(0, 1.42f, 0), new(.59f, .76f, .55f), "bone", Quaternion.Euler(0, 0, 7));
            for (int side = -1; side <= 1; side += 2)
            {
                c.Ellipsoid(new(side * .14f, 1.51f, -.247f), new(.21f, .22f, .065f), "black", Quaternion.Euler(0, 0, side * 18));
                c.Ball(new(side * .14f, 1.51f, -.285f), Vector3.one * .055f, "white");
                c.Triangle(new(side * .22f, 1.68f, -.22f), new(side * .06f, 1.67f, -.25f), new(side * .16f, 1.88f, -.12f), "red");
                c.Triangle(new(side * .20f, 1.38f, -.24f), new(side * .08f, 1.38f, -.26f), new(side * .14f, 1.12f, -.15f), "red");
                for (int i = 0; i < 6; i++)
                    c.Ball(new(side * (.28f + .05f * (i % 2)), 1.25f + i * .09f, .045f), Vector3.one * .21f, "red");
            }
            c.Ellipsoid(new(0, 1.42f, -.33f), Vector3.one * .22f, "red", Quaternion.identity);
            c.Ellipsoid(new(0, 1.22f, -.255f), new(.44f, .19f, .06f), "black", Quaternion.identity);
            // Seven teeth 0.055 apart. Every other tooth drops 0.025, and the yaw rises in
            // 5-degree steps from 0 to 30.
            for (int i = 0; i < 7; i++)
                c.Box("ClownCrookedTooth", new(-.17f + i * .055f, 1.25f - (i % 2) * .025f, -.298f),
                    new(.039f, .09f, .025f), "bone", yaw: i * 5);
            // Puppeteer stick visibly passes through the lap.
            c.Rod(new(-.32f, .82f, 0), new(-.48f, .45f, -.20f), .18f, "red");
            c.Rod(new(-.48f, .45f, -.20f), new(-.31f, .25f, -.46f), .14f, "bone");
            c.Rod(new(.32f, .82f, 0), new(.52f, .96f, -.05f), .18f, "purple");
            // The trailing kind and index register this group as a ClownWave moving part. Its
            // origin sits at the end of the forearm rod, so turning the group turns the hand about
            // that point.
            c.Group("ClownWavingHand_" + index, new(.52f, .96f, -.05f), 0, hand =>
            {
                hand.Rod(Vector3.zero, new(.08f, .39f, 0f), .14f, "red");
                hand.Ellipsoid(new(.08f, .48f, 0f), new(.22f, .26f, .10f), "bone", Quaternion.identity);
                for (int i = 0; i < 4; i++)
                    hand.Rod(new(.005f + i * .055f, .56f, 0f), new(-.035f + i * .08f, .79f - i % 2 * .045f, 0f),
                        .035f, "bone");
                hand.Rod(new(0f, .45f, 0f), new(-.13f, .56f, 0f), .04f, "bone");
            }, CircusMotionKind.ClownWave, index);
        });
    }

    public static Vector3[] ParkourSteps(MazeHazardPlan plan)
    {
        // Nine stones when the hazard plan has a third cell (ThirdCell >= 0), otherwise six.
        int n = plan.ThirdCell >= 0 ? 9 : 6;
        Vector3[] p = new Vector3[n];
        // Keeps the stones 2.75 inside each end of the hazard length.
        float half = plan.Length * .5f - 2.75f;
        for (int i = 0; i < n; i++)
            p[i] = new(i % 2 == 0 ? -1.3f : 1.3f, .02f + (i % 3) * .07f, -half + 2f * half * i / (n - 1));
        return p;
    }

    public static Vector3[] ParkourFalseSteps(MazeHazardPlan plan)
    {
        Vector3[] p = ParkourSteps(plan);
        List<Vector3> decoys = [];
        // Even-indexed steps are mirrored to the other side at the same height and z, giving 3
        // decoys for six steps or 5 for nine. Odd steps sit at different z values, so a decoy
        // never coincides with a real step.
        for (int i = 0; i < p.Length; i += 2) decoys.Add(new(-p[i].x, p[i].y, p[i].z));
        return decoys.ToArray();
    }


    void BuildSlides(MazeStack stack)
    {
        // Every floor gets a top landing, guard walls and two lamps. Floors below the top also get
        // the viaduct and the exit landing where the slide from the floor above arrives.
        for (int l = 0; l < stack.Count; l++)
        {
            float y = l * MazeStack.FloorSpacing;
            TiledFloor("SlideTopLanding", new(35f, y - .2f, -.75f), new(21f, .4f, 5.5f), "wood");
            // Keep the ladder/control landing walled so falling to the base floor cannot enter
            // the side door of the high slide lane; its only safe interaction path is intact.
            Box("SlideLandingEastGuard", new(42f, y + .8f, -2f), new(.2f, 1.6f, 4f), "wood", true);
            Box("SlideLandingFrontGuard", new(33.1f, y + .8f, 0f), new(5.2f, 1.6f, .2f), "wood", true);
            Box("SlideLandingFrontGuard", new(41f, y + .8f, 0f), new(2f, 1.6f, .2f), "wood", true);
            if (l == 0) // bottom landing must not open into the slide lane from below either
                Box("NoSlideBelowBaseFloor", new(38f, y + .8f, 0f), new(4.6f, 1.6f, .2f), "wood", true);
            ConnectorLamp(new Vector3(26f, y, -2.8f), 8200 + l);
            ConnectorLamp(new Vector3(40f, y, -2.8f), 8800 + l);
            // The top floor is excluded because slides run from floor l down to l - 1, so none
            // lands on it.
            if (l < stack.Count - 1)
            {
                // A broad ruled viaduct.
                Walkway(new(28, y, -1), new(28, y, 29), 3.8f, 2f);
                TiledFloor("SlideExitLanding", new(34, y - .2f, 28), new(16, .4f, 7), "wood");
                Box("SlideExitEastGuard", new(42, y + .8f, 29), new(.2f, 1.6f, 5), "wood", true);
                ConnectorLamp(new(40, y, 30), 8300 + l);
                for (int i = 0; i < 3; i++) ConnectorLamp(new(26.55f, y, 7 + i * 8), 8900 + l * 10 + i);
            }
        }
        // One slide for each pair of adjacent floors, starting from floor 1, so a single-floor
        // stack gets none.
        for (int l = 1; l < stack.Count; l++)
        {
            List<Vector3> pts = new() { new(38, l * MazeStack.FloorSpacing, -1.5f) };
            for (int i = 0; i <= 32; i++)
            {
                // Each slide is a 35-point polyline: a start point at z = -1.5, 33 samples for t
                // from 0 to 1, and an end point at z = 29. Height follows the smoothstep t²(3 -
                // 2t), which is flat at both ends, going from floor l to l - 1. Meanwhile z runs
                // from 0 to 27 and x bows out by up to 1.7. For example, t = 0.5 gives x = 39.7,
                // height (l - 0.5) times the spacing, and z = 13.5.
                float t = i / 32f;
                // A genuine downward descent with curvature in both heading and slope.
                pts.Add(new(38 + Mathf.Sin(t * Mathf.PI) * 1.7f,
                    (l - t * t * (3 - 2 * t)) * MazeStack.FloorSpacing, 27 * t));
            }
            pts.Add(new(38, (l - 1) * MazeStack.FloorSpacing, 29));
            CircusSlideGeometry slide = new()
            {
                UpperFloor = l,
                Points = pts.ToArray()
            };
            // Length is the summed distance along the polyline.
            for (int i = 0; i < pts.Count - 1; i++) slide.Length += (pts[i + 1] - pts[i]).magnitude;
            Slides.Add(slide);
            ChuteMesh(slide);
            for (int i = 1; i <= 3; i++)
            {
                // Mount each lamp from an anchored bracket on the side wall.
                Vector3 surface = slide.Sample(i * .25f);
                surface.x = 43f;
                Box("SlideLampWallBracket", surface + new Vector3(1.2f, -.18f, 0), new Vector3(2.5f, .3f, 1.15f), "wood");
                Rod(surface + new Vector3(.6f, -.3f, 0), surface + new Vector3(2.3f, -1.6f, 0), .12f, "metal");
                ConnectorLamp(surface, 9200 + l * 10 + i);
            }
        }
    }

    /// <summary>
    /// Sweeps a fixed five-point cross-section along the slide's points to make one mesh, used for
    /// both rendering and collision. It also adds gold rails along the top edges and a cream arrow
    /// at the start.
    /// </summary>
    void ChuteMesh(CircusSlideGeometry slide)
    {
        List<Vector3> vertices = [];
        List<Vector2> uv = [];
        List<int> triangles = [];
        // Cross-section: side rail, sunken chute, side rail.
        Vector2[] section =
        [
            new(-1.6f, .8f), new(-1.35f, .08f), Vector2.zero, new(1.35f, .08f), new(1.6f, .8f)
        ];
        for (int i = 0; i < slide.Points.Length; i++)
        {
            Vector3 p = slide.Points[i];
            for (int j = 0; j < section.Length; j++)
            {
                // Section offsets are applied in world x and y without turning to follow the path,
                // so the chute's width always lies along x, even where the path sways.
                vertices.Add(p + new Vector3(section[j].x, section[j].y, 0));
                // u steps 0.25 across the section and v advances 0.3 per ring, so the texture
                // tiles along the run.
                uv.Add(new(j * .25f, i * .3f));
            }
            if (i > 0)
            {
                for (int j = 0; j < 4; j++)
                {
                    // Each ring has five vertices. Quad j joins vertices j and j+1 of ring i-1 to
                    // the same pair in ring i, giving four quads per ring step.
                    int k = (i - 1) * 5 + j;
                    triangles.AddRange([k, k + 5, k + 1, k + 1, k + 5, k + 6]);
                }
            }
            if (i > 0)
            {
                // Polished rails along both edges of the chute.
                for (int side = -1; side <= 1; side += 2)
                    Rod(slide.Points[i - 1] + new Vector3(side * 1.6f, .8f, 0),
                        p + new Vector3(side * 1.6f, .8f, 0), .1f, "gold");
            }
        }
        Mesh mesh = new() { name = "DownhillCircusSlide", vertices = vertices.ToArray(), uv = uv.ToArray(), triangles = triangles.ToArray() };
        MakeDoubleSided(mesh);
        Shape(mesh, Vector3.zero, Vector3.one, "metal", Quaternion.identity);
        GameObject collider = Node("DownhillSlideCollision");
        collider.layer = 8;
        // The collider shares the rendered mesh, so changing the section or the points changes the
        // slidable surface too.
        collider.AddComponent<MeshCollider>().sharedMesh = mesh; // one deliberately continuous downward surface
        Vector3 a = slide.Points[0];
        // A flat triangle just above the start point, with its apex toward +z, the direction the
        // chute descends.
        Triangle(a + new Vector3(-.55f, .015f, -.5f), a + new Vector3(.55f, .015f, -.5f),
            a + new Vector3(0, .015f, .5f), "cream");
    }

    void WanderingExteriorClowns()
    {
        // Six exterior clowns with eight-point routes starting at Approach sample 9 + 6c (9, 15,
        // ..., 39), so consecutive routes share two samples. The side offset is 0.65, with the
        // opposite sign convention to the mummies.
        for (int clown = 0; clown < 6; clown++)
        {
            int first = 9 + clown * 6;
            Vector3[] points = new Vector3[8];
            for (int i = 0; i < points.Length; i++)
            {
                int approachIndex = Math.Min(Approach.Length - 2, first + i);
                Vector3 offset = Vector3.Cross((Approach[approachIndex + 1] - Approach[approachIndex]).normalized, Vector3.up);
                points[i] = Approach[approachIndex] + offset * (clown % 2 == 0 ? -.65f : .65f);
                points[i].y = 0.04f;
            }
            // Floor -1 marks an exterior route, since AddWalkingClown treats Floor >= 0 as inside.
            AddWalkingClown(new CircusClownRoute { Floor = -1, Index = clown, Patrol = new CircusPatrol(points) });
        }
    }

    /// <summary>
    /// Finds up to 12 cells for an interior clown by taking random walks from random origins and
    /// keeping the longest. The same stack, floor and index always give the same route.
    /// </summary>
    public static int[] ClownRouteCells(MazeStack stack, int floor, int index)
    {
        MazeLayout layout = stack.Floors[floor];
        // Deterministic routing from the floor seed.
        System.Random random = new(layout.Seed ^ ((index + 1) * 138973));
        bool[] eligible = new bool[layout.Openings.Length];
        // Eligible cells exclude connector rooms, hazard cells, and the main, carousel and wheel
        // cells.
        for (int i = 0; i < eligible.Length; i++)
            eligible[i] = stack.ConnectorRoom(floor, i) == 0 && !stack.IsHazardCell(floor, i)
                && i != layout.MainCell && i != layout.CarouselCell && i != layout.WheelCell;
        List<int> best = [];
        // 96 tries in all. A try whose random origin is ineligible is spent without a walk, so a
        // floor with no eligible cells yields an empty route.
        for (int start = 0; start < 96; start++)
        {
            int origin = random.Next(eligible.Length);
            if (!eligible[origin]) continue;
            List<int> route = [origin];
            while (route.Count < 12)
            {
                int current = route[^1];
                List<int> open = [];
                for (int direction = 0; direction < 4; direction++)
                {
                    int next = layout.Neighbour(current, direction);
                    // A step needs the door bit for that direction set, a neighbour inside the
                    // grid, and an eligible cell not yet on the route, so a route never revisits a
                    // cell.
                    if ((layout.Openings[current] & (1 << direction)) != 0 && next >= 0
                        && eligible[next] && !route.Contains(next)) open.Add(next);
                }
                if (open.Count == 0) break;
                route.Add(open[random.Next(open.Count)]);
            }
            // Only a strictly longer route replaces the best, so the first longest one found wins.
            if (route.Count > best.Count) best = route;
            if (best.Count == 12) break;
        }
        return best.ToArray();
    }

    void WanderingInteriorClowns(MazeStack stack)
    {
        // Three clowns per floor with index = floor * 3 + clown, so no two interior clowns share
        // an index or a seed.
        for (int floor = 0; floor < stack.Count; floor++)
            for (int clown = 0; clown < 3; clown++)
            {
                int index = floor * 3 + clown;
                int[] cells = ClownRouteCells(stack, floor, index);
                // Routes of zero or one cell are skipped, as there is nowhere to walk.
                if (cells.Length < 2) continue;
                Vector3[] points = new Vector3[cells.Length];
                for (int i = 0; i < cells.Length; i++)
                    points[i] = StackCell(stack, floor, cells[i]) + Vector3.up * .025f;
                AddWalkingClown(new CircusClownRoute { Floor = floor, Index = index, Cells = cells, Patrol = new CircusPatrol(points) });
            }
    }

    /// <summary>
    /// Records the route, then builds the clown at the first patrol point, from the factory or from
    /// StandingClown. The whole figure is registered under the Mummy motion kind with the route's
    /// patrol, as the wandering mummies are.
    /// </summary>
    void AddWalkingClown(CircusClownRoute route)
    {
        ClownRoutes.Add(route);
        int index = route.Index;
        bool inside = route.Floor >= 0;
        Transform part = Group((inside ? "Interior" : "Exterior") + "WalkingClown_" + index,
            route.Patrol.Points[0], 0f, g =>
            {
                if (CharacterFactory?.Invoke(g.Root, inside ? "clown_walker_inside" : "clown_walker", index, route.Patrol) == true)
                    return;
                g.StandingClown(index, route.Patrol);
            });
        MovingParts.Add(new CircusMovingPart(part, CircusMotionKind.Mummy, index) { Patrol = route.Patrol });
    }

    /// <summary>
    /// Fallback walking clown with a static body, head and arms. Its two legs are registered as
    /// MummyLeg parts numbered index*2 (left) and index*2+1 (right), following the same patrol.
    /// </summary>
    void StandingClown(int index, CircusPatrol patrol)
    {
        Ellipsoid(new(0, 1.35f, 0), new(.65f, .95f, .45f), "purple", Quaternion.identity);
        Ellipsoid(new(0, 2.04f, 0), new(.64f, .73f, .56f), "bone", Quaternion.identity);
        for (int side = -1; side <= 1; side += 2)
        {
            Ball(new(side * .15f, 2.10f, -.26f), Vector3.one * .16f, "black");
            Ball(new(side * .15f, 2.10f, -.31f), Vector3.one * .045f, "clownredlight");
            for (int i = 0; i < 4; i++) Ball(new(side * .31f, 1.89f + i * .10f, .03f), Vector3.one * .21f, "red");
            Transform leg = Group("WalkingClownLeg", new(side * .17f, .97f, 0), 0, g =>
            {
                g.Rod(Vector3.zero, new(0, -.80f, 0), .22f, "red");
                g.Ellipsoid(new(0, -.85f, -.12f), new(.30f, .24f, .52f), "black", Quaternion.identity);
            });
            MovingParts.Add(new CircusMovingPart(leg, CircusMotionKind.MummyLeg, index * 2 + (side > 0 ? 1 : 0)) { Patrol = patrol });
            Rod(new(side * .30f, 1.65f, 0), new(side * .43f, 1.05f, -.08f), .17f, "purple");
        }
        Ball(new(0, 1.99f, -.34f), Vector3.one * .20f, "red");
        Ellipsoid(new(0, 1.82f, -.25f), new(.40f, .15f, .06f), "black", Quaternion.identity);
    }
}
