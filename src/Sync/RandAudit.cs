using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace ProgressionMP.Sync;

/// <summary>
/// Per-tick accounting of the shared random stream, to explain desyncs.
///
/// For every recent tick we remember how many draws it made, which pawns and map/world/game components drew
/// how many, and the next job and thing ids at its end. For checksum ticks (with detailed desync reports on)
/// the individual draws are traced, with adjacent identical draw sites collapsed and draws from mod code
/// tallied. With verbose tracing on, the traces of a rolling span of ticks are kept as well.
/// </summary>
public static class RandAudit
{
    /// <summary>
    /// The last checksum tick, or -1 before the first one. ByPawn holds draws for this tick only.
    /// </summary>
    public static int Tick = -1;
    /// <summary>logical id (positive: thing id e.g. a pawn; negative: component id) -> draws this tick</summary>
    public static readonly Dictionary<int, int> ByPawn = new Dictionary<int, int>();
    /// <summary>
    /// -1 while no pawn tick is being recorded. Otherwise it is the thing id of the outermost
    /// ticking pawn.
    /// </summary>
    static int currentPawn = -1;

    /// <summary>
    /// Ids are assigned on a component type's first draw: the first type gets -1, the next -2, and
    /// so on. The name is at componentNames[-id - 1]. Reset leaves these intact, so a type keeps
    /// its id for the whole process.
    /// </summary>
    static readonly Dictionary<Type, int> componentIds = new Dictionary<Type, int>();
    static readonly List<string> componentNames = new List<string>();

    // one slot per tick, kept for a number of recent ticks; entries are recycled, not reallocated
    sealed class Slot
    {
        public int tick = -1;
        public int total;
        public int nextJob, nextThing;
        /// <summary>the pawns and components that drew in this tick, with their draw counts</summary>
        public int n;
        /// <summary>
        /// Parallel arrays that grow together by doubling. Only the first n entries are valid. One
        /// id can appear more than once in a tick, for example after both Tick and TickInterval.
        /// </summary>
        public int[] ids = new int[16], counts = new int[16];
        public void Add(int id, int count)
        {
            if (n == ids.Length) { Array.Resize(ref ids, n * 2); Array.Resize(ref counts, n * 2); }
            ids[n] = id; counts[n] = count; n++;
        }
    }
    /// <summary>
    /// Six checksum intervals, clamped to 360..1200 ticks. An interval of 30 gives 360, 100 gives
    /// 600, and 500 gives 1200. The verbose ring is clamped the same way but to at most 600.
    /// </summary>
    static int LedgerSize => Math.Min(1200, Math.Max(360, 6 * Math.Max(1, Session.Config.checksumInterval)));
    static int VerboseSize => Math.Min(600, Math.Max(360, 6 * Math.Max(1, Session.Config.checksumInterval)));
    /// <summary>How many recent ticks the ledger keeps, for reports that ask about a tick in the past.</summary>
    public static int Retention => LedgerSize;
    static Slot[] ring;
    static int ringNext;
    static Slot current;

    const int TraceLimit = 3000;
    static List<string> checkedTrace; // the last checksum tick's trace
    static int checkedTraced, checkedTotal;
    static List<string> trace = new List<string>();
    static int traced, traceTotal;

    /// <summary>the last draw-site signature and its run length (adjacent identical draws collapse); draws that
    /// came from a mod method are tallied separately</summary>
    static string lastSig;
    static int lastRun;
    static readonly Dictionary<string, int> modDraws = new Dictionary<string, int>();
    public static int TotalThisTick => (int)Rand.iterations;
    /// <summary>The pawn currently inside a traced tick.</summary>
    public static int CurrentPawn => currentPawn;

    /// <summary>Clears all records at the start of a session.</summary>
    public static void Reset()
    {
        // componentIds, componentNames and modOf depend only on loaded types, so they survive a
        // reset.
        ring = null; ringNext = 0; current = null; Tick = -1; ByPawn.Clear(); tracing = false;
        trace = new List<string>(); traced = traceTotal = 0;
        checkedTrace = null; checkedTraced = checkedTotal = 0; verboseRing.Clear(); modDraws.Clear();
    }

