using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace ProgressionMP.Sync;

/// <summary>
/// Names the condition behind every ended job.
/// <para>
/// A job ends through a chain that reaches the report as just its name: a toil's fail
/// check returns a condition, the job driver's own checks return theirs. This evaluates
/// the fail checks again at the moment of the ending and writes down which of them
/// would end the job, with the delegate and what its closure captured.
/// </para>
/// <para>
/// Read-only. The delegates are interrogated only after the ending already happened,
/// on a Rand pushed away from the simulation stream, and the only patch is a
/// prefix and finalizer that mark which driver is running its fail checks: the game's
/// own checking code runs unchanged.
/// </para>
/// </summary>
public static class JobFailTrace
{
    /// <summary>
    /// Reflected private members. Any of them is null if the game lacks that name: the start-up
    /// message then says the conditions are not readable, and NameFailing skips what it cannot
    /// read.
    /// </summary>
    static FieldInfo f_globalFail, f_endConditions;
    static MethodInfo m_curToil;

    // Set for as long as JobDriver.CheckCurrentToilEndOrFail is running.
    // This is how a job ended by a fail check is told apart from one ended directly.
    static JobDriver checking;

    // Extra context appended to each traced ending, if set.
    public static Func<string> ExtraContext;

    public static Func<int, string> CommandContext;

    public static void Init()
    {
        f_globalFail = AccessTools.Field(typeof(JobDriver), "globalFailConditions");
        f_endConditions = AccessTools.Field(typeof(Toil), "endConditions");
        m_curToil = AccessTools.PropertyGetter(typeof(JobDriver), "CurToil");

        var check = AccessTools.Method(typeof(JobDriver), "CheckCurrentToilEndOrFail");
        if (check != null)
        {
            // Priority.First makes the driver get marked before any other prefix on this method
            // runs.
            PMPMod.Harmony.Patch(check,
                prefix: new HarmonyMethod(typeof(JobFailTrace), nameof(Prefix_Check)) { priority = Priority.First },
                finalizer: new HarmonyMethod(typeof(JobFailTrace), nameof(Finalizer_Check)));
        }

        PMPLog.Message("Job failures are explained in desync reports " +
            $"(fail check hook {(check != null ? "on" : "MISSING")}, " +
            $"conditions {(f_globalFail != null && f_endConditions != null ? "readable" : "NOT readable")}).");
    }

    // The finalizer restores the previous driver however the check ends, and passes any
    // exception on unchanged.
    static void Prefix_Check(JobDriver __instance, out JobDriver __state)
    { __state = checking; checking = __instance; }

    static Exception Finalizer_Check(Exception __exception, JobDriver __state)
    { checking = __state; return __exception; }

    /// <summary>An ending of the current job. <paramref name="cond"/> is what the job saw:
    /// Incompletable and Errored are traced however the job ended, any other condition
    /// but Succeeded only when it came from the fail checks.</summary>
    public static void OnJobEnding(Pawn_JobTracker jt, JobCondition cond)
    {
        // Runs only while lockstep is active and the tracker still holds the job that is ending.
        if (!Lockstep.Active || jt?.curJob == null) return;
        var d = jt.curDriver;
        // Only the very driver being checked counts. A check running for some other driver does
        // not make this ending a fail-check ending.
        bool fromFailCheck = d != null && ReferenceEquals(checking, d);
        // Incompletable and Errored are meaningful on a job ending through any route;
        // a Succeeded end is never traced, and the rest only from the fail-check chain,
        // or it is every routine end in the game.
        if (cond != JobCondition.Incompletable && cond != JobCondition.Errored)
            if (!fromFailCheck || cond == JobCondition.Succeeded) return;

        // Fail-check delegates may draw random numbers. Pushing a state keeps those draws off the
        // simulation stream, and the finally pops it even when tracing throws.
        Rand.PushState(1779168279);
        try
        {
            var pawn = jt.pawn;
            var job = jt.curJob;
            var sb = new StringBuilder(256);
            sb.Append("  why ").Append(pawn?.ThingID ?? "?").Append(' ').Append(JobAudit.Describe(job)).Append(' ').Append(cond);
            if (d != null) sb.Append(" in toil ").Append(d.CurToilIndex);
            if (fromFailCheck) sb.Append(" | not ongoing:").Append(NameFailing(d));
            else sb.Append(" | ended directly, not by a fail check");
            sb.Append(" | ").Append(DescribeTargets(pawn, job));
            string extra = null;
            // A throwing context provider must not cost the trace line, so its exception is
            // dropped and the line is written without it.
            try { extra = ExtraContext?.Invoke(); } catch { }
            if (extra != null) sb.Append(" | ").Append(extra);
            JobAudit.Note(sb.ToString());
        }
        catch (Exception e) { JobAudit.Note("  why: (could not trace: " + e.GetType().Name + ")"); }
        finally { Rand.PopState(); }
    }

