// Stand-in of the game for this mod: things, comps, thing containers and spawning, written from the mod's calls.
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
    /// <summary>
    /// Imitates the game's things, comps, containers, spawning, filth and effects. ThingMaker
    /// builds a thing and its comps from the def. GenSpawn and GenPlace register the thing on a map
    /// through SpawnSetup. A ThingOwner moves things in and out by setting each thing's
    /// holdingOwner.
    /// </summary>
    public enum DestroyMode : byte
    {
        Vanish,
        WillReplace,
        KillFinalize,
        KillFinalizeLeavingsOnly,
        Deconstruct,
        FailConstruction,
        Cancel,
        Refund,
        QuestLogic
    }

    public enum ThingPlaceMode : byte
    {
        Direct,
        Near,
        Radius
    }

    public partial interface IThingHolder
    {
        IThingHolder ParentHolder { get; }
        ThingOwner GetDirectlyHeldThings();
    }

    public partial struct LocalTargetInfo : IEquatable<LocalTargetInfo>
    {
        private readonly Thing thingInt;
        private readonly IntVec3 cellInt;

        public LocalTargetInfo(Thing thing)
        {
            thingInt = thing;
            cellInt = IntVec3.Invalid;
        }

        public LocalTargetInfo(IntVec3 cell)
        {
            thingInt = null;
            cellInt = cell;
        }

        public static LocalTargetInfo Invalid => new LocalTargetInfo(IntVec3.Invalid);
        public bool IsValid => thingInt != null || cellInt.IsValid;
        public bool HasThing => thingInt != null;
        public Thing Thing => thingInt;
        public Pawn Pawn => thingInt as Pawn;
        public IntVec3 Cell => thingInt != null ? thingInt.PositionHeld : cellInt;

        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo(t);
        public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo(c);
        public static bool operator ==(LocalTargetInfo a, LocalTargetInfo b) => a.Equals(b);
        public static bool operator !=(LocalTargetInfo a, LocalTargetInfo b) => !a.Equals(b);
        public bool Equals(LocalTargetInfo o) => thingInt == o.thingInt && (thingInt != null || cellInt == o.cellInt);
        public override bool Equals(object obj) => obj is LocalTargetInfo o && Equals(o);
        public override int GetHashCode() => thingInt != null ? thingInt.GetHashCode() : cellInt.GetHashCode();
        public override string ToString() => thingInt != null ? thingInt.ThingID : cellInt.IsValid ? cellInt.ToString() : "null";
    }

    public partial class Thing : IExposable, ISelectable, ILoadReferenceable
    {
        public ThingDef def;
        public int thingIDNumber = -1;
        public int stackCount = 1;
        public ThingOwner holdingOwner;
        private Map mapInt;
        private IntVec3 positionInt = IntVec3.Invalid;
        private Rot4 rotationInt;
        private int hitPointsInt = 100;
        private Faction factionInt;
        private bool destroyedInt;
        private bool discardedInt;

        public virtual Map Map => mapInt;
        public bool Spawned => mapInt != null;
        public bool Destroyed => destroyedInt;
        public bool Discarded => discardedInt;
        public string ThingID => (def?.defName ?? GetType().Name) + thingIDNumber;
        public IThingHolder ParentHolder => holdingOwner?.Owner;
        public Faction Faction => factionInt;

        public IntVec3 Position
        {
            get => positionInt;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (value == positionInt) return;
                // A spawned thing moves in the map's thing grid with its position.
                if (Spawned) mapInt.thingGrid.Deregister(this);
                positionInt = value;
                if (Spawned) mapInt.thingGrid.Register(this);
            }
        }

        public Rot4 Rotation
        {
            get => rotationInt;
            set => rotationInt = value;
        }

        public int HitPoints
        {
            get => hitPointsInt;
            set => hitPointsInt = value;
        }

        public Map MapHeld => Spawned ? mapInt : ThingOwnerUtility.GetRootMap(ParentHolder);
        public IntVec3 PositionHeld => Spawned ? positionInt : ThingOwnerUtility.GetRootPosition(ParentHolder);
        public bool SpawnedOrAnyParentSpawned => Spawned || MapHeld != null;

        public virtual string LabelNoCount => def?.label ?? def?.defName ?? GetType().Name;
        public virtual string Label => stackCount > 1 ? LabelNoCount + " x" + stackCount : LabelNoCount;
        public virtual string LabelCap => Label.CapitalizeFirst();
        public virtual string LabelShort => LabelNoCount;
        public string LabelShortCap => LabelShort.CapitalizeFirst();
        public virtual Vector3 DrawPos => positionInt.ToVector3Shifted();

        public virtual int UpdateRateTicks
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => GenTicks.GetCameraUpdateRate(this);
        }

        public void SetFaction(Faction newFaction) => factionInt = newFaction;
        /// <summary>
        /// Both faction setters only assign the field in this stub, while the game's SetFaction
        /// also does the bookkeeping that follows a faction change, which SetFactionDirect skips.
        /// </summary>
        public void SetFactionDirect(Faction newFaction) => factionInt = newFaction;

        /// <summary>
        /// Always a 1x1 rect at the position in this stub, unlike the game, where the rect covers
        /// the def's size turned by the rotation.
        /// </summary>
        public CellRect OccupiedRect() => new CellRect(positionInt.x, positionInt.z, 1, 1);

        /// <summary>
        /// Always null in this stub, whatever the argument, unlike the game, which returns an
        /// attached thing of that def when one is present.
        /// </summary>
        public Thing GetAttachment(ThingDef attachmentDef) => null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            if (thingIDNumber < 0 && Find.UniqueIDsManager != null) thingIDNumber = Find.UniqueIDsManager.GetNextThingID();
            mapInt = map;
            if (!positionInt.IsValid) positionInt = IntVec3.Zero;
            map.RegisterSpawnedThing(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            if (!Spawned) return;
            mapInt.DeregisterSpawnedThing(this);
            mapInt = null;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (destroyedInt) return;
            if (Spawned) DeSpawn(mode);
            holdingOwner?.Remove(this);
            destroyedInt = true;
        }

        public virtual void Discard(bool silentlyRemoveReferences = false)
        {
            if (!destroyedInt) Destroy();
            discardedInt = true;
        }

        // Every tick, and the interval tick at the thing's rate.
        public void DoTick()
        {
            Tick();
            int rate = UpdateRateTicks;
            if (GenTicks.TicksGame % rate == 0)
                TickInterval(rate);
        }

        public virtual void Tick() { }
        public virtual void TickRare() { }
        public virtual void TickLong() { }
        public virtual void TickInterval(int delta) { }

        public Thing SplitOff(int count)
        {
            if (count >= stackCount)
            {
                if (Spawned) DeSpawn();
                holdingOwner?.Remove(this);
                return this;
            }
            // The split piece gets no stuff and keeps default hit points in this stub, while the
            // game makes it with the source's stuff and copies its hit points.
            Thing piece = ThingMaker.MakeThing(def);
            piece.stackCount = count;
            stackCount -= count;
            return piece;
        }

        public virtual IEnumerable<Gizmo> GetGizmos()
        {
            yield break;
        }

        public virtual string GetInspectString() => "";

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref positionInt, "pos", IntVec3.Invalid);
            Scribe_Values.Look(ref rotationInt, "rot");
            Scribe_Values.Look(ref stackCount, "stackCount", 1);
            Scribe_Values.Look(ref hitPointsInt, "health", 100);
            Scribe_References.Look(ref factionInt, "faction");
        }

        public string GetUniqueLoadID() => "Thing_" + ThingID;

        public override string ToString() => ThingID;
    }

    public partial class ThingWithComps : Thing
    {
        public List<ThingComp> comps;

        public List<ThingComp> AllComps => comps ??= new List<ThingComp>();

        public T GetComp<T>() where T : ThingComp
        {
            if (comps == null) return null;
            foreach (ThingComp c in comps)
                if (c is T t) return t;
            return null;
        }

        public void InitializeComps()
        {
            if (def?.comps == null) return;
            comps ??= new List<ThingComp>();
            foreach (CompProperties props in def.comps)
            {
                if (props?.compClass == null || comps.Any(c => c.GetType() == props.compClass)) continue;
                var comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comps.Add(comp);
                comp.Initialize(props);
            }
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            foreach (ThingComp c in AllComps.ToList()) c.PostSpawnSetup(respawningAfterLoad);
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            Map map = Map;
            base.DeSpawn(mode);
            foreach (ThingComp c in AllComps.ToList()) c.PostDeSpawn(map);
        }

        public override void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            Map map = MapHeld;
            base.Destroy(mode);
            foreach (ThingComp c in AllComps.ToList()) c.PostDestroy(mode, map);
        }

        public override void Tick()
        {
            foreach (ThingComp c in AllComps.ToList()) c.CompTick();
        }

        public override void TickRare()
        {
            foreach (ThingComp c in AllComps.ToList()) c.CompTickRare();
        }

        public override void TickLong()
        {
            foreach (ThingComp c in AllComps.ToList()) c.CompTickLong();
        }

        public override void TickInterval(int delta)
        {
            foreach (ThingComp c in AllComps.ToList()) c.CompTickInterval(delta);
        }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (Gizmo g in base.GetGizmos()) yield return g;
            foreach (ThingComp c in AllComps.ToList())
                foreach (Gizmo g in c.CompGetGizmosExtra())
                    yield return g;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars) InitializeComps();
            foreach (ThingComp c in AllComps) c.PostExposeData();
        }
    }

    public partial class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public abstract partial class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void Initialize(CompProperties props) => this.props = props;
        public virtual void PostSpawnSetup(bool respawningAfterLoad) { }
        public virtual void PostDeSpawn(Map map, DestroyMode mode = DestroyMode.Vanish) { }
        public virtual void PostDestroy(DestroyMode mode, Map previousMap) { }
        public virtual void PostExposeData() { }
        public virtual void CompTick() { }
        public virtual void CompTickRare() { }
        public virtual void CompTickLong() { }
        public virtual void CompTickInterval(int delta) { }
        public virtual IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            yield break;
        }
    }

    public static partial class ThingCompUtility
    {
        public static T TryGetComp<T>(this Thing thing) where T : ThingComp => (thing as ThingWithComps)?.GetComp<T>();
    }

    public static partial class ThingMaker
    {
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            // The stuff argument is ignored in this stub, unlike the game, which sets it as the
            // new thing's stuff.
            Type cls = def?.thingClass ?? typeof(ThingWithComps);
            var thing = (Thing)Activator.CreateInstance(cls);
            thing.def = def;
            if (Find.UniqueIDsManager != null) thing.thingIDNumber = Find.UniqueIDsManager.GetNextThingID();
            (thing as ThingWithComps)?.InitializeComps();
            return thing;
        }
    }

    public abstract partial class ThingOwner : IExposable
    {
        public IThingHolder owner;

        public IThingHolder Owner => owner;
        public abstract int Count { get; }
        public abstract Thing GetAt(int index);
        public abstract bool TryAdd(Thing item, bool canMergeWithExistingStacks = true);
        public abstract bool Remove(Thing item);
        public abstract void ExposeData();

        public bool Any => Count > 0;
        public Thing this[int index] => GetAt(index);

        public bool Contains(Thing item)
        {
            for (int i = 0; i < Count; i++)
                if (GetAt(i) == item) return true;
            return false;
        }

        public IEnumerable<Thing> AllThings()
        {
            for (int i = 0; i < Count; i++) yield return GetAt(i);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryDrop(Thing thing, IntVec3 dropLoc, Map map, ThingPlaceMode mode, int count, out Thing resultingThing, Action<Thing, int> placedAction = null, Predicate<IntVec3> nearPlaceValidator = null)
        {
            resultingThing = null;
            if (thing == null || map == null || !Contains(thing) || count <= 0) return false;
            Thing piece = count >= thing.stackCount ? thing : thing.SplitOff(count);
            if (piece == thing) Remove(thing);
            if (!GenPlace.TryPlaceThing(piece, dropLoc, map, mode, out resultingThing, placedAction, nearPlaceValidator))
            {
                TryAdd(piece);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryDrop(Thing thing, IntVec3 dropLoc, Map map, ThingPlaceMode mode, out Thing lastResultingThing, Action<Thing, int> placedAction = null, Predicate<IntVec3> nearPlaceValidator = null, bool playDropSound = true)
        {
            lastResultingThing = null;
            if (thing == null) return false;
            // playDropSound is ignored in this stub, while the game can play a drop sound.
            return TryDrop(thing, dropLoc, map, mode, thing.stackCount, out lastResultingThing, placedAction, nearPlaceValidator);
        }

        public int TryTransferToContainer(Thing item, ThingOwner otherContainer, int count, bool canMergeWithExistingStacks = true)
        {
            if (item == null || otherContainer == null || !Contains(item) || count <= 0) return 0;
            int moved = Math.Min(count, item.stackCount);
            Thing piece = moved >= item.stackCount ? item : item.SplitOff(moved);
            if (piece == item) Remove(item);
            if (!otherContainer.TryAdd(piece, canMergeWithExistingStacks))
            {
                TryAdd(piece);
                return 0;
            }
            return moved;
        }

        public bool TryDropAll(IntVec3 dropLoc, Map map, ThingPlaceMode mode)
        {
            bool all = true;
            foreach (Thing t in AllThings().ToList())
                all &= TryDrop(t, dropLoc, map, mode, out _);
            return all;
        }
    }

    public partial class ThingOwner<T> : ThingOwner, IEnumerable<T> where T : Thing
    {
        public List<T> innerList = new List<T>();

        public ThingOwner() { }
        public ThingOwner(IThingHolder owner) { this.owner = owner; }

        public List<T> InnerListForReading => innerList;
        public override int Count => innerList.Count;
        public override Thing GetAt(int index) => innerList[index];

        /// <summary>
        /// canMergeWithExistingStacks is ignored in this stub, so the item is always added as a
        /// separate entry, while the game can merge it into a matching stack.
        /// </summary>
        public override bool TryAdd(Thing item, bool canMergeWithExistingStacks = true)
        {
            if (item is not T t || innerList.Contains(t)) return false;
            if (item.Spawned) item.DeSpawn();
            item.holdingOwner?.Remove(item);
            item.holdingOwner = this;
            innerList.Add(t);
            return true;
        }

        public override bool Remove(Thing item)
        {
            if (item is not T t || !innerList.Remove(t)) return false;
            if (item.holdingOwner == this) item.holdingOwner = null;
            return true;
        }

        public override void ExposeData()
        {
            Scribe_Collections.Look(ref innerList, "innerList", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                innerList ??= new List<T>();
                innerList.RemoveAll(x => x == null);
                foreach (T t in innerList) t.holdingOwner = this;
            }
        }

        public IEnumerator<T> GetEnumerator() => innerList.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => innerList.GetEnumerator();
    }

    public static partial class ThingOwnerUtility
    {
        public static Map GetRootMap(IThingHolder holder)
        {
            for (int i = 0; holder != null && i < 32; i++)
            {
                if (holder is Thing t && t.Spawned) return t.Map;
                if (holder is Map m) return m;
                holder = holder.ParentHolder;
            }
            return null;
        }

        public static IntVec3 GetRootPosition(IThingHolder holder)
        {
            for (int i = 0; holder != null && i < 32; i++)
            {
                if (holder is Thing t && t.Spawned) return t.Position;
                holder = holder.ParentHolder;
            }
            return IntVec3.Invalid;
        }

        // The map's spawned things and, for pawns, what they carry, wear and hold.
        public static void GetAllThingsRecursively(Map map, ThingRequest request, List<Thing> outThings, bool allowUnreal = true, Predicate<IThingHolder> passCheck = null, bool alsoGetSpawnedThings = true)
        {
            outThings.Clear();
            foreach (Thing t in map.listerThings.AllThings.ToList())
            {
                if (alsoGetSpawnedThings && request.Accepts(t)) outThings.Add(t);
                if (t is IThingHolder h && (passCheck == null || passCheck(h))) AddHeld(h, request, outThings, 0);
            }
        }

        private static void AddHeld(IThingHolder holder, ThingRequest request, List<Thing> outThings, int depth)
        {
            if (depth > 8) return;
            if (holder is Pawn p)
            {
                foreach (ThingOwner o in p.HeldOwners())
                    foreach (Thing t in o.AllThings())
                    {
                        if (request.Accepts(t)) outThings.Add(t);
                        if (t is IThingHolder h) AddHeld(h, request, outThings, depth + 1);
                    }
                return;
            }
            ThingOwner own = holder.GetDirectlyHeldThings();
            if (own == null) return;
            foreach (Thing t in own.AllThings())
            {
                if (request.Accepts(t)) outThings.Add(t);
                if (t is IThingHolder h) AddHeld(h, request, outThings, depth + 1);
            }
        }
    }

    public static partial class GenSpawn
    {
        public static Thing Spawn(ThingDef def, IntVec3 loc, Map map) => Spawn(ThingMaker.MakeThing(def), loc, map);

        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, Rot4 rot = default, bool respawningAfterLoad = false)
        {
            if (newThing == null || map == null) return null;
            if (newThing.Spawned) newThing.DeSpawn();
            newThing.holdingOwner?.Remove(newThing);
            newThing.Position = loc;
            newThing.Rotation = rot;
            newThing.SpawnSetup(map, respawningAfterLoad);
            return newThing;
        }
    }

    public static partial class GenPlace
    {
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode, Action<Thing, int> placedAction = null, Predicate<IntVec3> nearPlaceValidator = null, Rot4 rot = default)
            => TryPlaceThing(thing, center, map, mode, out _, placedAction, nearPlaceValidator, rot);

        // The stand-in places a thing on the given cell, or the nearest cell on the map the validator accepts.
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode, out Thing lastResultingThing, Action<Thing, int> placedAction = null, Predicate<IntVec3> nearPlaceValidator = null, Rot4 rot = default)
        {
            lastResultingThing = null;
            if (thing == null || map == null || !center.IsValid) return false;
            IntVec3 cell = center;
            // In this stub, a call without a validator puts the thing straight on the center cell,
            // and stacks on the cell are never merged. The game checks that the cell suits the
            // thing and can merge stacks.
            if (mode != ThingPlaceMode.Direct && nearPlaceValidator != null && !nearPlaceValidator(center))
            {
                bool found = false;
                for (int r = 1; r <= 10 && !found; r++)
                    for (int dx = -r; dx <= r && !found; dx++)
                        for (int dz = -r; dz <= r && !found; dz++)
                        {
                            var c = new IntVec3(center.x + dx, 0, center.z + dz);
                            if (c.InBounds(map) && nearPlaceValidator(c)) { cell = c; found = true; }
                        }
                if (!found) return false;
            }
            int count = thing.stackCount;
            GenSpawn.Spawn(thing, cell, map, rot);
            lastResultingThing = thing;
            placedAction?.Invoke(thing, count);
            return true;
        }
    }
}

