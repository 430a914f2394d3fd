// Stand-in of the game for this mod: map types, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using RimWorld;
using RimWorld.Planet;

namespace RimWorld
{
    public abstract partial class Bill : ILoadReferenceable
    {
        public RecipeDef recipe;
        public Precept_ThingStyle precept;
        public BillStack billStack;
        public int loadID = -1;
        public int nextTickToSearchForIngredients;
        public bool suspended;

        public Bill(RecipeDef recipe, Precept_ThingStyle precept = null)
        {
            this.recipe = recipe;
            this.precept = precept;
            loadID = Find.UniqueIDsManager?.GetNextBillID() ?? -1;
        }

        public string GetUniqueLoadID() => "Bill_" + loadID;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Rect DoInterface(float x, float y, float width, int index) => new Rect(x, y, width, 53f);
    }

    public partial class Bill_Production : Bill
    {
        public BillRepeatModeDef repeatMode;

        public Bill_Production(RecipeDef recipe, Precept_ThingStyle precept = null) : base(recipe, precept) { }
    }

    public partial class BillStack
    {
        public IBillGiver billGiver;
        public List<Bill> bills = new List<Bill>();

        public BillStack(IBillGiver giver) { billGiver = giver; }

        public List<Bill> Bills => bills;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddBill(Bill bill)
        {
            bill.billStack = this;
            bills.Add(bill);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Delete(Bill bill)
        {
            bills.Remove(bill);
            bill.billStack = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reorder(Bill bill, int offset)
        {
            int i = bills.IndexOf(bill);
            int to = i + offset;
            if (i < 0 || to < 0 || to >= bills.Count) return;
            bills.RemoveAt(i);
            bills.Insert(to, bill);
        }
    }

    public static partial class BillUtility
    {
        /// <summary>
        /// This always makes a Bill_Production here, while the game makes other bill kinds for some
        /// recipes, such as those that make an unfinished thing first.
        /// </summary>
        public static Bill MakeNewBill(this RecipeDef recipe, Precept_ThingStyle precept = null) => new Bill_Production(recipe, precept);

        // Every bill of every bill giver spawned on a map.
        public static IEnumerable<Bill> GlobalBills()
        {
            if (Find.Maps == null) yield break;
            foreach (Map map in Find.Maps)
                foreach (Thing t in map.listerThings.AllThings.ToList())
                    if (t is IBillGiver giver && giver.BillStack != null)
                        foreach (Bill b in giver.BillStack.Bills.ToList())
                            yield return b;
        }
    }

    public partial interface IBillGiver
    {
        BillStack BillStack { get; }
    }

    public partial class Building_WorkTable : Building, IBillGiver
    {
        public BillStack billStack;

        public Building_WorkTable() { billStack = new BillStack(this); }

        public BillStack BillStack => billStack;
    }

    public partial class CompForbiddable : ThingComp
    {
        public bool forbiddenInt;

        public bool Forbidden
        {
            get => forbiddenInt;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => forbiddenInt = value;
        }
    }

    public static partial class ForbidUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsForbidden(this Thing t, Pawn pawn) =>
            (t as ThingWithComps)?.AllComps?.OfType<CompForbiddable>().FirstOrDefault()?.Forbidden == true;
    }

    public partial class CompAssignableToPawn : ThingComp
    {
        public List<Pawn> assignedPawns = new List<Pawn>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void TryAssignPawn(Pawn pawn)
        {
            if (!assignedPawns.Contains(pawn)) assignedPawns.Add(pawn);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void TryUnassignPawn(Pawn pawn, bool sort = true, bool uninstall = false) => assignedPawns.Remove(pawn);
    }

    public partial class CompAssignableToPawn_Bed : CompAssignableToPawn
    {
        // A pawn sleeps in one bed: assigning here takes it out of the others on the map.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void TryAssignPawn(Pawn pawn)
        {
            Map map = parent?.Map;
            if (map != null)
                foreach (Thing t in map.listerThings.AllThings)
                    if (t is ThingWithComps other && other != parent)
                        foreach (CompAssignableToPawn_Bed bed in other.AllComps.OfType<CompAssignableToPawn_Bed>())
                            bed.assignedPawns.Remove(pawn);
            base.TryAssignPawn(pawn);
        }
    }

