// Stand-in of the game for this mod: jobs, job drivers, toils, think nodes, work givers, lords and verbs, written from the mod's calls.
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

namespace Verse.AI
{
    public enum JobCondition : byte
    {
        None = 0,
        Ongoing = 1,
        Succeeded = 2,
        Incompletable = 4,
        InterruptOptional = 8,
        InterruptForced = 16,
        QueuedNoLongerValid = 32,
        Errored = 64,
        ErroredPather = 128
    }

    public enum JobTag : byte
    {
        Misc,
        Fieldwork,
        UnspecifiedLordDuty,
        MiscWork,
        DraftedOrder,
        SatisfyingNeeds,
        Idle
    }

    public enum PathEndMode : byte
    {
        None,
        OnCell,
        Touch,
        ClosestTouch,
        InteractionCell
    }

    public partial class Job : IExposable, ILoadReferenceable
    {
        public JobDef def;
        public LocalTargetInfo targetA = LocalTargetInfo.Invalid;
        public LocalTargetInfo targetB = LocalTargetInfo.Invalid;
        public LocalTargetInfo targetC = LocalTargetInfo.Invalid;
        public List<LocalTargetInfo> targetQueueA;
        public List<LocalTargetInfo> targetQueueB;
        public int count = -1;
        public int loadID = -1;
        public bool playerForced;
        public Bill bill;
        public int expiryInterval = -1;
        public bool checkOverrideOnExpire;
        public bool haulDroppedApparel;
        public JobTag? tag;
        public int startTick = -1;

        public Job() { }

        public Job(JobDef def) : this(def, LocalTargetInfo.Invalid) { }

        public Job(JobDef def, LocalTargetInfo targetA) : this(def, targetA, LocalTargetInfo.Invalid) { }

        public Job(JobDef def, LocalTargetInfo targetA, LocalTargetInfo targetB)
        {
            this.def = def;
            this.targetA = targetA;
            this.targetB = targetB;
            if (Find.UniqueIDsManager != null) loadID = Find.UniqueIDsManager.GetNextJobID();
        }

        public LocalTargetInfo GetTarget(TargetIndex ind) => ind switch
        {
            TargetIndex.A => targetA,
            TargetIndex.B => targetB,
            TargetIndex.C => targetC,
            _ => LocalTargetInfo.Invalid
        };

        /// <summary>
        /// A job with no def gets a waiting driver in this stub instead of failing.
        /// </summary>
        public JobDriver MakeDriver(Pawn driverPawn)
        {
            Type cls = def?.driverClass ?? typeof(JobDriver_Wait);
            var driver = (JobDriver)Activator.CreateInstance(cls);
            driver.pawn = driverPawn;
            driver.job = this;
            return driver;
        }

        /// <summary>
        /// Only the def, load id, three targets, count, forcing flag, expiry and start tick are
        /// saved here. The game's Job also saves fields such as the target queues, bill and tag.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref loadID, "loadID", -1);
            PawnsScribe.LookTarget(ref targetA, "targetA");
            PawnsScribe.LookTarget(ref targetB, "targetB");
            PawnsScribe.LookTarget(ref targetC, "targetC");
            Scribe_Values.Look(ref count, "count", -1);
            Scribe_Values.Look(ref playerForced, "playerForced");
            Scribe_Values.Look(ref expiryInterval, "expiryInterval", -1);
            Scribe_Values.Look(ref startTick, "startTick", -1);
        }

        public string GetUniqueLoadID() => "Job_" + loadID;