    /// <summary>Rolling record for the detailed (verbose) layer: ticks that kept their trace.</summary>
    static readonly Queue<TickTrace> verboseRing = new Queue<TickTrace>();

    public static void BeginTick(int tick)
    {
        int size = LedgerSize;
        // Changing the checksum interval changes the size, and that drops the whole ledger
        // history.
        if (ring == null || ring.Length != size) { ring = new Slot[size]; ringNext = 0; }
        // Slots are reused. Only tick, total and n are reset here; the id arrays keep their grown
        // capacity.
        current = ring[ringNext] ?? (ring[ringNext] = new Slot());
        ringNext = (ringNext + 1) % ring.Length;
        current.tick = tick; current.total = 0; current.n = 0;

        int iv = Math.Max(1, Session.Config.checksumInterval);
        // Checksum ticks are the multiples of the interval, including tick 0. ByPawn is cleared
        // only on these ticks, so it never mixes two checksum ticks.
        traceIsCheck = tick % iv == 0;
        if (traceIsCheck) { Tick = tick; ByPawn.Clear(); checkedTrace = null; }
        // Without a patched draw getter, tracing never turns on.
        traceVerbose = drawPatched && PMPMod.Settings.verboseDesyncTracing;
        tracing = drawPatched && ((traceIsCheck && PMPMod.Settings.detailedDesyncReports) || traceVerbose);
        if (tracing)
        {
            // This is a new list rather than Clear(), because the previous list may still be held
            // by checkedTrace or verboseRing.
            trace = new List<string>();
            traced = traceTotal = 0; lastSig = null;
        }
    }

    public static void EndTick(int tick)
    {
        // A tick that was never begun, or was aborted, gets no total or id counters.
        if (current != null && current.tick == tick)
        {
            current.total = (int)Rand.iterations;
            var ids = Find.UniqueIDsManager;
            current.nextJob = ids?.nextJobID ?? 0;
            current.nextThing = ids?.nextThingID ?? 0;
        }
        if (tracing)
        {
            tracing = false;
            traceTotal = (int)Rand.iterations;
            // The checksum trace keeps its own list, so later traced ticks cannot overwrite it.
            if (traceIsCheck) { checkedTrace = trace; checkedTraced = traced; checkedTotal = traceTotal; }
            if (traceVerbose)
            {
                verboseRing.Enqueue(new TickTrace { tick = tick, traced = traced, total = traceTotal, lines = trace });
                while (verboseRing.Count > VerboseSize) verboseRing.Dequeue();
            }
        }
        current = null;
    }

    /// <summary>Called when a tick is cancelled mid-way: stop tracing and recording for it.</summary>
    public static void AbortTick()
    {
        tracing = false;
        current = null;
        // Resetting these means the next tick starts unnested and with no pawn attributed.
        depth = 0;
        currentPawn = -1;
    }