    public partial class CompAssignableToPawn_Throne : CompAssignableToPawn
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void TryAssignPawn(Pawn pawn)
        {
            assignedPawns.Clear();
            base.TryAssignPawn(pawn);
        }
    }

    public partial class CompTempControl : ThingComp
    {
        public float targetTemperature = 21f;

        // One degree down or up, in the display unit.
        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            // Only these two one-degree commands are offered here, while the game's comp also
            // offers larger steps and a reset to the default.
            yield return new Command_Action { defaultLabel = "Lower temperature", action = () => targetTemperature += RoundedToCurrentTempModeOffset(-1f) };
            yield return new Command_Action { defaultLabel = "Raise temperature", action = () => targetTemperature += RoundedToCurrentTempModeOffset(1f) };
        }

        public override void PostExposeData() => Scribe_Values.Look(ref targetTemperature, "targetTemperature", 21f);

        // The offset converted to the display unit, rounded there, and converted back.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float RoundedToCurrentTempModeOffset(float celsiusTemp)
        {
            float factor = Prefs.TemperatureMode == TemperatureDisplayMode.Fahrenheit ? 1.8f : 1f;
            return (float)Math.Round(celsiusTemp * factor) / factor;
        }
    }

    public partial class Filth : Thing { }

    public partial struct QualityRange : IEquatable<QualityRange>
    {
        public QualityCategory min;
        public QualityCategory max;

        public QualityRange(QualityCategory min, QualityCategory max)
        {
            this.min = min;
            this.max = max;
        }

        public static bool operator ==(QualityRange a, QualityRange b) => a.min == b.min && a.max == b.max;
        public static bool operator !=(QualityRange a, QualityRange b) => !(a == b);
        public bool Equals(QualityRange other) => this == other;
        public override bool Equals(object obj) => obj is QualityRange q && this == q;
        public override int GetHashCode() => HashCode.Combine(min, max);
        public override string ToString() => min + "~" + max;
    }

    public enum StoragePriority : byte
    {
        Unstored,
        Low,
        Normal,
        Preferred,
        Important,
        Critical
    }

    public partial class StorageSettings
    {
        public IStoreSettingsParent owner;
        public ThingFilter filter;
        public StoragePriority priorityInt = StoragePriority.Normal;

        public StorageSettings() { filter = new ThingFilter(TryNotifyChanged); }
        public StorageSettings(IStoreSettingsParent owner) : this() { this.owner = owner; }

        public StoragePriority Priority
        {
            get => priorityInt;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                priorityInt = value;
                TryNotifyChanged();
            }
        }