        public override string ToString() => (def?.defName ?? "Job") + " (" + GetUniqueLoadID() + ")";
    }

    public enum TargetIndex : byte
    {
        None,
        A,
        B,
        C
    }

    public static partial class JobMaker
    {
        public static Job MakeJob() => new Job { loadID = Find.UniqueIDsManager?.GetNextJobID() ?? -1 };
        public static Job MakeJob(JobDef def) => new Job(def);
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job(def, targetA);
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA, LocalTargetInfo targetB) => new Job(def, targetA, targetB);
        /// <summary>
        /// This stub's ReturnToPool does nothing, so jobs are never reused. In the game, JobMaker
        /// clears the job and returns it to a pool that MakeJob draws from.
        /// </summary>
        public static void ReturnToPool(Job job) { }
    }

    public partial class QueuedJob : IExposable
    {
        public Job job;
        public JobTag? tag;

        public QueuedJob() { }

        public QueuedJob(Job job, JobTag? tag)
        {
            this.job = job;
            this.tag = tag;
        }

        /// <summary>
        /// Only the job is saved here, so a loaded QueuedJob has a null tag. The game also saves
        /// the tag.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Deep.Look(ref job, "job");
        }
    }

    public partial class JobQueue : IExposable, IEnumerable<QueuedJob>
    {
        private List<QueuedJob> jobs = new List<QueuedJob>();

        public int Count => jobs.Count;
        public QueuedJob this[int index] => jobs[index];
        public bool AnyPlayerForced => jobs.Any(j => j.job.playerForced);

        public void EnqueueFirst(Job j, JobTag? tag = null) => jobs.Insert(0, new QueuedJob(j, tag));
        public void EnqueueLast(Job j, JobTag? tag = null) => jobs.Add(new QueuedJob(j, tag));
        public bool Contains(Job j) => jobs.Any(q => q.job == j);

        public QueuedJob Dequeue()
        {
            if (jobs.Count == 0) return null;
            QueuedJob q = jobs[0];
            jobs.RemoveAt(0);
            return q;
        }

        public QueuedJob Extract(Job j)
        {
            QueuedJob q = jobs.FirstOrDefault(x => x.job == j);
            if (q != null) jobs.Remove(q);
            return q;
        }

        public void Clear() => jobs.Clear();

        public void ExposeData()
        {
            Scribe_Collections.Look(ref jobs, "jobs", LookMode.Deep);
            jobs ??= new List<QueuedJob>();
        }

        public IEnumerator<QueuedJob> GetEnumerator() => jobs.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => jobs.GetEnumerator();
    }

    public partial class Pawn_JobTracker : IExposable
    {
        public Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;
        public JobQueue jobQueue = new JobQueue();
        public bool startingNewJob;

        public Pawn_JobTracker(Pawn newPawn) { pawn = newPawn; }

        public bool IsCurrentJobPlayerInterruptible() => curJob == null || curJob.def == null || curJob.def.playerInterruptible;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartJob(Job newJob, JobCondition lastJobEndCondition = JobCondition.None, ThinkNode jobGiver = null, bool resumeCurJobAfterwards = false, bool cancelBusyStances = true, bool fromQueue = false)
        {
            startingNewJob = true;
            try
            {
                if (curJob != null)
                {
                    if (resumeCurJobAfterwards) jobQueue.EnqueueFirst(curJob);
                    CleanupCurrentJob(lastJobEndCondition == JobCondition.None ? JobCondition.InterruptForced : lastJobEndCondition);
                }
                if (cancelBusyStances) pawn.stances?.CancelBusyStanceSoft();
                if (newJob == null) return;
                if (newJob.startTick < 0) newJob.startTick = GenTicks.TicksGame;
                curJob = newJob;
                curDriver = newJob.MakeDriver(pawn);
                curDriver.SetupToils();
                curDriver.ReadyForNextToil();
            }
            finally
            {
                startingNewJob = false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndCurrentJob(JobCondition condition, bool startNewJob = true, bool canReturnToPool = true)
        {
            CleanupCurrentJob(condition);
            if (startNewJob) TryFindAndStartJob();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndCurrentOrQueuedJob(Job job, JobCondition condition, bool canReturnToPool = true)
        {
            if (curJob == job) EndCurrentJob(condition);
            else jobQueue.Extract(job);
        }

        private void CleanupCurrentJob(JobCondition condition)
        {
            curDriver?.Cleanup(condition);
            curDriver = null;
            curJob = null;
            pawn.pather?.StopDead();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearQueuedJobs(bool canReturnToPool = true) => jobQueue.Clear();

        public void StopAll(bool ifLayingKeepLaying = false, bool canReturnToPool = true)
        {
            ClearQueuedJobs();
            CleanupCurrentJob(JobCondition.InterruptForced);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryTakeOrderedJob(Job job, JobTag? tag = null, bool requestQueueing = false)
        {
            if (job == null) return false;
            job.playerForced = true;
            if (requestQueueing && curJob != null)
            {
                jobQueue.EnqueueLast(job, tag);
                return true;
            }
            ClearQueuedJobs();
            job.tag = tag;
            StartJob(job, JobCondition.InterruptForced);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryTakeOrderedJobPrioritizedWork(Job job, WorkGiver giver, IntVec3 cell)
        {
            if (!TryTakeOrderedJob(job, JobTag.MiscWork)) return false;
            pawn.mindState?.priorityWork?.Set(cell, giver?.def);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryFindAndStartJob()
        {
            if (pawn.Dead || !pawn.Spawned) return;
            QueuedJob q = jobQueue.Dequeue();
            if (q != null)
            {
                StartJob(q.job, JobCondition.None, null, false, true, true);
                return;
            }
            ThinkResult r = DetermineNextJob();
            if (r.IsValid) StartJob(r.Job, JobCondition.None, r.SourceNode);
        }

        // The pawn's think tree: its work.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ThinkResult DetermineNextJob() => new JobGiver_Work().TryIssueJobPackage(pawn, default);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckForJobOverride(float minPriority = 0f) { }

        public void JobTrackerTick()
        {
            curDriver?.DriverTick();
            if (curJob == null && !startingNewJob) TryFindAndStartJob();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void JobTrackerTickInterval(int delta) => curDriver?.DriverTickInterval(delta);

        public void ExposeData()
        {
            Scribe_Deep.Look(ref curJob, "curJob");
            Scribe_Deep.Look(ref jobQueue, "jobQueue");
            jobQueue ??= new JobQueue();
            if (Scribe.mode == LoadSaveMode.PostLoadInit && curJob != null && curDriver == null)
            {
                curDriver = curJob.MakeDriver(pawn);
                curDriver.SetupToils();
                curDriver.ReadyForNextToil();
            }
        }
    }

    public abstract partial class JobDriver : IExposable
    {
        public Pawn pawn;
        public Job job;
        public List<Toil> toils = new List<Toil>();
        public List<Func<JobCondition>> globalFailConditions = new List<Func<JobCondition>>();
        public int curToilIndex = -1;
        public bool ended;
        public int ticksLeftThisToil = 99999;

        public int CurToilIndex => curToilIndex;
        public Toil CurToil => curToilIndex >= 0 && curToilIndex < toils.Count ? toils[curToilIndex] : null;
        public virtual Vector3 ForcedBodyOffset => Vector3.zero;
        public Map Map => pawn.Map;
        public LocalTargetInfo TargetA => job.targetA;
        public LocalTargetInfo TargetB => job.targetB;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual IEnumerable<Toil> MakeNewToils()
        {
            yield break;
        }

        public virtual bool TryMakePreToilReservations(bool errorOnFailed) => true;

        public void AddFailCondition(Func<bool> newFailCondition) => globalFailConditions.Add(() => newFailCondition() ? JobCondition.Incompletable : JobCondition.Ongoing);
        public void AddEndCondition(Func<JobCondition> newEndCondition) => globalFailConditions.Add(newEndCondition);

        public void SetupToils()
        {
            toils.Clear();
            foreach (Toil t in MakeNewToils())
            {
                t.actor = pawn;
                toils.Add(t);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void DriverTick()
        {
            if (ended) return;
            if (CheckCurrentToilEndOrFail()) return;
            Toil cur = CurToil;
            if (cur == null) return;
            cur.tickAction?.Invoke();
            if (ended) return;
            if (cur.defaultCompleteMode == ToilCompleteMode.Instant) ReadyForNextToil();
            else if (cur.defaultCompleteMode == ToilCompleteMode.Delay && --ticksLeftThisToil <= 0) ReadyForNextToil();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void DriverTickInterval(int delta) => CurToil?.tickIntervalAction?.Invoke(delta);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckCurrentToilEndOrFail()
        {
            foreach (Func<JobCondition> f in globalFailConditions.ToList())
            {
                JobCondition c = f();
                if (c != JobCondition.Ongoing) { EndJobWith(c); return true; }
            }
            Toil cur = CurToil;
            if (cur != null)
                foreach (Func<JobCondition> f in cur.endConditions.ToList())
                {
                    JobCondition c = f();
                    if (c != JobCondition.Ongoing) { EndJobWith(c); return true; }
                }
            return false;
        }

        public void ReadyForNextToil()
        {
            while (!ended)
            {
                CurToil?.finishActions.ForEach(a => a());
                curToilIndex++;
                Toil next = CurToil;
                if (next == null)
                {
                    EndJobWith(JobCondition.Succeeded);
                    return;
                }
                ticksLeftThisToil = next.defaultDuration;
                next.initAction?.Invoke();
                if (ended || curToilIndex >= toils.Count || CurToil != next) return;
                if (next.defaultCompleteMode != ToilCompleteMode.Instant) return;
            }
        }

        public void JumpToToil(Toil to)
        {
            curToilIndex = toils.IndexOf(to) - 1;
            ReadyForNextToil();
        }

        public void EndJobWith(JobCondition condition)
        {
            if (ended) return;
            if (pawn.jobs?.curDriver == this) pawn.jobs.EndCurrentJob(condition);
            else ended = true;
        }

        public virtual void Notify_PatherArrived()
        {
            if (CurToil?.defaultCompleteMode == ToilCompleteMode.PatherArrival) ReadyForNextToil();
        }

        public void Cleanup(JobCondition condition)
        {
            ended = true;
            Toil cur = CurToil;
            if (cur != null)
                foreach (Action a in cur.finishActions.ToList())
                    a();
        }

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref curToilIndex, "curToilIndex", -1);
            Scribe_Values.Look(ref ticksLeftThisToil, "ticksLeftThisToil", 99999);
        }
    }

    public partial class JobDriver_Wait : JobDriver
    {
        public override IEnumerable<Toil> MakeNewToils()
        {
            yield return new Toil { defaultCompleteMode = ToilCompleteMode.Delay, defaultDuration = job.expiryInterval > 0 ? job.expiryInterval : 60 };
        }
    }

    // Works a while on the target cell, then takes its floor up.
    public partial class JobDriver_RemoveFloor : JobDriver
    {
        public override IEnumerable<Toil> MakeNewToils()
        {
            yield return new Toil { defaultCompleteMode = ToilCompleteMode.Delay, defaultDuration = 60 };
            yield return new Toil { initAction = () => Map.terrainGrid.SetTerrain(TargetA.Cell, null) };
        }
    }

    public partial class JobDriver_Goto : JobDriver
    {
        public override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Goto.GotoCell(TargetIndex.A, PathEndMode.OnCell);
        }
    }

    public enum ToilCompleteMode : byte
    {
        Undefined,
        Instant,
        PatherArrival,
        Delay,
        FinishedBusy,
        Never
    }

    public partial class Toil
    {
        public Pawn actor;
        public Action initAction;
        public Action tickAction;
        public Action<int> tickIntervalAction;
        public List<Func<JobCondition>> endConditions = new List<Func<JobCondition>>();
        public List<Action> finishActions = new List<Action>();
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
        public int defaultDuration;
        public string debugName;

        public void AddFinishAction(Action newAct) => finishActions.Add(newAct);
        public void AddEndCondition(Func<JobCondition> newEndCondition) => endConditions.Add(newEndCondition);
        public void AddFailCondition(Func<bool> newFailCondition) => endConditions.Add(() => newFailCondition() ? JobCondition.Incompletable : JobCondition.Ongoing);
    }

    public static partial class Toils_Goto
    {
        public static Toil GotoCell(TargetIndex ind, PathEndMode peMode)
        {
            var toil = new Toil();
            toil.initAction = () => toil.actor.pather.StartPath(toil.actor.jobs.curJob.GetTarget(ind), peMode);
            toil.defaultCompleteMode = ToilCompleteMode.PatherArrival;
            return toil;
        }
    }

    public partial struct ThinkResult
    {
        private Job jobInt;
        private ThinkNode sourceNodeInt;
        private JobTag? tag;
        private bool fromQueue;

        public ThinkResult(Job job, ThinkNode sourceNode, JobTag? tag = null, bool fromQueue = false)
        {
            jobInt = job;
            sourceNodeInt = sourceNode;
            this.tag = tag;
            this.fromQueue = fromQueue;
        }

        public Job Job => jobInt;
        public ThinkNode SourceNode => sourceNodeInt;
        public JobTag? Tag => tag;
        public bool FromQueue => fromQueue;
        public bool IsValid => jobInt != null;
        public static ThinkResult NoJob => new ThinkResult(null, null);
    }

    public partial struct JobIssueParams
    {
        public float maxDistToSquadFlag;
    }

    public abstract partial class ThinkNode
    {
        public List<ThinkNode> subNodes = new List<ThinkNode>();
        public float priority = -1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual ThinkResult TryIssueJobPackage(Pawn pawn, JobIssueParams jobParams) => ThinkResult.NoJob;

        public virtual float GetPriority(Pawn pawn) => priority < 0f ? 0f : priority;
    }

    public abstract partial class ThinkNode_JobGiver : ThinkNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Job TryGiveJob(Pawn pawn) => null;

        public override ThinkResult TryIssueJobPackage(Pawn pawn, JobIssueParams jobParams)
        {
            Job job = TryGiveJob(pawn);
            return job == null ? ThinkResult.NoJob : new ThinkResult(job, this);
        }
    }

    public abstract partial class ThinkNode_Conditional : ThinkNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool Satisfied(Pawn pawn) => false;

        public override ThinkResult TryIssueJobPackage(Pawn pawn, JobIssueParams jobParams)
        {
            if (!Satisfied(pawn)) return ThinkResult.NoJob;
            foreach (ThinkNode n in subNodes)
            {
                ThinkResult r = n.TryIssueJobPackage(pawn, jobParams);
                if (r.IsValid) return r;
            }
            return ThinkResult.NoJob;
        }
    }

    public partial class Pawn_MindState : IExposable
    {
        public Pawn pawn;
        public PriorityWork priorityWork;
        public int lastJobTag;
        public bool canFleeIndividual = true;

        public Pawn_MindState(Pawn pawn)
        {
            this.pawn = pawn;
            priorityWork = new PriorityWork(pawn);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Notify_OutfitChanged() { }

        public void ExposeData()
        {
            Scribe_Deep.Look(ref priorityWork, "priorityWork", pawn);
            priorityWork ??= new PriorityWork(pawn);
        }
    }
}

namespace RimWorld
{
    public partial class JobGiver_Work : ThinkNode
    {
        public bool emergency;

        // The first job one of the pawn's work givers has, in priority order.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ThinkResult TryIssueJobPackage(Pawn pawn, JobIssueParams jobParams)
        {
            foreach (WorkGiver giver in pawn.workSettings?.WorkGiversInOrderNormal ?? new List<WorkGiver>())
                if (giver.NonScanJob(pawn) is Job job) return new ThinkResult(job, this);
            return ThinkResult.NoJob;
        }
    }

    public partial class JobGiver_GetJoy : ThinkNode_JobGiver
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Job TryGiveJob(Pawn pawn) => null;
    }

    public partial class JobGiver_Meditate : ThinkNode_JobGiver
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Job TryGiveJob(Pawn pawn) => null;
    }

    public partial class JobGiver_SeekAllowedArea : ThinkNode_JobGiver
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Job TryGiveJob(Pawn pawn) => null;
    }

    public partial class JobGiver_SeekSafeTemperature : ThinkNode_JobGiver
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Job TryGiveJob(Pawn pawn) => null;
    }

    public partial class PriorityWork : IExposable
    {
        public Pawn pawn;
        public IntVec3 prioritizedCell = IntVec3.Invalid;
        public WorkGiverDef prioritizedWorkGiver;

        public PriorityWork() { }
        public PriorityWork(Pawn pawn) { this.pawn = pawn; }

        public bool IsPrioritized => prioritizedCell.IsValid;
        public IntVec3 Cell => prioritizedCell;
        public WorkGiverDef WorkGiver => prioritizedWorkGiver;

        public void Set(IntVec3 prioritizedCell, WorkGiverDef prioritizedWorkGiver)
        {
            this.prioritizedCell = prioritizedCell;
            this.prioritizedWorkGiver = prioritizedWorkGiver;
        }

        public void Clear()
        {
            prioritizedCell = IntVec3.Invalid;
            prioritizedWorkGiver = null;
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref prioritizedCell, "prioritizedCell", IntVec3.Invalid);
            Scribe_Defs.Look(ref prioritizedWorkGiver, "prioritizedWorkGiver");
        }
    }

    public abstract partial class WorkGiver
    {
        public WorkGiverDef def;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Job NonScanJob(Pawn pawn) => null;

        public virtual bool ShouldSkip(Pawn pawn, bool forced = false) => false;
    }

    public abstract partial class WorkGiver_Scanner : WorkGiver
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual IEnumerable<Thing> PotentialWorkThingsGlobal(Pawn pawn) => null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false) => JobOnThing(pawn, t, forced) != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Job JobOnThing(Pawn pawn, Thing t, bool forced = false) => null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool HasJobOnCell(Pawn pawn, IntVec3 c, bool forced = false) => JobOnCell(pawn, c, forced) != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Job JobOnCell(Pawn pawn, IntVec3 cell, bool forced = false) => null;
    }

    public partial class WorkGiver_DoBill : WorkGiver_Scanner
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Job JobOnThing(Pawn pawn, Thing thing, bool forced = false)
        {
            if (thing is not IBillGiver giver || giver.BillStack == null) return null;
            return StartOrResumeBillJob(pawn, giver, forced);
        }

        // No ingredients are found here, so each bill's next search is put off.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Job StartOrResumeBillJob(Pawn pawn, IBillGiver giver, bool forced = false)
        {
            foreach (Bill bill in giver.BillStack.Bills) bill.nextTickToSearchForIngredients = Find.TickManager.TicksGame + 500;
            return null;
        }
    }

    public abstract partial class WorkGiver_ConstructDeliverResources : WorkGiver_Scanner
    {
        // A job removing the floor on the blueprint's cell.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Job RemoveExistingFloorJob(Pawn pawn, Blueprint blue) => JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("RemoveFloor"), blue.Position);

        // A floor blueprint over a cell that has a floor of another kind.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ShouldRemoveExistingFloorFirst(Pawn pawn, Blueprint blue) =>
            blue.def.entityDefToBuild is TerrainDef floor && blue.Map.terrainGrid.TerrainAt(blue.Position) is TerrainDef cur && cur != floor;
    }

    public partial class WorkGiver_ConstructDeliverResourcesToBlueprints : WorkGiver_ConstructDeliverResources
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Job JobOnThing(Pawn pawn, Thing t, bool forced = false) => null;
    }
}

