/*
 * Builds a seeded stack of one to five maze floors and plans the hazards on them, then loads a
 * binary mesh-asset format and declares small pose and kind types. MazeStack creates each
 * MazeLayout and, when there is more than one floor, carves corridor rings around two rooms. It
 * cuts one emergency parkour on the floor that holds the paired door, then places
 * through-parkours, dead-end parkours and fragile cells, walking the cells in a shuffled order.
 * After all floors are planned, it lengthens parkours by a third cell, rolls rewards, marks the
 * cells each parkour gates and runs Validate, which throws if any placement rule fails. Reach, a
 * breadth-first search that skips blocked cells, underlies the placement checks: a parkour is
 * accepted only if blocking it still leaves the main cell, stair, slide and other emergency cell
 * reachable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CircusLabyrinth
{
    /// <summary>
    /// Holds the floors and hazard plans. All planning happens in the constructor, so a built
    /// instance has already passed Validate. Cells are row-major indices, and coordinates below are
    /// offsets from the floor's centre cell.
    /// </summary>
    public sealed class MazeStack
    {
        public const float FloorSpacing = 12f;
        /// <summary>
        /// Floor 0 is a 29 by 29 layout and later floors are 15 by 15.
        /// </summary>
        public readonly MazeLayout[] Floors;
        /// <summary>
        /// Either 1 or 2, taken from the parity of the seed. Door 1 pairs with the carousel cell
        /// and door 2 with the wheel cell; the other of the two becomes part of the core that every
        /// parkour must leave reachable.
        /// </summary>
        public readonly int ParkourEmergencyDoor;
        /// <summary>
        /// PlanRewards rolls out of 100 once per parkour, and a roll below 33 grants a reward
        /// valued 70 to 90 inclusive.
        /// </summary>
        public const int RewardChancePercent = 33;
        public const int RewardMinValue = 70;
        public const int RewardMaxValue = 90;
        /// <summary>
        /// One array per floor, true for ordinary cells that can be reached from the main cell only
        /// by crossing some parkour; PlanRewards fills it.
        /// </summary>
        private readonly bool[][] parkourZones;

        public int Count
        {
            get { return Floors.Length; }
        }

        /// <summary>
        /// Converts a centre-relative (x, z) into a cell index. Example on a 15 by 15 floor: At(f,
        /// -5, -2) = (7 - 2) * 15 + 7 - 5 = 77.
        /// </summary>
        private int At(int floor, int x, int z)
        {
            MazeLayout layout = Floors[floor];
            return (layout.Height / 2 + z) * layout.Width + layout.Width / 2 + x;
        }

        /// <summary>
        /// The stair door cell at offset (-5, -2) lies in the bottom row of connector room 1, and
        /// the slide cell at (5, 0) lies in the bottom row of room 2.
        /// </summary>
        public int StairCell(int floor)
        {
            return At(floor, -5, -2);
        }

        public int SlideCell(int floor)
        {
            return At(floor, 5, 0);
        }

        /// <summary>
        /// Returns 1 for the 3 by 5 block x -6..-4, z -2..2, returns 2 for x 4..6, z 0..4, and
        /// returns 0 otherwise. A single-floor stack has no rooms. These blocks are the interiors
        /// that ReserveRooms rings.
        /// </summary>
        public int ConnectorRoom(int floor, int cell)
        {
            if (Count == 1) return 0;
            MazeLayout layout = Floors[floor];
            int x = cell % layout.Width - layout.Width / 2;
            int z = cell / layout.Width - layout.Height / 2;
            if (x >= -6 && x <= -4 && z >= -2 && z <= 2) return 1;
            if (x >= 4 && x <= 6 && z >= 0 && z <= 4) return 2;
            return 0;
        }

        /// <summary>
        /// Opens the wall between two adjacent cells on both sides, using the rule that direction d
        /// and (d + 2) % 4 are opposite. If the cells are not neighbours it changes nothing.
        /// </summary>
        private void Connect(MazeLayout layout, int from, int to)
        {
            for (int direction = 0; direction < 4; direction++)
            {
                if (layout.Neighbour(from, direction) == to)
                {
                    layout.Openings[from] |= (byte)(1 << direction);
                    layout.Openings[to] |= (byte)(1 << (direction + 2) % 4);
                    return;
                }
            }
        }

        /// <summary>
        /// For each room, walks the 5 by 7 rectangle around its centre, keeps only the border cells
        /// and links each one to its right and upper border neighbour, which closes a corridor ring
        /// around the room interior. The door cell is then opened to the cell one row below it,
        /// which is the ring's bottom row; for example stair (-5, -2) opens to (-5, -3).
        /// </summary>
        private void ReserveRooms(int floor)
        {
            if (Count == 1) return;
            MazeLayout layout = Floors[floor];
            foreach (int centerX in new[] { -5, 5 })
            {
                int centerZ = centerX < 0 ? 0 : 2;
                for (int z = centerZ - 3; z <= centerZ + 3; z++)
                {
                    for (int x = centerX - 2; x <= centerX + 2; x++)
                    {
                        // Interior cells are skipped so only the ring gets openings.
                        if (Math.Abs(x - centerX) != 2 && Math.Abs(z - centerZ) != 3) continue;
                        int cell = At(floor, x, z);
                        foreach (int[] step in new[] { new[] { 1, 0 }, new[] { 0, 1 } })
                        {
                            int nextX = x + step[0];
                            int nextZ = z + step[1];
                            // The bound checks keep each step inside the rectangle, and the border
                            // test stops a side cell from linking inward.
                            if (nextX <= centerX + 2 && nextZ <= centerZ + 3 && (Math.Abs(nextX - centerX) == 2 || Math.Abs(nextZ - centerZ) == 3))
                                Connect(layout, cell, At(floor, nextX, nextZ));
                        }
                    }
                }
                int door = centerX < 0 ? StairCell(floor) : SlideCell(floor);
                Connect(layout, door, door - layout.Width);
            }
        }

        /// <summary>
        /// Each plan's Id is set to Hazards.Count just before the plan is added, so Id equals its
        /// list index.
        /// </summary>
        public readonly List<MazeHazardPlan> Hazards = new List<MazeHazardPlan>();
        /// <summary>
        /// Floor index for each door, indexed by door number; only index ParkourEmergencyDoor is
        /// read here.
        /// </summary>
        public readonly int[] DoorFloors = new int[3];

        /// <summary>
        /// A forcedFloors of 0 lets the seed pick one to five floors, and any other value outside
        /// 1..5 throws. One Random drives the floor count, the door floors and every cell shuffle,
        /// so the same seed and argument always give the same stack.
        /// </summary>
        public MazeStack(int seed, int forcedFloors = 0)
        {
            System.Random random = new System.Random(seed ^ 1371773463);
            int floorCount = forcedFloors == 0 ? random.Next(1, 6) : forcedFloors;
            if (floorCount < 1 || floorCount > 5) throw new ArgumentOutOfRangeException(nameof(forcedFloors));
            Floors = new MazeLayout[floorCount];
            parkourZones = new bool[floorCount][];
            for (int i = 0; i < DoorFloors.Length; i++) DoorFloors[i] = random.Next(floorCount);
            ParkourEmergencyDoor = 1 + (int)((uint)seed % 2u);

            for (int floor = 0; floor < floorCount; floor++)
            {
                // Later floors offset the layout seed by a multiple of the floor index, so each
                // floor differs while staying deterministic.
                int size = floor == 0 ? 29 : 15;
                MazeLayout layout = Floors[floor] = new MazeLayout(size, size, floor == 0 ? seed : seed + floor * 104729);
                // The rings are carved after the layout exists, adding openings on top of its
                // corridors.
                ReserveRooms(floor);
                HashSet<int> used = new HashSet<int>();
                int parkours = 0;
                int fragiles = 0;

                // The emergency parkour goes first so its four cells are claimed before any random
                // placement.
                if (DoorFloors[ParkourEmergencyDoor] == floor)
                {
                    MazeHazardPlan emergency = ReserveEmergencyParkour(floor);
                    Hazards.Add(emergency);
                    used.Add(emergency.Cell);
                    used.Add(emergency.SecondCell);
                    used.Add(emergency.ThirdCell);
                    used.Add(emergency.LandingCell);
                    parkours++;
                }

                List<int> order = new List<int>();
                for (int cell = 0; cell < layout.Openings.Length; cell++) order.Add(cell);
                // Fisher-Yates shuffle; the two parkour phases and the fragile phase all walk this
                // same order.
                for (int i = order.Count - 1; i > 0; i--)
                {
                    int j = random.Next(i + 1);
                    int swap = order[i];
                    order[i] = order[j];
                    order[j] = swap;
                }

                // Through-parkours are two-cell straight corridors whose removal splits the floor.
                // Pass 0 keeps them spaced apart using NearParkour, and pass 1 drops the spacing.
                // Floor 0 allows up to 6 and other floors 2, with the emergency parkour counted.
                for (int pass = 0; pass < 2; pass++)
                {
                    foreach (int cell in order)
                    {
                        if (parkours >= (floor == 0 ? 6 : 2)) break;
                        if (Protected(floor, cell) || used.Contains(cell)) continue;
                        if (pass == 0 && NearParkour(floor, cell)) continue;
                        // Directions 0 and 1 are enough to cover both axes, because each check
                        // looks both ways along the axis.
                        for (int direction = 0; direction < 2; direction++)
                        {
                            byte straight = (byte)(1 << direction | 1 << (direction + 2) % 4);
                            int next = layout.Neighbour(cell, direction);
                            // Both cells must be exactly straight along this axis, with no side
                            // openings.
                            if (next < 0 || layout.Openings[cell] != straight || layout.Openings[next] != straight || Protected(floor, next) || used.Contains(next)) continue;
                            int before = layout.Neighbour(cell, (direction + 2) % 4);
                            int after = layout.Neighbour(next, direction);
                            if (used.Contains(before) || used.Contains(after)) continue;
                            // Blocking the pair and searching from the main cell tests whether the
                            // corridor is a bridge.
                            bool[] reach = Reach(floor, layout.MainCell, cell, next, -1, -1, false, false);
                            // Exactly one end must stay reachable: if both are reachable a bypass
                            // exists, and if neither is, the approach is cut off. The core must
                            // also stay reachable.
                            if (reach[before] == reach[after] || !CoreReached(floor, reach)) continue;
                            int first = cell;
                            int second = next;
                            int heading = direction;
                            int landing = before;
                            // Orientation is normalised so that Cell touches the landing on the
                            // unreachable side and Direction points from Cell back toward the
                            // reachable side.
                            if (reach[before])
                            {
                                first = next;
                                second = cell;
                                heading = (direction + 2) % 4;
                                landing = after;
                            }
                            Hazards.Add(new MazeHazardPlan { Id = Hazards.Count, Floor = floor, Cell = first, SecondCell = second, Direction = heading, LandingCell = landing, Kind = MazeHazardKind.Parkour });
                            used.Add(cell);
                            used.Add(next);
                            used.Add(landing);
                            parkours++;
                            break;
                        }
                    }
                }

                // Dead-end parkours fill the floor up to ParkourRoomTarget, which counts the
                // parkours already placed. Pass 0 accepts only straight dead ends, while pass 1
                // may straighten a bend. Spread 0 applies the spacing rule and spread 1 drops it.
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int spread = 0; spread < 2; spread++)
                    {
                        foreach (int cell in order)
                        {
                            if (parkours >= ParkourRoomTarget(floor)) break;
                            // The first cell must be a dead end with one opening, followed by a
                            // corridor cell with exactly two openings.
                            if (Degree(layout, cell) != 1 || Protected(floor, cell) || used.Contains(cell)) continue;
                            int direction = 0;
                            while ((layout.Openings[cell] & 1 << direction) == 0) direction++;
                            int next = layout.Neighbour(cell, direction);
                            if (Degree(layout, next) != 2 || Protected(floor, next) || used.Contains(next)) continue;
                            if (spread == 0 && NearParkour(floor, cell)) continue;
                            // This is the case where the second cell turns instead of continuing
                            // straight.
                            if ((layout.Openings[next] & 1 << direction) == 0)
                            {
                                if (pass == 0) continue;
                                int beyond = layout.Neighbour(next, direction);
                                if (beyond < 0 || used.Contains(beyond) || ConnectorRoom(floor, beyond) != 0) continue;
                                int turn = 0;
                                while ((layout.Openings[next] & 1 << turn) == 0 || turn == (direction + 2) % 4) turn++;
                                int turned = layout.Neighbour(next, turn);
                                // The turn is closed on both sides and replaced by a straight
                                // opening to beyond, so the pair becomes straight as Validate
                                // requires.
                                layout.Openings[next] &= (byte)~(1 << turn);
                                layout.Openings[turned] &= (byte)~(1 << (turn + 2) % 4);
                                Connect(layout, next, beyond);
                            }
                            Hazards.Add(new MazeHazardPlan { Id = Hazards.Count, Floor = floor, Cell = cell, SecondCell = next, Direction = direction, Kind = MazeHazardKind.Parkour });
                            used.Add(cell);
                            used.Add(next);
                            parkours++;
                        }
                    }
                }

                // Landing cells are marked as used so that no fragile cell is placed on a
                // parkour's far side.
                foreach (MazeHazardPlan hazard in Hazards)
                {
                    if (hazard.Floor == floor && hazard.LandingCell >= 0) used.Add(hazard.LandingCell);
                }

                // Fragile cells are placed only on dead ends: up to 5 on floor 0 and 2 on other
                // floors.
                foreach (int cell in order)
                {
                    if (fragiles >= (floor == 0 ? 5 : 2)) break;
                    if (Degree(layout, cell) != 1 || Protected(floor, cell) || used.Contains(cell)) continue;
                    int direction = 0;
                    while ((layout.Openings[cell] & 1 << direction) == 0) direction++;
                    Hazards.Add(new MazeHazardPlan { Id = Hazards.Count, Floor = floor, Cell = cell, Direction = direction, Kind = MazeHazardKind.Fragile });
                    used.Add(cell);
                    fragiles++;
                }
            }
            // These steps run after all floors are built because they scan the whole Hazards list.
            ExtendParkours();
            PlanRewards(seed);
            Validate();
        }

        /// <summary>
        /// Door 1 maps to the carousel cell, and any other door maps to the wheel cell.
        /// </summary>
        private int EmergencyCell(int floor, int door)
        {
            return door != 1 ? Floors[floor].WheelCell : Floors[floor].CarouselCell;
        }

        /// <summary>
        /// Builds a gate along the row from the emergency cell: the landing, three parkour cells,
        /// then an entry cell, stepping +1 for door 1 and -1 for door 2. First the four gate cells
        /// are walled off completely and the rest of the floor is reconnected around them. Only
        /// then is the chain landing-first-second-third-entry opened, so the landing can be reached
        /// only through the parkour.
        /// </summary>
        private MazeHazardPlan ReserveEmergencyParkour(int floor)
        {
            MazeLayout layout = Floors[floor];
            int landing = EmergencyCell(floor, ParkourEmergencyDoor);
            int step = ParkourEmergencyDoor == 1 ? 1 : -1;
            int first = landing + step;
            int second = landing + step * 2;
            int third = landing + step * 3;
            int entry = landing + step * 4;

            foreach (int cell in new[] { landing, first, second, third })
            {
                for (int direction = 0; direction < 4; direction++)
                {
                    int neighbour = layout.Neighbour(cell, direction);
                    // Also clears the neighbour's matching opening, which keeps openings
                    // symmetric.
                    if (neighbour >= 0) layout.Openings[neighbour] &= (byte)~(1 << (direction + 2) % 4);
                    layout.Openings[cell] &= (byte)~(1 << direction);
                }
            }
            HashSet<int> reserved = new HashSet<int> { landing, first, second, third };

            // Pass 0 reconnects only ordinary cells and searches outside the connector rooms; pass
            // 1 includes room cells. Each loop iteration adds one opening from a reached cell to
            // an unreached, unreserved neighbour and runs the search again, until every required
            // cell is reached. If no such edge exists, it throws.
            for (int pass = 0; pass < 2; pass++)
            {
                while (true)
                {
                    bool[] reach = Reach(floor, layout.MainCell, first, second, landing, third, false, pass == 1);
                    bool complete = true;
                    for (int cell = 0; cell < layout.Openings.Length; cell++)
                    {
                        if ((pass == 1 || Ordinary(floor, cell)) && !reserved.Contains(cell) && !reach[cell])
                        {
                            complete = false;
                            break;
                        }
                    }
                    if (complete) break;
                    bool connected = false;
                    for (int cell = 0; cell < layout.Openings.Length && !connected; cell++)
                    {
                        if (!reach[cell]) continue;
                        for (int direction = 0; direction < 4; direction++)
                        {
                            int neighbour = layout.Neighbour(cell, direction);
                            if (neighbour >= 0 && !reach[neighbour] && !reserved.Contains(neighbour) && (pass != 0 || Ordinary(floor, neighbour)))
                            {
                                Connect(layout, cell, neighbour);
                                connected = true;
                                break;
                            }
                        }
                    }
                    if (!connected) throw new InvalidOperationException("Cannot reconnect core around emergency parkour.");
                }
            }

            Connect(layout, landing, first);
            Connect(layout, first, second);
            Connect(layout, second, third);
            // The entry cell is not reserved, so the repair passes have already joined it to the
            // rest of the floor.
            Connect(layout, third, entry);
            // Direction 1 or 3 is the axis direction that matches step, pointing away from the
            // landing.
            return new MazeHazardPlan { Id = Hazards.Count, Floor = floor, Cell = first, SecondCell = second, ThirdCell = third, Direction = step == 1 ? 1 : 3, Kind = MazeHazardKind.Parkour, EmergencyDoor = ParkourEmergencyDoor, LandingCell = landing };
        }

        /// <summary>
        /// Tries to lengthen each two-cell parkour by the next cell past SecondCell along
        /// Direction. It does so only if that cell is a plain straight corridor that is not
        /// protected and not claimed by a hazard or landing, it has a further neighbour that is not
        /// a hazard cell, and the core is still reached with all three cells blocked.
        /// </summary>
        private void ExtendParkours()
        {
            foreach (MazeHazardPlan hazard in Hazards)
            {
                if (hazard.Kind != MazeHazardKind.Parkour || hazard.ThirdCell >= 0) continue;
                MazeLayout layout = Floors[hazard.Floor];
                int third = layout.Neighbour(hazard.SecondCell, hazard.Direction);
                if (third < 0 || Protected(hazard.Floor, third) || IsHazardCell(hazard.Floor, third) || Hazards.Exists(p => p.Floor == hazard.Floor && p.LandingCell == third)) continue;
                byte straight = (byte)(1 << hazard.Direction | 1 << (hazard.Direction + 2) % 4);
                if (layout.Openings[third] != straight) continue;
                int beyond = layout.Neighbour(third, hazard.Direction);
                if (beyond < 0 || IsHazardCell(hazard.Floor, beyond)) continue;
                bool[] reach = Reach(hazard.Floor, layout.MainCell, hazard.Cell, hazard.SecondCell, third, -1, false, false);
                if (CoreReached(hazard.Floor, reach)) hazard.ThirdCell = third;
            }
        }

        /// <summary>
        /// For each parkour, blocks its cells, marks every ordinary cell that becomes unreachable
        /// as a parkour zone, and then rolls an optional reward.
        /// </summary>
        private void PlanRewards(int seed)
        {
            string[] rewardKeys = { "little_specter", "bat_idol", "zombie_head" };
            for (int floor = 0; floor < Count; floor++) parkourZones[floor] = new bool[Floors[floor].Openings.Length];
            foreach (MazeHazardPlan hazard in Hazards)
            {
                if (hazard.Kind != MazeHazardKind.Parkour) continue;
                bool[] reach = Reach(hazard.Floor, Floors[hazard.Floor].MainCell, hazard.Cell, hazard.SecondCell, hazard.ThirdCell, -1, false, false);
                for (int cell = 0; cell < reach.Length; cell++)
                {
                    if (!reach[cell] && Ordinary(hazard.Floor, cell)) parkourZones[hazard.Floor][cell] = true;
                }
                // A fresh Random per hazard, seeded from the seed, cell and floor, keeps each
                // reward independent of how many other hazards were rolled before it.
                System.Random random = new System.Random(seed ^ hazard.Cell * 73856093 ^ hazard.Floor * 19349663 ^ 43993709);
                // The upper bound of Next is exclusive, so the + 1 makes a value of 90 possible.
                if (random.Next(100) < RewardChancePercent)
                    hazard.Reward = new ParkourRewardPlan { ItemKey = rewardKeys[random.Next(rewardKeys.Length)], Value = random.Next(RewardMinValue, RewardMaxValue + 1) };
            }
        }

        public bool IsParkourZone(int floor, int cell)
        {
            return parkourZones[floor][cell];
        }

        /// <summary>
        /// Total parkour cap per floor, including through-parkours and the emergency parkour: 18 on
        /// floor 0 and 6 elsewhere.
        /// </summary>
        public static int ParkourRoomTarget(int floor)
        {
            return floor != 0 ? 6 : 18;
        }

        /// <summary>
        /// True if any parkour's first cell on this floor is within Manhattan distance 7 on floor
        /// 0, or 4 on other floors. It uses Width for both axes, which matches the square floors.
        /// </summary>
        private bool NearParkour(int floor, int cell)
        {
            int size = Floors[floor].Width;
            return Hazards.Exists(h => h.Floor == floor && h.Kind == MazeHazardKind.Parkour && Math.Abs(h.Cell % size - cell % size) + Math.Abs(h.Cell / size - cell / size) < (floor == 0 ? 7 : 4));
        }

        /// <summary>
        /// Returns true for cells that must stay free of hazards: cells within Manhattan distance 2
        /// of the stair or slide door, cells on multi-floor stacks inside the rectangle reaching
        /// one cell beyond each room ring, and cells within distance 2 of the main, carousel or
        /// wheel cell.
        /// </summary>
        private bool Protected(int floor, int cell)
        {
            MazeLayout layout = Floors[floor];
            int x = cell % layout.Width - layout.Width / 2;
            int z = cell / layout.Width - layout.Height / 2;
            if (Math.Abs(x + 5) + Math.Abs(z + 2) <= 2 || Math.Abs(x - 5) + Math.Abs(z) <= 2) return true;
            if (Count > 1 && (x >= -8 && x <= -2 && z >= -4 && z <= 4 || x >= 2 && x <= 8 && z >= -2 && z <= 6)) return true;
            foreach (int landmark in new[] { layout.MainCell, layout.CarouselCell, layout.WheelCell })
            {
                if (Math.Abs(cell % layout.Width - landmark % layout.Width) + Math.Abs(cell / layout.Width - landmark / layout.Width) <= 2) return true;
            }
            return false;
        }

        private static int Degree(MazeLayout layout, int cell)
        {
            int degree = 0;
            for (int direction = 0; direction < 4; direction++)
            {
                if ((layout.Openings[cell] & 1 << direction) != 0) degree++;
            }
            return degree;
        }

        /// <summary>
        /// A negative index returns false without searching.
        /// </summary>
        public bool IsHazardCell(int floor, int cell)
        {
            return cell >= 0 && Hazards.Exists(h => h.Floor == floor && h.Contains(cell));
        }

        /// <summary>
        /// Rechecks every placement rule against the current layouts and Hazards and throws on the
        /// first breach. The keys floor * 10000 + cell keep each cell unique per floor, since a
        /// floor has at most 29 * 29 = 841 cells.
        /// </summary>
        public void Validate()
        {
            foreach (MazeLayout layout in Floors) layout.Validate();

            HashSet<int> used = new HashSet<int>();
            foreach (MazeHazardPlan hazard in Hazards)
            {
                MazeLayout layout = Floors[hazard.Floor];
                int degree = Degree(layout, hazard.Cell);
                // The emergency parkour is exempt from the protection checks because its landing
                // is the carousel or wheel cell itself.
                bool emergency = hazard.EmergencyDoor == ParkourEmergencyDoor && hazard.Floor == DoorFloors[ParkourEmergencyDoor];
                // A fragile cell must be a dead end, while a parkour's first cell may be either a
                // dead end or a straight through cell.
                bool badDegree = hazard.Kind == MazeHazardKind.Fragile ? degree != 1 : degree < 1 || degree > 2;
                if (!emergency && Protected(hazard.Floor, hazard.Cell) || badDegree || !used.Add(hazard.Floor * 10000 + hazard.Cell))
                    throw new InvalidOperationException("Hazard intersects a protected route or another hazard.");
                if (hazard.Kind != MazeHazardKind.Parkour) continue;

                if (hazard.SecondCell < 0 || !emergency && Protected(hazard.Floor, hazard.SecondCell) || Degree(layout, hazard.SecondCell) != 2
                    || layout.Neighbour(hazard.Cell, hazard.Direction) != hazard.SecondCell || (layout.Openings[hazard.Cell] & 1 << hazard.Direction) == 0
                    || (layout.Openings[hazard.SecondCell] & 1 << hazard.Direction) == 0 || !used.Add(hazard.Floor * 10000 + hazard.SecondCell))
                    throw new InvalidOperationException("Parkour must occupy a separate straight branch or gated corridor.");
                // The first cell of a through-parkour must also open backward along the same axis.
                if (degree == 2 && (layout.Openings[hazard.Cell] & 1 << (hazard.Direction + 2) % 4) == 0)
                    throw new InvalidOperationException("Through-parkour entry is not straight.");
                if (hazard.ThirdCell >= 0)
                {
                    if (!emergency && Protected(hazard.Floor, hazard.ThirdCell) || Degree(layout, hazard.ThirdCell) != 2
                        || layout.Neighbour(hazard.SecondCell, hazard.Direction) != hazard.ThirdCell || (layout.Openings[hazard.ThirdCell] & 1 << hazard.Direction) == 0
                        || !used.Add(hazard.Floor * 10000 + hazard.ThirdCell))
                        throw new InvalidOperationException("Extended parkour must occupy a third straight corridor cell.");
                }
                // With the gate blocked, the core must still be reachable and the landing must not
                // be, which shows that no bypass exists.
                bool[] reach = Reach(hazard.Floor, layout.MainCell, hazard.Cell, hazard.SecondCell, hazard.ThirdCell, -1, false, false);
                if (!CoreReached(hazard.Floor, reach) || hazard.LandingCell >= 0 && (reach[hazard.LandingCell] || IsHazardCell(hazard.Floor, hazard.LandingCell)))
                    throw new InvalidOperationException("Parkour has a bypass or its far landing is unsafe: seed=" + layout.Seed + " floor=" + hazard.Floor + " room=" + hazard.Id);
                if (hazard.Reward != null && (hazard.Reward.Value < RewardMinValue || hazard.Reward.Value > RewardMaxValue))
                    throw new InvalidOperationException("Parkour reward is outside medium value range.");
            }

            // Exactly one hazard may carry a non-negative EmergencyDoor, and it must match the
            // chosen door, that door's floor and its cell.
            int emergencies = 0;
            foreach (MazeHazardPlan hazard in Hazards)
            {
                if (hazard.EmergencyDoor < 0) continue;
                emergencies++;
                if (hazard.EmergencyDoor != ParkourEmergencyDoor || hazard.Floor != DoorFloors[ParkourEmergencyDoor] || hazard.LandingCell != EmergencyCell(hazard.Floor, ParkourEmergencyDoor))
                    throw new InvalidOperationException("Emergency parkour does not lead to its paired door.");
            }
            if (emergencies != 1) throw new InvalidOperationException("Exactly one emergency requires a parkour gate.");

            // With parkours treated as passable and only fragile cells blocked, every ordinary
            // cell except the fragile ones must be reachable.
            for (int floor = 0; floor < Count; floor++)
            {
                bool[] reach = Reach(floor, Floors[floor].MainCell, -1, -1, -1, -1, true, false);
                for (int cell = 0; cell < reach.Length; cell++)
                {
                    if (Ordinary(floor, cell) && !reach[cell] && !Hazards.Exists(h => h.Floor == floor && h.Kind == MazeHazardKind.Fragile && h.Cell == cell))
                        throw new InvalidOperationException("An ordinary cell is unreachable even when parkour is traversed.");
                }
            }
        }

        /// <summary>
        /// Room interiors are excluded, but the two door cells count as ordinary so that searches
        /// can enter them.
        /// </summary>
        private bool Ordinary(int floor, int cell)
        {
            return ConnectorRoom(floor, cell) == 0 || cell == StairCell(floor) || cell == SlideCell(floor);
        }

        /// <summary>
        /// The core is the main cell, both door cells, and the emergency cell not used by the
        /// parkour gate; with door 1 gated this is door 2's cell (3 - 1 = 2), the wheel cell.
        /// </summary>
        private bool CoreReached(int floor, bool[] seen)
        {
            MazeLayout layout = Floors[floor];
            return seen[layout.MainCell] && seen[StairCell(floor)] && seen[SlideCell(floor)] && seen[EmergencyCell(floor, 3 - ParkourEmergencyDoor)];
        }

        /// <summary>
        /// Breadth-first search over openings from start. It never enters the up to four given
        /// cells, nor the fragile cells when omitFragile is set, and it enters room interiors only
        /// when includeRooms is set. Negative arguments block nothing. The start cell is marked
        /// seen even if it is in the blocked set.
        /// </summary>
        private bool[] Reach(int floor, int start, int first = -1, int second = -1, int third = -1, int fourth = -1, bool omitFragile = false, bool includeRooms = false)
        {
            MazeLayout layout = Floors[floor];
            bool[] blocked = new bool[layout.Openings.Length];
            if (omitFragile)
            {
                foreach (MazeHazardPlan hazard in Hazards)
                {
                    if (hazard.Floor == floor && hazard.Kind == MazeHazardKind.Fragile) blocked[hazard.Cell] = true;
                }
            }
            if (first >= 0) blocked[first] = true;
            if (second >= 0) blocked[second] = true;
            if (third >= 0) blocked[third] = true;
            if (fourth >= 0) blocked[fourth] = true;

            bool[] seen = new bool[layout.Openings.Length];
            Queue<int> queue = new Queue<int>();
            queue.Enqueue(start);
            seen[start] = true;
            while (queue.Count > 0)
            {
                int cell = queue.Dequeue();
                for (int direction = 0; direction < 4; direction++)
                {
                    if ((layout.Openings[cell] & 1 << direction) == 0) continue;
                    int next = layout.Neighbour(cell, direction);
                    if (seen[next] || blocked[next]) continue;
                    if (includeRooms || Ordinary(floor, next))
                    {
                        seen[next] = true;
                        queue.Enqueue(next);
                    }
                }
            }
            return seen;
        }
    }

    /// <summary>
    /// Holds one asset read from a file laid out as magic, key, materials, then two to four LODs.
    /// Read checks bounds as it goes and throws InvalidDataException on any mismatch.
    /// </summary>
    public sealed class ScrapAssetData
    {
        private const int Magic = 0x31524353;

        public string Key;
        public ScrapMaterialData[] Materials;
        public ScrapMeshData[] Lods;

        /// <summary>
        /// Reads a 32-bit count and rejects negative values and values over max, which also limits
        /// the allocations that follow.
        /// </summary>
        private static int Count(BinaryReader reader, int max)
        {
            int count = reader.ReadInt32();
            if (count < 0 || count > max) throw new InvalidDataException("Scrap asset count");
            return count;
        }

        /// <summary>
        /// Rejects NaN and infinities so that no non-finite value reaches the mesh data.
        /// </summary>
        private static float[] Values(BinaryReader reader, int count)
        {
            float[] values = new float[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = reader.ReadSingle();
                if (float.IsNaN(values[i]) || float.IsInfinity(values[i])) throw new InvalidDataException("Non-finite scrap");
            }
            return values;
        }

        public static ScrapAssetData Read(string file)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
            {
                if (reader.ReadInt32() != Magic) throw new InvalidDataException("Unsupported scrap asset");
                // The key length is in bytes, up to 128, and the key is decoded as UTF-8.
                int keyLength = Count(reader, 128);
                ScrapAssetData asset = new ScrapAssetData { Key = Encoding.UTF8.GetString(reader.ReadBytes(keyLength)) };
                asset.Materials = new ScrapMaterialData[Count(reader, 16)];
                for (int m = 0; m < asset.Materials.Length; m++)
                    asset.Materials[m] = new ScrapMaterialData { Color = Values(reader, 4), Emission = Values(reader, 3) };
                asset.Lods = new ScrapMeshData[Count(reader, 4)];
                // An asset with fewer than two LODs is rejected.
                if (asset.Lods.Length < 2) throw new InvalidDataException("Scrap needs LODs");
                for (int l = 0; l < asset.Lods.Length; l++)
                {
                    int vertexCount = Count(reader, 20000);
                    // Six floats per vertex, so a LOD holds at most 120000 vertex floats.
                    ScrapMeshData mesh = new ScrapMeshData { Vertices = Values(reader, vertexCount * 6) };
                    int submeshCount = Count(reader, 16);
                    mesh.Materials = new int[submeshCount];
                    mesh.Indices = new int[submeshCount][];
                    for (int s = 0; s < submeshCount; s++)
                    {
                        mesh.Materials[s] = reader.ReadInt32();
                        // A submesh's material index must refer to a material already read.
                        if (mesh.Materials[s] < 0 || mesh.Materials[s] >= asset.Materials.Length) throw new InvalidDataException("Scrap material");
                        mesh.Indices[s] = new int[Count(reader, 120000)];
                        // The index count must form whole triangles.
                        if (mesh.Indices[s].Length % 3 != 0) throw new InvalidDataException("Scrap triangles");
                        for (int i = 0; i < mesh.Indices[s].Length; i++)
                        {
                            int index = reader.ReadInt32();
                            if (index < 0 || index >= vertexCount) throw new InvalidDataException("Scrap index");
                            mesh.Indices[s][i] = index;
                        }
                    }
                    asset.Lods[l] = mesh;
                }
                // The file must end exactly after the last index, so any extra data is an error
                // rather than being ignored.
                if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing scrap bytes");
                return asset;
            }
        }
    }

    public sealed class ScrapMaterialData
    {
        public float[] Color;
        public float[] Emission;
    }

    public sealed class ScrapMeshData
    {
        /// <summary>
        /// Flat array with six floats per vertex, as Read fills it.
        /// </summary>
        public float[] Vertices;
        public int[] Materials;
        /// <summary>
        /// One triangle index list per submesh, parallel to Materials.
        /// </summary>
        public int[][] Indices;
    }

    public struct CaineRoutePose
    {
        public UnityEngine.Vector3 Position;
        public UnityEngine.Vector3 Direction;
        public bool Airborne;
    }

    public enum CircusMotionKind
    {
        Carousel,
        Wheel,
        Gondola,
        Horse,
        Eye,
        ClownWave,
        Mummy,
        MummyLeg,
        MummyArm,
    }

    public struct CircusPatrolPose
    {
        public UnityEngine.Vector3 Position;
        public UnityEngine.Vector3 Direction;
        public bool Walking;
    }

    public enum HorrorScrapSize
    {
        Small,
        Medium,
        Large,
    }

    /// <summary>
    /// Parkour marks a gated corridor of two or three cells. Fragile marks a single dead-end cell,
    /// the only kind Validate allows to stay unreachable.
    /// </summary>
    public enum MazeHazardKind
    {
        Parkour,
        Fragile,
    }
}