        private void TryNotifyChanged() => owner?.Notify_SettingsChanged();
    }

    public partial interface IStoreSettingsParent
    {
        StorageSettings GetStoreSettings();
        void Notify_SettingsChanged();
    }

    public partial interface IHaulDestination : IStoreSettingsParent { }
    public partial interface IHaulSource : IStoreSettingsParent { }
    public partial interface ISlotGroupParent : IHaulDestination { }

    public partial class Zone_Stockpile : Zone, ISlotGroupParent
    {
        public StorageSettings settings;

        public Zone_Stockpile() { settings = new StorageSettings(this); }

        public StorageSettings GetStoreSettings() => settings;
        /// <summary>
        /// This is empty here, as it is on Building_Storage, while the game passes the change on to
        /// the map's hauling bookkeeping.
        /// </summary>
        public void Notify_SettingsChanged() { }
    }

    public abstract partial class Blueprint : ThingWithComps { }

    public partial class Blueprint_Build : Blueprint { }

    public abstract partial class Building_Turret : Building
    {
        public abstract Verb AttackVerb { get; }
    }

    public static partial class GenConstruct
    {
        // The blueprint of sourceDef (the ThingDef whose entityDefToBuild it is), spawned for the faction.
        public static Blueprint_Build PlaceBlueprintForBuild(BuildableDef sourceDef, IntVec3 center, Map map, Faction faction)
        {
            var blue = (Blueprint_Build)ThingMaker.MakeThing(DefDatabase<ThingDef>.AllDefsListForReading.First(d => d.entityDefToBuild == sourceDef));
            blue.SetFaction(faction);
            GenSpawn.Spawn(blue, center, map);
            return blue;
        }

        /// <summary>
        /// This only asks that both are spawned on the same map, while the game checks for a cell
        /// the pawn can stand on from which it touches the target.
        /// </summary>
        public static bool CanTouchTargetFromValidCell(Thing target, Pawn pawn) =>
            target != null && pawn != null && target.Spawned && pawn.Spawned && target.Map == pawn.Map;

        // The first other thing standing on the constructible's cell, apart from pawns and filth.
        public static Thing FirstBlockingThing(Thing constructible, Pawn pawnToIgnore)
        {
            // Only the single cell at Position is checked, and any other thing there blocks. The
            // game checks the whole footprint and asks the defs whether they block construction.
            if (constructible?.Map == null) return null;
            foreach (Thing t in constructible.Position.GetThingList(constructible.Map))
                if (t != constructible && t != pawnToIgnore && !(t is Pawn) && !(t is Filth) && !(t is Blueprint)) return t;
            return null;
        }
    }

    public partial class WealthWatcher
    {
        public Map map;
        public float wealthItems;
        public float wealthBuildings;
        public float wealthPawns;
        public int lastCountTick = -1;

        public WealthWatcher(Map map) { this.map = map; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecountIfNeeded()
        {
            if (lastCountTick < 0 || (Find.TickManager?.TicksGame ?? 0) - lastCountTick >= 5000) ForceRecount();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ForceRecount(bool allowDuringInit = false)
        {
            // No market values in the stand-in: every thing counts 1.
            wealthItems = wealthBuildings = wealthPawns = 0f;
            foreach (Thing t in map.listerThings.AllThings)
            {
                if (t is Pawn) wealthPawns += 1f;
                else wealthItems += t.stackCount;
            }
            lastCountTick = Find.TickManager?.TicksGame ?? 0;
        }
    }

    public partial class WeatherDecider
    {
        public Map map;
        public int curWeatherDuration = 10000;

        public WeatherDecider(Map map) { this.map = map; }
    }

    public partial class StatWorker
    {
        public Dictionary<Thing, float> temporaryStatCache;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetValue(Thing thing, bool applyPostProcess = true, int cacheStaleAfterTicks = -1)
        {
            // This always gives 0, cached or not, while the game computes the stat for the thing.
            if (cacheStaleAfterTicks >= 0 && temporaryStatCache != null && temporaryStatCache.TryGetValue(thing, out float cached)) return cached;
            float value = 0f;
            if (cacheStaleAfterTicks >= 0)
            {
                temporaryStatCache ??= new Dictionary<Thing, float>();
                temporaryStatCache[thing] = value;
            }
            return value;
        }
    }

    public partial interface IIncidentTarget { }

    public partial class IncidentParms
    {
        public IIncidentTarget target;
    }

    public partial class IncidentWorker
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool CanFireNowSub(IncidentParms parms) => true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool TryExecuteWorker(IncidentParms parms) => false;
    }

    public partial class IncidentWorker_SeasonalFlooding : IncidentWorker
    {
        // Reads the tile selected on the world map (ProgressionMP rewrites this read); no world
        // selector (no play UI) means no tile.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CanFireNowSub(IncidentParms parms)
        {
            try
            {
                PlanetTile tile = Find.WorldSelector.SelectedTile;
                return tile.Valid;
            }
            catch (NullReferenceException) { return false; }
        }
    }

    public partial class FiringIncident
    {
        public IncidentParms parms;
    }

    public partial class StorytellerComp
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual IEnumerable<FiringIncident> MakeIntervalIncidents(IIncidentTarget target)
        {
            yield break;
        }
    }
}