namespace Verse.AI.Group
{
    public partial class LordManager : IExposable
    {
        public Map map;
        public List<Lord> lords = new List<Lord>();

        public LordManager(Map map) { this.map = map; }

        public void AddLord(Lord newLord)
        {
            lords.Add(newLord);
            newLord.lordManager = this;
        }

        public void RemoveLord(Lord oldLord) => lords.Remove(oldLord);

        public Lord LordOf(Pawn p) => lords.FirstOrDefault(l => l.ownedPawns.Contains(p));

        public void LordManagerTick()
        {
            foreach (Lord l in lords.ToList()) l.LordTick();
        }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref lords, "lords", LookMode.Deep);
            lords ??= new List<Lord>();
            foreach (Lord l in lords) l.lordManager = this;
        }
    }

    public partial class Lord : IExposable, ILoadReferenceable
    {
        public LordManager lordManager;
        public int loadID = -1;
        public Faction faction;
        public List<Pawn> ownedPawns = new List<Pawn>();
        private LordJob curJob;
        private LordToil curLordToil;
        public StateGraph graph;

        public LordJob LordJob => curJob;
        public LordToil CurLordToil => curLordToil;
        public Map Map => lordManager?.map;

        public void SetJob(LordJob lordJob)
        {
            curJob = lordJob;
            curJob.lord = this;
            graph = lordJob.CreateGraph();
            if (graph?.StartingToil != null) GotoToil(graph.StartingToil);
        }

        public void GotoToil(LordToil newLordToil)
        {
            curLordToil = newLordToil;
            if (newLordToil != null)
            {
                newLordToil.lord = this;
                newLordToil.Init();
                newLordToil.UpdateAllDuties();
            }
        }

        public void AddPawn(Pawn p)
        {
            if (!ownedPawns.Contains(p)) ownedPawns.Add(p);
        }

        public void RemovePawn(Pawn p) => ownedPawns.Remove(p);

        public void LordTick()
        {
            curJob?.LordJobTick();
            curLordToil?.LordToilTick();
            if (graph == null) return;
            foreach (Transition t in graph.transitions.ToList())
                if (t.sources.Contains(curLordToil) && t.CheckSignal(this))
                {
                    t.Execute(this);
                    return;
                }
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref loadID, "loadID", -1);
            Scribe_References.Look(ref faction, "faction");
            Scribe_Collections.Look(ref ownedPawns, "ownedPawns", LookMode.Reference);
            Scribe_Deep.Look(ref curJob, "lordJob");
            ownedPawns ??= new List<Pawn>();
            if (curJob != null) curJob.lord = this;
        }

        public string GetUniqueLoadID() => "Lord_" + loadID;
    }

    public abstract partial class LordJob : IExposable
    {
        public Lord lord;

        public Map Map => lord?.Map;

        public abstract StateGraph CreateGraph();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void LordJobTick() { }

        public virtual void ExposeData() { }
    }

    public abstract partial class LordToil
    {
        public Lord lord;

        public virtual void Init() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void LordToilTick() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void UpdateAllDuties() { }
    }

    public partial class StateGraph
    {
        public List<LordToil> lordToils = new List<LordToil>();
        public List<Transition> transitions = new List<Transition>();

        public LordToil StartingToil
        {
            get => lordToils.Count > 0 ? lordToils[0] : null;
            set
            {
                lordToils.Remove(value);
                lordToils.Insert(0, value);
            }
        }

        public void AddToil(LordToil toil) => lordToils.Add(toil);
        public void AddTransition(Transition transition) => transitions.Add(transition);
    }

    public abstract partial class Trigger
    {
        public abstract bool ActivateOn(Lord lord, TriggerSignal signal);
    }

    public partial struct TriggerSignal
    {
        public TriggerSignalType type;
    }

    public enum TriggerSignalType : byte
    {
        Undefined,
        Tick
    }

    public partial class Transition
    {
        public List<LordToil> sources = new List<LordToil>();
        public LordToil target;
        public List<Trigger> triggers = new List<Trigger>();
        public List<Action> preActions = new List<Action>();
        public List<Action> postActions = new List<Action>();

        public Transition(LordToil firstSource, LordToil target)
        {
            if (firstSource != null) sources.Add(firstSource);
            this.target = target;
        }

        public void AddTrigger(Trigger trigger) => triggers.Add(trigger);

        /// <summary>
        /// This stub always hands every trigger a Tick signal and fires on the first one that
        /// activates.
        /// </summary>
        public bool CheckSignal(Lord lord) => triggers.Any(t => t.ActivateOn(lord, new TriggerSignal { type = TriggerSignalType.Tick }));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Execute(Lord lord)
        {
            foreach (Action a in preActions) a();
            lord.GotoToil(target);
            foreach (Action a in postActions) a();
        }
    }
}