namespace RimWorld
{
    public partial class Apparel : ThingWithComps
    {
        private Color? desiredColor;

        public Pawn Wearer => (holdingOwner?.Owner as Pawn_ApparelTracker)?.pawn;

        public Color? DesiredColor
        {
            get => desiredColor;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => desiredColor = value;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref desiredColor, "desiredColor");
        }
    }

    public partial class Corpse : ThingWithComps, IThingHolder
    {
        public ThingOwner<Pawn> innerContainer;

        public Corpse() { innerContainer = new ThingOwner<Pawn>(this); }

        public Pawn InnerPawn => innerContainer.InnerListForReading.FirstOrDefault();
        public ThingOwner GetDirectlyHeldThings() => innerContainer;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref innerContainer, "innerContainer", this);
        }
    }

    public partial class Filth
    {
        public int thickness = 1;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ThickenFilth() => thickness++;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ThinFilth()
        {
            thickness--;
            if (thickness <= 0) Destroy();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref thickness, "thickness", 1);
        }
    }

    public static partial class FilthMaker
    {
        public static bool TryMakeFilth(IntVec3 c, Map map, ThingDef filthDef, int count = 1)
        {
            if (map == null || filthDef == null || !c.InBounds(map)) return false;
            Filth existing = map.thingGrid.ThingsListAt(c).OfType<Filth>().FirstOrDefault(f => f.def == filthDef);
            if (existing != null)
            {
                for (int i = 0; i < count; i++) existing.ThickenFilth();
                return true;
            }
            var filth = (Filth)ThingMaker.MakeThing(filthDef);
            filth.thickness = count;
            GenSpawn.Spawn(filth, c, map);
            return true;
        }
    }

    public static partial class FleckMaker
    {
        public static void Static(IntVec3 cell, Map map, FleckDef fleckDef, float scale = 1f) => Static(cell.ToVector3Shifted(), map, fleckDef, scale);

        public static void Static(Vector3 loc, Map map, FleckDef fleckDef, float scale = 1f)
            => map?.flecks?.CreateFleck(new FleckCreationData { def = fleckDef, spawnPosition = loc, scale = scale });

        public static void ThrowDustPuff(IntVec3 cell, Map map, float scale)
        {
            if (!GenView.ShouldSpawnMotesAt(cell, map)) return;
            map.flecks.CreateFleck(new FleckCreationData { spawnPosition = cell.ToVector3Shifted(), scale = scale, rotation = Rand.Range(0f, 360f) });
        }
    }

    public static partial class MoteMaker
    {
        /// <summary>
        /// Both overloads do nothing in this stub, while the game shows the text as a floating mote
        /// at the location.
        /// </summary>
        public static void ThrowText(Vector3 loc, Map map, string text, float timeBeforeStartFadeout = -1f) { }
        public static void ThrowText(Vector3 loc, Map map, string text, Color color, float timeBeforeStartFadeout = -1f) { }
    }
}

