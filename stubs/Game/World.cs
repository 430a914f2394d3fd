// Stand-in of the game for this mod: the world, world objects, caravans, trade, quests, research and rituals,
// written from the mod's calls.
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

namespace Verse
{
    public static partial class Find
    {
        // A game always has a world; it is made on first use.
        public static World World => Current.Game == null ? null : Current.Game.World ??= new World();
        public static WorldObjectsHolder WorldObjects => World?.worldObjects;
        public static WorldPawns WorldPawns => World?.worldPawns;
        public static WorldGrid WorldGrid => World?.grid;
        public static WorldRoutePlanner WorldRoutePlanner => World?.routePlanner;
        public static QuestManager QuestManager => Current.Game?.questManager;
        public static ResearchManager ResearchManager => Current.Game?.researchManager;
    }

    public partial class Game
    {
        public QuestManager questManager = new QuestManager();
        public ResearchManager researchManager = new ResearchManager();

        partial void ExposeDataMore()
        {
            Scribe_Deep.Look(ref questManager, "questManager");
            Scribe_Deep.Look(ref researchManager, "researchManager");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                questManager ??= new QuestManager();
                researchManager ??= new ResearchManager();
            }
        }
    }

    public partial class TickManager
    {
        partial void TickWorld(Game game) => game.World?.WorldTick();
    }

    public partial class Map
    {
        public PassingShipManager passingShipManager;
    }

    public partial struct TargetInfo
    {
        private readonly Thing thingInt;
        private readonly IntVec3 cellInt;
        private readonly Map mapInt;

        public static TargetInfo Invalid => new TargetInfo(IntVec3.Invalid, null);

        public TargetInfo(Thing thing)
        {
            thingInt = thing;
            cellInt = IntVec3.Invalid;
            mapInt = null;
        }

        public TargetInfo(IntVec3 cell, Map map)
        {
            thingInt = null;
            cellInt = cell;
            mapInt = map;
        }

        public bool HasThing => thingInt != null;
        public Thing Thing => thingInt;
        public bool IsValid => thingInt != null || cellInt.IsValid;
        public IntVec3 Cell => thingInt != null ? thingInt.Position : cellInt;
        public Map Map => thingInt != null ? thingInt.Map : mapInt;

        public static implicit operator TargetInfo(Thing t) => new TargetInfo(t);
    }
}

namespace RimWorld.Planet
{
    public partial class World : IExposable
    {
        public WorldInfo info = new WorldInfo();
        public WorldGrid grid = new WorldGrid();
        public WorldObjectsHolder worldObjects = new WorldObjectsHolder();
        public WorldPawns worldPawns = new WorldPawns();
        public WorldRoutePlanner routePlanner = new WorldRoutePlanner();
        public List<WorldComponent> components = new List<WorldComponent>();

        public World()
        {
            FillComponents();
        }

        // One component of every non-abstract WorldComponent subclass that has a (World) constructor.
        public void FillComponents()
        {
            components.RemoveAll(c => c == null);
            foreach (Type t in GenTypes.AllSubclassesNonAbstract(typeof(WorldComponent)))
            {
                if (components.Any(c => c.GetType() == t) || t.GetConstructor(new[] { typeof(World) }) == null)
                    continue;
                try { components.Add((WorldComponent)Activator.CreateInstance(t, this)); }
                catch (Exception e) { Log.Error("Could not create world component " + t + ": " + e); }
            }
        }

        public T GetComponent<T>() where T : WorldComponent => components.OfType<T>().FirstOrDefault();

        public void WorldTick()
        {
            foreach (WorldComponent c in components.ToList())
                c.WorldComponentTick();
            worldObjects.WorldObjectsHolderTick();
        }