namespace Verse
{
    public partial class Map : IIncidentTarget
    {
        public CellIndices cellIndices = new CellIndices(default);
        public MapPawns mapPawns = new MapPawns();
        public ListerThings listerThings = new ListerThings();
        public ThingGrid thingGrid = new ThingGrid();
        public FogGrid fogGrid;
        public TerrainGrid terrainGrid;
        public ZoneManager zoneManager;
        public AreaManager areaManager;
        public ReservationManager reservationManager;
        public WealthWatcher wealthWatcher;
        public WeatherManager weatherManager;
        public WeatherDecider weatherDecider;
        public SkyManager skyManager = new SkyManager();
        public PowerNetManager powerNetManager = new PowerNetManager();
        public RegionGrid regionGrid = new RegionGrid();
        public RegionAndRoomUpdater regionAndRoomUpdater = new RegionAndRoomUpdater();
        public GlowGrid glowGrid = new GlowGrid();
        public MapBrightnessTracker brightnessTracker = new MapBrightnessTracker();

        public IntVec3 Size => cellIndices.Size;

        // Sizes the grids and makes the managers that keep a reference to the map; call once
        // on a new map before anything spawns on it (MapGenerator.GenerateMap does).
        public void ConstructContents(IntVec3 size)
        {
            cellIndices = new CellIndices(size);
            fogGrid = new FogGrid(this);
            terrainGrid = new TerrainGrid(this);
            zoneManager = new ZoneManager(this);
            areaManager = new AreaManager(this);
            reservationManager = new ReservationManager(this);
            wealthWatcher = new WealthWatcher(this);
            weatherManager = new WeatherManager(this);
            weatherDecider = new WeatherDecider(this);
            lordManager = new LordManager(this);
        }

        // Called by a thing when it spawns on / leaves this map.
        public void RegisterSpawnedThing(Thing t)
        {
            listerThings.Add(t);
            thingGrid.Register(t);
            if (t is Pawn p) mapPawns.RegisterPawn(p);
        }

        public void DeregisterSpawnedThing(Thing t)
        {
            listerThings.Remove(t);
            thingGrid.Deregister(t);
            if (t is Pawn p) mapPawns.DeRegisterPawn(p);
        }

        partial void TickThings()
        {
            foreach (Thing t in listerThings.AllThings.ToList())
                if (t.Spawned && !t.Destroyed) t.DoTick();
        }

        private List<Thing> savedThings;

        partial void ExposeContents()
        {
            int sizeX = Size.x, sizeZ = Size.z;
            Scribe_Values.Look(ref sizeX, "sizeX");
            Scribe_Values.Look(ref sizeZ, "sizeZ");
            IntVec3 size = new IntVec3(sizeX, 1, sizeZ);
            if (Scribe.mode == LoadSaveMode.Saving) savedThings = listerThings.AllThings.ToList();
            Scribe_Collections.Look(ref savedThings, "things", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars) ConstructContents(size);
            terrainGrid.ExposeData();
            if (Scribe.mode == LoadSaveMode.PostLoadInit && savedThings != null)
            {
                // Things were saved while spawned and are spawned again as they are loaded.
                foreach (Thing t in savedThings)
                    if (t != null) t.SpawnSetup(this, true);
                savedThings = null;
            }
            if (Scribe.mode == LoadSaveMode.Saving) savedThings = null;
        }
    }

    public partial class Building : ThingWithComps { }

    // A storage building such as a shelf, with its own storage settings.
    public partial class Building_Storage : Building, ISlotGroupParent
    {
        public StorageSettings settings;

        public Building_Storage() { settings = new StorageSettings(this); }

        public StorageSettings GetStoreSettings() => settings;
        public void Notify_SettingsChanged() { }
    }

    public partial class CellIndices
    {
        public IntVec3 Size;

        public CellIndices(IntVec3 size) { Size = size; }

        public int NumGridCells => Size.x * Size.z;
        public int CellToIndex(IntVec3 c) => c.z * Size.x + c.x;
    }

    public partial class MapPawns
    {
        public List<Pawn> pawnsSpawned = new List<Pawn>();

