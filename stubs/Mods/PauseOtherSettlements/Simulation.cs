// Stand-in of the mod Pause Other Settlements Simulation for this mod: which maps are simulated, and the pause and
// name state it keeps with the world.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RimWorld.Planet;
using Verse;

namespace PauseOtherSettlementsSimulation
{
    public static class SimulationManager
    {
        public static HashSet<Map> mapsCurrentlyPaused = new HashSet<Map>();
        public static Dictionary<Map, bool> mapSimulationCache = new Dictionary<Map, bool>();
        public static int simulationCacheTick = -1;

        private static CustomNameWorldComponent State => Find.World?.GetComponent<CustomNameWorldComponent>();

        // The map the player is looking at always runs; another runs unless it is paused. Answers are kept for
        // the settings' cacheTicks.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ShouldSimulateMap(Map map)
        {
            if (map == Find.CurrentMap || !PauseOtherSettlementsSimulation.Settings.pauseOtherSettlements) return true;
            int tick = Find.TickManager.TicksGame;
            if (tick - simulationCacheTick >= PauseOtherSettlementsSimulation.Settings.cacheTicks)
            {
                mapSimulationCache.Clear();
                simulationCacheTick = tick;
            }
            if (!mapSimulationCache.TryGetValue(map, out bool simulate))
            {
                CustomNameWorldComponent state = State;
                simulate = state == null || !(state.pausedTiles.Contains(map.Tile) || state.pausedAnomalyMaps.Contains(map.uniqueID));
                mapSimulationCache[map] = simulate;
                if (simulate) mapsCurrentlyPaused.Remove(map);
                else mapsCurrentlyPaused.Add(map);
            }
            return simulate;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetSettlementPaused(int tileId, bool paused) => SetPaused(State?.pausedTiles, tileId, paused);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetAnomalyMapPaused(int mapUniqueId, bool paused) => SetPaused(State?.pausedAnomalyMaps, mapUniqueId, paused);

        // Every map's settlement at once.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetAllSettlementsPaused(bool paused)
        {
            foreach (Map map in Find.Maps) SetPaused(State?.pausedTiles, map.Tile, paused);
        }

        internal static void SetPaused(List<int> ids, int id, bool paused)
        {
            if (ids == null) return;
            ids.Remove(id);
            if (paused) ids.Add(id);
            mapSimulationCache.Clear();
        }
    }

    public static class CaravanSimulationSystem
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetCaravanPaused(Caravan caravan, bool paused) =>
            SimulationManager.SetPaused(Find.World?.GetComponent<CustomNameWorldComponent>()?.pausedCaravans, caravan.ID, paused);
    }

    public class CustomNameWorldComponent : WorldComponent
    {
        public Map lastCurrentMap;
        public bool autoPauseNewSettlements = true;
        public List<int> pausedTiles = new List<int>();
        public List<int> pausedAnomalyMaps = new List<int>();
        public List<int> pausedCaravans = new List<int>();
        public Dictionary<int, string> customNames = new Dictionary<int, string>();

        public CustomNameWorldComponent(World world) : base(world) { }

        // When the player looks at another map, every map's answer is worked out anew.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void WorldComponentTick()
        {
            if (Find.CurrentMap == lastCurrentMap) return;
            lastCurrentMap = Find.CurrentMap;
            SimulationManager.mapSimulationCache.Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCustomName(int tileId, string name) => customNames[tileId] = name;

        public override void ExposeData()
        {
            Scribe_Values.Look(ref autoPauseNewSettlements, "autoPauseNewSettlements", true);
            Scribe_Collections.Look(ref pausedTiles, "pausedTiles", LookMode.Value);
            Scribe_Collections.Look(ref pausedAnomalyMaps, "pausedAnomalyMaps", LookMode.Value);
            Scribe_Collections.Look(ref pausedCaravans, "pausedCaravans", LookMode.Value);
            Scribe_Collections.Look(ref customNames, "customNames", LookMode.Value, LookMode.Value);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                pausedTiles ??= new List<int>();
                pausedAnomalyMaps ??= new List<int>();
                pausedCaravans ??= new List<int>();
                customNames ??= new Dictionary<int, string>();
            }
        }
    }
}
