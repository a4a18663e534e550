/*
 * Builds a maze from a seed by a depth-first carve from MainCell driven by an xorshift generator,
 * then opens a few extra passages to form loops. It then validates that every cell is reachable
 * and every passage is mirrored on both sides. Each cell stores its open sides as bit flags in
 * Openings, and Fingerprint hashes them. The same width, height and seed give the same maze.
 */
using System;
using System.Collections.Generic;

namespace CircusLabyrinth
{
    /// <summary>Deterministic connected maze shared by host and all clients.</summary>
    public sealed class MazeLayout
    {
        /// <summary>
        /// Bit d matches Neighbour direction d: 0 is +Width (North), 1 is +1, 2 is -Width and 3 is
        /// -1, so (d + 2) % 4 is the opposite side.
        /// </summary>
        public const byte North = 1, East = 2, South = 4, West = 8;
        public readonly int Width, Height;
        public int MainCell => Width / 2;
        /// <summary>
        /// Cells are numbered y * Width + x; CarouselCell is the first column and WheelCell the
        /// last column of row Height - 3, which the minimum height of 5 keeps in range.
        /// </summary>
        public int CarouselCell => (Height - 3) * Width;
        public int WheelCell => (Height - 3) * Width + Width - 1;
        public readonly int Seed;
        public readonly byte[] Openings;
        private uint state;

        public MazeLayout(int width, int height, int seed)
        {
            if (width < 5 || height < 5 || width > 65 || height > 65)
                throw new ArgumentOutOfRangeException("Maze dimensions must be between 5 and 65.");
            Width = width; Height = height; Seed = seed;
            // The seed is mixed before use, and a zero state is replaced because xorshift would
            // then return zero forever.
            Openings = new byte[width * height]; state = unchecked((uint)(seed ^ unchecked((int)0x9E3779B9)));
            if (state == 0) state = 0x6D2B79F5;
            var visited = new bool[Openings.Length];
            var stack = new Stack<int>(); stack.Push(MainCell); visited[MainCell] = true;
            int[] candidates = new int[4];
            // Backtracking extends from the stack top to a random unvisited neighbour, or pops
            // when none is left, which produces a spanning tree.
            while (stack.Count > 0)
            {
                int current = stack.Peek(); int count = 0;
                for (int d = 0; d < 4; d++) { int n = Neighbour(current, d); if (n >= 0 && !visited[n]) candidates[count++] = d; }
                if (count == 0) { stack.Pop(); continue; }
                int direction = candidates[Next(count)]; int next = Neighbour(current, direction);
                Connect(current, next, direction); visited[next] = true; stack.Push(next);
            }
            // Roughly 9% of cells open one extra passage, adding loops.
            for (int c = 0; c < Openings.Length; c++) if (Next(100) < 9)
            {
                int direction = Next(4); int n = Neighbour(c, direction);
                if (n >= 0) Connect(c, n, direction);
            }
            Validate();
        }

        /// <summary>
        /// One xorshift step; the result lies in 0 to max - 1.
        /// </summary>
        private int Next(int max) { unchecked { state ^= state << 13; state ^= state >> 17; state ^= state << 5; } return unchecked((int)(state % (uint)max)); }
        private void Connect(int c, int n, int d) { Openings[c] |= (byte)(1 << d); Openings[n] |= (byte)(1 << ((d + 2) % 4)); }
        public int Neighbour(int c, int direction)
        {
            int x = c % Width, y = c / Width;
            switch (direction)
            {
                case 0: return y + 1 < Height ? c + Width : -1;
                case 1: return x + 1 < Width ? c + 1 : -1;
                case 2: return y > 0 ? c - Width : -1;
                case 3: return x > 0 ? c - 1 : -1;
                default: throw new ArgumentOutOfRangeException(nameof(direction));
            }
        }

        public int[] Distances(int start)
        {
            var distances = new int[Openings.Length]; for (int i = 0; i < distances.Length; i++) distances[i] = -1;
            // Breadth-first search over open sides, so each entry is the fewest steps from start,
            // or -1 if the cell is unreached.
            var queue = new Queue<int>(); queue.Enqueue(start); distances[start] = 0;
            while (queue.Count > 0)
            {
                int current = queue.Dequeue();
                for (int d = 0; d < 4; d++) if ((Openings[current] & (1 << d)) != 0)
                {
                    int next = Neighbour(current, d);
                    if (next < 0) throw new InvalidOperationException("An opening leaves the maze.");
                    if (distances[next] < 0) { distances[next] = distances[current] + 1; queue.Enqueue(next); }
                }
            }
            return distances;
        }

        public void Validate()
        {
            int[] distances = Distances(MainCell);
            for (int c = 0; c < Openings.Length; c++)
            {
                if (distances[c] < 0) throw new InvalidOperationException("Unreachable maze cell: " + c);
                for (int d = 0; d < 4; d++) if ((Openings[c] & (1 << d)) != 0)
                {
                    int n = Neighbour(c, d);
                    if (n < 0 || (Openings[n] & (1 << ((d + 2) % 4))) == 0)
                        throw new InvalidOperationException("Non-reciprocal passage.");
                }
            }
        }

        /// <summary>
        /// FNV-1a over the opening bytes in cell order, written as eight hex digits.
        /// </summary>
        public string Fingerprint()
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (byte b in Openings) hash = (hash ^ b) * 16777619;
                return hash.ToString("X8");
            }
        }
    }
}