        public List<Pawn> AllPawnsSpawned => pawnsSpawned;
        public int AllPawnsSpawnedCount => pawnsSpawned.Count;
        public List<Pawn> AllPawns => pawnsSpawned.ToList();
        public List<Pawn> FreeColonists => AllPawns.Where(IsFreeColonist).ToList();
        public List<Pawn> FreeColonistsSpawned => pawnsSpawned.Where(IsFreeColonist).ToList();

        public List<Pawn> SpawnedPawnsInFaction(Faction faction) => pawnsSpawned.Where(p => p.Faction == faction).ToList();

        private static bool IsFreeColonist(Pawn p) => p.Faction != null && p.Faction == Faction.OfPlayer && p.RaceProps?.Humanlike == true;

        public void RegisterPawn(Pawn p)
        {
            if (!pawnsSpawned.Contains(p)) pawnsSpawned.Add(p);
        }

        public void DeRegisterPawn(Pawn p) => pawnsSpawned.Remove(p);
    }

    public partial class ListerThings
    {
        public List<Thing> allThings = new List<Thing>();

        public List<Thing> AllThings => allThings;

        public List<Thing> ThingsInGroup(ThingRequestGroup group) => ThingsMatching(ThingRequest.ForGroup(group));
        public List<Thing> ThingsMatching(ThingRequest req) => allThings.Where(req.Accepts).ToList();

        public void Add(Thing t)
        {
            if (!allThings.Contains(t)) allThings.Add(t);
        }

        public void Remove(Thing t) => allThings.Remove(t);
    }

    public enum ThingRequestGroup : byte
    {
        Undefined,
        Nothing,
        Everything,
        Pawn,
        Filth,
        BillGiver,
        Blueprint
    }

    public partial struct ThingRequest
    {
        public ThingRequestGroup group;

        public static ThingRequest ForGroup(ThingRequestGroup group) => new ThingRequest { group = group };

        public bool Accepts(Thing t)
        {
            if (t == null) return false;
            switch (group)
            {
                case ThingRequestGroup.Everything: return true;
                case ThingRequestGroup.Pawn: return t is Pawn;
                case ThingRequestGroup.Filth: return t is Filth;
                case ThingRequestGroup.BillGiver: return t is IBillGiver;
                case ThingRequestGroup.Blueprint: return t is Blueprint;
                default: return false;
            }
        }
    }

    public partial class ThingGrid
    {
        private readonly Dictionary<IntVec3, List<Thing>> things = new Dictionary<IntVec3, List<Thing>>();
        private static readonly List<Thing> Empty = new List<Thing>();

        public List<Thing> ThingsListAt(IntVec3 c) => things.TryGetValue(c, out var list) ? list : Empty;

        public void Register(Thing t)
        {
            if (!things.TryGetValue(t.Position, out var list)) things[t.Position] = list = new List<Thing>();
            if (!list.Contains(t)) list.Add(t);
        }

        public void Deregister(Thing t)
        {
            // The thing may have moved since it registered, so every cell list is searched.
            if (things.TryGetValue(t.Position, out var list) && list.Remove(t)) return;
            foreach (var l in things.Values) if (l.Remove(t)) return;
        }
    }

    public static partial class GridsUtility
    {
        public static List<Thing> GetThingList(this IntVec3 c, Map map) => map.thingGrid.ThingsListAt(c);

        // The building standing on the cell, if any.
        public static Building GetEdifice(this IntVec3 c, Map map) => map.thingGrid.ThingsListAt(c).OfType<Building>().FirstOrDefault();
    }

    public static partial class GenSight
    {
        // No walls block sight in the stand-in: two cells see each other when both are on the map.
        public static bool LineOfSight(IntVec3 start, IntVec3 end, Map map) => map != null && start.InBounds(map) && end.InBounds(map);
    }

    public static partial class GenView
    {
        // Motes and flecks are only made where this player's camera looks.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ShouldSpawnMotesAt(IntVec3 loc, Map map) =>
            map != null && loc.InBounds(map) && map == Find.CurrentMap && Find.CameraDriver.CurrentViewRect.Contains(loc);
    }

