/*
 * Defines the fixed scrap items with their value ranges, rarity and weight. It also turns a value
 * multiplier into a range of unscaled draws. Each item's network identifier is a stable FNV-1a
 * hash of a string built from its key.
 */
using System;

namespace CircusLabyrinth
{
    /// <summary>One original item's immutable definition and catalog-owned rarity.</summary>
    public sealed class HorrorScrapDefinition
    {
        public readonly string Key;
        public readonly string Name;
        public readonly HorrorScrapSize Size;
        public readonly int Min;
        public readonly int Max;
        public readonly int Rarity;
        public readonly float Weight;
        public bool TwoHanded => Size == HorrorScrapSize.Large;
        public uint NetworkHash => HorrorScrapCatalog.Hash("SylaRa.CircusLabyrinth.Scrap." + Key + ".v1");
        public HorrorScrapDefinition(string key, string name, HorrorScrapSize size, int min, int max, int rarity, float weight)
        { Key = key; Name = name; Size = size; Min = min; Max = max; Rarity = rarity; Weight = weight; }
        /// <summary>
        /// Returns a half-open range of unscaled values; for example, Min 40, Max 68 and multiplier
        /// 2 give (20, 35), because 20 * 2 = 40 and 34 * 2 = 68.
        /// </summary>
        public (int, int) SpawnBounds(float multiplier)
        {
            // Multipliers that are NaN, infinite or not positive leave values unscaled, giving
            // (Min, Max + 1).
            if (float.IsNaN(multiplier) || float.IsInfinity(multiplier) || multiplier <= 0f)
                return (Min, Max + 1);
            multiplier = Math.Max(0.001f, Math.Min(100f, multiplier));
            int lower = (int)Math.Ceiling(Min / (double)multiplier);
            int upperExclusive = (int)Math.Ceiling((Max + 1) / (double)multiplier);
            while ((int)(lower * multiplier) < Min) lower++;
            // Drops top values whose truncated product exceeds Max, but keeps at least one value
            // in the range.
            while (upperExclusive > lower + 1 && (int)((upperExclusive - 1) * multiplier) > Max)
                upperExclusive--;
            return (lower, Math.Max(lower + 1, upperExclusive));
        }
        public int ClampValue(int value) => Math.Max(Min, Math.Min(Max, value));
    }

    /// <summary>Fixed contract for the bone, pumpkin, cookie, specter, idol, tombstone, and head.</summary>
    public static class HorrorScrapCatalog
    {
        public static uint Hash(string value)
        {
            // Stable FNV-1a, independent of implementation-defined string hash codes.
            uint hash = 2166136261u;
            foreach (char c in value) { hash ^= c; unchecked { hash *= 16777619u; } }
            // Zero is remapped to 1, so a hash is never 0.
            return hash == 0u ? 1u : hash;
        }

        public static readonly HorrorScrapDefinition[] Items =
        {
            new("haunted_bone", "Haunted bone", HorrorScrapSize.Small, 40, 68, 35, 1.05f),
            new("cursed_pumpkin", "Cursed pumpkin", HorrorScrapSize.Small, 45, 80, 32, 1.08f),
            new("ghost_cookie", "Ghost cookie", HorrorScrapSize.Small, 40, 62, 38, 1.01f),
            new("little_specter", "Little specter", HorrorScrapSize.Medium, 58, 98, 27, 1.12f),
            new("bat_idol", "Bat idol", HorrorScrapSize.Medium, 55, 90, 28, 1.06f),
            new("cursed_tombstone", "Cursed tombstone", HorrorScrapSize.Large, 88, 120, 20, 1.45f),
            new("zombie_head", "Zombie head", HorrorScrapSize.Medium, 68, 115, 25, 1.18f)
        };
    }
}