        public void ExposeData()
        {
            Scribe_Deep.Look(ref info, "info");
            Scribe_Deep.Look(ref worldObjects, "worldObjects");
            Scribe_Deep.Look(ref worldPawns, "worldPawns");
            Scribe_Collections.Look(ref components, "components", LookMode.Deep, this);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                info ??= new WorldInfo();
                worldObjects ??= new WorldObjectsHolder();
                worldPawns ??= new WorldPawns();
                components ??= new List<WorldComponent>();
                FillComponents();
            }
        }
    }

    public partial class WorldInfo : IExposable
    {
        public string seedString = "";

        public void ExposeData() => Scribe_Values.Look(ref seedString, "seedString", "");

        // string.GetHashCode is seeded anew in every process; the seed is hashed by its characters so
        // that every machine gets the same world seed.
        public int Seed
        {
            get
            {
                int hash = 17;
                foreach (char ch in seedString ?? "") hash = hash * 31 + ch;
                return hash;
            }
        }
    }

    public partial class WorldGrid
    {
        /// <summary>
        /// A fixed zero in this stub, so any count of tiles or loop over them sees an empty grid.
        /// In RimWorld this returns the number of tiles in the generated world grid.
        /// </summary>
        public int TilesCount => 0;
    }

    public abstract partial class WorldComponent : IExposable
    {
        public World world;

        public WorldComponent(World world)
        {
            this.world = world;
        }

        public virtual void WorldComponentTick() { }
        public virtual void ExposeData() { }
    }

    public partial class WorldPawns : IExposable
    {
        public List<Pawn> pawnsAlive = new List<Pawn>();
        public List<Pawn> pawnsDead = new List<Pawn>();

        public void ExposeData()
        {
            Scribe_Collections.Look(ref pawnsAlive, "pawnsAlive", LookMode.Deep);
            Scribe_Collections.Look(ref pawnsDead, "pawnsDead", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                pawnsAlive ??= new List<Pawn>();
                pawnsDead ??= new List<Pawn>();
            }
        }

        public IEnumerable<Pawn> AllPawnsAliveOrDead => pawnsAlive.Concat(pawnsDead);
        public bool Contains(Pawn p) => pawnsAlive.Contains(p) || pawnsDead.Contains(p);
        public void PassToWorld(Pawn p)
        {
            if (!Contains(p))
                pawnsAlive.Add(p);
        }
        public void RemovePawn(Pawn p)
        {
            pawnsAlive.Remove(p);
            pawnsDead.Remove(p);
        }
    }

    public static partial class WorldPawnsUtility
    {
        public static bool IsWorldPawn(Pawn p) => p != null && Find.WorldPawns != null && Find.WorldPawns.Contains(p);
    }

    public partial struct PlanetTile : IEquatable<PlanetTile>
    {
        public int tileId;
        public int layerId;

        public static readonly PlanetTile Invalid = new PlanetTile(-1, 0);

        public PlanetTile(int tileId, int layerId = 0)
        {
            this.tileId = tileId;
            this.layerId = layerId;
        }

        public bool Valid => tileId >= 0;
        public bool Equals(PlanetTile other) => tileId == other.tileId && layerId == other.layerId;
        public override bool Equals(object obj) => obj is PlanetTile o && Equals(o);
        public override int GetHashCode() => tileId * 397 ^ layerId;
        public override string ToString() => layerId == 0 ? tileId.ToString() : layerId + ":" + tileId;
        public static bool operator ==(PlanetTile a, PlanetTile b) => a.Equals(b);
        public static bool operator !=(PlanetTile a, PlanetTile b) => !a.Equals(b);
        public static implicit operator int(PlanetTile t) => t.tileId;
        public static implicit operator PlanetTile(int tileId) => new PlanetTile(tileId);
    }

    public partial struct GlobalTargetInfo
    {
        private readonly Thing thingInt;
        private readonly IntVec3 cellInt;
        private readonly Map mapInt;
        private readonly WorldObject worldObjectInt;
        private readonly PlanetTile tileInt;

        public static GlobalTargetInfo Invalid => new GlobalTargetInfo(IntVec3.Invalid, null);

        public GlobalTargetInfo(IntVec3 c, Map map)
        {
            thingInt = null;
            cellInt = c;
            mapInt = map;
            worldObjectInt = null;
            tileInt = PlanetTile.Invalid;
        }

        public GlobalTargetInfo(Thing thing)
        {
            thingInt = thing;
            cellInt = IntVec3.Invalid;
            mapInt = null;
            worldObjectInt = null;
            tileInt = PlanetTile.Invalid;
        }

        public GlobalTargetInfo(WorldObject worldObject)
        {
            thingInt = null;
            cellInt = IntVec3.Invalid;
            mapInt = null;
            worldObjectInt = worldObject;
            tileInt = PlanetTile.Invalid;
        }

        public GlobalTargetInfo(PlanetTile tile)
        {
            thingInt = null;
            cellInt = IntVec3.Invalid;
            mapInt = null;
            worldObjectInt = null;
            tileInt = tile;
        }

        public bool HasThing => thingInt != null;
        public Thing Thing => thingInt;
        public bool HasWorldObject => worldObjectInt != null;
        public WorldObject WorldObject => worldObjectInt;
        public IntVec3 Cell => thingInt != null ? thingInt.Position : cellInt;
        public Map Map => thingInt != null ? thingInt.Map : mapInt;
        public PlanetTile Tile => worldObjectInt != null ? worldObjectInt.Tile : tileInt;
        public bool IsValid => thingInt != null || cellInt.IsValid || worldObjectInt != null || tileInt.Valid;
    }

    public partial class WorldObject : IExposable, ILoadReferenceable
    {
        public WorldObjectDef def;
        public int ID = -1;
        public Faction factionInt;
        private PlanetTile tileInt = PlanetTile.Invalid;
        private bool destroyed;

        public virtual PlanetTile Tile
        {
            get => tileInt;
            set => tileInt = value;
        }
        public bool Destroyed => destroyed;
        public bool Spawned => !destroyed && Find.WorldObjects != null && Find.WorldObjects.Contains(this);
        public Faction Faction => factionInt;
        public virtual string Label => def?.label ?? GetType().Name;
        public string LabelCap => string.IsNullOrEmpty(Label) ? "" : char.ToUpperInvariant(Label[0]) + Label.Substring(1);
        public virtual int UpdateRateTicks
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Tick()
        {
            int rate = UpdateRateTicks;
            if (rate > 0 && (Find.TickManager?.TicksGame ?? 0) % rate == 0)
                TickInterval(rate);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void TickInterval(int delta) { }

        public virtual void SpawnSetup() { }

        public virtual void Destroy()
        {
            destroyed = true;
            Find.WorldObjects?.Remove(this);
        }

        public string GetUniqueLoadID() => "WorldObject_" + ID;

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref ID, "ID", -1);
            int tileId = tileInt.tileId, layerId = tileInt.layerId;
            Scribe_Values.Look(ref tileId, "tile", -1);
            Scribe_Values.Look(ref layerId, "layer", 0);
            tileInt = new PlanetTile(tileId, layerId);
            Scribe_References.Look(ref factionInt, "faction");
        }

        public override string ToString() => Label + " (" + ID + ")";
    }

    public partial class WorldObjectsHolder : IExposable
    {
        private List<WorldObject> worldObjects = new List<WorldObject>();
        private int nextID;

        public void ExposeData()
        {
            Scribe_Values.Look(ref nextID, "nextID", 0);
            Scribe_Collections.Look(ref worldObjects, "worldObjects", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                worldObjects ??= new List<WorldObject>();
                worldObjects.RemoveAll(o => o == null);
            }
        }

        public List<WorldObject> AllWorldObjects => worldObjects;
        public List<Caravan> Caravans => worldObjects.OfType<Caravan>().ToList();
        public List<Settlement> Settlements => worldObjects.OfType<Settlement>().ToList();
        public List<MapParent> MapParents => worldObjects.OfType<MapParent>().ToList();

        public bool Contains(WorldObject o) => worldObjects.Contains(o);

        public void Add(WorldObject o)
        {
            if (worldObjects.Contains(o))
                return;
            if (o.ID < 0)
                o.ID = nextID++;
            nextID = Math.Max(nextID, o.ID + 1);
            worldObjects.Add(o);
            o.SpawnSetup();
        }

        public void Remove(WorldObject o) => worldObjects.Remove(o);

        public void WorldObjectsHolderTick()
        {
            foreach (WorldObject o in worldObjects.ToList())
                if (!o.Destroyed)
                    o.Tick();
        }

        public MapParent MapParentAt(PlanetTile tile) => worldObjects.OfType<MapParent>().FirstOrDefault(p => p.Tile == tile);
    }

    public partial class MapParent : WorldObject
    {
        public Map Map => Find.Maps?.FirstOrDefault(m => m.Parent == this);
        public bool HasMap => Map != null;
    }

    public partial class Settlement : MapParent, ITrader
    {
        private string nameInt;
        public Settlement_TraderTracker trader;

        public Settlement()
        {
            trader = new Settlement_TraderTracker(this);
        }

        public string Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => nameInt;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => nameInt = value;
        }

        public override string Label => nameInt ?? base.Label;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref nameInt, "name", null);
            Scribe_Collections.Look(ref trader.stock, "stock", LookMode.Deep);
        }
    }

    public partial class Settlement_TraderTracker
    {
        public Settlement settlement;
        public List<Thing> stock;

        public Settlement_TraderTracker(Settlement settlement)
        {
            this.settlement = settlement;
        }

        public List<Thing> StockListForReading
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (stock == null)
                    RegenerateStock();
                return stock;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegenerateStock()
        {
            var things = new List<Thing>();
            new ThingSetMaker_TraderStock().Generate(things);
            stock = things;
        }
    }

    public partial class Caravan : WorldObject
    {
        public Caravan_PathFollower pather;
        public List<Pawn> pawns = new List<Pawn>();
        // Goods the caravan carries apart from its pawns.
        public List<Thing> items = new List<Thing>();

        public Caravan()
        {
            pather = new Caravan_PathFollower(this);
        }

        public List<Pawn> PawnsListForReading => pawns;

        public IEnumerable<Thing> AllThings
        {
            get
            {
                foreach (Pawn p in pawns)
                    yield return p;
                foreach (Pawn p in pawns)
                    foreach (Thing t in p.inventory?.innerContainer.AllThings() ?? Enumerable.Empty<Thing>())
                        yield return t;
                foreach (Thing t in items)
                    yield return t;
            }
        }

        public void AddPawn(Pawn p)
        {
            if (p != null && !pawns.Contains(p))
                pawns.Add(p);
        }

        public void RemovePawn(Pawn p) => pawns.Remove(p);

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref pawns, "pawns", LookMode.Deep);
            Scribe_Collections.Look(ref items, "items", LookMode.Deep);
            Scribe_Deep.Look(ref pather, "pather");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                pawns ??= new List<Pawn>();
                items ??= new List<Thing>();
                pather ??= new Caravan_PathFollower(this);
                pather.caravan = this;
            }
        }

        public void RecacheInventory()
        {
            items.RemoveAll(t => t == null || t.Destroyed);
        }

        public override void TickInterval(int delta)
        {
            pather.PatherTick();
        }
    }

    public partial class Caravan_PathFollower : IExposable
    {
        public Caravan caravan;
        public bool moving;
        public PlanetTile destTile = PlanetTile.Invalid;
        public CaravanArrivalAction arrivalAction;

        public Caravan_PathFollower() { }

        public Caravan_PathFollower(Caravan caravan)
        {
            this.caravan = caravan;
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref moving, "moving", false);
            int tileId = destTile.tileId, layerId = destTile.layerId;
            Scribe_Values.Look(ref tileId, "destTile", -1);
            Scribe_Values.Look(ref layerId, "destLayer", 0);
            destTile = new PlanetTile(tileId, layerId);
            Scribe_Deep.Look(ref arrivalAction, "arrivalAction");
        }

        public bool Moving => moving;
        public PlanetTile Destination => destTile;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StartPath(PlanetTile destTile, CaravanArrivalAction arrivalAction, bool continueRosterEdit = false, bool restoreLastPauseState = true)
        {
            // This stub only stores the destination and the arrival action. It ignores
            // continueRosterEdit and restoreLastPauseState and searches no route. RimWorld's path
            // follower finds a world path and can refuse a destination the caravan cannot reach.
            if (caravan == null || !destTile.Valid)
                return false;
            this.destTile = destTile;
            this.arrivalAction = arrivalAction;
            moving = true;
            return true;
        }

        public void StopDead()
        {
            moving = false;
            destTile = PlanetTile.Invalid;
            arrivalAction = null;
        }

        // Movement is one tile per tick: the caravan is moved to the destination and arrives.
        public void PatherTick()
        {
            if (!moving)
                return;
            // In RimWorld a caravan walks its path tile by tile over many ticks, at a pace set by
            // its pawns and the terrain. Here it lands on the destination the first time it ticks
            // after StartPath, because UpdateRateTicks is 1.
            caravan.Tile = destTile;
            PatherArrived();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PatherArrived()
        {
            CaravanArrivalAction action = arrivalAction;
            moving = false;
            arrivalAction = null;
            action?.Arrived(caravan);
        }
    }

    public abstract partial class CaravanArrivalAction : IExposable
    {
        public virtual void ExposeData() { }
        public virtual string Label => GetType().Name;
        public abstract void Arrived(Caravan caravan);
    }

    public partial class CaravanArrivalAction_Enter : CaravanArrivalAction
    {
        public MapParent mapParent;

        public CaravanArrivalAction_Enter() { }
        public CaravanArrivalAction_Enter(MapParent mapParent)
        {
            this.mapParent = mapParent;
        }

        public override void ExposeData() => Scribe_References.Look(ref mapParent, "mapParent");

        public override void Arrived(Caravan caravan)
        {
            Map map = mapParent?.Map;
            if (map != null)
                CaravanEnterMapUtility.Enter(caravan, map);
        }
    }

    public partial class CaravanArrivalAction_Trade : CaravanArrivalAction
    {
        public Settlement settlement;

        public CaravanArrivalAction_Trade() { }
        public CaravanArrivalAction_Trade(Settlement settlement)
        {
            this.settlement = settlement;
        }

        public override void ExposeData() => Scribe_References.Look(ref settlement, "settlement");

        // The caravan's first pawn opens the trade window with the settlement.
        public override void Arrived(Caravan caravan)
        {
            // This stub always makes the first pawn in the list the negotiator. RimWorld instead
            // picks the caravan's best negotiator for the settlement's faction and trader kind.
            Find.WindowStack.Add(new Dialog_Trade(caravan.pawns[0], settlement));
        }
    }

    public static partial class CaravanEnterMapUtility
    {
        // The caravan's pawns and goods come onto the map at its centre and the camera jumps to them.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Enter(Caravan caravan, Map map)
        {
            // This stub puts every pawn and item on the single centre cell; for example, a 250 by
            // 250 map gives cell (125, 0, 125). By default, RimWorld has an entering caravan walk
            // in from a map edge.
            IntVec3 spot = new IntVec3(map.Size.x / 2, 0, map.Size.z / 2);
            foreach (Thing t in caravan.pawns.Cast<Thing>().Concat(caravan.items).ToList())
                GenSpawn.Spawn(t, spot, map);
            if (caravan.pawns.Count > 0)
                CameraJumper.TryJump(caravan.pawns[0]);
            caravan.Destroy();
        }
    }

    public static partial class CaravanUtility
    {
        public static Caravan GetCaravan(Pawn pawn)
        {
            if (pawn == null || Find.WorldObjects == null)
                return null;
            return Find.WorldObjects.Caravans.FirstOrDefault(c => c.pawns.Contains(pawn));
        }

        public static bool IsCaravanMember(Pawn pawn) => GetCaravan(pawn) != null;
    }

    public static partial class CaravanAbandonOrBanishUtility
    {
        // Asks first; confirming leaves the pawn or the goods behind.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TryAbandonViaInterface(Thing t, Caravan caravan)
        {
            Find.WindowStack.Add(new Dialog_MessageBox("Abandon " + t.LabelShort + "?", "Confirm", () =>
            {
                if (t is Pawn p)
                    caravan.RemovePawn(p);
                else
                    caravan.items.Remove(t);
            }, "GoBack", null));
        }
    }

    public partial class WITab_Caravan_Gear
    {
        public Thing draggedItem;
        public bool droppedDraggedItem;

        public Caravan SelCaravan => Find.WorldSelector?.SingleSelectedObject as Caravan;

        // Equipping hands the dragged item from the caravan's goods to the pawn's inventory.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryEquipDraggedItem(Pawn p)
        {
            Caravan caravan = SelCaravan;
            if (draggedItem == null || p == null || caravan == null)
                return;
            caravan.items.Remove(draggedItem);
            p.inventory?.innerContainer?.TryAdd(draggedItem, true);
            draggedItem = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveDraggedItemToInventory()
        {
            Caravan caravan = SelCaravan;
            if (draggedItem == null || caravan == null)
                return;
            if (!caravan.items.Contains(draggedItem))
            {
                draggedItem.holdingOwner?.Remove(draggedItem);
                caravan.items.Add(draggedItem);
            }
            draggedItem = null;
        }
    }

    public partial class WorldRoutePlanner
    {
        public bool active;
        public Dialog_FormCaravan currentFormCaravanDialog;

        public bool Active => active;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start(Dialog_FormCaravan formCaravanDialog)
        {
            active = true;
            currentFormCaravanDialog = formCaravanDialog;
        }

        public void Stop()
        {
            active = false;
            currentFormCaravanDialog = null;
        }
    }

    public static partial class WorldRendererUtility
    {
        public static bool WorldSelected { get; set; }
        public static bool DrawingMap => !WorldSelected;
    }
}