    // The floor laid on each cell; null where there is none.
    public partial class TerrainGrid
    {
        public Map map;
        public TerrainDef[] topGrid;

        public TerrainGrid(Map map)
        {
            this.map = map;
            topGrid = new TerrainDef[map.cellIndices.NumGridCells];
        }

        /// <summary>
        /// This is null on a cell with no floor, while in the game every cell has terrain and the
        /// terrain under a floor is kept in a separate grid.
        /// </summary>
        public TerrainDef TerrainAt(IntVec3 c) => topGrid[map.cellIndices.CellToIndex(c)];

        public void SetTerrain(IntVec3 c, TerrainDef newTerr) => topGrid[map.cellIndices.CellToIndex(c)] = newTerr;

        // The floored cells' indices and their floors.
        public void ExposeData()
        {
            List<int> cells = Enumerable.Range(0, topGrid.Length).Where(i => topGrid[i] != null).ToList();
            List<TerrainDef> floors = cells.Select(i => topGrid[i]).ToList();
            Scribe_Collections.Look(ref cells, "floorCells", LookMode.Value);
            Scribe_Collections.Look(ref floors, "floors", LookMode.Def);
            if (Scribe.mode == LoadSaveMode.LoadingVars && cells != null)
                for (int i = 0; i < cells.Count; i++) topGrid[cells[i]] = floors[i];
        }
    }

    public partial class FogGrid
    {
        public Map map;
        public NativeBitArray fogGrid;

        public FogGrid(Map map)
        {
            this.map = map;
            fogGrid = new NativeBitArray(map.cellIndices.NumGridCells);
        }

        public bool IsFogged(IntVec3 c) => c.InBounds(map) && fogGrid.IsSet(map.cellIndices.CellToIndex(c));
    }

    public abstract partial class Zone
    {
        public int ID = -1;
        public ZoneManager zoneManager;
        public List<IntVec3> cells = new List<IntVec3>();

        public Map Map => zoneManager?.map;
    }

    public partial class ZoneManager
    {
        public Map map;
        public List<Zone> allZones = new List<Zone>();
        private int nextZoneID;

        public ZoneManager(Map map) { this.map = map; }

        public List<Zone> AllZones => allZones;

        public void RegisterZone(Zone newZone)
        {
            newZone.zoneManager = this;
            if (newZone.ID < 0) newZone.ID = nextZoneID++;
            allZones.Add(newZone);
        }

    }

    public abstract partial class Area
    {
        public int ID = -1;
        public AreaManager areaManager;

        public Map Map => areaManager?.map;
    }

    public partial class Area_Allowed : Area { }

    public partial class AreaManager
    {
        public Map map;
        public List<Area> areas = new List<Area>();
        private int nextAreaID;

        public AreaManager(Map map) { this.map = map; }

        public List<Area> AllAreas => areas;

        public void Add(Area area)
        {
            area.areaManager = this;
            if (area.ID < 0) area.ID = nextAreaID++;
            areas.Add(area);
        }

    }

    public partial class ReservationManager
    {
        public partial class Reservation
        {
            public Pawn claimant;
            public Job job;
            public LocalTargetInfo target;
        }

        public Map map;
        public List<Reservation> reservations = new List<Reservation>();

