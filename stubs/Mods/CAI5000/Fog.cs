// Stand-in of CAI 5000's fog of war for this mod: the colony's sight grid, the fog drawn from it section by section
// (written through to the game's fog grid), and the switch that leaves CAI's fog out of fog checks.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CombatAI.Patches;
using Verse;

namespace CombatAI
{
    // A float per map cell.
    public class ITFloatGrid
    {
        private readonly CellIndices indices;
        private readonly float[] values;

        public ITFloatGrid(Map map)
        {
            indices = map.cellIndices;
            values = new float[indices.NumGridCells];
        }

        public float Get(int index) => values[index];
        public float Get(IntVec3 cell) => Get(indices.CellToIndex(cell));
        public void Set(int index, float value) => values[index] = value;
    }

    public class SightGrid
    {
        public const float Radius = 10f;
        private readonly Map map;
        // 1 where a pawn sees the cell, 0 elsewhere.
        public ITFloatGrid gridFog;

        public SightGrid(Map map)
        {
            this.map = map;
            gridFog = new ITFloatGrid(map);
        }

        public void Update(List<Pawn> pawns)
        {
            for (int i = 0; i < map.cellIndices.NumGridCells; i++) gridFog.Set(i, 0f);
            foreach (Pawn pawn in pawns)
                foreach (IntVec3 c in GenRadial.RadialCellsAround(pawn.Position, Radius, true))
                    if (c.InBounds(map)) gridFog.Set(map.cellIndices.CellToIndex(c), 1f);
        }
    }

    public class MapComponent_FogGrid : MapComponent
    {
        public SightGrid sight;
        // The cells drawn as fog.
        public readonly bool[] fogged;
        private readonly List<ISection> sections = new List<ISection>();

        public MapComponent_FogGrid(Map map) : base(map)
        {
            sight = new SightGrid(map);
            fogged = new bool[map.cellIndices.NumGridCells];
            for (int i = 0; i < fogged.Length; i += ISection.Cells) sections.Add(new ISection(this, i, System.Math.Min(i + ISection.Cells, fogged.Length)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void MapComponentUpdate()
        {
            foreach (ISection section in sections) section.Update();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteNativeFogBit(int index, bool fogged) => map.fogGrid.fogGrid.Set(index, fogged);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsFogged(int index) => !FogGrid_IsFogged_Patch.Suppressed && fogged[index];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsFogged(IntVec3 cell) => cell.InBounds(map) && IsFogged(map.cellIndices.CellToIndex(cell));
    }

    // A run of cells whose fog is updated together.
    public class ISection
    {
        public const int Cells = 256;
        private readonly MapComponent_FogGrid comp;
        private readonly int from, to;

        public ISection(MapComponent_FogGrid comp, int from, int to)
        {
            this.comp = comp;
            this.from = from;
            this.to = to;
        }

        // Fogs the cells no one sees; a change is written to the game's fog grid on the main thread.
        public void Update()
        {
            MapComponent_FogGrid fog = comp;
            ITFloatGrid grid = fog.sight.gridFog;
            AsyncActions async = fog.map.GetComponent<MapComponent_CombatAI>().asyncActions;
            void SetCell(int index)
            {
                bool fogged = grid.Get(index) <= 0f;
                if (fog.fogged[index] == fogged) return;
                fog.fogged[index] = fogged;
                async.EnqueueMainThreadAction(() => fog.WriteNativeFogBit(index, fogged));
            }
            for (int i = from; i < to; i++) SetCell(i);
        }
    }
}

namespace CombatAI.Patches
{
    // While suppressed (pushes and pops nest), CAI's own fog is left out of fog checks.
    public static class FogGrid_IsFogged_Patch
    {
        private static int suppressed;

        public static bool Suppressed => suppressed > 0;

        public static void PushSuppressCAIFogOnly() => suppressed++;

        public static void PopSuppressCAIFogOnly() => suppressed--;
    }
}
