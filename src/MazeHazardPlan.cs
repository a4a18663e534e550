/*
 * Describes a hazard as a chain of up to three maze cells, with a direction, kind, floor and
 * optional reward. It also holds the gap, warning and fragile-panel constants; -1 marks an unused
 * cell field.
 */
using System;

namespace CircusLabyrinth
{
    public sealed class ParkourRewardPlan
    {
        public string ItemKey;
        public int Value;
    }

    /// <summary>Canonical logical data for one multi-cell construction route.</summary>
    public sealed class MazeHazardPlan
    {
        public int Id;
        public int Cell;
        public int SecondCell = -1;
        public int ThirdCell = -1;
        public int Direction;
        public MazeHazardKind Kind;
        public ParkourRewardPlan Reward;
        public int EmergencyDoor = -1;
        public int Floor;
        public int LandingCell = -1;
        public const float JumpGap = 2.2f;
        public const float FragileGap = 3f;
        public const float WarningSeconds = 0.9f;
        public const float FragileHalfLength = 1.5f;
        /// <summary>
        /// Parkour pits span 7 units per cell, so 21 with three cells and 14 with two; other kinds are
        /// 7.
        /// </summary>
        public float Length => Kind == MazeHazardKind.Parkour
            ? ThirdCell >= 0 ? 21 : 14 : 7;
        /// <summary>
        /// Gives the last filled cell of the chain: ThirdCell, else SecondCell, else Cell.
        /// </summary>
        public int NearCell => ThirdCell >= 0 ? ThirdCell : SecondCell >= 0 ? SecondCell : Cell;
        /// <summary>
        /// Rejecting negative cells keeps the -1 placeholders from matching unused slots.
        /// </summary>
        public bool Contains(int cell) => cell >= 0 &&
            (Cell == cell || SecondCell == cell || ThirdCell == cell);

        /// <summary>
        /// Coordinates are relative to the panel centre and must lie within 2.98 sideways,
        /// FragileHalfLength lengthwise and 0.3 up or down.
        /// </summary>
        public static bool OnFragileSurface(float x, float y, float z)
        {
            return Math.Abs(x) < 2.98f && Math.Abs(z) < FragileHalfLength &&
                y > -0.3f && y < 0.3f;
        }
    }
}
