// Stand-in of the game for this mod: Verse's pure utility statics and extension helpers, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    public static partial class Gen
    {
        /// <summary>
        /// The game's AltitudeLayer enum has more layers than this one, so a layer's number, and
        /// the altitude worked out from it, can differ from the game's.
        /// </summary>
        public static int HashCombineInt(int seed, int value) => (int)((uint)seed ^ ((uint)value + 2654435769u + ((uint)seed << 6) + ((uint)seed >> 2)));
    }

    public static partial class GenText
    {
        // Headless stand-in for the font: every character is taken as 7 pixels wide.
        private const float CharWidth = 7f;

        public static bool NullOrEmpty(this string str) => string.IsNullOrEmpty(str);

        public static bool EqualsIgnoreCase(this string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public static string CapitalizeFirst(this string str) => string.IsNullOrEmpty(str) ? str : char.ToUpperInvariant(str[0]) + str.Substring(1);

        public static string Truncate(this string str, float width)
        {
            if (str == null || str.Length * CharWidth <= width) return str;
            int keep = Math.Max(0, (int)(width / CharWidth) - 3);
            return str.Substring(0, Math.Min(keep, str.Length)) + "...";
        }
    }

    public static partial class GenColor
    {
        // Equal when every channel differs by less than half a byte step.
        public static bool IndistinguishableFrom(this Color colA, Color colB) =>
            Math.Abs(colA.r - colB.r) < 0.005f && Math.Abs(colA.g - colB.g) < 0.005f && Math.Abs(colA.b - colB.b) < 0.005f && Math.Abs(colA.a - colB.a) < 0.005f;
    }

    public static partial class GenCollection
    {
        public static bool NullOrEmpty<T>(this IEnumerable<T> list) => list == null || !list.Any();

        public static bool Any<T>(this List<T> list, Predicate<T> predicate) => list.Exists(predicate);
    }

    public static partial class Translator
    {
        // No language data in the stand-in: a key translates to itself.
        public static TaggedString Translate(this string key) => new TaggedString(key);
    }

    public static partial class GenGrid
    {
        public static bool InBounds(this IntVec3 c, Map map)
        {
            IntVec3 size = map.Size;
            return c.x >= 0 && c.z >= 0 && c.x < size.x && c.z < size.z;
        }
    }

    public static partial class GenRadial
    {
        // The cells within radius of center, nearest first.
        public static IEnumerable<IntVec3> RadialCellsAround(IntVec3 center, float radius, bool useCenter)
        {
            int r = (int)Math.Ceiling(radius);
            float r2 = radius * radius;
            var cells = new List<IntVec3>();
            for (int dx = -r; dx <= r; dx++)
                for (int dz = -r; dz <= r; dz++)
                {
                    if (dx * dx + dz * dz > r2 || (!useCenter && dx == 0 && dz == 0)) continue;
                    cells.Add(new IntVec3(center.x + dx, center.y, center.z + dz));
                }
            return cells.OrderBy(c => (c - center).LengthHorizontalSquared).ThenBy(c => c.z).ThenBy(c => c.x).ToList();
        }
    }

    public static partial class Vector3Utility
    {
        public static Vector3 WithY(this Vector3 v, float y) => new Vector3(v.x, y, v.z);
    }

    public static partial class IntVec3Utility
    {
        public static IntVec3 ToIntVec3(this Vector3 vect) => new IntVec3((int)Math.Floor(vect.x), 0, (int)Math.Floor(vect.z));
    }

    public static partial class GenUI
    {
        public static Rect ContractedBy(this Rect rect, float margin) => new Rect(rect.x + margin, rect.y + margin, rect.width - margin * 2f, rect.height - margin * 2f);
    }

    public enum AltitudeLayer : byte
    {
        Terrain,
        TerrainScatter,
        Floor,
        FloorEmplacement,
        Shadows,
        SmallWire,
        LowPlant,
        Filth,
        Item,
        Conduits,
        Building,
        Pawn,
        ItemImportant,
        PawnState,
        Blueprint,
        MetaOverlays,
        Weather,
        MoteOverhead
    }

    public static partial class Altitudes
    {
        // Each layer sits a fixed step above the previous one.
        private const float LayerSpacing = 0.3846154f;

        public static float AltitudeFor(this AltitudeLayer alt) => (int)alt * LayerSpacing;
    }
}
