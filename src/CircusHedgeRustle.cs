/*
 * Chooses a point beside a closed hedge near the listener for a rustle sound. It finds the
 * listener's floor and cell, checks the hedges of the surrounding 3 x 3 cells using the same side
 * rules as BuildStack, and keeps one in-range candidate at random. It returns false when there is
 * no stack, the listener is off every floor, or no hedge qualifies.
 */
using System;
using UnityEngine;

namespace CircusLabyrinth;

/// <summary>Picks a point on a nearby hedge for a leaf rustle sound.</summary>
public static class CircusHedgeRustle
{
    public const float MaxDistance = 8.5f;

    public static bool TryPosition(MazeStack stack, Vector3 listener, System.Random random,
        out Vector3 position)
    {
        position = default;
        if (stack == null) return false;
        // Adding 0.5 lets a listener slightly below a floor still count as on it; more than 3
        // above the floor counts as off it.
        int floor = (int)Math.Floor((listener.y + .5f) / MazeStack.FloorSpacing);
        if (floor < 0 || floor >= stack.Count
            || listener.y - floor * MazeStack.FloorSpacing > 3f) return false;

        var maze = stack.Floors[floor];
        float y = floor * MazeStack.FloorSpacing;
        // Inverts the cell-centre formula used below: column = round(x / CellSize) + Width / 2.
        int listenerColumn = (int)Math.Round(listener.x / CircusGeometry.CellSize) + maze.Width / 2;
        int listenerRow = (int)Math.Round(listener.z / CircusGeometry.CellSize) + maze.Height / 2;
        int found = 0;
        Vector3 selected = default;
        void Consider(int cell, int direction, Vector3 normal)
        {
            int across = maze.Neighbour(cell, direction);
            if ((maze.Openings[cell] & (1 << direction)) != 0
                || across >= 0 && stack.ConnectorRoom(floor, across) != 0) return;
            int column = cell % maze.Width, row = cell / maze.Width;
            Vector3 cellCenter = new((column - maze.Width / 2) * CircusGeometry.CellSize, y,
                (row - maze.Height / 2) * CircusGeometry.CellSize);
            Vector3 hedgeFace = cellCenter + normal * 3.5f;
            Vector3 along = new(normal.z, 0, -normal.x);
            Vector3 delta = listener - hedgeFace;
            float lateral = Vector3.Dot(delta, along);
            // A hedge is skipped unless the listener stands within 3.15 along it from its centre.
            if (Math.Abs(lateral) > 3.15f) return;

            float side = Vector3.Dot(delta, normal) >= 0 ? 1 : -1;
            // The sound starts up to 2.4 along the hedge and 1.225 out on the listener's side.
            Vector3 sprayOrigin = hedgeFace + along * Mathf.Clamp(lateral, -2.4f, 2.4f)
                + normal * (side * 1.225f);
            Vector3 direct = sprayOrigin - listener;
            direct.y = 0;
            if (direct.sqrMagnitude > MaxDistance * MaxDistance) return;
            // Reservoir sampling: the k-th candidate replaces the choice with chance 1/k, so every
            // candidate is equally likely in the end.
            if (random.Next(++found) == 0) selected = sprayOrigin;
        }

        for (int i = Math.Max(0, listenerRow - 1); i <= Math.Min(maze.Height - 1, listenerRow + 1); i++)
            for (int j = Math.Max(0, listenerColumn - 1); j <= Math.Min(maze.Width - 1, listenerColumn + 1); j++)
            {
                int cell = i * maze.Width + j;
                if (stack.ConnectorRoom(floor, cell) != 0) continue;
                Consider(cell, 0, Vector3.forward);
                Consider(cell, 3, Vector3.left);
                if (i == 0) Consider(cell, 2, Vector3.back);
                if (j == maze.Width - 1) Consider(cell, 1, Vector3.right);
            }
        if (found == 0) return false;
        // The height lands between 1.15 and 1.6 above the floor.
        selected.y = y + 1.15f
            + (float)random.NextDouble() * .45f;
        position = selected;
        return true;
    }
}