    public static void Init()
    {
        // The finalizer runs even when the tick throws, so the depth count stays balanced.
        // Returning __exception leaves the exception unchanged.
        var prefix = new HarmonyMethod(typeof(RandAudit), nameof(Prefix));
        var finalizer = new HarmonyMethod(typeof(RandAudit), nameof(Finalizer));
        foreach (var m in new MethodBase[]
        {
            AccessTools.DeclaredMethod(typeof(Pawn), "Tick"), AccessTools.DeclaredMethod(typeof(Pawn), "TickInterval")
        })
            if (m != null) PMPMod.Harmony.Patch(m, prefix, finalizer: finalizer);

        // the actual draws: patching the Rand property getters
        var drawPrefix = new HarmonyMethod(typeof(RandAudit), nameof(Prefix_Draw)) { priority = Priority.First };
        int patched = 0;
        foreach (var getter in new[] { AccessTools.PropertyGetter(typeof(Rand), nameof(Rand.Value)),
                                       AccessTools.PropertyGetter(typeof(Rand), nameof(Rand.Int)) })
        {
            if (getter == null) continue;
            try { PMPMod.Harmony.Patch(getter, prefix: drawPrefix); patched++; }
            catch (Exception e) { PMPLog.Warning($"Could not trace random draws in {getter.Name}: {e.Message}"); }
        }
        // If neither getter could be patched, tracing stays off for the session, but pawn and
        // component counts still work.
        drawPatched = patched > 0;

        var compPrefix = new HarmonyMethod(typeof(RandAudit), nameof(CompPrefix));
        var compFinalizer = new HarmonyMethod(typeof(RandAudit), nameof(CompFinalizer));
        var baseTicks = new[] { (typeof(MapComponent), "MapComponentTick"), (typeof(WorldComponent), "WorldComponentTick"),
                                (typeof(GameComponent), "GameComponentTick") };
        int patchedComponents = 0;
        // This covers the game assembly plus mod assemblies. An assembly whose types cannot be
        // read is skipped.
        foreach (var asm in new[] { typeof(Pawn).Assembly }.Concat(ILScan.ModAssemblies()))
        {
            Type[] all;
            try { all = AccessTools.GetTypesFromAssembly(asm); } catch { continue; }
            foreach (var type in all)
            {
                if (type == null || type.IsAbstract || type.ContainsGenericParameters) continue;
                foreach (var (baseType, name) in baseTicks)
                {
                    // Only a method that a concrete type declares itself is patched. A failed
                    // patch is ignored, and that component is then counted under "other".
                    if (!baseType.IsAssignableFrom(type)) continue;
                    var tick = AccessTools.DeclaredMethod(type, name, Type.EmptyTypes);
                    if (tick == null || tick.IsAbstract) continue;
                    try { PMPMod.Harmony.Patch(tick, prefix: compPrefix, finalizer: compFinalizer); patchedComponents++; } catch { }
                }
            }
        }
        PMPLog.Message($"Random draws are attributed to pawns and to {patchedComponents} map/world/game components in desync reports.");
    }

    static void CompPrefix(object __instance, out long __state)
    {
        __state = -1;
        // depth is raised before any check, so every finalizer's decrement is matched. A nested
        // pawn or component tick counts toward the outermost one.
        if (depth++ > 0 || current == null || !Lockstep.Active || !Lockstep.InTick) return;
        if (RandIsolation.Isolating) return;
        __state = (long)Rand.iterations;
    }

    /// <summary>Records a component's draws under a negative per-type id.</summary>
    static Exception CompFinalizer(Exception __exception, object __instance, long __state)
    {
        depth = Math.Max(0, depth - 1);
        if (__state < 0 || current == null || RandIsolation.Isolating) return __exception;
        // The difference in Rand.iterations across the component's tick.
        int spent = (int)((long)Rand.iterations - __state);
        if (spent <= 0) return __exception;
        var type = __instance.GetType();
        if (!componentIds.TryGetValue(type, out int id)) { componentNames.Add(type.Name); componentIds[type] = id = -componentNames.Count; }
        current.Add(id, spent);
        return __exception;
    }
    static int depth; // guard against nested pawn.Tick calls double counting

    /// <summary>
    /// Same depth guard as CompPrefix. The pawn and component patches share one depth counter.
    /// </summary>
    static void Prefix(Pawn __instance, out long __state)
    {
        __state = -1;
        if (depth++ > 0 || current == null || !Lockstep.Active || !Lockstep.InTick) return;
        currentPawn = __instance.thingIDNumber;
        __state = (long)Rand.iterations;
    }

    static Exception Finalizer(Exception __exception, Pawn __instance, long __state)
    {
        depth = Math.Max(0, depth - 1);
        // A non-negative state means this was the outermost call and the prefix took a count.
        if (__state >= 0)
        {
            currentPawn = -1;
            int spent = (int)((long)Rand.iterations - __state);
            if (spent != 0 && current != null)
            {
                current.Add(__instance.thingIDNumber, spent);
                // ByPawn only accumulates on the checksum tick. It sums because a pawn may tick
                // more than once per tick.
                if (Tick == current.tick)
                {
                    ByPawn.TryGetValue(__instance.thingIDNumber, out int had);
                    ByPawn[__instance.thingIDNumber] = had + spent;
                }
            }
        }
        return __exception;
    }