namespace Verse
{
    public partial class Map
    {
        public FleckManager flecks = new FleckManager();
    }

    public partial class Mote : Thing
    {
        public Mote() { }
    }

    public partial struct FleckCreationData
    {
        public FleckDef def;
        public Vector3 spawnPosition;
        public float scale;
        public float rotation;
    }

    public partial class FleckManager
    {
        public Map parent;
        public int createdCount;

        public FleckManager() { }
        public FleckManager(Map parent) { this.parent = parent; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateFleck(FleckCreationData fleckData) => createdCount++;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FleckManagerTick() { }
    }


    public partial class Effecter
    {
        public EffecterDef def;
        public int ticksLeft = -1;

        public Effecter(EffecterDef def) { this.def = def; }

        // A puff of dust at A, and the filth the effect leaves there.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Trigger(TargetInfo A, TargetInfo B, int overrideSpawnTick = -1)
        {
            FleckMaker.ThrowDustPuff(A.Cell, A.Map, 1f);
            if (def?.filthDef != null) FilthMaker.TryMakeFilth(A.Cell, A.Map, def.filthDef);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EffectTick(TargetInfo A, TargetInfo B)
        {
            if (ticksLeft > 0) ticksLeft--;
        }

        /// <summary>
        /// Empty in this stub, while the game cleans up the effecter's sub-effecters.
        /// </summary>
        public void Cleanup() { }
    }

    public abstract partial class Projectile : ThingWithComps
    {
        public Thing launcher;
        public LocalTargetInfo intendedTarget;
        public Thing equipment;

        public override int UpdateRateTicks
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Impact(Thing hitThing, bool blockedByShield = false)
        {
            Destroy();
        }
    }

    public partial class ThingDef
    {
        public Type thingClass = typeof(ThingWithComps);
        public List<CompProperties> comps = new List<CompProperties>();
        public RaceProperties race;
    }
}
