/*
 * Builds the stacked interior maze. For each floor it lays out every cell's ceiling, floor,
 * hedges, lamps and props, then adds the stair shafts, ramps and landings that join floors, the
 * hazards, the three door sockets and the interior clowns. Cell positions come from StackCell, and
 * each cell centre is added to MazeCells and FloorCenters before connector-room cells are skipped,
 * so those lists include connector cells too. Walls go only on each cell's north and west sides
 * plus the outer south and east borders, so a wall shared by two cells is built once. Each
 * hazard's geometry is recorded in Hazards together with the panels that can fall.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CircusLabyrinth;

public sealed partial class CircusGeometry
{
    public static readonly Vector3 Ship = new(-96, 0, -210);
    public static readonly Vector3 Main = new(0, 0, -27);
    public static readonly Vector3 Carousel = new(-39, 0, 27);
    public static readonly Vector3 Wheel = new(40, 0, 36);
    /// <summary>
    /// Door points are fixed offsets from their attraction centres, which must be declared above
    /// them because static initialisers run in textual order.
    /// </summary>
    public static readonly Vector3 MainDoor = Main + new Vector3(0, 0, -0.6f);
    public static readonly Vector3 CarouselDoor = Carousel + new Vector3(0, 0.65f, -4.85f);
    public static readonly Vector3 WheelDoor = Wheel + new Vector3(0, 0, -11.3f);
    public static readonly Vector3 MapBoard = new(-82, 0, -187);
    public static readonly Vector3[] ApproachControls =
    [
        Ship + new Vector3(0, 0.035f, 11),
        Ship + new Vector3(0, 0.035f, 30),
        new(-69, 0.035f, -166),
        new(-91, 0.035f, -143),
        new(-53, 0.035f, -107),
        new(-10, 0.035f, -81),
        new(0, 0.035f, -58)
    ];
    /// <summary>
    /// Smoothed once at type initialisation, which is why it must follow ApproachControls.
    /// </summary>
    public static readonly Vector3[] Approach = SmoothRoute(ApproachControls);
    private static readonly Mesh[] boulderMeshes = new Mesh[8];
    private static readonly Dictionary<string, Texture2D> surfaceTextures = [];
    private static readonly Dictionary<string, Mesh> surfaceBoxes = [];
    public static readonly Vector3 MazeOrigin = new(1200, -350, 1200);

    /// <summary>
    /// Draws the whole stack in one pass. It reads stack.Floors, Hazards and the first three
    /// DoorFloors entries. With a single floor, every stair, shaft and slide step is skipped.
    /// </summary>
    public void BuildStack(MazeStack stack)
    {
        NightSky(true);
        for (int floor = 0; floor < stack.Count; floor++)
        {
            var maze = stack.Floors[floor];
            for (int cell = 0; cell < maze.Openings.Length; cell++)
            {
                Vector3 center = StackCell(stack, floor, cell);
                MazeCells.Add(center);
                FloorCenters.Add(center);
                // Connector-room cells are left open: only their centres were recorded above.
                if (stack.ConnectorRoom(floor, cell) != 0) continue;
                Box("MazeOpaqueCeiling", center + Vector3.up * 5.6f,
                    new(7.025f, 0.28f, 7.025f), "wood", true);
                OpaqueCeilings++;
                // Hazard cells skip the solid floor so the pit built by BuildHazard stays open.
                if (!stack.IsHazardCell(floor, cell))
                    TiledFloor("MazeCellFloor", center + Vector3.down * .25f, new(CellSize, .5f, CellSize), "checker");
                int north = maze.Neighbour(cell, 0);
                int west = maze.Neighbour(cell, 3);
                // A north or west wall is drawn only when that opening bit is clear and the cell
                // across is outside the maze or not a connector room, so connector rooms are never
                // walled off from here.
                if ((maze.Openings[cell] & MazeLayout.North) == 0 && (north < 0 || stack.ConnectorRoom(floor, north) == 0))
                    Hedge(center + Vector3.forward * 3.5f, new(8.05f, HedgeHeight, HedgeThickness), cell + floor * 10000);
                if ((maze.Openings[cell] & MazeLayout.West) == 0 && (west < 0 || stack.ConnectorRoom(floor, west) == 0))
                    Hedge(center + Vector3.left * 3.5f, new(HedgeThickness, HedgeHeight, 8.05f), cell + 1000 + floor * 10000);
                // Row 0 lies on the back (-z) edge and the last column on the right (+x) edge; no
                // neighbour draws these borders, so they are closed here. Adding 0, 1000, 2000 and
                // 3000 keeps the four sides' hedge ids apart while a floor has fewer than 1000
                // cells, and floor * 10000 separates the floors.
                if (cell / maze.Width == 0)
                    Hedge(center + Vector3.back * 3.5f, new(8.05f, HedgeHeight, HedgeThickness), cell + 2000 + floor * 10000);
                if (cell % maze.Width == maze.Width - 1)
                    Hedge(center + Vector3.right * 3.5f, new(HedgeThickness, HedgeHeight, 8.05f), cell + 3000 + floor * 10000);
                // Lamps stand where column plus row is even, in a checkerboard, and always on the
                // main cell; column 2, row 3 sums to 5 and gets no lamp unless it is MainCell.
                if (!stack.IsHazardCell(floor, cell) && ((cell % maze.Width + cell / maze.Width) % 2 == 0 || cell == maze.MainCell))
                    StreetLamp(center + new Vector3(2.1f, 0, 2.1f), cell + floor * 1000, true);
                // Props are spread by remainders of the cell index: pumpkins on cells 5, 28, 51
                // and so on, corpses on 9, 56, 103.
                if (!stack.IsHazardCell(floor, cell) && cell % 23 == 5) Pumpkin(center + new Vector3(2.5f, 0, -2.5f), .65f, cell);
                if (!stack.IsHazardCell(floor, cell) && cell % 47 == 9) Corpse(center + new Vector3(2.4f, .02f, 1.3f), cell * 37);
                // Eyes go on cells with index 7 mod 19 whose north wall is closed, placed 2.8
                // units north so they sit on that hedge.
                if (!stack.IsHazardCell(floor, cell) && cell % 19 == 7 && (maze.Openings[cell] & MazeLayout.North) == 0)
                    WallEyes(center + new Vector3(0, 2.7f, 2.8f), .8f, 0, false);
            }
            // On a multi-floor stack each floor gets landings at x -35 on both sides of the stair
            // shaft, four lamps and an edge guard; only floor 0 gets the shaft base.
            if (stack.Count > 1)
            {
                float y = floor * MazeStack.FloorSpacing;
                TiledFloor("InteriorStairLanding", new(-35, y - .2f, -14), new(21, .4f, 7), "wood");
                TiledFloor("InteriorStairBackLanding", new(-35, y - .2f, 14), new(21, .4f, 7), "wood");
                ConnectorLamp(new(-44, y, -15.5f), 8000 + floor);
                ConnectorLamp(new(-44, y, 15.5f), 8050 + floor);
                ConnectorLamp(new(-26, y, -15.5f), 8400 + floor);
                ConnectorLamp(new(-26, y, 15.5f), 8450 + floor);
                Box("StairFloorEdgeGuard", new(-35, y + .8f, -10.45f),
                    new(5.5f, 1.6f, .2f), "wood", true);
                if (floor == 0) TiledFloor("StairShaftBase", new(-35, -.25f, 0), new(21, .5f, 21), "wood");
            }
        }
        // Each level climbs in two flights: 6 units up northward along x -40 to a landing at z 13,
        // then back south along x -30 for the remaining FloorSpacing minus 6 to the next floor.
        for (int level = 0; level < stack.Count - 1; level++)
        {
            float y = level * MazeStack.FloorSpacing;
            Walkway(new(-40, y, -10.5f), new(-40, y + 6, 10.5f), 4.2f, 0);
            Landing(new(-35, y + 6, 13), new(16, .4f, 5), false, false);
            Walkway(new(-30, y + 6, 10.5f), new(-30, y + MazeStack.FloorSpacing, -10.5f), 4.2f, 0);
            ConnectorLamp(new(-43, y + 6, 14), 8100 + level);
            ConnectorLamp(new(-27, y + 6, 14), 8500 + level);
            RampLamps(new(-40, y, -10.5f), new(-40, y + 6, 10.5f), -1, 8600 + level * 10);
            RampLamps(new(-30, y + 6, 10.5f), new(-30, y + MazeStack.FloorSpacing, -10.5f), 1, 8700 + level * 10);
        }
        if (stack.Count > 1)
        {
            // Both shafts are enclosed the same way; the second is centred at x 35, z 14.
            EncloseVerticalRoom(stack, new(-35, 0, 0));
            EncloseVerticalRoom(stack, new(35, 0, 14));
            BuildSlides(stack);
        }
        foreach (var hazardPlan in stack.Hazards) BuildHazard(stack, hazardPlan);
        // DoorFloors lists the floors of the main, carousel and wheel doors in that order; each
        // socket is pushed 2.7 units from its cell centre.
        var mainMaze = stack.Floors[stack.DoorFloors[0]];
        var carouselMaze = stack.Floors[stack.DoorFloors[1]];
        var wheelMaze = stack.Floors[stack.DoorFloors[2]];
        DoorSocket("InteriorMain", StackCell(stack, stack.DoorFloors[0], mainMaze.MainCell) + new Vector3(0, 0, -2.7f), 180, true);
        DoorSocket("InteriorCarousel", StackCell(stack, stack.DoorFloors[1], carouselMaze.CarouselCell) + new Vector3(-2.7f, 0, 0), 90, false);
        DoorSocket("InteriorFerris", StackCell(stack, stack.DoorFloors[2], wheelMaze.WheelCell) + new Vector3(2.7f, 0, 0), -90, false);
        WanderingInteriorClowns(stack);
    }

    /// <summary>
    /// Records each stair and ramp lamp base in ConnectorLampBases, which the plain StreetLamp
    /// calls in the maze do not.
    /// </summary>
    private void ConnectorLamp(Vector3 p, int id)
    {
        ConnectorLampBases.Add(p);
        StreetLamp(p, id, true);
    }

    /// <summary>
    /// Places three lamps at 1/4, 1/2 and 3/4 of the way from a to b, shifted 1.65 along x to the
    /// given side; with a walkway width of 4.2 that keeps them inside the rails at 2.2.
    /// </summary>
    private void RampLamps(Vector3 a, Vector3 b, int side, int id)
    {
        for (int i = 1; i <= 3; i++)
            ConnectorLamp(Vector3.Lerp(a, b, i / 4f) + Vector3.right * (side * 1.65f), id + i);
    }

    /// <summary>
    /// Walls in one shaft with two side walls 21 apart and 35 deep, a back wall and a roof, all as
    /// tall as the stack. For three floors roofY is 2 * FloorSpacing + 5.8, which clears the top
    /// floor's 5.6 jamb height.
    /// </summary>
    private void EncloseVerticalRoom(MazeStack stack, Vector3 center)
    {
        float roofY = (stack.Count - 1) * MazeStack.FloorSpacing + 5.8f;
        for (int side = -1; side <= 1; side += 2)
            Box("InteriorShaftSideWall", center + new Vector3(side * 10.5f, roofY / 2f, 0),
                new(.3f, roofY, 35), "wood", true);
        Box("InteriorShaftBackWall", center + new Vector3(0, roofY / 2f, 17.5f),
            new(21, roofY, .3f), "wood", true);
        Box("InteriorShaftRoof", center + Vector3.up * roofY, new(21.3f, .3f, 35.3f), "wood", true);
        for (int floor = 0; floor < stack.Count; floor++)
        {
            float y = floor * MazeStack.FloorSpacing;
            // On the front face, two jambs 7.2 wide centred at ±6.9 cover x from 3.3 to 10.5 on
            // each side, leaving a doorway 6.6 wide in the middle.
            for (int side = -1; side <= 1; side += 2)
                Box("InteriorStairDoorJamb", center + new Vector3(side * 6.9f, y + 2.8f, -17.5f),
                    new(7.2f, 5.6f, .3f), "wood", true);
            // The lintel fills from hedge height up to the next floor, or up to 5.8 on the top
            // floor, closing the front above each doorway.
            float sky = floor == stack.Count - 1 ? 5.8f : MazeStack.FloorSpacing;
            Box("InteriorStairDoorLintel", center + new Vector3(0, y + (sky + HedgeHeight) / 2, -17.5f),
                new(21, sky - HedgeHeight, .3f), "wood", true);
        }
    }

    /// <summary>
    /// Lays a floor plate whose top lies at p.y, then adds both side guards, or only the negative-x
    /// one when mazeConnection is set. A full-width guard closes the side away from openPositive,
    /// and a 3.5-wide guard sits in the middle of the open side. The stairs pass openPositive
    /// false, which puts the short guard at z 10.5, between the ramp ends at x -40 and -30.
    /// </summary>
    private void Landing(Vector3 p, Vector3 size, bool mazeConnection = false, bool openPositive = true)
    {
        TiledFloor("StairLanding", p - Vector3.up * size.y / 2f, size, "wood");
        for (int side = -1; side <= 1; side += 2)
            if (!mazeConnection || side < 0)
                Box("StairLandingGuard", p + new Vector3(side * (size.x / 2f + .1f), .8f, 0),
                    new(.2f, 1.6f, size.z), "wood", true);
        Box("StairLandingRearGuard", p + new Vector3(0, .8f, (openPositive ? -1 : 1) * size.z / 2f),
            new(size.x, 1.6f, .2f), "wood", true);
        Box("StairLandingMiddleGuard", p + new Vector3(0, .8f, (openPositive ? 1 : -1) * size.z / 2f),
            new(3.5f, 1.6f, .2f), "wood", true);
    }

    /// <summary>
    /// Builds a sloped plank from a to b with a matching box collider and two railed sides.
    /// LookRotation points local z along the slope, so the slab is shifted 0.18 down its own up
    /// axis to put its top on the a–b line, and its extra 0.08 of length overlaps the ends.
    /// </summary>
    private void Walkway(Vector3 a, Vector3 b, float width, float railInset = 0)
    {
        Vector3 dir = b - a;
        Quaternion rot = Quaternion.LookRotation(dir.normalized);
        Vector3 pos = (a + b) / 2 - rot * Vector3.up * 0.18f;
        Vector3 scale = new(width, 0.36f, dir.magnitude + 0.08f);
        Shape(SurfaceBox(scale, "wood"), pos, Vector3.one, "wood", rot);
        GameObject ramp = Node("WalkableRamp");
        // Layer 8 is used for every walkable and guard collider built in this file.
        ramp.layer = 8;
        ramp.transform.localPosition = pos;
        ramp.transform.localRotation = rot;
        ramp.AddComponent<BoxCollider>().size = scale;
        for (int side = -1; side <= 1; side += 2)
        {
            Vector3 rail = (a + b) / 2 + rot * new Vector3(side * (width / 2f + .1f), .8f, 0);
            // railInset shortens the rails by that amount at each end; every call here passes 0.
            Vector3 railScale = new(.2f, 1.6f, dir.magnitude - railInset * 2);
            Shape(SurfaceBox(railScale, "wood"), rail, Vector3.one, "wood", rot);
            GameObject railCollider = Node("RampGuard");
            railCollider.layer = 8;
            railCollider.transform.localPosition = rail;
            railCollider.transform.localRotation = rot;
            railCollider.AddComponent<BoxCollider>().size = railScale;
        }
    }

    /// <summary>
    /// Centres a hazard pit on its cell, or midway between Cell and NearCell when SecondCell is
    /// set. The pit is turned by Direction in quarter turns plus a half turn, so Direction 1 gives
    /// (90 + 180) % 360 = 270. A CircusHazardGeometry is added to Hazards, and every part that can
    /// fall goes into its FallingPlatforms.
    /// </summary>
    private void BuildHazard(MazeStack stack, MazeHazardPlan plan)
    {
        Vector3 center = StackCell(stack, plan.Floor, plan.Cell);
        if (plan.SecondCell >= 0) center = (center + StackCell(stack, plan.Floor, plan.NearCell)) / 2;
        float yaw = (plan.Direction * 90 + 180) % 360;
        Quaternion q = Quaternion.Euler(0, yaw, 0);
        var hazard = new CircusHazardGeometry { Plan = plan, Center = center, Rotation = q };
        Hazards.Add(hazard);
        float length = plan.Length;
        // Lamps sit 2.25 to the side, inset from each end by 0.45 for parkour and 1.2 otherwise;
        // ids 9000 + 2 * Id and 9001 + 2 * Id give each hazard its own pair.
        float inset = plan.Kind == MazeHazardKind.Parkour ? .45f : 1.2f;
        StreetLamp(center + q * new Vector3(2.25f, 0, -length / 2 + inset), 9000 + plan.Id * 2, true);
        StreetLamp(center + q * new Vector3(2.25f, 0, length / 2 - inset), 9001 + plan.Id * 2, true);

        Box("SpikePitBottom", center + Vector3.down * 5.2f, new(7, .4f, length), "black", true, yaw);
        for (int side = -1; side <= 1; side += 2)
            Box("SpikePitLining", center + q * new Vector3(side * 3.45f, -2.6f, 0),
                new(.2f, 5.2f, length), "rust", true, yaw);
        // Spikes cover the pit floor on a 0.85 grid: x runs -2.7, -1.85 … 2.4 in seven columns,
        // and z starts 0.5 in from the near end.
        for (float z = -length / 2 + .5f; z < length / 2; z += .85f)
            for (float x = -2.7f; x < 3f; x += .85f)
                Spike(center + q * new Vector3(x, -5, z), .22f, 1.7f);

        if (plan.Kind == MazeHazardKind.Parkour)
        {
            // Parkour gets a 1-unit start ledge, and an end ledge 1.8 long when there is no
            // LandingCell, otherwise 1 long.
            HazardLedge(center, q, -length / 2, -length / 2 + 1, yaw);
            HazardLedge(center, q, length / 2 - (plan.LandingCell < 0 ? 1.8f : 1f), length / 2, yaw);
            foreach (Vector3 p in ParkourSteps(plan))
                RoundParkourPlatform(center + q * p);
            // Each false platform becomes its own group and falling entry with id Id * 16 + its
            // order, so the ids stay in the hazard's block of 16 while there are at most 15 false
            // steps.
            int falseIndex = 0;
            foreach (Vector3 p in ParkourFalseSteps(plan))
            {
                Vector3 r = center + q * p;
                Transform panel = Group("FalseRoundPlatform_" + plan.Id + "_" + falseIndex, r, 0,
                    geo => geo.RoundParkourPlatform(Vector3.zero), null, 0);
                hazard.FallingPlatforms.Add(new CircusFallingGeometry
                {
                    Id = plan.Id * 16 + falseIndex++, Hazard = hazard, Panel = panel,
                    SurfaceCenter = p, Radius = ParkourRadius
                });
            }
            for (int i = -1; i <= 1; i += 2)
                Skull(center + q * new Vector3(i * 2.3f, .45f, -length / 2 + 1.3f), .65f, yaw);
        }
        else
        {
            // Fragile bridge: safe ledges cover local z from -3.5 to -1.5 and from 1.5 to 3.5, and
            // nine planks 3 deep span the 3-unit gap between them. Each plank is 5.92 / 9, about
            // 0.658, wide less 0.015, and the planks tilt 1.5 in alternating directions; the whole
            // panel is one falling entry in slot 15.
            HazardLedge(center, q, -3.5f, -1.5f, yaw);
            HazardLedge(center, q, 1.5f, 3.5f, yaw);
            hazard.Panel = Group("FragileFloor_" + plan.Id, center, yaw, geo => {
                for (int i = 0; i < 9; i++) geo.Box("CrackedBridgePlank", new(-2.96f + (i + .5f) * 5.92f / 9, -.1f, 0), new(5.92f / 9 - .015f, .2f, 3), "trap", true, i % 2 == 0 ? 1.5f : -1.5f);
                for (int s = -1; s <= 1; s += 2) geo.Box("RustedBridgeRim", new(s * 3.05f, -.12f, 0), new(.18f, .25f, 3), "rust");
            }, null, 0);
            hazard.FallingPlatforms.Add(new CircusFallingGeometry { Id = plan.Id * 16 + 15, Hazard = hazard, Panel = hazard.Panel });
        }
    }

    /// <summary>
    /// Draws a rock disk whose top lies at position, adds a mesh collider from cylinderMesh scaled
    /// to the platform diameter, then draws a cream ring from the rim in to 0.83 of the radius.
    /// </summary>
    private void RoundParkourPlatform(Vector3 position)
    {
        Disk(position - Vector3.up * .18f, ParkourRadius, .36f, "rock", false);
        GameObject collision = Node("RoundParkourCollision");
        collision.layer = 8;
        collision.transform.localPosition = position - Vector3.up * .18f;
        collision.transform.localScale = new(ParkourRadius * 2, .18f, ParkourRadius * 2);
        collision.AddComponent<MeshCollider>().sharedMesh = cylinderMesh;
        // Sixteen segments, each made of two triangles that form one quad of the ring, raised
        // 0.008 above the disk top so the ring draws over it.
        const int cap = 16;
        for (int i = 0; i < cap; i++)
        {
            float a = i * Mathf.PI * 2 / cap, b = (i + 1) * Mathf.PI * 2 / cap;
            Triangle(position + new Vector3(Mathf.Cos(a), .008f, Mathf.Sin(a)) * ParkourRadius,
                position + new Vector3(Mathf.Cos(b), .008f, Mathf.Sin(b)) * ParkourRadius,
                position + new Vector3(Mathf.Cos(a) * .83f, .008f, Mathf.Sin(a) * .83f) * ParkourRadius, "cream");
            Triangle(position + new Vector3(Mathf.Cos(b), .008f, Mathf.Sin(b)) * ParkourRadius,
                position + new Vector3(Mathf.Cos(b) * .83f, .008f, Mathf.Sin(b) * .83f) * ParkourRadius,
                position + new Vector3(Mathf.Cos(a) * .83f, .008f, Mathf.Sin(a) * .83f) * ParkourRadius, "cream");
        }
    }

    /// <summary>
    /// A 7-wide, 0.5-thick checker slab from start to end along the hazard's local z, with its top
    /// level with center.
    /// </summary>
    private void HazardLedge(Vector3 center, Quaternion q, float start, float end, float yaw)
        => Box("HazardSafeLedge", center + q * new Vector3(0, -.25f, (start + end) / 2),
            new(7, .5f, end - start), "checker", true, yaw);

    /// <summary>
    /// A six-sided cone: one triangle per side, running from the base ring at p up to a tip height
    /// units above.
    /// </summary>
    private void Spike(Vector3 p, float radius, float height)
    {
        for (int i = 0; i < 6; i++)
        {
            float a = i * Mathf.PI * 2 / 6, b = (i + 1) * Mathf.PI * 2 / 6;
            Triangle(p + new Vector3(Mathf.Cos(a) * radius, 0, Mathf.Sin(a) * radius),
                p + Vector3.up * height,
                p + new Vector3(Mathf.Cos(b) * radius, 0, Mathf.Sin(b) * radius), "metal");
        }
    }
}