    /// <summary>Ledger text: one compact line per retained tick, oldest first, ids resolved to names.</summary>
    public static void AppendLedger(StringBuilder sb)
    {
        if (ring == null) { sb.AppendLine("(no ticks simulated yet)"); return; }
        var names = new Dictionary<int, string>();
        // Only spawned pawns on current maps get names. Any other id prints as "#id".
        foreach (var map in Find.Maps)
            foreach (var p in map.mapPawns.AllPawnsSpawned)
                names[p.thingIDNumber] = p.ThingID;
        for (int i = 0; i < ring.Length; i++)
        {
            // ringNext is the next slot to overwrite, so starting there gives oldest first.
            var s = ring[(ringNext + i) % ring.Length];
            // Null slots, and slots with tick -1, have never been used.
            if (s == null || s.tick < 0) continue;
            int drawn = 0;
            sb.Append($"tick {s.tick}: {s.total} draws");
            if (s.n > 0)
            {
                sb.Append(" |");
                for (int i2 = 0; i2 < s.n; i2++)
                {
                    drawn += s.counts[i2];
                    int key = s.ids[i2];
                    string who = key < 0 && -key - 1 < componentNames.Count ? componentNames[-key - 1]
                               : names.TryGetValue(key, out var nm) ? nm : "#" + key;
                    sb.Append(' ').Append(who).Append('=').Append(s.counts[i2]);
                }
            }
            // Draws made outside any recorded pawn or component tick. For example, a total of 50
            // with pawn=30 and comp=5 prints "other 15".
            sb.Append($" | other {s.total - drawn}");
            sb.Append($" | nextJob {s.nextJob} nextThing {s.nextThing}");
            sb.AppendLine();
        }
    }

    static void Prefix_Draw()
    {
        if (!tracing || RandIsolation.Isolating || !Lockstep.InTick) return;
        traced++;
        string what;
        // If the stack cannot be read, the draw is recorded as "?".
        try { what = Signature(); } catch { what = "?"; }
        // The mod tally uses the signature before the pawn prefix, so one mod site adds up across
        // all pawns.
        if (what.StartsWith("[mod ", StringComparison.Ordinal))
        {
            modDraws.TryGetValue(what, out int seen);
            modDraws[what] = seen + 1;
        }
        if (currentPawn >= 0) what = "#" + currentPawn + " " + what;
        // Repeats collapse as "1x A", then "2x A". Once TraceLimit is reached, new sites are
        // dropped, but a repeat of the last site still counts.
        if (trace.Count > 0 && what == lastSig) { lastRun++; trace[trace.Count - 1] = lastRun + "x " + what; }
        else if (trace.Count < TraceLimit) { lastSig = what; lastRun = 1; trace.Add("1x " + what); }
    }

    /// <summary>The first few callers outside Verse.Rand, attributed to the mod that owns them.</summary>
    static string Signature()
    {
        // Skipping 2 frames skips Signature and Prefix_Draw. Rand and RandAudit frames are then
        // skipped by type.
        var frames = new StackTrace(2, false).GetFrames();
        var sb = new StringBuilder(160);
        int kept = 0;
        string mod = null;
        for (int i = 0; i < frames.Length && kept < 5; i++)
        {
            var m = frames[i].GetMethod();
            if (m == null) continue;
            var type = m.DeclaringType;
            if (type == typeof(Rand) || type == typeof(RandAudit)) continue;
            var name = m.Name;
            // Frames with no declaring type, such as Harmony's generated replacements, have their
            // name cut at "_Patch".
            if (type == null && name.Contains("_Patch")) name = name.Substring(0, name.IndexOf("_Patch", StringComparison.Ordinal));
            if (kept > 0) sb.Append(" < ");
            sb.Append(type != null ? type.Name + "." + name : name);
            // The owner is the first kept frame whose assembly is not core.
            mod ??= type != null ? ModName(type.Assembly) : null;
            kept++;
        }
        return mod == null ? sb.ToString() : "[mod " + mod + "] " + sb;
    }