namespace RimWorld
{
    public partial class WorldObjectDef : Def { }

    public partial interface ITrader { }

    public partial class PassingShipManager
    {
        public Map map;
        public List<PassingShip> passingShips = new List<PassingShip>();

        public PassingShipManager(Map map)
        {
            this.map = map;
        }

        public void AddShip(PassingShip ship)
        {
            ship.passingShipManager = this;
            passingShips.Add(ship);
        }

        public void RemoveShip(PassingShip ship) => passingShips.Remove(ship);
    }

    public partial class PassingShip : ITrader
    {
        public PassingShipManager passingShipManager;
        public int loadID = -1;
        public string name = "";
        public Map Map => passingShipManager?.map;
    }

    public partial class ThingSetMaker_TraderStock
    {
        // Reads the viewed map like the game's stock maker does; the goods are a random count of silver and
        // of steel.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Generate(List<Thing> outThings)
        {
            Map map = Find.CurrentMap;
            foreach (string defName in new[] { "Silver", "Steel" })
            {
                Thing t = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(defName));
                t.stackCount = Rand.RangeInclusive(20, 100);
                outThings.Add(t);
            }
        }
    }

    // ---- transferables ----

    public abstract partial class Transferable
    {
        private int countToTransfer;

        public abstract Thing AnyThing { get; }
        public virtual int CountToTransfer
        {
            get => countToTransfer;
            protected set => countToTransfer = value;
        }
        public virtual int GetMinimumToTransfer() => 0;
        public abstract int GetMaximumToTransfer();
        public void AdjustTo(int destination) => ForceTo(Mathf.Clamp(destination, GetMinimumToTransfer(), GetMaximumToTransfer()));
        public void ForceTo(int value) => CountToTransfer = value;
    }

    public partial class TransferableOneWay : Transferable
    {
        public List<Thing> things = new List<Thing>();

        public override Thing AnyThing => things.Count > 0 ? things[0] : null;
        public int MaxCount => things.Sum(t => t?.stackCount ?? 0);
        public override int GetMaximumToTransfer() => MaxCount;
    }

    public partial class TransferableImmutable : Transferable
    {
        public List<Thing> things = new List<Thing>();

        public override Thing AnyThing => things.Count > 0 ? things[0] : null;
        public override int GetMaximumToTransfer() => things.Sum(t => t?.stackCount ?? 0);
    }

    public partial class Tradeable : Transferable
    {
        public List<Thing> thingsColony = new List<Thing>();
        public List<Thing> thingsTrader = new List<Thing>();

        public override Thing AnyThing => thingsColony.FirstOrDefault() ?? thingsTrader.FirstOrDefault();
        public virtual bool IsCurrency => AnyThing?.def?.defName == "Silver";
        public int CountHeldBy(bool colony) => (colony ? thingsColony : thingsTrader).Sum(t => t?.stackCount ?? 0);
        // Negative counts sell the colony's things, positive counts buy the trader's.
        public override int GetMinimumToTransfer() => -CountHeldBy(true);
        public override int GetMaximumToTransfer() => CountHeldBy(false);
    }

    // ---- trade ----

    public partial class TradeDeal
    {
        private readonly List<Tradeable> tradeables = new List<Tradeable>();
        // The colony's side is the negotiator's caravan goods, the trader's side a settlement's stock.
        private readonly List<Thing> colonyGoods;
        private readonly List<Thing> traderGoods;

        // One tradeable per kind of goods on either side.
        public TradeDeal()
        {
            colonyGoods = CaravanUtility.GetCaravan(TradeSession.playerNegotiator)?.items ?? new List<Thing>();
            traderGoods = (TradeSession.trader as Settlement)?.trader.StockListForReading ?? new List<Thing>();
            foreach (ThingDef def in colonyGoods.Concat(traderGoods).Select(t => t.def).Distinct().ToList())
                tradeables.Add(new Tradeable
                {
                    thingsColony = colonyGoods.Where(t => t.def == def).ToList(),
                    thingsTrader = traderGoods.Where(t => t.def == def).ToList()
                });
        }

        public List<Tradeable> AllTradeables => tradeables;

        public void AddTradeable(Tradeable t) => tradeables.Add(t);

        // The chosen goods change hands; every unit costs one silver.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryExecute(out bool actuallyTraded)
        {
            actuallyTraded = false;
            int silver = 0;
            foreach (Tradeable t in tradeables)
            {
                if (t.IsCurrency || t.CountToTransfer == 0)
                    continue;
                actuallyTraded = true;
                if (t.CountToTransfer > 0)
                    Move(traderGoods, colonyGoods, t.AnyThing.def, t.CountToTransfer);
                else
                    Move(colonyGoods, traderGoods, t.AnyThing.def, -t.CountToTransfer);
                // Each unit adds or removes one silver, whatever the goods. For example, buying 30
                // steel (+30) and selling 10 of another good (-10) gives silver = 20, so 20 silver
                // move from the colony's goods to the trader's. RimWorld prices each tradeable
                // from its market value, adjusted for the negotiator.
                silver += t.CountToTransfer;
                t.ForceTo(0);
            }
            ThingDef currency = DefDatabase<ThingDef>.GetNamed("Silver");
            if (silver > 0)
                Move(colonyGoods, traderGoods, currency, silver);
            else if (silver < 0)
                Move(traderGoods, colonyGoods, currency, -silver);
            // This stub always reports success. Move just transfers whatever matching silver it
            // finds, so the colony can come up short. RimWorld's deal returns false with a message
            // when the colony cannot pay.
            return true;
        }

        private static void Move(List<Thing> from, List<Thing> to, ThingDef def, int count)
        {
            foreach (Thing t in from.Where(x => x.def == def).ToList())
            {
                if (count <= 0)
                    return;
                Thing piece = t.SplitOff(Math.Min(count, t.stackCount));
                from.Remove(piece);
                count -= piece.stackCount;
                to.Add(piece);
            }
        }

        public void Reset()
        {
            foreach (Tradeable t in tradeables)
                t.ForceTo(0);
        }
    }

    public static partial class TradeSession
    {
        public static ITrader trader;
        public static Pawn playerNegotiator;
        public static TradeDeal deal;
        public static bool giftMode;

        public static bool Active => trader != null;

        public static void SetupWith(ITrader newTrader, Pawn newPlayerNegotiator, bool giftMode)
        {
            trader = newTrader;
            playerNegotiator = newPlayerNegotiator;
            TradeSession.giftMode = giftMode;
            deal = new TradeDeal();
        }

        public static void Close()
        {
            trader = null;
            playerNegotiator = null;
            deal = null;
            giftMode = false;
        }
    }

    public static partial class TradeUtility
    {
        public static List<Quest> questsFromTraders = new List<Quest>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ReceiveQuestFromTrader(Pawn negotiator, Faction faction)
        {
            var quest = new Quest { id = Find.QuestManager.NextId(), name = "Trader's request" };
            Find.QuestManager.Add(quest);
            questsFromTraders.Add(quest);
        }
    }

    public partial class Dialog_Trade : Window
    {
        public Dialog_Trade(Pawn playerNegotiator, ITrader trader, bool giftsOnly = false)
        {
            TradeSession.SetupWith(trader, playerNegotiator, giftsOnly);
        }

        public override void DoWindowContents(Rect inRect)
        {
            if (Widgets.ButtonText(new Rect(inRect.x, inRect.yMax - 40f, 160f, 40f), "AcceptButton"))
                AcceptTrade();
            if (Widgets.ButtonText(new Rect(inRect.xMax - 160f, inRect.yMax - 40f, 160f, 40f), "CancelButton"))
                Close();
        }

        public void AcceptTrade()
        {
            if (TradeSession.deal != null && TradeSession.deal.TryExecute(out bool actuallyTraded))
            {
                if (actuallyTraded)
                    Close(false);
            }
        }

        public override void PostClose()
        {
            base.PostClose();
            TradeSession.Close();
        }
    }

    // ---- caravan windows ----

    public partial class Dialog_FormCaravan : Window
    {
        public Map map;
        public bool reform;
        public bool mapAboutToBeRemoved;
        public Action onClosed;
        public PlanetTile startingTile = PlanetTile.Invalid;
        public PlanetTile destinationTile = PlanetTile.Invalid;
        public IntVec3 designatedMeetingPoint = IntVec3.Invalid;
        public bool autoSelectTravelSupplies = true;
        public List<TransferableOneWay> transferables = new List<TransferableOneWay>();

        public Dialog_FormCaravan(Map map, bool reform = false, Action onClosed = null, bool mapAboutToBeRemoved = false, IntVec3? designatedMeetingPoint = null)
        {
            this.map = map;
            this.reform = reform;
            this.onClosed = onClosed;
            this.mapAboutToBeRemoved = mapAboutToBeRemoved;
            this.designatedMeetingPoint = designatedMeetingPoint ?? IntVec3.Invalid;
            startingTile = map != null ? map.Tile : PlanetTile.Invalid;
        }

        public override void PostOpen()
        {
            base.PostOpen();
            CalculateAndRecacheTransferables();
            Find.WorldRoutePlanner?.Start(this);
        }

        public void CalculateAndRecacheTransferables()
        {
            transferables.Clear();
            if (map == null)
                return;
            foreach (Pawn p in map.mapPawns.FreeColonistsSpawned)
                transferables.Add(new TransferableOneWay { things = { p } });
            foreach (Thing t in map.listerThings.AllThings.Where(t => t.def.category == ThingCategory.Item))
                transferables.Add(new TransferableOneWay { things = { t } });
        }

        public void Notify_TransferablesChanged() { }

        public override void DoWindowContents(Rect inRect)
        {
            if (Widgets.ButtonText(new Rect(inRect.x, inRect.yMax - 40f, 160f, 40f), "Send"))
                TrySend();
            if (Prefs.DevMode && Widgets.ButtonText(new Rect(inRect.x + 170f, inRect.yMax - 40f, 160f, 40f), "DEV: Send instantly"))
                DebugTryFormCaravanInstantly();
            if (Widgets.ButtonText(new Rect(inRect.xMax - 160f, inRect.yMax - 40f, 160f, 40f), "CancelButton"))
                Close();
        }

        // Sending makes a caravan of the chosen pawns and goods, which leave the map, on the starting tile and
        // closes the window.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TrySend()
        {
            List<Pawn> pawns = transferables.Where(t => t.CountToTransfer > 0)
                .SelectMany(t => t.things).OfType<Pawn>().ToList();
            if (pawns.Count == 0)
                return false;
            // In RimWorld, sending makes the chosen pawns gather at a meeting point and walk off
            // the map before any caravan exists; only the dev button forms it instantly. In this
            // stub both buttons despawn the pawns and create the caravan at once, whatever the
            // value of reform.
            var caravan = new Caravan { Tile = startingTile };
            foreach (Pawn p in pawns)
            {
                p.DeSpawn();
                caravan.AddPawn(p);
            }
            foreach (TransferableOneWay t in transferables.Where(t => t.CountToTransfer > 0 && !(t.AnyThing is Pawn)))
                caravan.items.Add(t.AnyThing.SplitOff(t.CountToTransfer));
            Find.WorldObjects.Add(caravan);
            if (destinationTile.Valid)
                caravan.pather.StartPath(destinationTile, null);
            Close(false);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DebugTryFormCaravanInstantly() => TrySend();

        public override void PostClose()
        {
            base.PostClose();
            Find.WorldRoutePlanner?.Stop();
            onClosed?.Invoke();
        }
    }

    public partial class Dialog_SplitCaravan : Window
    {
        public Caravan caravan;
        public List<TransferableOneWay> transferables = new List<TransferableOneWay>();

        public Dialog_SplitCaravan(Caravan caravan)
        {
            this.caravan = caravan;
        }

        public override void PostOpen()
        {
            base.PostOpen();
            CalculateAndRecacheTransferables();
        }

        public void CalculateAndRecacheTransferables()
        {
            transferables.Clear();
            if (caravan == null)
                return;
            foreach (Thing t in caravan.AllThings)
                transferables.Add(new TransferableOneWay { things = { t } });
        }

        public void CountToTransferChanged() { }

        public override void DoWindowContents(Rect inRect)
        {
            if (Widgets.ButtonText(new Rect(inRect.x, inRect.yMax - 40f, 160f, 40f), "Split"))
            {
                if (TrySplitCaravan())
                    Close(false);
            }
            if (Widgets.ButtonText(new Rect(inRect.xMax - 160f, inRect.yMax - 40f, 160f, 40f), "CancelButton"))
                Close();
        }

        // Splitting moves the chosen pawns and goods into a new caravan on the same tile.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TrySplitCaravan()
        {
            List<Thing> chosen = transferables.Where(t => t.CountToTransfer > 0).SelectMany(t => t.things).ToList();
            if (caravan == null || !chosen.OfType<Pawn>().Any())
                return false;
            var split = new Caravan { Tile = caravan.Tile, factionInt = caravan.factionInt };
            foreach (Thing t in chosen)
            {
                if (t is Pawn p)
                {
                    caravan.RemovePawn(p);
                    split.AddPawn(p);
                }
                else if (caravan.items.Remove(t))
                    split.items.Add(t);
            }
            Find.WorldObjects.Add(split);
            return true;
        }
    }

    // ---- transporters and portals ----

    public partial class CompTransporter : ThingComp
    {
        public List<Thing> innerContainer = new List<Thing>();
    }

    public partial class Dialog_LoadTransporters : Window
    {
        public Map map;
        public List<CompTransporter> transporters;
        public List<TransferableOneWay> transferables = new List<TransferableOneWay>();

        public Dialog_LoadTransporters(Map map, List<CompTransporter> transporters)
        {
            this.map = map;
            this.transporters = transporters;
        }

        public override void PostOpen()
        {
            base.PostOpen();
            CalculateAndRecacheTransferables();
        }

        public void CalculateAndRecacheTransferables()
        {
            transferables.Clear();
            if (map == null)
                return;
            foreach (Pawn p in map.mapPawns.FreeColonistsSpawned)
                transferables.Add(new TransferableOneWay { things = { p } });
        }

        public void CountToTransferChanged() { }

        public override void DoWindowContents(Rect inRect)
        {
            if (Widgets.ButtonText(new Rect(inRect.x, inRect.yMax - 40f, 160f, 40f), "AcceptButton"))
            {
                if (TryAccept())
                    Close(false);
            }
            if (Widgets.ButtonText(new Rect(inRect.xMax - 160f, inRect.yMax - 40f, 160f, 40f), "CancelButton"))
                Close();
        }

        // Accepting puts the chosen things into the first transporter.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryAccept()
        {
            if (transporters == null || transporters.Count == 0)
                return false;
            List<Thing> chosen = transferables.Where(t => t.CountToTransfer > 0).SelectMany(t => t.things).ToList();
            if (chosen.Count == 0)
                return false;
            // This stub puts everything chosen straight into the first transporter's container. In
            // RimWorld, accepting only adds the things to the load lists of the selected
            // transporters, and pawns then carry them in.
            transporters[0].innerContainer.AddRange(chosen);
            return true;
        }
    }

    public partial class MapPortal : Building
    {
        public List<Thing> leftToLoad = new List<Thing>();
    }

    public partial class Dialog_EnterPortal : Window
    {
        public MapPortal portal;
        public List<TransferableOneWay> transferables = new List<TransferableOneWay>();

        public Dialog_EnterPortal(MapPortal portal)
        {
            this.portal = portal;
        }

        public override void PostOpen()
        {
            base.PostOpen();
            CalculateAndRecacheTransferables();
        }

        public void CalculateAndRecacheTransferables()
        {
            transferables.Clear();
            Map map = portal?.Map;
            if (map == null)
                return;
            foreach (Pawn p in map.mapPawns.FreeColonistsSpawned)
                transferables.Add(new TransferableOneWay { things = { p } });
        }

        public override void DoWindowContents(Rect inRect)
        {
            if (Widgets.ButtonText(new Rect(inRect.x, inRect.yMax - 40f, 160f, 40f), "AcceptButton"))
            {
                if (TryAccept())
                    Close(false);
            }
            if (Widgets.ButtonText(new Rect(inRect.xMax - 160f, inRect.yMax - 40f, 160f, 40f), "CancelButton"))
                Close();
        }

        // Accepting marks the chosen things to be loaded into the portal.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryAccept()
        {
            if (portal == null)
                return false;
            List<Thing> chosen = transferables.Where(t => t.CountToTransfer > 0).SelectMany(t => t.things).ToList();
            if (chosen.Count == 0)
                return false;
            portal.leftToLoad.AddRange(chosen);
            return true;
        }
    }

    // ---- quests ----

    public enum QuestState
    {
        NotYetAccepted,
        Ongoing,
        EndedUnknownOutcome,
        EndedSuccess,
        EndedFailed,
        EndedOfferExpired,
        EndedInvalid
    }

    public partial class Quest : IExposable, ILoadReferenceable
    {
        public int id;
        public string name = "";
        public bool dismissed;
        public Pawn accepterPawn;
        private QuestState state = QuestState.NotYetAccepted;

        public QuestState State => state;

        public string GetUniqueLoadID() => "Quest_" + id;

        public void ExposeData()
        {
            Scribe_Values.Look(ref id, "id", 0);
            Scribe_Values.Look(ref name, "name", "");
            Scribe_Values.Look(ref dismissed, "dismissed", false);
            Scribe_Values.Look(ref state, "state", QuestState.NotYetAccepted);
            Scribe_References.Look(ref accepterPawn, "accepterPawn");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Accept(Pawn by)
        {
            if (state != QuestState.NotYetAccepted)
                return;
            accepterPawn = by;
            state = QuestState.Ongoing;
        }
    }

    public partial class QuestManager : IExposable
    {
        private List<Quest> quests = new List<Quest>();
        private int nextQuestId;

        public void ExposeData()
        {
            Scribe_Values.Look(ref nextQuestId, "nextQuestId", 0);
            Scribe_Collections.Look(ref quests, "quests", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
                quests ??= new List<Quest>();
        }

        public List<Quest> QuestsListForReading => quests;
        public int NextId() => nextQuestId++;
        public void Add(Quest quest)
        {
            if (!quests.Contains(quest))
                quests.Add(quest);
        }
    }

    public partial class MainTabWindow_Quests : MainTabWindow
    {
        public Quest selected;

        public override void DoWindowContents(Rect inRect)
        {
            foreach (Quest q in Find.QuestManager?.QuestsListForReading ?? new List<Quest>())
            {
                if (Widgets.ButtonText(new Rect(inRect.x, inRect.y, 200f, 30f), q.name))
                    selected = q;
            }
            if (selected != null)
                DoDismissButton(new Rect(inRect.xMax - 160f, inRect.y, 160f, 30f));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoDismissButton(Rect rect)
        {
            if (selected == null)
                return;
            if (Widgets.ButtonText(rect, selected.dismissed ? "UndismissQuest" : "DismissQuest"))
                selected.dismissed = !selected.dismissed;
        }
    }

    // ---- research ----

    public partial class ResearchManager : IExposable
    {
        public ResearchProjectDef currentProj;

        public void ExposeData() => Scribe_Defs.Look(ref currentProj, "currentProj");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCurrentProject(ResearchProjectDef proj)
        {
            currentProj = proj;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopProject(ResearchProjectDef proj)
        {
            if (currentProj == proj)
                currentProj = null;
        }
    }

    // ---- rituals ----

    public partial class RitualObligation
    {
        public Precept_Ritual precept;
    }

    public partial class RitualRole
    {
        public string id = "";
        public TaggedString Label => (TaggedString)id;
    }

    public partial class RitualRoleAssignments
    {
        public List<Pawn> allPawns = new List<Pawn>();
        public List<Pawn> spectators = new List<Pawn>();
        public Dictionary<string, List<Pawn>> assignedRoles = new Dictionary<string, List<Pawn>>();
        public Dictionary<string, Pawn> forcedRoles = new Dictionary<string, Pawn>();
        public List<RitualRole> allRoles = new List<RitualRole>();

        public IEnumerable<Pawn> Participants => assignedRoles.Values.SelectMany(l => l).Concat(spectators).Distinct();

        public bool PawnParticipating(Pawn pawn) => Participants.Contains(pawn);

        public RitualRole RoleForPawn(Pawn pawn)
        {
            foreach (KeyValuePair<string, List<Pawn>> kv in assignedRoles)
                if (kv.Value.Contains(pawn))
                    return allRoles.FirstOrDefault(r => r.id == kv.Key);
            return null;
        }

        public void RemoveParticipant(Pawn pawn)
        {
            foreach (List<Pawn> l in assignedRoles.Values)
                l.Remove(pawn);
            spectators.Remove(pawn);
            foreach (string key in forcedRoles.Where(kv => kv.Value == pawn).Select(kv => kv.Key).ToList())
                forcedRoles.Remove(key);
        }
    }

    public abstract partial class Dialog_BeginLordJob : Window
    {
        public override void DoWindowContents(Rect inRect)
        {
            if (Widgets.ButtonText(new Rect(inRect.x, inRect.yMax - 40f, 160f, 40f), "Begin"))
                Start();
            if (Widgets.ButtonText(new Rect(inRect.xMax - 160f, inRect.yMax - 40f, 160f, 40f), "CancelButton"))
                Close();
        }

        public abstract void Start();
    }

    public partial class Dialog_BeginRitual : Dialog_BeginLordJob
    {
        public Precept_Ritual ritual;
        public TargetInfo target;
        public RitualObligation obligation;
        public Pawn organizer;
        public RitualRoleAssignments assignments = new RitualRoleAssignments();
        public Action<RitualRoleAssignments> action;

        public Dialog_BeginRitual(Precept_Ritual ritual, TargetInfo target, RitualObligation obligation, Pawn organizer, Action<RitualRoleAssignments> action = null)
        {
            this.ritual = ritual;
            this.target = target;
            this.obligation = obligation;
            this.organizer = organizer;
            this.action = action;
        }

        // Beginning makes the ritual's lord of its participants on the target's map.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Start()
        {
            if (target.Map != null)
            {
                var lord = new Lord { faction = Faction.OfPlayer };
                lord.ownedPawns.AddRange(assignments.Participants);
                target.Map.lordManager.AddLord(lord);
                lord.SetJob(new LordJob_Ritual { ritual = ritual });
            }
            action?.Invoke(assignments);
            Close();
        }
    }

    public partial class Precept_Ritual : Precept
    {
        public List<RitualObligation> activeObligations = new List<RitualObligation>();

        public Window GetRitualBeginWindow(TargetInfo targetInfo, RitualObligation obligation = null, Action onConfirm = null, Pawn organizer = null)
            => new Dialog_BeginRitual(this, targetInfo, obligation, organizer, onConfirm == null ? null : _ => onConfirm());
    }

    public partial class LordJob_Ritual : LordJob
    {
        public Precept_Ritual ritual;
        public int ticksPassed;
        public int ticksPassedWithProgress;
        public int stageIndex;
        public float progress;

        public string RitualLabel => ritual?.LabelCap ?? "";
        public int StageIndex => stageIndex;
        public float Progress => progress;

        /// <summary>
        /// An empty state graph, so a ritual lord made here has no toils or stages to run.
        /// RimWorld's ritual lord job builds its graph from the ritual's behaviour and stages.
        /// </summary>
        public override StateGraph CreateGraph() => new StateGraph();

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref ticksPassed, "ticksPassed", 0);
            Scribe_Values.Look(ref ticksPassedWithProgress, "ticksPassedWithProgress", 0);
            Scribe_Values.Look(ref stageIndex, "stageIndex", 0);
            Scribe_Values.Look(ref progress, "progress", 0f);
        }
    }

    // ---- naming and letters ----

    public static partial class NamePlayerFactionAndSettlementUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanNameAnythingNow()
        {
            Map map = Find.CurrentMap;
            return map != null && map.Parent is Settlement;
        }
    }

    public partial class Dialog_NamePlayerSettlement : Window
    {
        public Settlement settlement;
        public string curName = "";

        public Dialog_NamePlayerSettlement(Settlement settlement)
        {
            this.settlement = settlement;
            curName = settlement?.Name ?? "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void PostOpen() => base.PostOpen();

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(new Rect(inRect.x, inRect.y, inRect.width, 30f), "NameSettlement");
            curName = Widgets.TextField(new Rect(inRect.x, inRect.y + 35f, inRect.width, 30f), curName);
            if (Widgets.ButtonText(new Rect(inRect.x, inRect.yMax - 40f, 160f, 40f), "OK") && settlement != null)
            {
                settlement.Name = curName;
                Close();
            }
        }
    }

    public partial class Dialog_NamePlayerFactionAndSettlement : Window
    {
        public Settlement settlement;
        public string curFactionName = "";
        public string curSettlementName = "";

        public Dialog_NamePlayerFactionAndSettlement(Settlement settlement)
        {
            this.settlement = settlement;
            curSettlementName = settlement?.Name ?? "";
            curFactionName = Faction.OfPlayer?.Name ?? "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void PostOpen() => base.PostOpen();

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(new Rect(inRect.x, inRect.y, inRect.width, 30f), "NameFaction");
            curFactionName = Widgets.TextField(new Rect(inRect.x, inRect.y + 35f, inRect.width, 30f), curFactionName);
            Widgets.Label(new Rect(inRect.x, inRect.y + 70f, inRect.width, 30f), "NameSettlement");
            curSettlementName = Widgets.TextField(new Rect(inRect.x, inRect.y + 105f, inRect.width, 30f), curSettlementName);
            if (Widgets.ButtonText(new Rect(inRect.x, inRect.yMax - 40f, 160f, 40f), "OK"))
            {
                if (Faction.OfPlayer != null)
                    Faction.OfPlayer.Name = curFactionName;
                if (settlement != null)
                    settlement.Name = curSettlementName;
                Close();
            }
        }
    }

    public partial class ChoiceLetter_GrowthMoment : ChoiceLetter
    {
        public Pawn pawn;
        public bool choiceMade;
        public List<Trait> traitChoices = new List<Trait>();
        public List<SkillDef> passionChoices = new List<SkillDef>();

        // The choice is recorded; the chosen skills and trait are what the letter hands out.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MakeChoices(List<SkillDef> skills, Trait trait)
        {
            if (choiceMade)
                return;
            // This stub only sets the flag and ignores the skills and trait arguments. In
            // RimWorld, making the growth moment choice gives the pawn the chosen trait and
            // passions.
            choiceMade = true;
        }
    }
}
