// Stand-in of the game for this mod: pawns and their trackers, written from the mod's calls.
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
    public partial class Pawn : ThingWithComps, IThingHolder
    {
        public PawnKindDef kindDef;
        private Name nameInt;
        private bool dead;
        private bool downed;
        public bool crawling;
        public int babyNamingDeadline = -1;
        public MentalState mentalState;

        public Pawn_MindState mindState;
        public Pawn_JobTracker jobs;
        public Pawn_StanceTracker stances;
        public Pawn_PathFollower pather;
        public Pawn_CarryTracker carryTracker;
        public Pawn_ApparelTracker apparel;
        public Pawn_EquipmentTracker equipment;
        public Pawn_InventoryTracker inventory;
        public Pawn_DraftController drafter;
        public Pawn_AgeTracker ageTracker;
        public Pawn_HealthTracker health;
        public Pawn_NeedsTracker needs;
        public Pawn_StoryTracker story;
        public Pawn_SkillTracker skills;
        public Pawn_WorkSettings workSettings;
        public Pawn_GuestTracker guest;
        public Pawn_OutfitTracker outfits;
        public Pawn_DrugPolicyTracker drugs;
        public Pawn_FoodRestrictionTracker foodRestriction;
        public Pawn_ReadingTracker reading;
        public Pawn_TimetableTracker timetable;
        public Pawn_PlayerSettings playerSettings;
        public Pawn_InteractionsTracker interactions;
        public Pawn_StyleTracker style;
        public Pawn_AbilityTracker abilities;
        public Pawn_RotationTracker rotationTracker;
        public Pawn_NativeVerbs verbTracker;
        private Pawn_DrawTracker drawer;

        public Name Name
        {
            get => nameInt;
            set => nameInt = value;
        }

        public RaceProperties RaceProps => def?.race;
        public bool Dead => dead;
        public bool Downed => downed;
        public bool Crawling => crawling;
        /// <summary>
        /// This is always false here, whereas in the game it is true when a holder the pawn is
        /// inside suspends its contents.
        /// </summary>
        public bool Suspended => false;
        public bool Drafted => drafter != null && drafter.Drafted;
        public bool InMentalState => mentalState != null;
        public MentalStateDef MentalStateDef => mentalState?.def;
        public float BodySize => def?.race?.baseBodySize ?? 1f;
        public Job CurJob => jobs?.curJob;
        public BillStack BillStack => health?.surgeryBills;
        public Pawn_NativeVerbs VerbTracker => verbTracker;
        public Pawn_DrawTracker Drawer => drawer ??= new Pawn_DrawTracker(this);
        public bool IsColonist => Faction != null && Faction.IsPlayer && RaceProps?.Humanlike == true;

        public override string LabelNoCount => nameInt?.ToStringShort ?? kindDef?.label ?? base.LabelNoCount;
        public override string LabelShort => nameInt?.ToStringShort ?? LabelNoCount;

        public override Vector3 DrawPos
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Drawer.DrawPos;
        }

        public override int UpdateRateTicks
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => GenTicks.GetCameraUpdateRate(this);
        }

        public ThingOwner GetDirectlyHeldThings() => inventory?.innerContainer;

        // The containers a pawn holds things in: inventory, carried thing, apparel and equipment.
        public IEnumerable<ThingOwner> HeldOwners()
        {
            if (inventory != null) yield return inventory.innerContainer;
            if (carryTracker != null) yield return carryTracker.innerContainer;
            if (apparel != null) yield return apparel.wornApparel;
            if (equipment != null) yield return equipment.equipment;
        }

        public void Kill() => Kill(null);

        /// <summary>
        /// Here Kill only marks the pawn dead and ends its jobs, and it ignores dinfo. In the game,
        /// Kill also runs the death effects and despawns the pawn, leaving a corpse if it was
        /// spawned.
        /// </summary>
        public void Kill(object dinfo)
        {
            if (dead) return;
            dead = true;
            jobs?.ClearQueuedJobs();
            if (jobs?.curJob != null) jobs.EndCurrentJob(JobCondition.InterruptForced, false);
        }

        public void SetDowned(bool value) => downed = value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Tick()
        {
            base.Tick();
            if (dead) return;
            jobs?.JobTrackerTick();
            stances?.StanceTrackerTick();
            pather?.PatherTick();
            mentalState?.MentalStateTick(1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void TickInterval(int delta)
        {
            base.TickInterval(delta);
            if (dead) return;
            jobs?.JobTrackerTickInterval(delta);
            needs?.NeedsTrackerTickInterval(delta);
            health?.HealthTickInterval(delta);
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            pather?.ResetToCurrentPosition();
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            jobs?.StopAll();
            pather?.StopDead();
            base.DeSpawn(mode);
        }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (Gizmo g in base.GetGizmos()) yield return g;
            if (drafter != null)
                foreach (Gizmo g in drafter.GetGizmos()) yield return g;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Defs.Look(ref kindDef, "kindDef");
            Scribe_Deep.Look(ref nameInt, "name");
            Scribe_Values.Look(ref dead, "dead");
            Scribe_Values.Look(ref downed, "downed");
            Scribe_Values.Look(ref crawling, "crawling");
            Scribe_Values.Look(ref babyNamingDeadline, "babyNamingDeadline", -1);
            Scribe_Deep.Look(ref mindState, "mindState", this);
            Scribe_Deep.Look(ref jobs, "jobs", this);
            Scribe_Deep.Look(ref stances, "stances", this);
            Scribe_Deep.Look(ref pather, "pather", this);
            Scribe_Deep.Look(ref carryTracker, "carryTracker", this);
            Scribe_Deep.Look(ref apparel, "apparel", this);
            Scribe_Deep.Look(ref equipment, "equipment", this);
            Scribe_Deep.Look(ref inventory, "inventory", this);
            Scribe_Deep.Look(ref drafter, "drafter", this);
            Scribe_Deep.Look(ref ageTracker, "ageTracker", this);
            Scribe_Deep.Look(ref health, "healthTracker", this);
            Scribe_Deep.Look(ref needs, "needs", this);
            Scribe_Deep.Look(ref story, "story", this);
            Scribe_Deep.Look(ref skills, "skills", this);
            Scribe_Deep.Look(ref workSettings, "workSettings", this);
            Scribe_Deep.Look(ref guest, "guest", this);
            Scribe_Deep.Look(ref outfits, "outfits", this);
            Scribe_Deep.Look(ref drugs, "drugs", this);
            Scribe_Deep.Look(ref foodRestriction, "foodRestriction", this);
            Scribe_Deep.Look(ref reading, "reading", this);
            Scribe_Deep.Look(ref timetable, "timetable", this);
            Scribe_Deep.Look(ref playerSettings, "playerSettings", this);
            Scribe_Deep.Look(ref interactions, "interactions", this);
            Scribe_Deep.Look(ref style, "style", this);
            Scribe_Deep.Look(ref abilities, "abilities", this);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                rotationTracker = new Pawn_RotationTracker(this);
                verbTracker = new Pawn_NativeVerbs(this);
            }
        }
    }

    public partial class Pawn_DrawTracker
    {
        public Pawn pawn;
        public PawnTweener tweener;
        public PawnRenderer renderer;

        public Pawn_DrawTracker(Pawn pawn)
        {
            this.pawn = pawn;
            tweener = new PawnTweener(pawn);
            renderer = new PawnRenderer(pawn);
        }

        public Vector3 DrawPos
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                tweener.PreDrawPosCalculation();
                return tweener.TweenedPos + OffsetForcedByJob() + FlyingOffset();
            }
        }

        public Vector3 OffsetForcedByJob() => pawn.jobs?.curDriver?.ForcedBodyOffset ?? Vector3.zero;
        public Vector3 FlyingOffset() => Vector3.zero;
        public float FlightYOffset() => 0f;
        public float SeededYOffset => 0f;
    }

    public partial class PawnTweener
    {
        public Pawn pawn;
        public Vector3 tweenedPos = Vector3.zero;
        public Vector3 lastTickSpringPos;
        public int lastDrawFrame = -1;
        public int lastDrawTick = -1;

        public PawnTweener(Pawn pawn) { this.pawn = pawn; }

        public Vector3 TweenedPos => tweenedPos;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PreDrawPosCalculation()
        {
            // The stand-in's tween is the exact cell position, moved along the pather's progress.
            float t = pawn.pather?.MovePercentage ?? 0f;
            IntVec3 next = pawn.pather != null && pawn.pather.MovingNow ? pawn.pather.nextCell : pawn.Position;
            tweenedPos = pawn.Position.ToVector3Shifted() * (1f - t) + next.ToVector3Shifted() * t;
            lastTickSpringPos = tweenedPos;
            lastDrawFrame = Time.frameCount;
            lastDrawTick = GenTicks.TicksGame;
        }

        public void ResetTweenedPosToRoot()
        {
            tweenedPos = pawn.Position.ToVector3Shifted();
            lastTickSpringPos = tweenedPos;
        }
    }

    public partial class PawnRenderer
    {
        public Pawn pawn;

        public PawnRenderer(Pawn pawn) { this.pawn = pawn; }

        /// <summary>
        /// Both methods do nothing in this stub, unlike the game's renderer, which draws the pawn
        /// and rebuilds its graphics.
        /// </summary>
        public void RenderPawnAt(Vector3 drawLoc) { }
        public void SetAllGraphicsDirty() { }
    }

    public partial class Pawn_RotationTracker : IExposable
    {
        public Pawn pawn;

        public Pawn_RotationTracker(Pawn pawn) { this.pawn = pawn; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessPostTickVisuals(int ticksPassed, CellRect viewRect) => UpdateRotation();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateRotation()
        {
            if (pawn.Destroyed || !pawn.Spawned) return;
            if (pawn.pather != null && pawn.pather.MovingNow) FaceCell(pawn.pather.nextCell);
            else if (pawn.jobs?.curJob != null && pawn.jobs.curJob.targetA.IsValid) FaceTarget(pawn.jobs.curJob.targetA);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FaceTarget(LocalTargetInfo target)
        {
            if (!target.IsValid) return;
            FaceCell(target.Cell);
        }

        public void FaceCell(IntVec3 c)
        {
            if (c == pawn.Position) return;
            Face(c.ToVector3Shifted());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Face(Vector3 p)
        {
            Vector3 d = p - pawn.DrawPos;
            if (Math.Abs(d.x) < 0.001f && Math.Abs(d.z) < 0.001f) return;
            pawn.Rotation = Math.Abs(d.x) > Math.Abs(d.z) ? (d.x > 0 ? Rot4.East : Rot4.West) : (d.z > 0 ? Rot4.North : Rot4.South);
        }

        public void ExposeData() { }
    }

    public partial class Map
    {
        // Each frame the pawns the camera sees on the viewed map turn to where they are going.
        partial void MapUpdateMore()
        {
            if (this != Find.CurrentMap)
                return;
            CellRect view = Find.CameraDriver.CurrentViewRect;
            foreach (Pawn p in mapPawns.AllPawns)
                if (view.Contains(p.Position))
                    p.rotationTracker?.ProcessPostTickVisuals(1, view);
        }
    }

    public partial class Pawn_PathFollower : IExposable
    {
        public Pawn pawn;
        public bool moving;
        public IntVec3 nextCell = IntVec3.Invalid;
        public LocalTargetInfo destination;
        public PathEndMode peMode;
        public float nextCellCostLeft;
        public float nextCellCostTotal = 1f;

        public Pawn_PathFollower(Pawn pawn) { this.pawn = pawn; }

        public bool Moving => moving;
        public bool MovingNow => moving;
        public float MovePercentage => moving && nextCellCostTotal > 0f ? 1f - nextCellCostLeft / nextCellCostTotal : 0f;

        // The stand-in walks straight towards the destination, one cell per few ticks.
        public void StartPath(LocalTargetInfo dest, PathEndMode peMode)
        {
            destination = dest;
            this.peMode = peMode;
            moving = dest.IsValid && dest.Cell != pawn.Position;
            if (moving) SetupNextCell();
        }

        public void PatherTick()
        {
            if (!moving) return;
            nextCellCostLeft -= 1f;
            if (nextCellCostLeft > 0f) return;
            pawn.Position = nextCell;
            if (pawn.Position == destination.Cell)
            {
                moving = false;
                nextCell = IntVec3.Invalid;
                pawn.jobs?.curDriver?.Notify_PatherArrived();
                return;
            }
            SetupNextCell();
        }

        private void SetupNextCell()
        {
            IntVec3 d = destination.Cell - pawn.Position;
            nextCell = pawn.Position + new IntVec3(Math.Sign(d.x), 0, Math.Sign(d.z));
            // Every cell costs a fixed 4 ticks, whatever the terrain, the diagonal or the pawn's
            // speed; the game works the cost out from the pawn's move speed and the cells it
            // crosses.
            nextCellCostTotal = 4f;
            nextCellCostLeft = nextCellCostTotal;
        }

        public void StopDead()
        {
            moving = false;
            nextCell = IntVec3.Invalid;
        }

        public void ResetToCurrentPosition() => StopDead();

        public void ExposeData()
        {
            Scribe_Values.Look(ref moving, "moving");
            Scribe_Values.Look(ref nextCell, "nextCell", IntVec3.Invalid);
            Scribe_Values.Look(ref nextCellCostLeft, "nextCellCostLeft");
            Scribe_Values.Look(ref nextCellCostTotal, "nextCellCostTotal", 1f);
            PawnsScribe.LookTarget(ref destination, "destination");
        }
    }

    public partial class Pawn_CarryTracker : IThingHolder, IExposable
    {
        public Pawn pawn;
        public ThingOwner<Thing> innerContainer;

        public Pawn_CarryTracker(Pawn pawn)
        {
            this.pawn = pawn;
            innerContainer = new ThingOwner<Thing>(this);
        }

        public Thing CarriedThing => innerContainer.Count > 0 ? innerContainer.GetAt(0) : null;
        public IThingHolder ParentHolder => pawn;
        public ThingOwner GetDirectlyHeldThings() => innerContainer;

        public void ExposeData()
        {
            Scribe_Deep.Look(ref innerContainer, "innerContainer", this);
            innerContainer ??= new ThingOwner<Thing>(this);
        }
    }

    public partial class Pawn_EquipmentTracker : IThingHolder, IExposable
    {
        public Pawn pawn;
        public ThingOwner<ThingWithComps> equipment;

        public Pawn_EquipmentTracker(Pawn pawn)
        {
            this.pawn = pawn;
            equipment = new ThingOwner<ThingWithComps>(this);
        }

        public ThingWithComps Primary => equipment.Count > 0 ? equipment.InnerListForReading[0] : null;
        public List<ThingWithComps> AllEquipmentListForReading => equipment.InnerListForReading;
        public IEnumerable<Verb> AllEquipmentVerbs
        {
            get
            {
                foreach (ThingWithComps eq in equipment)
                    foreach (ThingComp c in eq.AllComps)
                        if (c is IVerbOwner vo && vo.VerbTracker != null)
                            foreach (Verb v in vo.VerbTracker.AllVerbs) yield return v;
            }
        }
        public IThingHolder ParentHolder => pawn;
        public ThingOwner GetDirectlyHeldThings() => equipment;

        public void AddEquipment(ThingWithComps newEq) => equipment.TryAdd(newEq);

        public void ExposeData()
        {
            Scribe_Deep.Look(ref equipment, "equipment", this);
            equipment ??= new ThingOwner<ThingWithComps>(this);
        }
    }

    public partial class Pawn_InventoryTracker : IThingHolder, IExposable
    {
        public Pawn pawn;
        public ThingOwner<Thing> innerContainer;

        public Pawn_InventoryTracker(Pawn pawn)
        {
            this.pawn = pawn;
            innerContainer = new ThingOwner<Thing>(this);
        }

        public IThingHolder ParentHolder => pawn;
        public ThingOwner GetDirectlyHeldThings() => innerContainer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropAllNearPawn(IntVec3 pos, bool forbid = false, bool unforbid = false)
        {
            if (pawn.MapHeld == null) return;
            foreach (Thing t in innerContainer.InnerListForReading.ToList())
                innerContainer.TryDrop(t, pos, pawn.MapHeld, ThingPlaceMode.Near, out _);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropCount(ThingDef def, int count, bool forbid = false, bool unforbid = false)
        {
            Thing t = innerContainer.InnerListForReading.FirstOrDefault(x => x.def == def);
            if (t == null || pawn.MapHeld == null) return;
            innerContainer.TryDrop(t, pawn.PositionHeld, pawn.MapHeld, ThingPlaceMode.Near, Math.Min(count, t.stackCount), out _);
        }

        public void ExposeData()
        {
            Scribe_Deep.Look(ref innerContainer, "innerContainer", this);
            innerContainer ??= new ThingOwner<Thing>(this);
        }
    }

    public partial class Pawn_StanceTracker : IExposable
    {
        public Pawn pawn;
        public Stance curStance;

        public Pawn_StanceTracker(Pawn pawn)
        {
            this.pawn = pawn;
            SetStance(new Stance_Mobile());
        }

        public void SetStance(Stance newStance)
        {
            newStance.stanceTracker = this;
            curStance = newStance;
        }

        public void CancelBusyStanceSoft()
        {
            if (curStance is Stance_Busy) SetStance(new Stance_Mobile());
        }

        public void StanceTrackerTick() => curStance?.StanceTick();

        public void ExposeData()
        {
            Scribe_Deep.Look(ref curStance, "curStance");
            if (Scribe.mode == LoadSaveMode.LoadingVars && curStance == null) curStance = new Stance_Mobile();
            if (curStance != null) curStance.stanceTracker = this;
        }
    }

    public abstract partial class Stance : IExposable
    {
        public Pawn_StanceTracker stanceTracker;

        public virtual void StanceTick() { }
        public virtual void ExposeData() { }
    }

    public partial class Stance_Mobile : Stance { }

    public abstract partial class Stance_Busy : Stance
    {
        public int ticksLeft;
        public Verb verb;
        public LocalTargetInfo focusTarg;

        public override void StanceTick()
        {
            if (--ticksLeft <= 0) stanceTracker.SetStance(new Stance_Mobile());
        }

        public override void ExposeData()
        {
            Scribe_Values.Look(ref ticksLeft, "ticksLeft");
            PawnsScribe.LookTarget(ref focusTarg, "focusTarg");
        }
    }

    public partial class Stance_Warmup : Stance_Busy { }
    public partial class Stance_Cooldown : Stance_Busy { }

    public partial class Pawn_AgeTracker : IExposable
    {
        public Pawn pawn;
        public long ageBiologicalTicks = 25L * 3600000L;

        public Pawn_AgeTracker(Pawn pawn) { this.pawn = pawn; }

        public int AgeBiologicalYears => (int)(ageBiologicalTicks / 3600000L);
        /// <summary>
        /// This returns the race's last life stage whatever the pawn's age, while the game picks
        /// the stage that matches the pawn's biological age.
        /// </summary>
        public LifeStageDef CurLifeStage => pawn.RaceProps?.lifeStageAges?.LastOrDefault()?.def;
        public bool Adult => AgeBiologicalYears >= 18;

        public void ExposeData() => Scribe_Values.Look(ref ageBiologicalTicks, "ageBiologicalTicks");
    }

    public partial class Pawn_NativeVerbs : IVerbOwner
    {
        public Pawn pawn;
        public VerbTracker verbTracker;

        public Pawn_NativeVerbs(Pawn pawn)
        {
            this.pawn = pawn;
            verbTracker = new VerbTracker(this);
        }

        public VerbTracker VerbTracker => verbTracker;
        public List<Verb> AllVerbs => verbTracker.AllVerbs;
    }

    public static partial class PawnComponentsUtility
    {
        // Every tracker a humanlike pawn has; other pawns get the movement, job, health and need ones.
        public static void CreateInitialComponents(Pawn pawn)
        {
            pawn.ageTracker ??= new Pawn_AgeTracker(pawn);
            pawn.health ??= new Pawn_HealthTracker(pawn);
            pawn.mindState ??= new Pawn_MindState(pawn);
            pawn.jobs ??= new Pawn_JobTracker(pawn);
            pawn.stances ??= new Pawn_StanceTracker(pawn);
            pawn.pather ??= new Pawn_PathFollower(pawn);
            pawn.carryTracker ??= new Pawn_CarryTracker(pawn);
            pawn.needs ??= new Pawn_NeedsTracker(pawn);
            pawn.rotationTracker ??= new Pawn_RotationTracker(pawn);
            pawn.verbTracker ??= new Pawn_NativeVerbs(pawn);
            pawn.inventory ??= new Pawn_InventoryTracker(pawn);
            if (pawn.RaceProps == null || pawn.RaceProps.Humanlike)
            {
                pawn.equipment ??= new Pawn_EquipmentTracker(pawn);
                pawn.apparel ??= new Pawn_ApparelTracker(pawn);
                pawn.story ??= new Pawn_StoryTracker(pawn);
                pawn.skills ??= new Pawn_SkillTracker(pawn);
                pawn.guest ??= new Pawn_GuestTracker(pawn);
                pawn.interactions ??= new Pawn_InteractionsTracker(pawn);
                pawn.style ??= new Pawn_StyleTracker(pawn);
                pawn.abilities ??= new Pawn_AbilityTracker(pawn);
                pawn.drafter ??= new Pawn_DraftController(pawn);
                pawn.workSettings ??= new Pawn_WorkSettings(pawn);
                pawn.outfits ??= new Pawn_OutfitTracker(pawn);
                pawn.drugs ??= new Pawn_DrugPolicyTracker(pawn);
                pawn.foodRestriction ??= new Pawn_FoodRestrictionTracker(pawn);
                pawn.reading ??= new Pawn_ReadingTracker(pawn);
                pawn.timetable ??= new Pawn_TimetableTracker(pawn);
                pawn.playerSettings ??= new Pawn_PlayerSettings(pawn);
            }
        }
    }

    public static partial class PawnGenerator
    {
        /// <summary>
        /// The pawn is built bare: no name, backstory, traits, apparel or gear are generated,
        /// unlike the game's generator. The only random choice is a favorite color, and only when
        /// color defs exist and the pawn has a story tracker.
        /// </summary>
        public static Pawn GeneratePawn(PawnKindDef kindDef, Faction faction = null)
        {
            ThingDef race = kindDef?.race;
            var pawn = (Pawn)Activator.CreateInstance(race?.thingClass != null && typeof(Pawn).IsAssignableFrom(race.thingClass) ? race.thingClass : typeof(Pawn));
            pawn.def = race;
            pawn.kindDef = kindDef;
            if (Find.UniqueIDsManager != null) pawn.thingIDNumber = Find.UniqueIDsManager.GetNextThingID();
            pawn.InitializeComps();
            PawnComponentsUtility.CreateInitialComponents(pawn);
            List<ColorDef> colors = DefDatabase<ColorDef>.AllDefsListForReading;
            if (pawn.story != null && colors.Count > 0) pawn.story.favoriteColor = colors[Rand.Range(0, colors.Count)];
            pawn.SetFaction(faction);
            return pawn;
        }
    }

    public partial class RaceProperties
    {
        public Intelligence intelligence = Intelligence.Humanlike;
        public float baseBodySize = 1f;
        public List<LifeStageAge> lifeStageAges = new List<LifeStageAge>();

        public bool Humanlike => intelligence == Intelligence.Humanlike;
        public bool Animal => intelligence == Intelligence.Animal;
        public bool ToolUser => intelligence >= Intelligence.ToolUser;
    }

    public enum Intelligence : byte
    {
        Animal,
        ToolUser,
        Humanlike
    }

    public partial class LifeStageAge
    {
        public LifeStageDef def;
        public float minAge;
    }

    public partial class MentalState : IExposable
    {
        public Pawn pawn;
        public MentalStateDef def;
        public int age;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void MentalStateTick(int delta) => age += delta;

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref age, "age");
        }
    }

    public abstract partial class Name : IExposable
    {
        public abstract string ToStringFull { get; }
        public abstract string ToStringShort { get; }
        public abstract bool IsValid { get; }
        public abstract void ExposeData();

        public override string ToString() => ToStringFull;
    }

    public partial class NameTriple : Name
    {
        public string firstInt;
        public string nickInt;
        public string lastInt;

        public NameTriple() { }

        public NameTriple(string first, string nick, string last)
        {
            firstInt = first;
            nickInt = nick;
            lastInt = last;
        }

        public string First => firstInt;
        public string Nick => nickInt;
        public string Last => lastInt;
        public override string ToStringFull => string.IsNullOrEmpty(nickInt) || nickInt == firstInt || nickInt == lastInt ? firstInt + " " + lastInt : firstInt + " '" + nickInt + "' " + lastInt;
        public override string ToStringShort => string.IsNullOrEmpty(nickInt) ? firstInt : nickInt;
        public override bool IsValid => !string.IsNullOrEmpty(firstInt) || !string.IsNullOrEmpty(lastInt);

        public override void ExposeData()
        {
            Scribe_Values.Look(ref firstInt, "first");
            Scribe_Values.Look(ref nickInt, "nick");
            Scribe_Values.Look(ref lastInt, "last");
        }
    }

    public partial class NameSingle : Name
    {
        public string nameInt;
        public bool numerical;

        public NameSingle() { }

        public NameSingle(string name, bool numerical = false)
        {
            nameInt = name;
            this.numerical = numerical;
        }

        public string Name => nameInt;
        public bool Numerical => numerical;
        public override string ToStringFull => nameInt;
        public override string ToStringShort => nameInt;
        public override bool IsValid => !string.IsNullOrEmpty(nameInt);

        public override void ExposeData()
        {
            Scribe_Values.Look(ref nameInt, "name");
            Scribe_Values.Look(ref numerical, "numerical");
        }
    }
}
