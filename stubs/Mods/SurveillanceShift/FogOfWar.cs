// Stand-in of Surveillance Shift for this mod: the player's awareness setting, the once-a-frame answer to whose eyes
// limited awareness sees through, and the map's fog of war computed from it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;

namespace SurveillanceShift
{
    public enum AwarenessMode { Off, Limited }

    public static class State
    {
        public static AwarenessMode AwarenessMode;

        public static bool IsLimitedAwareness { [MethodImpl(MethodImplOptions.NoInlining)] get => AwarenessMode == AwarenessMode.Limited; }
    }

    public static class ModCompatibility
    {
        public static int lastCacheFrame = -1;
        // The selected pawn; "authentic" would mean a Perspective Shift character, which this stand-in never reads.
        public static Pawn cachedAwarenessPawn;
        public static bool cachedAwarenessAuthentic;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EnsureFrameCache()
        {
            if (lastCacheFrame == Time.frameCount) return;
            lastCacheFrame = Time.frameCount;
            cachedAwarenessPawn = Find.Selector.SingleSelectedThing as Pawn;
            cachedAwarenessAuthentic = false;
        }
    }

    public class MapComponent_FogOfWar : MapComponent
    {
        public const float SightRadius = 6f;
        // The cells the player sees: around the awareness pawn when awareness is limited, else around every colonist.
        public readonly bool[] visible;

        public MapComponent_FogOfWar(Map map) : base(map)
        {
            visible = new bool[map.cellIndices.NumGridCells];
        }

        // Draws the fog over the cells not visible (drawing does nothing here).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void MapComponentUpdate() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateVisibility(bool instant, Pawn viewer)
        {
            ModCompatibility.EnsureFrameCache();
            Pawn eyes = viewer ?? (State.IsLimitedAwareness ? ModCompatibility.cachedAwarenessPawn : null);
            List<Pawn> viewers = eyes != null ? new List<Pawn> { eyes } : map.mapPawns.FreeColonistsSpawned;
            Array.Clear(visible);
            foreach (Pawn pawn in viewers)
                foreach (IntVec3 c in GenRadial.RadialCellsAround(pawn.Position, SightRadius, true))
                    if (c.InBounds(map)) visible[map.cellIndices.CellToIndex(c)] = true;
        }
    }
}