    static readonly Dictionary<Assembly, string> modOf = new Dictionary<Assembly, string>();
    /// <summary>The owner of a stack frame: core Verse/Unity and harmony itself are not mods.</summary>
    static string ModName(Assembly asm)
    {
        // Results are cached per assembly, including null for core assemblies.
        if (modOf.TryGetValue(asm, out var mod)) return mod;
        var name = asm.GetName().Name;
        bool core = asm == typeof(Pawn).Assembly || asm == typeof(RandAudit).Assembly || asm == typeof(Harmony).Assembly
                 || name.StartsWith("Unity", StringComparison.Ordinal) || name.StartsWith("System", StringComparison.Ordinal)
                 || name == "mscorlib" || name == "netstandard" || name.StartsWith("Mono.", StringComparison.Ordinal);
        return modOf[asm] = core ? null : name;
    }

    /// <summary>The verbose layer's rolling record: one entry per retained tick.</summary>
    sealed class TickTrace { public int tick, traced, total; public List<string> lines; }

    public static void AppendVerbose(StringBuilder sb, int reportedTick)
    {
        // If the setting is off but entries remain from earlier, those are still shown.
        if (!PMPMod.Settings.verboseDesyncTracing && verboseRing.Count == 0)
        {
            sb.AppendLine("(verbose tracing is off: turn on 'Verbose desync tracing' in the mod settings on every player's game)");
            return;
        }
        // the checksum window that ends at the reported tick
        int iv = Math.Max(1, Session.Config.checksumInterval);
        // The window is (reportedTick - iv, reportedTick]. An interval of 60 and tick 600 show
        // ticks 541..600.
        int from = reportedTick - iv;
        int shown = 0;
        foreach (var t in verboseRing)
            if (t.tick > from && t.tick <= reportedTick)
            {
                shown++;
                sb.AppendLine($"tick {t.tick}: {t.traced} traced, the tick's stream advanced {t.total}");
                // At most 1500 lines are printed per tick, half of TraceLimit.
                for (int i = 0; i < t.lines.Count && i < 1500; i++) sb.Append("    ").AppendLine(t.lines[i]);
                if (t.lines.Count > 1500) sb.AppendLine("    (cut short)");
            }
        if (shown == 0) sb.AppendLine($"(no traced ticks between {from + 1} and {reportedTick}; kept: {(verboseRing.Count == 0 ? "none" : verboseRing.Peek().tick + ".." + verboseRing.Last().tick)})");
    }

    /// <summary>Mod-owned draws from the traced ticks, most frequent first.</summary>
    public static void AppendModSummary(StringBuilder sb)
    {
        if (modDraws.Count == 0) { sb.AppendLine("(none traced)"); return; }
        // Shows only the 200 most frequent sites.
        foreach (var kv in modDraws.OrderByDescending(kv => kv.Value).Take(200))
            sb.Append(kv.Value).Append("x ").AppendLine(kv.Key);
    }

    public static void AppendTrace(StringBuilder sb, int tick)
    {
        // Only the latest checksum tick keeps its trace, so an earlier tick prints nothing.
        if (Tick != tick || checkedTrace == null || checkedTrace.Count == 0) return;
        sb.AppendLine($"  random draws in this tick, in order ({checkedTraced} traced, the tick's stream advanced {checkedTotal}; '#N' is the pawn ticking; '[mod X]' is mod code):");
        foreach (var line in checkedTrace) sb.Append("    ").AppendLine(line);
        // Reaching the limit means new draw sites may have been dropped.
        if (checkedTrace.Count >= TraceLimit) sb.AppendLine("    (list cut short)");
    }

    static bool drawPatched, tracing, traceIsCheck, traceVerbose;
}
