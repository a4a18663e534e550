/*
 * Ties a patrol schedule to a floor, an index and a cell list.
 */
namespace CircusLabyrinth;

public sealed class CircusClownRoute
{
    public int Floor;
    public int Index;
    public int[] Cells;
    public CircusPatrol Patrol;
}