    /// <summary>The fail conditions this pass would apply: what it was going to abort it with.</summary>
    static string NameFailing(JobDriver d)
    {
        var sb = new StringBuilder();
        int n = 0;
        // The pattern fails on a null or differently typed field, and the global conditions are
        // then silently left out.
        if (f_globalFail?.GetValue(d) is List<Func<JobCondition>> global)
            for (int i = 0; i < global.Count; i++)
                n += Eval(sb, "global[" + i + "]", global[i]);
        Toil t = null;
        // If the current toil cannot be read, only the global conditions are evaluated.
        try { t = m_curToil?.Invoke(d, null) as Toil; } catch { }
        if (t != null && f_endConditions?.GetValue(t) is List<Func<JobCondition>> toil)
            for (int i = 0; i < toil.Count; i++)
                n += Eval(sb, "toil[" + i + "]", toil[i]);
        // Every condition now says Ongoing, so the report says so instead of staying empty.
        if (n == 0)
            sb.Append(" none now (the check that fired no longer fires, or a mod's patch decided)");
        return sb.ToString();
    }

    /// <summary>Evaluates one fail check and reports it only if it failed (or threw).</summary>
    static int Eval(StringBuilder sb, string label, Func<JobCondition> f)
    {
        if (f == null) return 0;
        JobCondition r;
        try { r = f(); }
        catch (Exception e) { sb.Append(' ').Append(label).Append(" threw ").Append(e.GetType().Name)
            .Append(' ').Append(DescribeDelegate(f, 0)).Append(';'); return 1; }
        // Ongoing means this condition would not have ended the job, so it is left out of the
        // report.
        if (r == JobCondition.Ongoing) return 0;
        sb.Append(' ').Append(label).Append('=').Append(r).Append(' ').Append(DescribeDelegate(f, 0)).Append(';');
        return 1;
    }

    /// <summary>
    /// Who a delegate is: the method, then the fields its closure captured, down to two
    /// levels of nested delegates.
    /// </summary>
    public static string DescribeDelegate(Delegate d, int depth)
    {
        if (d == null) return "null";
        var m = d.Method;
        var sb = new StringBuilder(96);
        sb.Append(m.DeclaringType?.Name ?? "?").Append('.').Append(m.Name);
        // The top delegate is depth 0. A delegate captured by its closure is depth 1, and one
        // captured inside that is depth 2. At depth 2 only the method name is printed, which stops
        // closures that refer to each other.
        if (depth >= 2 || d.Target == null) return sb.ToString();
        var parts = new List<string>();
        foreach (var f in d.Target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            object v;
            try { v = f.GetValue(d.Target); } catch { continue; }
            // A captured "<>4__this" shows as "this".
            string name = f.Name.Replace("<>4__", "");
            if (v is Delegate inner) parts.Add(name + "=" + DescribeDelegate(inner, depth + 1));
            else if (v is Enum || v is int || v is bool || v is float) parts.Add(name + "=" + v);
            else if (v is Thing tg) parts.Add(name + "=" + tg.ThingID);
            else if (v is JobDriver) { /* the enclosing driver: obvious, and recursive */ }
            else if (v != null && parts.Count < 6) parts.Add(name + ":" + v.GetType().Name);
        }
        if (parts.Count > 0) { sb.Append('('); sb.AppendJoin(", ", parts); sb.Append(')'); }
        return sb.ToString();
    }

