// Stand-in of the game for this mod: pawn settings, needs, health, story, factions, ideos and policies, written from the mod's calls.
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
    public partial class Pawn_DraftController : IExposable
    {
        public Pawn pawn;
        private bool draftedInt;
        private bool fireAtWillInt = true;

        public Pawn_DraftController(Pawn pawn) { this.pawn = pawn; }

        public bool Drafted
        {
            get => draftedInt;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (value == draftedInt) return;
                draftedInt = value;
                // Drafting or undrafting interrupts what the pawn was doing.
                pawn.jobs?.ClearQueuedJobs();
                if (pawn.jobs?.curJob != null && pawn.jobs.IsCurrentJobPlayerInterruptible())
                    pawn.jobs.EndCurrentJob(JobCondition.InterruptForced);
            }
        }

        public bool FireAtWill
        {
            get => fireAtWillInt;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => fireAtWillInt = value;
        }

        public IEnumerable<Gizmo> GetGizmos()
        {
            if (pawn.Faction == null || !pawn.Faction.IsPlayer) yield break;
            yield return new Command_Toggle
            {
                defaultLabel = "Draft",
                isActive = () => Drafted,
                toggleAction = () => Drafted = !Drafted
            };
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref draftedInt, "drafted");
            Scribe_Values.Look(ref fireAtWillInt, "fireAtWill", true);
        }
    }

    public partial class Pawn_WorkSettings : IExposable
    {
        public Pawn pawn;
        public Dictionary<string, int> priorities = new Dictionary<string, int>();
        public bool workGiversDirty = true;
        public List<WorkGiver> workGiversInOrderNormal = new List<WorkGiver>();

        public Pawn_WorkSettings(Pawn pawn) { this.pawn = pawn; }

        public bool EverWork => true;

        /// <summary>
        /// The stored number is returned as it is, or 0 for a null def or one never set; the game's
        /// GetPriority also turns any positive priority into 3 when manual priorities are off,
        /// which this stub never does.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetPriority(WorkTypeDef w) => w != null && priorities.TryGetValue(w.defName, out int p) ? p : 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPriority(WorkTypeDef w, int priority)
        {
            if (w == null) return;
            priorities[w.defName] = priority;
            workGiversDirty = true;
        }

        public bool WorkIsActive(WorkTypeDef w) => GetPriority(w) > 0;

        public void Notify_UseWorkPrioritiesChanged() => workGiversDirty = true;

        /// <summary>
        /// Every giver whose work type has a priority above zero goes into one normal list, sorted
        /// only by priority number (1 before 4, ties in def order); the game also orders by work
        /// type and giver rank and keeps emergency givers in a list of their own.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CacheWorkGiversInOrder()
        {
            workGiversInOrderNormal = DefDatabase<WorkGiverDef>.AllDefsListForReading
                .Where(g => g.workType != null && GetPriority(g.workType) > 0 && g.Worker != null)
                .OrderBy(g => GetPriority(g.workType))
                .Select(g => g.Worker)
                .ToList();
            workGiversDirty = false;
        }

        public List<WorkGiver> WorkGiversInOrderNormal
        {
            get
            {
                if (workGiversDirty) CacheWorkGiversInOrder();
                return workGiversInOrderNormal;
            }
        }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref priorities, "priorities", LookMode.Value, LookMode.Value);
            priorities ??= new Dictionary<string, int>();
            workGiversDirty = true;
        }
    }

    public partial class Pawn_TimetableTracker : IExposable
    {
        public Pawn pawn;
        /// <summary>
        /// Every hour starts null here, whereas the game fills a new timetable with sleep at night
        /// and anything by day.
        /// </summary>
        public List<TimeAssignmentDef> times = Enumerable.Repeat<TimeAssignmentDef>(null, 24).ToList();

        public Pawn_TimetableTracker(Pawn pawn) { this.pawn = pawn; }

        public TimeAssignmentDef GetAssignment(int hour) => times[hour];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAssignment(int hour, TimeAssignmentDef ta) => times[hour] = ta;

        public void ExposeData()
        {
            Scribe_Collections.Look(ref times, "times", LookMode.Def);
            if (times == null || times.Count != 24) times = Enumerable.Repeat<TimeAssignmentDef>(null, 24).ToList();
        }
    }

    public enum MedicalCareCategory : byte
    {
        NoCare,
        NoMeds,
        HerbalOrWorse,
        NormalOrWorse,
        Best
    }

    public partial class Pawn_PlayerSettings : IExposable
    {
        public Pawn pawn;
        public MedicalCareCategory medCare = MedicalCareCategory.Best;
        private Area areaAllowedInt;
        private Pawn master;

        public Pawn_PlayerSettings(Pawn pawn) { this.pawn = pawn; }

        public Area AreaRestrictionInPawnCurrentMap
        {
            get => areaAllowedInt;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => areaAllowedInt = value;
        }

        public Pawn Master
        {
            get => master;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => master = value;
        }

        /// <summary>
        /// Only medical care and master are saved, not the allowed area; the game saves the area
        /// restriction too.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Values.Look(ref medCare, "medCare", MedicalCareCategory.Best);
            Scribe_References.Look(ref master, "master");
        }
    }

    public partial class Pawn_GuestTracker : IExposable
    {
        public Pawn pawn;
        public bool isPrisonerInt;
        public Faction hostFactionInt;

        public Pawn_GuestTracker(Pawn pawn) { this.pawn = pawn; }

        public bool IsPrisoner => isPrisonerInt;
        public Faction HostFaction => hostFactionInt;

        public void ExposeData()
        {
            Scribe_Values.Look(ref isPrisonerInt, "prisoner");
            Scribe_References.Look(ref hostFactionInt, "hostFaction");
        }
    }

    public partial class Pawn_InteractionsTracker : IExposable
    {
        public Pawn pawn;
        public int lastInteractionTick = -9999;
        public InteractionDef lastInteractionDef;

        public Pawn_InteractionsTracker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>
        /// After the null, self and death checks, this only records the tick and def; the game's
        /// method also checks whether the pawn can interact now and then carries out the
        /// interaction, which this stub leaves out.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryInteractWith(Pawn recipient, InteractionDef intDef)
        {
            if (recipient == null || intDef == null || recipient == pawn || pawn.Dead || recipient.Dead) return false;
            lastInteractionTick = GenTicks.TicksGame;
            lastInteractionDef = intDef;
            return true;
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref lastInteractionTick, "lastInteractionTick", -9999);
            Scribe_Defs.Look(ref lastInteractionDef, "lastInteractionDef");
        }
    }

    public partial class Pawn_StoryTracker : IExposable
    {
        public Pawn pawn;
        public HairDef hairDef;
        public Color hairColor = Color.white;
        public BodyTypeDef bodyType;
        public HeadTypeDef headType;
        public Color? skinColorOverride;
        public ColorDef favoriteColor;
        public string title;
        public TraitSet traits;

        public Pawn_StoryTracker(Pawn pawn)
        {
            this.pawn = pawn;
            traits = new TraitSet(pawn);
        }

        public string Title => title;
        public string TitleShort => title;
        public string TitleShortCap => string.IsNullOrEmpty(title) ? title : title.CapitalizeFirst();

        public void ExposeData()
        {
            Scribe_Defs.Look(ref hairDef, "hairDef");
            Scribe_Values.Look(ref hairColor, "hairColor");
            Scribe_Defs.Look(ref bodyType, "bodyType");
            Scribe_Defs.Look(ref headType, "headType");
            Scribe_Values.Look(ref skinColorOverride, "skinColorOverride");
            Scribe_Defs.Look(ref favoriteColor, "favoriteColor");
            Scribe_Values.Look(ref title, "title");
            Scribe_Deep.Look(ref traits, "traits", pawn);
            traits ??= new TraitSet(pawn);
        }
    }

    public partial class Pawn_StyleTracker : IExposable
    {
        public Pawn pawn;
        public BeardDef beardDef;
        public TattooDef faceTattoo;
        public TattooDef bodyTattoo;
        public HairDef nextHairDef;
        public BeardDef nextBeardDef;
        public TattooDef nextFaceTattooDef;
        public TattooDef nextBodyTatooDef;
        public Color? nextHairColor;
        public bool lookChangeDesired;

        public Pawn_StyleTracker(Pawn pawn) { this.pawn = pawn; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupNextLookChangeData(HairDef hair, BeardDef beard, TattooDef faceTattoo, TattooDef bodyTattoo, Color? hairColor)
        {
            nextHairDef = hair;
            nextBeardDef = beard;
            nextFaceTattooDef = faceTattoo;
            nextBodyTatooDef = bodyTattoo;
            nextHairColor = hairColor;
            lookChangeDesired = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Notify_StyleItemChanged() => lookChangeDesired = false;

        public void ExposeData()
        {
            Scribe_Defs.Look(ref beardDef, "beardDef");
            Scribe_Defs.Look(ref faceTattoo, "faceTattoo");
            Scribe_Defs.Look(ref bodyTattoo, "bodyTattoo");
            Scribe_Values.Look(ref lookChangeDesired, "lookChangeDesired");
        }
    }

    public partial class Pawn_SkillTracker : IExposable
    {
        public Pawn pawn;
        public List<SkillRecord> skills = new List<SkillRecord>();

        public Pawn_SkillTracker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>
        /// Records are made on demand for any non-null def; the game's tracker holds one record per
        /// skill def from the start.
        /// </summary>
        public SkillRecord GetSkill(SkillDef skillDef)
        {
            SkillRecord r = skills.FirstOrDefault(s => s.def == skillDef);
            if (r == null && skillDef != null)
            {
                r = new SkillRecord(pawn, skillDef);
                skills.Add(r);
            }
            return r;
        }

        /// <summary>
        /// ignoreLearnRate is ignored here.
        /// </summary>
        public void Learn(SkillDef sDef, float xp, bool direct = false, bool ignoreLearnRate = false) => GetSkill(sDef)?.Learn(xp, direct);

        public void ExposeData()
        {
            Scribe_Collections.Look(ref skills, "skills", LookMode.Deep, pawn);
            skills ??= new List<SkillRecord>();
            foreach (SkillRecord s in skills) s.pawn = pawn;
        }
    }

    public partial class SkillRecord : IExposable
    {
        public Pawn pawn;
        public SkillDef def;
        public int levelInt;
        public float xpSinceLastLevel;

        public SkillRecord() { }
        public SkillRecord(Pawn pawn) { this.pawn = pawn; }

        public SkillRecord(Pawn pawn, SkillDef def)
        {
            this.pawn = pawn;
            this.def = def;
        }

        public int Level => levelInt;

        /// <summary>
        /// Each level costs a flat 1000 xp up to level 20, so 2500 xp at level 0 gives level 2 with
        /// 500 left over; direct is ignored, and unlike the game there is no learn rate or passion,
        /// no rising cost per level, and negative xp never lowers the level.
        /// </summary>
        public void Learn(float xp, bool direct = false)
        {
            xpSinceLastLevel += xp;
            while (xpSinceLastLevel >= 1000f && levelInt < 20)
            {
                xpSinceLastLevel -= 1000f;
                levelInt++;
            }
        }

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref levelInt, "level");
            Scribe_Values.Look(ref xpSinceLastLevel, "xpSinceLastLevel");
        }
    }

    public partial class TraitSet : IExposable
    {
        public Pawn pawn;
        public List<Trait> allTraits = new List<Trait>();

        public TraitSet(Pawn pawn) { this.pawn = pawn; }

        public void GainTrait(Trait trait)
        {
            trait.pawn = pawn;
            allTraits.Add(trait);
        }

        public bool HasTrait(TraitDef tDef) => allTraits.Any(t => t.def == tDef);

        public void ExposeData()
        {
            Scribe_Collections.Look(ref allTraits, "allTraits", LookMode.Deep);
            allTraits ??= new List<Trait>();
            foreach (Trait t in allTraits) t.pawn = pawn;
        }
    }

    public partial class Trait : IExposable
    {
        public Pawn pawn;
        public TraitDef def;
        private int degree;

        public Trait() { }

        /// <summary>
        /// forced is ignored here.
        /// </summary>
        public Trait(TraitDef def, int degree = 0, bool forced = false)
        {
            this.def = def;
            this.degree = degree;
        }

        public int Degree => degree;
        public string Label => def?.label ?? def?.defName ?? "";

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref degree, "degree");
        }
    }

    public partial class Pawn_NeedsTracker : IExposable
    {
        public Pawn pawn;
        public List<Need> needs = new List<Need>();
        public Need_Food food;
        public Need_Rest rest;

        public Pawn_NeedsTracker(Pawn newPawn) { pawn = newPawn; }

        public List<Need> AllNeeds => needs;

        public T TryGetNeed<T>() where T : Need => needs.OfType<T>().FirstOrDefault();

        public void AddNeed(Need need)
        {
            needs.Add(need);
            need.SetInitialLevel();
            BindDirectNeedFields();
        }

        private void BindDirectNeedFields()
        {
            food = TryGetNeed<Need_Food>();
            rest = TryGetNeed<Need_Rest>();
        }

        /// <summary>
        /// Here delta is ignored and needs run only on game ticks divisible by 150, so every pawn
        /// is updated on the same tick; the game spreads pawns across the interval using a hash of
        /// each pawn.
        /// </summary>
        public void NeedsTrackerTickInterval(int delta)
        {
            // Needs fall every 150 ticks, as their interval says.
            if (GenTicks.TicksGame % 150 != 0) return;
            foreach (Need n in needs.ToList()) n.NeedInterval();
        }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref needs, "needs", LookMode.Deep, pawn);
            needs ??= new List<Need>();
            needs.RemoveAll(n => n == null);
            foreach (Need n in needs) n.pawn = pawn;
            BindDirectNeedFields();
        }
    }

    public abstract partial class Need : IExposable
    {
        public Pawn pawn;
        public NeedDef def;
        protected float curLevelInt;

        public Need() { }
        public Need(Pawn pawn) { this.pawn = pawn; }

        public virtual float MaxLevel => 1f;

        public virtual float CurLevel
        {
            get => curLevelInt;
            set => curLevelInt = Mathf.Clamp(value, 0f, MaxLevel);
        }

        public float CurLevelPercentage
        {
            get => CurLevel / MaxLevel;
            set => CurLevel = value * MaxLevel;
        }

        public string LabelCap => (def?.label ?? GetType().Name).CapitalizeFirst();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void NeedInterval() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void SetInitialLevel() => CurLevelPercentage = Rand.Range(0.4f, 1f);

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref curLevelInt, "curLevel");
        }
    }

    public partial class Need_Food : Need
    {
        public Need_Food() { }
        public Need_Food(Pawn pawn) : base(pawn) { }

        /// <summary>
        /// Food falls a fixed 0.0025 per interval, so a full bar empties in 400 intervals, or 60000
        /// ticks; in the game the rate depends on the pawn.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void NeedInterval() => CurLevel -= 0.0025f;
    }

    public partial class Need_Rest : Need
    {
        public Need_Rest() { }
        public Need_Rest(Pawn pawn) : base(pawn) { }

        /// <summary>
        /// Rest rises 0.01 per interval while the current job's def is named LayDown and falls
        /// 0.0015 otherwise; in the game both rates depend on the pawn and its bed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void NeedInterval() => CurLevel -= pawn?.jobs?.curJob?.def?.defName == "LayDown" ? -0.01f : 0.0015f;
    }

    public partial class Pawn_ApparelTracker : IThingHolder, IExposable
    {
        public Pawn pawn;
        public ThingOwner<Apparel> wornApparel;

        public Pawn_ApparelTracker(Pawn pawn)
        {
            this.pawn = pawn;
            wornApparel = new ThingOwner<Apparel>(this);
        }

        public List<Apparel> WornApparel => wornApparel.InnerListForReading;
        public IThingHolder ParentHolder => pawn;
        public ThingOwner GetDirectlyHeldThings() => wornApparel;

        public IEnumerable<Verb> AllApparelVerbs
        {
            get
            {
                foreach (Apparel a in WornApparel)
                    foreach (ThingComp c in a.AllComps)
                        if (c is IVerbOwner vo && vo.VerbTracker != null)
                            foreach (Verb v in vo.VerbTracker.AllVerbs) yield return v;
            }
        }

        /// <summary>
        /// This only adds to the worn list: dropReplacedApparel and locked are ignored, so nothing
        /// that overlaps is taken off, unlike the game's Wear.
        /// </summary>
        public void Wear(Apparel newApparel, bool dropReplacedApparel = true, bool locked = false) => wornApparel.TryAdd(newApparel);
        public void Remove(Apparel ap) => wornApparel.Remove(ap);

        public void ExposeData()
        {
            Scribe_Deep.Look(ref wornApparel, "wornApparel", this);
            wornApparel ??= new ThingOwner<Apparel>(this);
        }
    }

    public partial class OutfitForcedHandler : IExposable
    {
        public List<Apparel> forcedAps = new List<Apparel>();

        public List<Apparel> ForcedApparel => forcedAps;
        public bool AllowedToAutomaticallyDrop(Apparel ap) => !forcedAps.Contains(ap);
        public bool IsForced(Apparel ap) => forcedAps.Contains(ap);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetForced(Apparel ap, bool forced)
        {
            if (forced)
            {
                if (!forcedAps.Contains(ap)) forcedAps.Add(ap);
            }
            else
            {
                forcedAps.Remove(ap);
            }
        }

        public void Reset() => forcedAps.Clear();

        public void ExposeData()
        {
            Scribe_Collections.Look(ref forcedAps, "forcedAps", LookMode.Reference);
            forcedAps ??= new List<Apparel>();
        }
    }

    public partial class Pawn_OutfitTracker : IExposable
    {
        public Pawn pawn;
        public OutfitForcedHandler forcedHandler = new OutfitForcedHandler();
        private ApparelPolicy curApparelPolicy;

        public Pawn_OutfitTracker() { }
        public Pawn_OutfitTracker(Pawn pawn) { this.pawn = pawn; }

        public ApparelPolicy CurrentApparelPolicy
        {
            get => curApparelPolicy ??= Current.Game?.outfitDatabase?.DefaultOutfit();
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => curApparelPolicy = value;
        }

        public void ExposeData()
        {
            Scribe_Deep.Look(ref forcedHandler, "overrideHandler");
            Scribe_References.Look(ref curApparelPolicy, "curApparelPolicy");
            forcedHandler ??= new OutfitForcedHandler();
        }
    }

    public partial class Pawn_FoodRestrictionTracker : IExposable
    {
        public Pawn pawn;
        private FoodPolicy curFoodPolicy;

        public Pawn_FoodRestrictionTracker() { }
        public Pawn_FoodRestrictionTracker(Pawn pawn) { this.pawn = pawn; }

        public FoodPolicy CurrentFoodPolicy
        {
            get => curFoodPolicy ??= Current.Game?.foodRestrictionDatabase?.DefaultFoodRestriction();
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => curFoodPolicy = value;
        }

        public void ExposeData() => Scribe_References.Look(ref curFoodPolicy, "curFoodPolicy");
    }

    public partial class Pawn_DrugPolicyTracker : IExposable
    {
        public Pawn pawn;
        private DrugPolicy curPolicy;

        public Pawn_DrugPolicyTracker() { }
        public Pawn_DrugPolicyTracker(Pawn pawn) { this.pawn = pawn; }

        public DrugPolicy CurrentPolicy
        {
            get => curPolicy ??= Current.Game?.drugPolicyDatabase?.DefaultDrugPolicy();
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => curPolicy = value;
        }

        public void ExposeData() => Scribe_References.Look(ref curPolicy, "curPolicy");
    }

    public partial class Pawn_ReadingTracker : IExposable
    {
        public Pawn pawn;
        private ReadingPolicy curPolicy;

        public Pawn_ReadingTracker() { }
        public Pawn_ReadingTracker(Pawn pawn) { this.pawn = pawn; }

        public ReadingPolicy CurrentPolicy
        {
            get => curPolicy ??= Current.Game?.readingPolicyDatabase?.DefaultReadingPolicy();
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => curPolicy = value;
        }

        public void ExposeData() => Scribe_References.Look(ref curPolicy, "curPolicy");
    }

    public abstract partial class Policy : IExposable, ILoadReferenceable
    {
        public int id;
        public string label;

        public Policy() { }

        public Policy(int id, string label)
        {
            this.id = id;
            this.label = label;
        }

        public string RenamableLabel
        {
            get => label;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => label = value;
        }

        public virtual void CopyFrom(Policy other) => label = other.label;

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref id, "id");
            Scribe_Values.Look(ref label, "label");
        }

        public abstract string GetUniqueLoadID();

        public override string ToString() => label + " (" + id + ")";
    }

    public partial class ApparelPolicy : Policy
    {
        public ThingFilter filter = new ThingFilter();

        public ApparelPolicy() { }
        public ApparelPolicy(int id, string label) : base(id, label) { }

        public override void CopyFrom(Policy other)
        {
            base.CopyFrom(other);
            if (other is ApparelPolicy p) filter.allowedDefs = new HashSet<ThingDef>(p.filter.allowedDefs);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref filter, "filter");
            filter ??= new ThingFilter();
        }

        public override string GetUniqueLoadID() => "ApparelPolicy_" + label + id;
    }

    public partial class FoodPolicy : Policy
    {
        public ThingFilter filter = new ThingFilter();

        public FoodPolicy() { }
        public FoodPolicy(int id, string label) : base(id, label) { }

        public override void CopyFrom(Policy other)
        {
            base.CopyFrom(other);
            if (other is FoodPolicy p) filter.allowedDefs = new HashSet<ThingDef>(p.filter.allowedDefs);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref filter, "filter");
            filter ??= new ThingFilter();
        }

        public override string GetUniqueLoadID() => "FoodPolicy_" + label + id;
    }

    public partial class ReadingPolicy : Policy
    {
        public ThingFilter defFilter = new ThingFilter();

        public ReadingPolicy() { }
        public ReadingPolicy(int id, string label) : base(id, label) { }

        public override void CopyFrom(Policy other)
        {
            base.CopyFrom(other);
            if (other is ReadingPolicy p) defFilter.allowedDefs = new HashSet<ThingDef>(p.defFilter.allowedDefs);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref defFilter, "defFilter");
            defFilter ??= new ThingFilter();
        }

        public override string GetUniqueLoadID() => "ReadingPolicy_" + label + id;
    }

    public partial class DrugPolicy : Policy
    {
        public List<DrugPolicyEntry> entriesInt = new List<DrugPolicyEntry>();

        public DrugPolicy() { }
        public DrugPolicy(int id, string label) : base(id, label) { }

        public int Count => entriesInt.Count;
        public DrugPolicyEntry this[int index] => entriesInt[index];
        public DrugPolicyEntry this[ThingDef drugDef] => entriesInt.FirstOrDefault(e => e.drug == drugDef);

        public override void CopyFrom(Policy other)
        {
            base.CopyFrom(other);
            if (other is not DrugPolicy p) return;
            entriesInt = p.entriesInt.Select(e => e.Copy()).ToList();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref entriesInt, "drugs", LookMode.Deep);
            entriesInt ??= new List<DrugPolicyEntry>();
        }

        public override string GetUniqueLoadID() => "DrugPolicy_" + label + id;
    }

    public partial class DrugPolicyEntry : IExposable
    {
        public ThingDef drug;
        public bool allowedForAddiction;
        public bool allowedForJoy;
        public bool allowScheduled;
        public float daysFrequency = 1f;
        public float onlyIfMoodBelow = 1f;
        public float onlyIfJoyBelow = 1f;
        public int takeToInventory;

        public DrugPolicyEntry Copy() => (DrugPolicyEntry)MemberwiseClone();

        public void ExposeData()
        {
            Scribe_Defs.Look(ref drug, "drug");
            Scribe_Values.Look(ref allowedForAddiction, "allowedForAddiction");
            Scribe_Values.Look(ref allowedForJoy, "allowedForJoy");
            Scribe_Values.Look(ref allowScheduled, "allowScheduled");
            Scribe_Values.Look(ref daysFrequency, "daysFrequency", 1f);
            Scribe_Values.Look(ref onlyIfMoodBelow, "onlyIfMoodBelow", 1f);
            Scribe_Values.Look(ref onlyIfJoyBelow, "onlyIfJoyBelow", 1f);
            Scribe_Values.Look(ref takeToInventory, "takeToInventory");
        }
    }

    // New, default and deleted policies of the four databases: ids count up, the first policy is the default.
    internal static class PolicyDatabaseUtility
    {
        public static T MakeNew<T>(List<T> policies, string label) where T : Policy, new()
        {
            int id = policies.Count == 0 ? 1 : policies.Max(p => p.id) + 1;
            var p = new T { id = id, label = label + " " + id };
            policies.Add(p);
            return p;
        }

        public static T Default<T>(List<T> policies, string label) where T : Policy, new()
            => policies.Count > 0 ? policies[0] : MakeNew(policies, label);

        // The default is the first policy, so setting one moves it to the front.
        public static void SetDefault<T>(List<T> policies, T policy) where T : Policy
        {
            if (!policies.Remove(policy)) return;
            policies.Insert(0, policy);
        }

        /// <summary>
        /// Apart from keeping the last policy, this deletes any listed policy, even one a pawn
        /// still uses; the game's TryDelete refuses a policy that is in use.
        /// </summary>
        public static AcceptanceReport TryDelete<T>(List<T> policies, T policy) where T : Policy
        {
            if (policy == null || !policies.Contains(policy)) return false;
            if (policies.Count == 1) return "CannotDeleteLastPolicy";
            policies.Remove(policy);
            return true;
        }
    }

    public partial class OutfitDatabase
    {
        public ApparelPolicy MakeNewOutfit() => PolicyDatabaseUtility.MakeNew(outfits, "Outfit");
        public ApparelPolicy DefaultOutfit() => PolicyDatabaseUtility.Default(outfits, "Outfit");
        public AcceptanceReport TryDelete(ApparelPolicy outfit) => PolicyDatabaseUtility.TryDelete(outfits, outfit);
    }

    public partial class FoodRestrictionDatabase
    {
        public FoodPolicy MakeNewFoodRestriction() => PolicyDatabaseUtility.MakeNew(foodRestrictions, "FoodPolicy");
        public FoodPolicy DefaultFoodRestriction() => PolicyDatabaseUtility.Default(foodRestrictions, "FoodPolicy");
        public AcceptanceReport TryDelete(FoodPolicy foodRestriction) => PolicyDatabaseUtility.TryDelete(foodRestrictions, foodRestriction);
    }

    public partial class DrugPolicyDatabase
    {
        public DrugPolicy MakeNewDrugPolicy() => PolicyDatabaseUtility.MakeNew(policies, "DrugPolicy");
        public DrugPolicy DefaultDrugPolicy() => PolicyDatabaseUtility.Default(policies, "DrugPolicy");
        public AcceptanceReport TryDelete(DrugPolicy policy) => PolicyDatabaseUtility.TryDelete(policies, policy);
    }

    public partial class ReadingPolicyDatabase
    {
        public ReadingPolicy MakeNewReadingPolicy() => PolicyDatabaseUtility.MakeNew(policies, "ReadingPolicy");
        public ReadingPolicy DefaultReadingPolicy() => PolicyDatabaseUtility.Default(policies, "ReadingPolicy");
        public AcceptanceReport TryDelete(ReadingPolicy policy) => PolicyDatabaseUtility.TryDelete(policies, policy);
    }

    public partial class Faction : IExposable, ILoadReferenceable
    {
        public FactionDef def;
        public int loadID = -1;
        private string name;
        public bool isPlayer;
        public Color color = Color.white;

        public static Faction OfPlayer => Find.FactionManager?.OfPlayer;
        public static Faction OfPlayerSilentFail => Current.Game == null ? null : Find.FactionManager?.OfPlayer;

        public bool IsPlayer => isPlayer;

        public string Name
        {
            get => name;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => name = value;
        }

        public bool HasName => !string.IsNullOrEmpty(name);

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref loadID, "loadID", -1);
            Scribe_Values.Look(ref name, "name");
            Scribe_Values.Look(ref isPlayer, "isPlayer");
            Scribe_Values.Look(ref color, "color");
        }

        public string GetUniqueLoadID() => "Faction_" + loadID;

        public override string ToString() => name ?? GetUniqueLoadID();
    }

    public partial class FactionManager : IExposable
    {
        public List<Faction> allFactions = new List<Faction>();

        public List<Faction> AllFactionsListForReading => allFactions;
        public IEnumerable<Faction> AllFactions => allFactions;

        // The player's faction; a game always has one, made on first use.
        public Faction OfPlayer
        {
            get
            {
                Faction f = allFactions.FirstOrDefault(x => x.isPlayer);
                if (f == null)
                {
                    f = new Faction { isPlayer = true, Name = "Colony", loadID = Find.UniqueIDsManager?.GetNextFactionID() ?? 0 };
                    allFactions.Insert(0, f);
                }
                return f;
            }
        }

        public void Add(Faction faction)
        {
            if (!allFactions.Contains(faction)) allFactions.Add(faction);
        }

        public Faction FirstFactionOfDef(FactionDef facDef) => allFactions.FirstOrDefault(f => f.def == facDef);

        public void ExposeData()
        {
            Scribe_Collections.Look(ref allFactions, "allFactions", LookMode.Deep);
            allFactions ??= new List<Faction>();
        }
    }

    public partial class Ideo : IExposable, ILoadReferenceable
    {
        public int id = -1;
        public string name;
        public List<Precept> precepts = new List<Precept>();

        public List<Precept> PreceptsListForReading => precepts;

        public void AddPrecept(Precept precept)
        {
            precept.ideo = this;
            precepts.Add(precept);
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref id, "id", -1);
            Scribe_Values.Look(ref name, "name");
            Scribe_Collections.Look(ref precepts, "precepts", LookMode.Deep);
            precepts ??= new List<Precept>();
            foreach (Precept p in precepts) p.ideo = this;
        }

        public string GetUniqueLoadID() => "Ideo_" + id;
    }

    public partial class IdeoManager : IExposable
    {
        public List<Ideo> ideos = new List<Ideo>();

        public List<Ideo> IdeosListForReading => ideos;

        public void Add(Ideo ideo)
        {
            if (!ideos.Contains(ideo)) ideos.Add(ideo);
        }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref ideos, "ideos", LookMode.Deep);
            ideos ??= new List<Ideo>();
        }
    }

    public partial class Precept : IExposable, ILoadReferenceable
    {
        public PreceptDef def;
        public Ideo ideo;
        public int ID = -1;
        public string name;

        public int Id => ID;
        public virtual string Label => name ?? def?.label ?? def?.defName ?? "";
        public string LabelCap => Label.CapitalizeFirst();

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref ID, "ID", -1);
            Scribe_Values.Look(ref name, "name");
        }

        public string GetUniqueLoadID() => "Precept_" + ID;
    }

    public partial class Precept_Role : Precept
    {
        public List<Pawn> chosenPawns = new List<Pawn>();

        /// <summary>
        /// addThoughts is ignored; the pawn is only added to the list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Assign(Pawn p, bool addThoughts)
        {
            if (p != null && !chosenPawns.Contains(p)) chosenPawns.Add(p);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Unassign(Pawn p, bool generateThoughts) => chosenPawns.Remove(p);

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref chosenPawns, "chosenPawns", LookMode.Reference);
            chosenPawns ??= new List<Pawn>();
        }
    }

    public partial class Precept_ThingStyle : Precept { }

    public partial class Pawn_AbilityTracker : IExposable
    {
        public Pawn pawn;
        public List<Ability> abilities = new List<Ability>();

        public Pawn_AbilityTracker(Pawn pawn) { this.pawn = pawn; }

        public List<Ability> AllAbilitiesForReading => abilities;

        /// <summary>
        /// includeTemporary is ignored here.
        /// </summary>
        public Ability GetAbility(AbilityDef def, bool includeTemporary = false) => abilities.FirstOrDefault(a => a.def == def);

        public void GainAbility(AbilityDef def)
        {
            if (GetAbility(def) == null) abilities.Add(new Ability(pawn, def));
        }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref abilities, "abilities", LookMode.Deep, pawn);
            abilities ??= new List<Ability>();
            foreach (Ability a in abilities) a.pawn = pawn;
        }
    }

    public partial class Ability : IExposable, ILoadReferenceable
    {
        public Pawn pawn;
        public AbilityDef def;
        public int Id = -1;
        public Verb verb;

        public Ability() { }
        public Ability(Pawn pawn) { this.pawn = pawn; }

        public Ability(Pawn pawn, AbilityDef def)
        {
            this.pawn = pawn;
            this.def = def;
            Id = Find.UniqueIDsManager?.GetNextAbilityID() ?? -1;
        }

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref Id, "Id", -1);
        }

        public string GetUniqueLoadID() => "Ability_" + Id;
    }

    public enum PawnPosture : byte
    {
        Standing,
        LayingOnGroundFaceUp,
        LayingOnGroundNormal,
        LayingInBed,
        LayingInBedFaceUp
    }

    public static partial class PawnUtility
    {
        /// <summary>
        /// Only downed or dead pawns are reported as lying, and never in bed; the game also takes
        /// posture from the pawn's jobs.
        /// </summary>
        public static PawnPosture GetPosture(this Pawn p) => p.Downed || p.Dead ? PawnPosture.LayingOnGroundNormal : PawnPosture.Standing;
    }

    public static partial class PawnsFinder
    {
        /// <summary>
        /// Living pawns are gathered from maps and world pawns only; the game's list also takes in
        /// pawns in caravans, transporters and other temporary holders.
        /// </summary>
        public static List<Pawn> AllMapsWorldAndTemporary_Alive
        {
            get
            {
                var list = new List<Pawn>();
                if (Current.Game == null) return list;
                foreach (Map m in Find.Maps)
                    foreach (Pawn p in m.mapPawns.AllPawns)
                        if (!p.Dead && !list.Contains(p)) list.Add(p);
                if (Find.WorldPawns != null)
                    foreach (Pawn p in Find.WorldPawns.pawnsAlive)
                        if (!list.Contains(p)) list.Add(p);
                return list;
            }
        }

        public static List<Pawn> AllMaps_FreeColonists => Find.Maps?.SelectMany(m => m.mapPawns.FreeColonists).ToList() ?? new List<Pawn>();
    }

    public static partial class RestUtility
    {
        /// <summary>
        /// Always false here; the game reports whether the pawn lies in a bed.
        /// </summary>
        public static bool InBed(this Pawn p) => false;
    }

    public static partial class MassUtility
    {
        // The stand-in carries no mass limit beyond a count of 75 per pawn's inventory.
        public static int CountToPickUpUntilOverEncumbered(Pawn pawn, Thing thing) => thing == null ? 0 : Math.Max(0, 75 - InventoryCount(pawn));

        /// <summary>
        /// With 70 items carried, picking up 6 gives 76, which is over 75, so this returns true.
        /// </summary>
        public static bool WillBeOverEncumberedAfterPickingUp(Pawn pawn, Thing thing, int count) => InventoryCount(pawn) + count > 75;

        private static int InventoryCount(Pawn pawn) => pawn?.inventory?.innerContainer.InnerListForReading.Sum(t => t.stackCount) ?? 0;
    }

    public static partial class KidnapUtility
    {
        /// <summary>
        /// Always false here; the game checks the pawns that factions hold as kidnapped.
        /// </summary>
        public static bool IsKidnapped(this Pawn pawn) => false;
    }

    public static partial class MedicalCareUtility
    {
        /// <summary>
        /// Any non-null medicine passes from HerbalOrWorse up; the game also weighs the medicine
        /// against the category, so HerbalOrWorse refuses better medicine.
        /// </summary>
        public static bool AllowsMedicine(this MedicalCareCategory cat, ThingDef meds) => cat >= MedicalCareCategory.HerbalOrWorse && meds != null;
    }

    public enum QualityCategory : byte
    {
        Awful,
        Poor,
        Normal,
        Good,
        Excellent,
        Masterwork,
        Legendary
    }
}