namespace Verse
{
    public partial class Map
    {
        public LordManager lordManager;
    }

    // Saves a target as its thing (by reference) or else its cell.
    internal static class PawnsScribe
    {
        public static void LookTarget(ref LocalTargetInfo target, string label)
        {
            Thing thing = target.HasThing ? target.Thing : null;
            IntVec3 cell = target.HasThing ? IntVec3.Invalid : target.Cell;
            Scribe_References.Look(ref thing, label + "Thing");
            Scribe_Values.Look(ref cell, label + "Cell", IntVec3.Invalid);
            if (Scribe.mode != LoadSaveMode.Saving)
                target = thing != null ? new LocalTargetInfo(thing) : cell.IsValid ? new LocalTargetInfo(cell) : LocalTargetInfo.Invalid;
        }
    }

    public partial interface IVerbOwner
    {
        VerbTracker VerbTracker { get; }
    }

    public partial class VerbTracker : IExposable
    {
        public IVerbOwner directOwner;
        public List<Verb> verbs = new List<Verb>();

        public VerbTracker(IVerbOwner directOwner) { this.directOwner = directOwner; }

        public List<Verb> AllVerbs => verbs;
        public Verb PrimaryVerb => verbs.FirstOrDefault();

        public void ExposeData()
        {
            Scribe_Collections.Look(ref verbs, "verbs", LookMode.Deep);
            verbs ??= new List<Verb>();
        }
    }

    public abstract partial class Verb : IExposable, ILoadReferenceable
    {
        public Thing caster;
        public string loadID;
        public VerbTracker verbTracker;
        public LocalTargetInfo currentTarget;
        public int burstShotsLeft;

        public Pawn CasterPawn => caster as Pawn;
        public bool CasterIsPawn => caster is Pawn;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool TryCastShot() => false;

        public bool TryStartCastOn(LocalTargetInfo castTarg)
        {
            currentTarget = castTarg;
            return TryCastShot();
        }

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref loadID, "loadID");
            PawnsScribe.LookTarget(ref currentTarget, "currentTarget");
            Scribe_Values.Look(ref burstShotsLeft, "burstShotsLeft");
        }

        public string GetUniqueLoadID() => "Verb_" + loadID;
    }
}