        public ReservationManager(Map map) { this.map = map; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Reserve(Pawn claimant, Job job, LocalTargetInfo target, int maxPawns = 1, int stackCount = -1, bool errorOnFailed = true)
        {
            // A maxPawns above 1 always succeeds here, and stackCount and errorOnFailed are
            // ignored. The game counts the reservers against maxPawns and the stack, and logs a
            // failure when errorOnFailed is true.
            Pawn other = FirstRespectedReserver(target, claimant);
            if (other != null && maxPawns <= 1) return false;
            reservations.Add(new Reservation { claimant = claimant, job = job, target = target });
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Release(LocalTargetInfo target, Pawn claimant, Job job) =>
            reservations.RemoveAll(r => r.claimant == claimant && r.job == job && r.target.Equals(target));

        public Pawn FirstRespectedReserver(LocalTargetInfo target, Pawn claimant) =>
            reservations.FirstOrDefault(r => r.claimant != claimant && r.target.Equals(target))?.claimant;
    }

    public partial class WeatherManager
    {
        public Map map;
        public WeatherDef curWeather;
        public WeatherDef lastWeather;
        public int curWeatherAge;

        public WeatherManager(Map map) { this.map = map; }
    }

    public partial class SkyManager
    {
        public float curSkyGlowInt = 1f;
        public SkyTarget curSky = new SkyTarget { glow = 1f };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SkyTarget CurrentSkyTarget() => curSky;
    }

    public partial struct SkyTarget
    {
        public float glow;
    }

    // Ticked with the map; notes the clock and the camera's view when it last ticked.
    public partial class MapBrightnessTracker
    {
        public float lastTickTime;
        public CellRect lastViewRect;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick()
        {
            lastTickTime = Time.realtimeSinceStartup;
            lastViewRect = Find.CameraDriver.CurrentViewRect;
        }
    }

    public partial class PowerNetManager
    {
        /// <summary>
        /// This is empty, as are the region, room and glow updates below, while the game updates
        /// those structures in these calls.
        /// </summary>
        public void UpdatePowerNetsAndConnections_First() { }
    }

    public partial class RegionGrid
    {
        public void UpdateClean() { }
    }

    public partial class RegionAndRoomUpdater
    {
        public void TryRebuildDirtyRegionsAndRooms() { }
    }

    public partial class GlowGrid
    {
        public void GlowGridUpdate_First() { }
    }

    public partial struct GenStepParams { }

    public abstract partial class GenStep
    {
        public Def def;

        public abstract int SeedPart { get; }
        public abstract void Generate(Map map, GenStepParams parms);
    }

    // Places stacks of a thing on random cells of the map.
    public partial class GenStep_ScatterThings : GenStep
    {
        public ThingDef thingDef;
        public int count = 1;

        public override int SeedPart => 1158116095;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Generate(Map map, GenStepParams parms)
        {
            for (int i = 0; i < count; i++)
                GenSpawn.Spawn(ThingMaker.MakeThing(thingDef), new IntVec3(Rand.Range(0, map.Size.x), 0, Rand.Range(0, map.Size.z)), map);
        }
    }

    public static partial class MapGenerator
    {
        // Makes an empty map of the given size for the parent, runs the given steps and adds it
        // to the game.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Map GenerateMap(IntVec3 mapSize, MapParent parent, MapGeneratorDef mapGenerator, IEnumerable<GenStep> genSteps = null)
        {
            // The mapGenerator def is not read here, while the game runs the gen steps listed in
            // that def.
            Map map = new Map();
            map.uniqueID = Find.UniqueIDsManager.GetNextMapID();
            map.generationTick = Find.TickManager?.TicksGame ?? 0;
            map.Parent = parent;
            map.ConstructContents(mapSize);
            map.ConstructComponents();
            Current.Game.AddMap(map);
            if (genSteps != null)
                foreach (GenStep step in genSteps)
                    step.Generate(map, default);
            return map;
        }
    }

    public partial class ThingFilter : IExposable
    {
        public HashSet<ThingDef> allowedDefs = new HashSet<ThingDef>();
        public List<SpecialThingFilterDef> disallowedSpecialFilters = new List<SpecialThingFilterDef>();
        public FloatRange allowedHitPointsPercents = new FloatRange(0f, 1f);
        public QualityRange allowedQualities = new QualityRange((QualityCategory)0, (QualityCategory)6);
        public Action settingsChangedCallback;

        public ThingFilter() { }
        public ThingFilter(Action settingsChangedCallback) { this.settingsChangedCallback = settingsChangedCallback; }

        // The allowed defs are saved; the ranges and special filters keep their defaults.
        public void ExposeData()
        {
            List<ThingDef> defs = allowedDefs.ToList();
            Scribe_Collections.Look(ref defs, "allowedDefs", LookMode.Def);
            if (Scribe.mode == LoadSaveMode.LoadingVars) allowedDefs = new HashSet<ThingDef>(defs ?? new List<ThingDef>());
        }

    }
}