namespace Verse
{
    public partial class Game
    {
        public FactionManager factionManager = new FactionManager();
        public IdeoManager ideoManager = new IdeoManager();

        partial void ExposeDataPawns()
        {
            Scribe_Deep.Look(ref factionManager, "factionManager");
            Scribe_Deep.Look(ref ideoManager, "ideoManager");
            factionManager ??= new FactionManager();
            ideoManager ??= new IdeoManager();
        }
    }

    public partial class UniqueIDsManager
    {
        public int nextFactionID;
        public int nextAbilityID;

        public int GetNextFactionID() => GetNextID(ref nextFactionID);
        public int GetNextAbilityID() => GetNextID(ref nextAbilityID);
    }

    public static partial class Find
    {
        public static FactionManager FactionManager => Current.Game?.factionManager;
        public static IdeoManager IdeoManager => Current.Game?.ideoManager;
    }

    public partial class Pawn_HealthTracker : IExposable
    {
        public Pawn pawn;
        public HediffSet hediffSet;
        public PawnCapacitiesHandler capacities;
        public SummaryHealthHandler summaryHealth;
        public BillStack surgeryBills;

        public Pawn_HealthTracker(Pawn pawn)
        {
            this.pawn = pawn;
            hediffSet = new HediffSet(pawn);
            capacities = new PawnCapacitiesHandler(pawn);
            summaryHealth = new SummaryHealthHandler(pawn);
            surgeryBills = new BillStack(null);
        }