    /// <summary>
    /// What a job's targets and its actor look like at the moment it ended: where, whether
    /// that is still spawned, whether someone else reserves it, whether it is forbidden.
    /// </summary>
    public static string DescribeTargets(Pawn actor, Job job)
    {
        var sb = new StringBuilder(160);
        if (actor != null)
        {
            // PositionHeld also gives a position for an actor that is not spawned.
            sb.Append("pawn @").Append(actor.PositionHeld);
            if (!actor.Spawned) sb.Append(" unspawned");
            if (actor.Downed) sb.Append(" downed");
            if (actor.Drafted) sb.Append(" drafted");
            if (actor.InMentalState) sb.Append(" mental");
            if (actor.playerSettings != null) sb.Append(" medCare=").Append(actor.playerSettings.medCare);
            sb.Append("; ");
        }
        if (job == null) return sb.Append("no job").ToString();
        sb.Append("A=").Append(DescribeTarget(actor, job.targetA, job));
        sb.Append("; B=").Append(DescribeTarget(actor, job.targetB, job));
        // A and B are always shown ("none" when invalid). C is shown only when it is set.
        if (job.targetC.IsValid) sb.Append("; C=").Append(DescribeTarget(actor, job.targetC, job));
        AppendQueue(sb, "Q-A", actor, job.targetQueueA, job);
        AppendQueue(sb, "Q-B", actor, job.targetQueueB, job);
        if (job.count > 0) sb.Append("; count=").Append(job.count);
        if (job.bill != null) sb.Append("; bill ").Append(job.bill.GetUniqueLoadID());
        return sb.ToString();
    }

    static void AppendQueue(StringBuilder sb, string label, Pawn actor, List<LocalTargetInfo> q, Job job)
    {
        if (q == null || q.Count == 0) return;
        sb.Append("; ").Append(label).Append('[').Append(q.Count).Append("]=");
        // Only the first three targets are described. With five queued, this reads "Q-A[5]=x, y,
        // z, ...".
        for (int i = 0; i < q.Count && i < 3; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(DescribeTarget(actor, q[i], job));
        }
        if (q.Count > 3) sb.Append(", ...");
    }

    /// <summary>One target, and the reasons this thread can see for refusing it.</summary>
    public static string DescribeTarget(Pawn actor, LocalTargetInfo t, Job job)
    {
        if (!t.IsValid) return "none";
        if (!t.HasThing) return "cell " + t.Cell;
        var tg = t.Thing;
        var sb = new StringBuilder(tg.ThingID);
        if (tg.Destroyed) sb.Append(" DESTROYED");
        if (tg.Spawned) sb.Append(" @").Append(tg.Position);
        else sb.Append(" unspawned").Append(tg.ParentHolder != null ? " in " + tg.ParentHolder.GetType().Name : "");
        // The usual stack of one is left out.
        if (tg.stackCount != 1) sb.Append(" x").Append(tg.stackCount);
        if (actor != null)
        {
            // Each check has its own try, so one that throws does not lose the others.
            try { if (tg.IsForbidden(actor)) sb.Append(" FORBIDDEN"); } catch { }
            try
            {
                // A thing with no map of its own is looked up on the actor's map.
                var claim = (tg.MapHeld ?? actor.MapHeld)?.reservationManager
                    ?.FirstRespectedReserver(t, actor);
                if (claim != null) sb.Append(" reserved-by ").Append(claim.ThingID);
            }
            catch { }
        }
        if (tg is Pawn p)
        {
            if (p.Dead) sb.Append(" dead");
            if (p.Downed) sb.Append(" downed");
            try { if (RestUtility.InBed(p)) sb.Append(" in-bed"); } catch { }
            if (p.playerSettings != null) sb.Append(" medCare=").Append(p.playerSettings.medCare);
            try { if (p.health?.HasHediffsNeedingTend(false) == true) sb.Append(" needs-tend"); } catch { }
            sb.Append(p.Faction == Faction.OfPlayerSilentFail ? " player"
                : p.Faction == null ? " no-faction" : " other-faction");
        }
        // For medicine, checks whether the patient in target A has a care setting that allows it.
        if (tg.def.IsMedicine && job?.targetA.Thing is Pawn who && who.playerSettings != null)
        {
            try { sb.Append(" care-allows=").Append(MedicalCareUtility.AllowsMedicine(who.playerSettings.medCare, tg.def)); }
            catch { }
        }
        return sb.ToString();
    }
}
