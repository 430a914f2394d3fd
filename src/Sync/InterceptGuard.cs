using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace ProgressionMP.Sync
{
    // Interception holds a vanilla action still until every client can run it, by skipping
    // the original method inside the player's own patch. A SYNCHRONISED sub-action is never
    // held: it was exempted from holding, and allowed to run by this same player, precisely
    // because some other player is also committing it. So whatever it designates must be
    // designated at the moment it runs, like the base game designates it at that moment. But
    // the designation would be made by another mod's patch, which the Intercept reliably
    // loses to, leaving the issuer's game with a mark the replay never makes. Fire lighting
    // and roof drawing are the examples: their designations are ordinary postfixes on
    // AddDesignation, and each of those designations later rebuilds a world grid the next
    // player's unpatched tick differs on (fire: the reservation; roof: the terrain grids).
    // Designations are made only by the outer command - one frame deep, on the issuer alone
    // - so a designation that occurs WHILE a synced call is executing came from a mod's
    // patch. It is cancelled (AddDesignation's return value is ignored everywhere, so
    // nothing else breaks) and made for every player once the call is recorded, where it
    // becomes a normal outer-command designation. A paused game has no such call running.
    public sealed class InterceptGuard
    {
        /// <summary>
        /// Number of open guards. Every Begin must be matched by exactly one End; a missed End
        /// keeps Active true until ResetForLoad.
        /// </summary>
        private static int depth;
        /// <summary>
        /// Counts held-back designations so that only the first is logged. ResetForLoad leaves it
        /// alone, so the message appears once per process.
        /// </summary>
        private static int heldBack;

        // The target's fields as they were when the guard began; End diffs against them and
        // restores whatever changed.
        private readonly object target;
        private readonly FieldInfo[] fields;
        private readonly object[] values;

        // Drives Lockstep.ShouldIntercept below: while any sub-action is running here, a
        // patch that would send another one is making it on the strength of another mod's
        // behaviour and has to record it instead.
        public static bool Active => depth > 0;

        private InterceptGuard(object target)
        {
            this.target = target;
            // A null target has nothing to snapshot. A value type arrives boxed, so restoring into
            // it would change only the box. In both cases fields stays null and End only unwinds
            // depth.
            if (target == null || target.GetType().IsValueType) return;
            fields = FieldsOf(target.GetType());
            values = new object[fields.Length];
            for (int i = 0; i < fields.Length; i++)
            {
                // A field that cannot be read keeps null as its snapshot.
                try { values[i] = fields[i].GetValue(target); } catch { }
            }
        }

        public static InterceptGuard Begin(object target) // target: object to watch, may be null
        {
            InterceptGuard g;
            // If taking the snapshot throws, the guard still counts toward depth with nothing to
            // restore. Holding back designations keeps working; only the field diff is lost.
            try { g = new InterceptGuard(target); }
            catch (Exception e)
            {
                PMPLog.ErrorOnce("Intercept guard: " + e.Message, 0x16C7);
                g = new InterceptGuard(null);
            }
            depth++;
            return g;
        }

        public void End()
        {
            // Unwound before the early return so guards without a snapshot still close. The check
            // keeps a surplus End from driving depth negative.
            if (depth > 0) depth--;
            if (fields == null) return;
            List<string> changed = null;
            for (int i = 0; i < fields.Length; i++)
            {
                object now;
                try { now = fields[i].GetValue(target); } catch { continue; }
                // Value-type fields come back as fresh boxes, so they are compared with Equals.
                // Reference fields are compared by identity, so only a replaced reference is
                // caught, not a change inside the referenced object.
                bool same = fields[i].FieldType.IsValueType ? object.Equals(now, values[i]) : now == values[i];
                if (same) continue;
                // A field that cannot be written back is skipped and left out of the warning.
                try { fields[i].SetValue(target, values[i]); } catch { continue; }
                (changed ??= new List<string>()).Add(fields[i].Name);
            }
            // Keyed by the target type, so each type warns once however many fields or calls
            // differ.
            if (changed != null)
                PMPLog.WarningOnce("Another mod's patch changed " + target.GetType().Name + " (" +
                    string.Join(", ", changed) + ") after a synced call was sent; " +
                    "the change was undone here and happens for everyone when the call runs. (Logged once per type.)",
                    0x16C8 ^ target.GetType().GetHashCode());
        }

        private static readonly Dictionary<Type, FieldInfo[]> fieldCache
            = new Dictionary<Type, FieldInfo[]>();

        private static FieldInfo[] FieldsOf(Type t)
        {
            // Reflection runs once per type; later guards on the same type reuse the array.
            if (fieldCache.TryGetValue(t, out var cached)) return cached;
            var list = new List<FieldInfo>();
            // GetFields never returns a base class's private fields, so each level up to object is
            // asked for its own declared fields.
            for (Type c = t; c != null && c != typeof(object); c = c.BaseType)
                foreach (FieldInfo f in c.GetFields(BindingFlags.Instance | BindingFlags.Public
                                                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsLiteral && !f.IsInitOnly) list.Add(f); // literals cannot be set; readonly fields fail inside SetValue
            var arr = list.ToArray();
            fieldCache[t] = arr;
            return arr;
        }

        // --- Designations ---

        public static void Init()
        {
            // Before any design patch's prefix: a designation another mod's prefix would
            // have stopped anyway is not recorded and sent to everyone.
            var pre = new HarmonyMethod(typeof(InterceptGuard), nameof(DesignationPrefix)) { priority = 800 };
            int patched = 0;
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(DesignationManager)))
            {
                // Only instance methods with an IL body are patched; a method without IL cannot be
                // patched.
                if (m.IsStatic || m.IsAbstract || m.GetMethodBody() == null) continue;
                // Only additions and removals are held back; other DesignationManager methods run
                // untouched.
                if (m.Name != "AddDesignation" && !m.Name.StartsWith("Remove") && !m.Name.StartsWith("TryRemove")) continue;
                // Only void and bool methods are patched: when the prefix skips one, a bool call
                // simply reports false.
                if (m.ReturnType != typeof(void) && m.ReturnType != typeof(bool)) continue;
                // Each method is patched on its own, so one failure leaves the others guarded.
                try { PMPMod.Harmony.Patch(m, pre); patched++; }
                catch (Exception e) { PMPLog.Warning("Intercept guard: could not patch DesignationManager." + m.Name + ": " + e.Message); }
            }
            if (patched == 0)
                PMPLog.Warning("Intercept guard: no designation methods found; designations made by other mods' patches on synced calls are not held back.");
        }

        // "depth": only while a synced command is running here. "ShouldIntercept": needs actions to
        // record - otherwise StartAction's prefix still decides their fate - and calls without
        // players to record them for are turned back straight away.
        private static bool DesignationPrefix()
        {
            // Outside any guard, or when Lockstep is not intercepting, the original runs as
            // normal.
            if (depth == 0 || !Lockstep.ShouldIntercept) return true;
            // Post-increment, so only the very first hold writes the message.
            if (heldBack++ == 0)
                PMPLog.Message("A designation made by another mod's patch on a synced action was held back; it is made for every player when the action runs. (Logged once.)");
            // Returning false makes Harmony skip the original, so the designation is not made
            // here.
            return false;
        }

        // After each load nothing from before is still running, so the depth starts over.
        public static void ResetForLoad() => depth = 0;
    }

    // ============================================================================
    // Job lifecycle audit. Records what changes a pawn's current job: the job ids handed out
    // by UniqueIDsManager.GetNextJobID, and Pawn_JobTracker.StartJob / EndCurrentJob /
    // ClearQueuedJobs. Each entry carries the simulation phase its hook fired in, so an
    // event outside the simulation stands out in a desync report.
    // ============================================================================
    public static class JobAudit
    {
        /// <summary>
        /// Oldest first; Add trims from the front.
        /// </summary>
        private static readonly List<Entry> entries = new List<Entry>();

        // Resolved once: the indices are to check that the argument really is what the
        // name says, so a game update that reorders the parameters is caught on the next
        // launch rather than reported as a sync that "got better" for no reason.
        private static int iStartNewJob = -1, iResume = -1, iFromQueue = -1, iJobGiver = -1, iCondition = -1, iStartNew = -1;

        /// <summary>
        /// Clears the history only; the resolved parameter indices are kept.
        /// </summary>
        public static void Reset() => entries.Clear();

        public static void Init()
        {
            var h = PMPMod.Harmony;
            int patched = 0;

            MethodInfo jobId = AccessTools.Method(typeof(UniqueIDsManager), "GetNextJobID", null, null);
            if (jobId != null)
            {
                // Priority 0 is Harmony's lowest, so this postfix runs after the others and
                // records the id as they leave it.
                h.Patch(jobId, null, new HarmonyMethod(typeof(JobAudit), nameof(Postfix_JobId)) { priority = 0 });
                ++patched;
            }
            MethodInfo start = AccessTools.Method(typeof(Pawn_JobTracker), nameof(Pawn_JobTracker.StartJob), null, null);
            if (start != null)
            {
                ParameterInfo[] sp = start.GetParameters();
                // If newJob is not found by name, position 0 is used when the method has
                // parameters. The optional arguments fall back to -1 and are then not read at all.
                iStartNewJob = Index(sp, "newJob", 0);
                iResume = Index(sp, "resumeCurJobAfterwards", -1);
                iFromQueue = Index(sp, "fromQueue", -1);
                iJobGiver = Index(sp, "jobGiver", -1);
                // 850 is above Harmony's named priorities, so this prefix runs ahead of other
                // prefixes and records the call before they can change or skip it.
                h.Patch(start, new HarmonyMethod(typeof(JobAudit), nameof(Prefix_StartJob)) { priority = 850 });
                ++patched;
            }
            MethodInfo end = AccessTools.Method(typeof(Pawn_JobTracker), nameof(Pawn_JobTracker.EndCurrentJob), null, null);
            if (end != null)
            {
                ParameterInfo[] ep = end.GetParameters();
                iCondition = Index(ep, "condition", 0);
                iStartNew = Index(ep, "startNewJob", -1);
                h.Patch(end, new HarmonyMethod(typeof(JobAudit), nameof(Prefix_EndCurrentJob)) { priority = 850 });
                ++patched;
            }
            MethodInfo clear = AccessTools.Method(typeof(Pawn_JobTracker), nameof(Pawn_JobTracker.ClearQueuedJobs), null, null);
            if (clear != null)
            {
                h.Patch(clear, new HarmonyMethod(typeof(JobAudit), nameof(Prefix_ClearQueue)) { priority = 850 });
                ++patched;
            }
            // Fewer than four hooks means a method was not found under its name, and its events
            // are simply absent.
            PMPLog.Message("Job events are recorded for desync reports (" + patched + " hooks).");
        }

        private static int Index(ParameterInfo[] ps, string name, int fallback)
        {
            for (int i = 0; i < ps.Length; i++) if (ps[i].Name == name) return i;
            // Example: a missing name with fallback 0 gives 0 on a three-parameter method and -1
            // on one with no parameters. Every reader treats -1 as "don't read".
            return fallback < ps.Length ? fallback : -1;
        }

        // A marker written straight into the history because branch behaviour is otherwise
        // invisible in it: a JobMaker whose path check failed returns null and ends the
        // action, which nothing downstream of it records at all.
        public static void Note(string text)
        {
            // Nothing is recorded outside lockstep. Failures are swallowed so a note can never
            // break the game code that calls it.
            if (!Lockstep.Active) return;
            try { Add(text, null, note: true); } catch { }
        }

        // Only LABELS the phase a hook fired in, for desync reports.
        public static string ContextLabel() => Context();

        private static string Context()
        {
            // The first true check names the phase, so a running command outranks tick and sim.
            if (Lockstep.ExecutingCommand) return "cmd " + Lockstep.ExecutingHandler + " by p" + Lockstep.ExecutingPlayer;
            // A negative pawn number means no pawn is currently ticking.
            if (Lockstep.InTick)           { int p = RandAudit.CurrentPawn; return p >= 0 ? "tick #" + p : "tick"; }
            if (Lockstep.InDeterministic) return "sim";
            return "OUTSIDE SIM";
        }

        private sealed class Entry
        {
            public int tick;
            public string ctx; // phase at the time
            public string text;
            public string where; // stack top; null for notes
            /// <summary>
            /// A new entry stands for one occurrence; Add raises the count for identical repeats.
            /// </summary>
            public int count = 1;
        }

        // Sized for a full raid: a crash report names jobs back to its start.
        private const int MaxEntries = 4000, TrimBatch = 500;

        // Only a detailed report stack-walks; standard records still name the calls that
        // query this audit themselves. GetStackTrace is slow and allocates, and the ID
        // manager alone asks it on every job ID its class hands out.
        private static bool Detailed => PMPMod.Settings.detailedDesyncReports;

        // Where a code path came from, rendered newest-first, skipping this
        // file's own plumbing and two frames so the postfixes that ask cannot
        // lead it: the caller's callers are what says which utility schedules
        // the pawn ticking it.
        private static string Where()
        {
            // Null when not detailed. Null also compares equal in Add's merge, so repeated events
            // still collapse.
            if (!Detailed) return null;
            try
            {
                // Skips Where itself and the hook that called it. False leaves out file and line
                // lookups.
                var frames = new System.Diagnostics.StackTrace(2, false).GetFrames();
                if (frames == null) return null;
                var sb = new System.Text.StringBuilder(160);
                int n = 0;
                // The first frame without a declaring type is skipped; later ones are
                // named without their "_Patch" suffix.
                bool skipAnon = false;
                // At most five frames are named.
                for (int i = 0; i < frames.Length && n < 5; i++)
                {
                    MethodBase m = frames[i].GetMethod();
                    if (m == null) continue; // unresolvable native frames
                    Type t = m.DeclaringType;
                    // The audit's own frames and the id and job factories are passed over, so the
                    // chain starts at the code that asked for the job.
                    if (t == typeof(JobAudit) || t == typeof(UniqueIDsManager) || t == typeof(JobMaker)) continue;
                    // The first frame with no declaring type is dropped. Later ones are kept with
                    // their name cut at "_Patch", so "Foo_Patch1" becomes "Foo".
                    if (t == null) { if (!skipAnon) { skipAnon = true; continue; } }
                    string name = m.Name;
                    if (t == null) { int cut = name.IndexOf("_Patch", StringComparison.Ordinal); if (cut > 0) name = name.Substring(0, cut); }
                    if (n > 0) sb.Append(" < ");
                    // Reads newest first, for example "A.M < B.N < C.O".
                    sb.Append(t != null ? t.Name + "." + name : name);
                    ++n;
                }
                return sb.ToString();
            }
            catch { return "?"; }
        }

        // GetNextJobID hands out every job id, so the counter is recorded even where no
        // hooked job call moved it.
        private static void Postfix_JobId(int __result)
        {
            if (!Lockstep.Active) return;
            try
            {
                // Outside the deterministic phase the id is left out. Such entries then read alike
                // and collapse into counts, and Add's prefix check keeps them out of SimWatch.
                Add(Lockstep.InDeterministic ? "job id " + __result + " taken" : "job id taken (given back later)", Where());
            }
            catch { }
        }

        private static void Prefix_StartJob(Pawn_JobTracker __instance, object[] __args)
        {
            if (!Lockstep.Active) return;
            try
            {
                Pawn pawn = __instance.pawn;
                // as and is turn an argument of an unexpected type into none or unset instead of
                // throwing.
                Job job = iStartNewJob >= 0 ? __args[iStartNewJob] as Job : null;
                var sb = new System.Text.StringBuilder(128);
                sb.Append(pawn?.ThingID ?? "?").Append(" start ").Append(Describe(job));
                // A prefix runs before the original, so curJob is still the job being replaced.
                sb.Append(" (was ").Append(Describe(__instance.curJob));
                if (iResume >= 0 && __args[iResume] is bool resume && resume) sb.Append(", old job queued to resume");
                if (iFromQueue >= 0 && __args[iFromQueue] is bool fromQueue && fromQueue) sb.Append(", from queue");
                if (iJobGiver >= 0 && __args[iJobGiver] != null) sb.Append(", giver ").Append(__args[iJobGiver].GetType().Name);
                int queued = __instance.jobQueue?.Count ?? 0;
                if (queued > 0) sb.Append(", queue ").Append(queued);
                sb.Append(')');
                Add(sb.ToString(), Where());
            }
            catch { }
        }

        private static void Prefix_EndCurrentJob(Pawn_JobTracker __instance, object[] __args)
        {
            if (!Lockstep.Active) return;
            try
            {
                // With no current job there is nothing to end, so nothing is recorded.
                if (__instance.curJob == null) return;
                Pawn pawn = __instance.pawn;
                string condition = iCondition >= 0 ? __args[iCondition]?.ToString() : "?";
                // If startNewJob is not found it counts as true, so no "(no new job)" is added.
                bool startNew = iStartNew >= 0 && __args[iStartNew] is bool s ? s : true;
                int queued = __instance.jobQueue?.Count ?? 0;
                Add((pawn?.ThingID ?? "?") + " end " + Describe(__instance.curJob) + " " + condition
                    + (startNew ? "" : " (no new job)")
                    + (queued > 0 ? ", queue " + queued : ""), Where());
                // JobFailTrace is told only when the condition really is a JobCondition.
                if (iCondition >= 0 && __args[iCondition] is JobCondition jc)
                    JobFailTrace.OnJobEnding(__instance, jc);
            }
            catch { }
        }

        private static void Prefix_ClearQueue(Pawn_JobTracker __instance)
        {
            if (!Lockstep.Active) return;
            try
            {
                JobQueue queue = __instance.jobQueue;
                // A missing or empty queue records nothing.
                if (queue == null || queue.Count == 0) return;
                string jobs = string.Join(", ", queue.Select(q => Describe(q.job)));
                Add((__instance.pawn?.ThingID ?? "?") + " queue cleared: " + jobs, Where());
            }
            catch { }
        }

        public static string Describe(Job job)
        {
            if (job == null) return "none";
            // Example: a forced job with loadID 42 reads "X#42 forced", where X is its defName; a
            // missing def shows "?".
            string s = (job.def?.defName ?? "?") + "#" + job.loadID;
            if (job.playerForced) s += " forced";
            return s;
        }

        private static void Add(string text, string where, bool note = false)
        {
            // -1 when there is no TickManager.
            int tick = Find.TickManager?.TicksGame ?? -1;
            string ctx = Context();
            // Consecutive identical entries collapse into one, shown with a count.
            if (entries.Count > 0)
            {
                var last = entries[entries.Count - 1];
                // where takes part in the match, so in detailed mode the same event reached from
                // two call chains stays as two entries.
                if (last.tick == tick && last.ctx == ctx && last.text == text && last.where == where)
                { ++last.count; return; }
            }
            entries.Add(new Entry { tick = tick, ctx = ctx, text = text, where = where });
            // Only job events, not notes, that fire outside the simulation go to SimWatch.
            // Id-taken entries are excluded.
            if (!note && ctx == "OUTSIDE SIM" && !text.StartsWith("job id taken", StringComparison.Ordinal)) SimWatch.Record("job event", text);
            // Trimmed in batches. The list grows to 4501 entries, then the oldest 501 go, leaving
            // 4000. The shifting RemoveRange thus runs once per 500 additions rather than on every
            // one.
            if (entries.Count > MaxEntries + TrimBatch) entries.RemoveRange(0, entries.Count - MaxEntries);
        }

        public static void Append(System.Text.StringBuilder sb)
        {
            if (entries.Count == 0) { sb.AppendLine("(none recorded)"); return; }
            foreach (var e in entries)
            {
                // Each line reads like "tick 120 [sim] 3x text   <- where"; the count and the
                // arrow appear only when present.
                sb.Append("tick ").Append(e.tick).Append(" [").Append(e.ctx).Append("] ");
                if (e.count > 1) sb.Append(e.count).Append("x ");
                sb.Append(e.text);
                if (e.where != null) sb.Append("   <- ").Append(e.where);
                sb.AppendLine();
            }
        }
    }
}