        public bool Dead => pawn.Dead;
        public bool Downed => pawn.Downed;

        /// <summary>
        /// forAlert is ignored, and Hediff's own TendableNow always answers false here, unlike the
        /// game, where it depends on the hediff's tending comp.
        /// </summary>
        public bool HasHediffsNeedingTend(bool forAlert = false) => hediffSet.hediffs.Any(h => h.TendableNow());

        public void AddHediff(Hediff hediff)
        {
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
        }

        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);

        public void HealthTickInterval(int delta)
        {
            foreach (Hediff h in hediffSet.hediffs.ToList()) h.TickInterval(delta);
        }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref hediffSet.hediffs, "hediffs", LookMode.Deep);
            hediffSet.hediffs ??= new List<Hediff>();
            foreach (Hediff h in hediffSet.hediffs) h.pawn = pawn;
        }
    }

    public partial class HediffSet
    {
        public Pawn pawn;
        public List<Hediff> hediffs = new List<Hediff>();

        public HediffSet(Pawn pawn) { this.pawn = pawn; }

        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);
        public bool HasHediff(HediffDef def) => hediffs.Any(h => h.def == def);
    }

    public partial class PawnCapacitiesHandler
    {
        public Pawn pawn;

        public PawnCapacitiesHandler(Pawn pawn) { this.pawn = pawn; }

        /// <summary>
        /// Any living pawn gets 1 and a dead one 0, whatever its injuries; the game works the level
        /// out from body parts and hediffs.
        /// </summary>
        public float GetLevel(PawnCapacityDef capacity) => pawn.Dead ? 0f : 1f;
        public bool CapableOf(PawnCapacityDef capacity) => GetLevel(capacity) > 0f;
    }

    public partial class SummaryHealthHandler
    {
        public Pawn pawn;

        public SummaryHealthHandler(Pawn pawn) { this.pawn = pawn; }

        /// <summary>
        /// Each point of summed severity takes off 10%: severities 0.5 and 2.0 sum to 2.5, giving 1
        /// - 0.25 = 0.75, and a sum of 10 or more gives 0; the game computes this from parts and
        /// hediffs instead.
        /// </summary>
        public float SummaryHealthPercent => pawn.Dead ? 0f : 1f - Mathf.Clamp01(pawn.health.hediffSet.hediffs.Sum(h => h.Severity) * 0.1f);
    }

    public partial class Hediff : IExposable, ILoadReferenceable
    {
        public HediffDef def;
        public Pawn pawn;
        public int loadID = -1;
        public int ageTicks;
        public float severityInt = 0.5f;

        public virtual float Severity
        {
            get => severityInt;
            set => severityInt = value;
        }

        public virtual bool TendableNow(bool ignoreTimer = false) => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Tick() => ageTicks++;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void TickInterval(int delta) => ageTicks += delta;

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref loadID, "loadID", -1);
            Scribe_Values.Look(ref ageTicks, "ageTicks");
            Scribe_Values.Look(ref severityInt, "severity", 0.5f);
        }

        public string GetUniqueLoadID() => "Hediff_" + loadID;
    }

    public partial class HediffWithComps : Hediff
    {
        public List<HediffComp> comps = new List<HediffComp>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void TickInterval(int delta)
        {
            base.TickInterval(delta);
            float severityAdjustment = 0f;
            foreach (HediffComp c in comps.ToList()) c.CompPostTickInterval(ref severityAdjustment, delta);
            Severity += severityAdjustment;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Tick()
        {
            base.Tick();
            float severityAdjustment = 0f;
            foreach (HediffComp c in comps.ToList()) c.CompPostTick(ref severityAdjustment);
            Severity += severityAdjustment;
        }
    }

    public partial class HediffComp
    {
        public HediffWithComps parent;

        public Pawn Pawn => parent?.pawn;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void CompPostTick(ref float severityAdjustment) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void CompPostTickInterval(ref float severityAdjustment, int delta) { }
    }

    public abstract partial class HediffGiver
    {
        public HediffDef hediff;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnIntervalPassed(Pawn pawn, Hediff cause) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void PostTick(Pawn pawn) { }
    }
}
