/*
 * Replaces real-clock reads in chosen game and mod methods with values taken from the game tick
 * counter, but only while the lockstep deterministic simulation runs. Init collects the targets:
 * fixed vanilla methods, one mod type's methods, the listed mod types with their nested types, and
 * mod methods that match tick or entry-point names. ILScan checks each target for a mapped clock
 * read, and only then does Harmony patch it with a transpiler that swaps call and
 * static-field-load instructions for the matching static replacement here. Each replacement checks
 * InSim on every call, so one patched body works both inside and outside the simulation. BuildMaps
 * must run before any scan or rewrite, and the done set keeps each method from being patched
 * twice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace ProgressionMP.Sync;

/// <summary>
/// Redirects real-time clock reads (Unity time, <c>RealTime</c>, <c>DateTime</c>, <c>Environment.TickCount</c>,
/// <c>Stopwatch</c>) inside simulation code to values derived from the game tick while a deterministic lockstep
/// simulation runs, so every peer computes the same results. Outside the simulation the real clocks are
/// returned unchanged.
///
/// Callers are rewired through a Harmony transpiler. <c>CurrentViewRect</c> is only replaced in methods
/// patched with <see cref="TranspilerWithCamera"/>; elsewhere the real view rect is kept.
/// </summary>
public static class DetClock
{
    /// <summary>
    /// Counts successful patches only. Init reads it after the vanilla pass so it can report
    /// vanilla and mod totals separately.
    /// </summary>
    public static int PatchedMethods { get; private set; }
    /// <summary>
    /// Each entry is the declaring type's full name plus the method name. Overloads of one method
    /// add the same string more than once.
    /// </summary>
    public static readonly List<string> PatchedNames = [];

    /// <summary>
    /// All three conditions must hold. While RandIsolation.Isolating is true, deterministic code
    /// still sees the real clocks.
    /// </summary>
    private static bool InSim => Lockstep.Active && Lockstep.InDeterministic && !RandIsolation.Isolating;

    /// <summary>
    /// Inside the simulation the frame count is the tick count itself, so at tick 3600 every peer
    /// sees frame 3600.
    /// </summary>
    public static int UnityFrameCount() => InSim ? TicksNow() : Time.frameCount;

    public static int RealTimeFrameCount() => InSim ? TicksNow() : RealTime.frameCount;

    /// <summary>
    /// Seconds are ticks divided by 60, so tick 3600 reads as 60 seconds. The float, double and
    /// Time.time variants below use the same rule.
    /// </summary>
    public static float RealtimeSinceStartup() => InSim ? TicksNow() / 60f : Time.realtimeSinceStartup;
    public static double RealtimeSinceStartupAsDouble() => InSim ? TicksNow() / 60.0 : Time.realtimeSinceStartupAsDouble;
    public static float TimeTime() => InSim ? TicksNow() / 60f : Time.time;
    public static float UnscaledTime() => InSim ? TicksNow() / 60f : Time.unscaledTime;
    /// <summary>
    /// In the simulation each frame lasts exactly one tick, 1/60 ≈ 0.0167 seconds, whatever the
    /// real frame rate is.
    /// </summary>
    public static float DeltaTime() => InSim ? 1f / 60f : Time.deltaTime;
    public static float UnscaledDeltaTime() => InSim ? 1f / 60f : Time.unscaledDeltaTime;

    public static float LastRealTime() => InSim ? TicksNow() / 60f : RealTime.LastRealTime;

    /// <summary>
    /// Inside the simulation this returns an empty rect, so the result never depends on where each
    /// peer's camera is looking.
    /// </summary>
    public static CellRect CurrentViewRect(CameraDriver driver) => InSim ? CellRect.Empty : driver.CurrentViewRect;

    /// <summary>
    /// A fixed epoch makes the simulated dates depend only on the tick.
    /// </summary>
    private static readonly DateTime GameEpoch = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Local);

    /// <summary>
    /// Converts game ticks to DateTime ticks of 100 ns. Tick 60 gives 60 × 10,000,000 / 60 =
    /// 10,000,000, which is one second after the epoch. The arithmetic is done in long and
    /// multiplies before dividing. Only the Kind is replaced, so Now and UtcNow give the same
    /// instant.
    /// </summary>
    private static DateTime GameDateTime(DateTimeKind kind) => DateTime.SpecifyKind(GameEpoch.AddTicks(TicksNow() * TimeSpan.TicksPerSecond / 60L), kind);

    public static DateTime DateTimeNow() => InSim ? GameDateTime(DateTimeKind.Local) : DateTime.Now;
    public static DateTime DateTimeUtcNow() => InSim ? GameDateTime(DateTimeKind.Utc) : DateTime.UtcNow;
    /// <summary>
    /// Cut to midnight of the game date. One day is 86,400 × 60 = 5,184,000 ticks, so ticks 0 to
    /// 5,183,999 all give the epoch's date.
    /// </summary>
    public static DateTime DateTimeToday() => InSim ? GameDateTime(DateTimeKind.Local).Date : DateTime.Today;
    // Environment.TickCount is the millisecond counterpart of the game-time clock.
    public static int EnvironmentTickCount() => InSim ? (int)(TicksNow() * 1000L / 60L) : Environment.TickCount;

    // Inside the simulation a Stopwatch reads the game time elapsed since the tick it was first read on, plus
    // the number of reads already taken in the current tick, so successive reads within one tick still increase.
    // Reset and Restart drop the anchor.
    private static readonly ConditionalWeakTable<Stopwatch, PseudoElapsed> pseudo = new();

    /// <summary>
    /// A value of -1 means "not yet set". Because tick starts at -1, the first read always restarts
    /// the per-tick read count.
    /// </summary>
    private sealed class PseudoElapsed { public int startTick = -1; public int tick = -1; public long reads; }

    /// <summary>
    /// Worked example: the first read at tick 100 anchors there and returns 0 + 1 = 1. A second
    /// read in tick 100 returns 2. The first read at tick 160 restarts the count and returns 60 ×
    /// 1000 / 60 + 1 = 1001 ms.
    /// </summary>
    private static long NextPseudo(Stopwatch sw)
    {
        // A stopwatch seen for the first time gets a fresh anchor with both fields at -1. The weak
        // table does not keep stopwatches alive.
        var anchor = pseudo.GetOrCreateValue(sw);
        int t = TicksNow();
        if (anchor.startTick < 0) anchor.startTick = t;           // the tick the stopwatch was anchored on
        if (anchor.tick != t) { anchor.tick = t; anchor.reads = 0; }
        return (t - anchor.startTick) * 1000L / 60L + ++anchor.reads;
    }

    /// <summary>
    /// Stopwatch.Frequency is ticks per second. At 10,000,000 per second, one millisecond is 10,000
    /// stopwatch ticks.
    /// </summary>
    private static long MsToSwTicks(long ms) => ms * Stopwatch.Frequency / 1000L;

    public static long SwElapsedMilliseconds(Stopwatch sw) => InSim ? NextPseudo(sw) : sw.ElapsedMilliseconds;
    public static long SwElapsedTicks(Stopwatch sw) => InSim ? MsToSwTicks(NextPseudo(sw)) : sw.ElapsedTicks;
    /// <summary>
    /// All three elapsed readers go through NextPseudo, so each call of any of them uses up one
    /// read of the current tick.
    /// </summary>
    public static TimeSpan SwElapsed(Stopwatch sw) => InSim ? TimeSpan.FromMilliseconds(NextPseudo(sw)) : sw.Elapsed;
    /// <summary>
    /// The real Reset still runs, so reads outside the simulation restart too. Dropping the anchor
    /// makes the next in-sim read anchor on the current tick and start again from 1.
    /// </summary>
    public static void SwReset(Stopwatch sw) { sw.Reset(); pseudo.Remove(sw); }
    public static void SwRestart(Stopwatch sw) { sw.Restart(); pseudo.Remove(sw); }

    // A synthesised Stopwatch.GetTimestamp in the sim that advances by one millisecond per read.
    private static long pseudoTimestamp;
    /// <summary>
    /// One static counter shared by every caller. It advances only on sim reads and is reset with each epoch.
    /// </summary>
    public static long SwGetTimestamp() => InSim ? MsToSwTicks(pseudoTimestamp += 1) : Stopwatch.GetTimestamp();

    /// <summary>
    /// Every machine starts each epoch's world with no anchors and the counter at zero.
    /// </summary>
    public static void Reset() { pseudoTimestamp = 0; pseudo.Clear(); }

    /// <summary>
    /// With no TickManager the tick is 0, so in-sim values fall back to zero or the epoch.
    /// </summary>
    private static int TicksNow() => Find.TickManager?.TicksGame ?? 0;

    // ── Transpiler rewiring ──

    private static Dictionary<MethodInfo, MethodInfo> callMap;
    /// <summary>
    /// Holds static fields read through ldsfld rather than through a getter call.
    /// </summary>
    private static Dictionary<FieldInfo, MethodInfo> fieldMap;
    /// <summary>
    /// Kept separately so that scanning and rewriting can leave the view rect alone unless the
    /// camera variant is used.
    /// </summary>
    private static MethodInfo viewRectGetter;

    /// <summary>
    /// callMap doubles as the built flag, so Init, ReadsClock and Rewrite can each call this and
    /// the maps are filled only once.
    /// </summary>
    private static void BuildMaps()
    {
        if (callMap != null) return;
        callMap = new();
        fieldMap = new();
        // C and F skip members that do not resolve in the running assemblies, so a missing member
        // adds no entry and no null key. The replacement method is looked up on DetClock by name.
        void C(MethodInfo from, string to) { if (from != null) callMap[from] = AccessTools.Method(typeof(DetClock), to); }
        void F(FieldInfo from, string to) { if (from != null) fieldMap[from] = AccessTools.Method(typeof(DetClock), to); }
        C(AccessTools.PropertyGetter(typeof(Time), nameof(Time.frameCount)), nameof(UnityFrameCount));
        C(AccessTools.PropertyGetter(typeof(Time), nameof(Time.realtimeSinceStartup)), nameof(RealtimeSinceStartup));
        C(AccessTools.PropertyGetter(typeof(Time), nameof(Time.realtimeSinceStartupAsDouble)), nameof(RealtimeSinceStartupAsDouble));
        C(AccessTools.PropertyGetter(typeof(Time), nameof(Time.time)), nameof(TimeTime));
        C(AccessTools.PropertyGetter(typeof(Time), nameof(Time.unscaledTime)), nameof(UnscaledTime));
        C(AccessTools.PropertyGetter(typeof(Time), nameof(Time.deltaTime)), nameof(DeltaTime));
        C(AccessTools.PropertyGetter(typeof(Time), nameof(Time.unscaledDeltaTime)), nameof(UnscaledDeltaTime));
        C(AccessTools.PropertyGetter(typeof(RealTime), nameof(RealTime.LastRealTime)), nameof(LastRealTime));
        // The getter is also stored on its own for the camera checks in IsClockRead and Rewrite.
        viewRectGetter = AccessTools.PropertyGetter(typeof(CameraDriver), nameof(CameraDriver.CurrentViewRect));
        C(viewRectGetter, nameof(CurrentViewRect));
        // RealTime.frameCount is a field, so it is matched on ldsfld and not on a call.
        F(AccessTools.Field(typeof(RealTime), nameof(RealTime.frameCount)), nameof(RealTimeFrameCount));
        C(AccessTools.PropertyGetter(typeof(DateTime), nameof(DateTime.Now)), nameof(DateTimeNow));
        C(AccessTools.PropertyGetter(typeof(DateTime), nameof(DateTime.UtcNow)), nameof(DateTimeUtcNow));
        C(AccessTools.PropertyGetter(typeof(DateTime), nameof(DateTime.Today)), nameof(DateTimeToday));
        C(AccessTools.PropertyGetter(typeof(Environment), nameof(Environment.TickCount)), nameof(EnvironmentTickCount));
        // The Stopwatch instance members take the receiver as their implicit first argument. That
        // matches the Stopwatch parameter of the static replacements, so the evaluation stack is
        // unchanged by the swap.
        var sw = typeof(Stopwatch);
        C(AccessTools.PropertyGetter(sw, nameof(Stopwatch.ElapsedMilliseconds)), nameof(SwElapsedMilliseconds));
        C(AccessTools.PropertyGetter(sw, nameof(Stopwatch.ElapsedTicks)), nameof(SwElapsedTicks));
        C(AccessTools.PropertyGetter(sw, nameof(Stopwatch.Elapsed)), nameof(SwElapsed));
        C(AccessTools.Method(sw, nameof(Stopwatch.Reset)), nameof(SwReset));
        C(AccessTools.Method(sw, nameof(Stopwatch.Restart)), nameof(SwRestart));
        C(AccessTools.Method(sw, nameof(Stopwatch.GetTimestamp)), nameof(SwGetTimestamp));
    }

    // Reset and Restart alone do not make a method a clock reader; the view rect counts only with the camera rewire.
    private static bool IsClockRead(MemberInfo member, bool camera) => member switch
    {
        MethodInfo mi => callMap.ContainsKey(mi) && (mi != viewRectGetter
            ? (mi.Name != nameof(Stopwatch.Reset) && mi.Name != nameof(Stopwatch.Restart))
            : camera),
        FieldInfo fi => fieldMap.ContainsKey(fi),
        _ => false,
    };

    /// <summary>
    /// Harmony finds these two by name. Rewrite chooses one of them according to the camera flag.
    /// </summary>
    public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => Rewrite(instructions, camera: false);
    public static IEnumerable<CodeInstruction> TranspilerWithCamera(IEnumerable<CodeInstruction> instructions) => Rewrite(instructions, camera: true);

    /// <summary>
    /// Each instruction is changed in place rather than replaced, so any labels and exception
    /// blocks attached to it stay where they are.
    /// </summary>
    private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, bool camera)
    {
        BuildMaps();
        foreach (var instruction in instructions)
        {
            // The view rect getter is only swapped in camera mode. Everywhere else it keeps
            // reading the real camera.
            if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                && instruction.operand is MethodInfo m && (camera || m != viewRectGetter) && callMap.TryGetValue(m, out var replacement))
            {
                // Callvirt becomes call because every replacement is static. The receiver already
                // on the stack becomes the argument.
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
            }
            else if (instruction.opcode == OpCodes.Ldsfld && instruction.operand is FieldInfo f && fieldMap.TryGetValue(f, out var readout))
            {
                // The load of a static int field becomes a call to a parameterless static method
                // returning an int, which has the same stack effect.
                instruction.opcode = OpCodes.Call;
                instruction.operand = readout;
            }
            // Every instruction, changed or not, is passed on in its original order.
            yield return instruction;
        }
    }

    /// <summary>
    /// A method whose only mapped calls are Stopwatch Reset or Restart, or the view rect outside
    /// camera mode, is not counted and so is not patched.
    /// </summary>
    private static bool ReadsClock(MethodBase m, bool camera)
    {
        BuildMaps();
        return ILScan.References(m, member => IsClockRead(member, camera));
    }

    /// <summary>
    /// A method is recorded here before patching, so a patch that fails is not tried again.
    /// </summary>
    private static readonly HashSet<MethodBase> done = [];

    /// <summary>
    /// Skips abstract methods, open generic methods and methods without an IL body, since there is
    /// nothing there to transpile.
    /// </summary>
    private static void Rewrite(MethodBase m, bool log, bool camera = false)
    {
        if (m == null || m.IsAbstract || m.ContainsGenericParameters || m.GetMethodBody() == null) return;
        if (done.Contains(m) || !ReadsClock(m, camera)) return;
        done.Add(m);
        try
        {
            // The camera flag decides which transpiler runs, and so whether CurrentViewRect gets
            // rewritten.
            PMPMod.Harmony.Patch(m, transpiler: new HarmonyMethod(typeof(DetClock), camera ? nameof(TranspilerWithCamera) : nameof(Transpiler)));
            PatchedMethods++;
            string name = m.DeclaringType?.FullName + "." + m.Name;
            PatchedNames.Add(name);
            // The log shows the defining assembly so the affected mod can be identified.
            if (log) PMPLog.Message($"Game-time clock in {name} ({m.DeclaringType?.Assembly.GetName().Name})");
        }
        catch (Exception e) { PMPLog.Warning($"Could not rewrite the clock in {m.DeclaringType?.Name}.{m.Name}: {e.Message}"); }
    }

    // Vanilla methods that read a real clock during the simulation; they are rewritten together with the view rect.
    private static IEnumerable<MethodBase> VanillaTargets()
    {
        // Every overload with the given name is yielded. A type that cannot be found by name gives
        // an empty sequence.
        foreach (var m in DeclaredMethodsNamed(typeof(Pawn_JobTracker), "StartJob")) yield return m;
        foreach (var m in DeclaredMethodsNamed(AccessTools.TypeByName("RimWorld.CompAbilityEffect_Chunkskip"), "FindClosestChunks")) yield return m;
        foreach (var m in DeclaredMethodsNamed(AccessTools.TypeByName("RimWorld.CompBiosculpterPod"), "CanReachRequiredIngredients")) yield return m;
        foreach (var m in DeclaredMethodsNamed(AccessTools.TypeByName("RimWorld.PlayerItemAccessibilityUtility"), "CacheAccessibleThings")) yield return m;
        foreach (var m in DeclaredMethodsNamed(AccessTools.TypeByName("RimWorld.CompSkyfallerRandomizeDirection"), "CompTick")) yield return m;
        foreach (var m in DeclaredMethodsNamed(AccessTools.TypeByName("Verse.MapBrightnessTracker"), "Tick")) yield return m;
        foreach (var m in DeclaredMethodsNamed(AccessTools.TypeByName("RimWorld.CompSightstealer"), "Notify_BecameVisible")) yield return m;
        foreach (var m in DeclaredMethodsNamed(AccessTools.TypeByName("RimWorld.AnomalyUtility"), "TryGetNearbyUnseenCell")) yield return m;
        foreach (var m in DeclaredMethodsNamed(AccessTools.TypeByName("Verse.UnnaturalCorpseTracker"), "UpdateCorpseState")) yield return m;
    }

    // Mod methods that are rewritten together with the view rect.
    private static IEnumerable<MethodBase> ModCameraTargets()
    {
        // When this type is loaded, every method it declares is a camera target. When it is not,
        // nothing is yielded.
        Type type = AccessTools.TypeByName("MissileGirl.Gameplay.CorpsesTracker");
        if (type != null)
            foreach (var m in AccessTools.GetDeclaredMethods(type))
                yield return m;
    }

    // Rewrites the vanilla and mod targets, the listed mod types, and every mod method that overrides a
    // simulation entry point or carries a tick name.
    public static void Init()
    {
        BuildMaps();
        // Vanilla targets are patched first, so the counter right afterwards equals the vanilla
        // count.
        foreach (var target in VanillaTargets()) Rewrite(target, log: false, camera: true);
        int vanilla = PatchedMethods;
        foreach (var target in ModCameraTargets()) Rewrite(target, log: true, camera: true);
        RewriteModClockTypes();
        // Only entry points whose type resolved are kept. The name set lets the more costly
        // subtype check run only for names that could match.
        var entries = SimEntryPoints.Where(e => e.Type != null).ToList();
        var names = new HashSet<string>(entries.Select(e => e.Name));
        // An instance method qualifies by a tick name alone, or by an entry-point name declared on
        // a subtype of that entry's type. A static method qualifies only by a tick name. So an
        // instance Tick on any class is scanned, while a static JobOnThing is not.
        foreach (var mod in ILScan.ModAssemblies())
            foreach (var m in ILScan.MethodsOf(mod))
                if (m is MethodInfo mi && (!mi.IsStatic || TickNames.Contains(mi.Name))
                    && (TickNames.Contains(mi.Name) || names.Contains(mi.Name) && entries.Any(e => e.Name == mi.Name && e.Type.IsAssignableFrom(mi.DeclaringType))))
                    Rewrite(m, log: true);
        // The mod figure also includes the mod camera targets and the listed mod types.
        PMPLog.Message($"Game-time clock: {vanilla} vanilla and {PatchedMethods - vanilla} mod simulation methods rewritten.");
    }

    // Simulation entry points: a mod method with one of these names, declared on a subtype of the listed type, is scanned.
    private static readonly (Type Type, string Name)[] SimEntryPoints =
    [
        (typeof(Thing), nameof(Thing.Tick)),
        (typeof(Thing), nameof(Thing.TickRare)),
        (typeof(Thing), nameof(Thing.TickLong)),
        (typeof(Thing), nameof(Thing.TickInterval)),
        (typeof(Thing), nameof(Thing.SpawnSetup)),
        (typeof(Thing), nameof(Thing.DeSpawn)),
        (typeof(ThingComp), nameof(ThingComp.CompTick)),
        (typeof(ThingComp), nameof(ThingComp.CompTickRare)),
        (typeof(ThingComp), nameof(ThingComp.CompTickLong)),
        (typeof(ThingComp), nameof(ThingComp.CompTickInterval)),
        (typeof(MapComponent), nameof(MapComponent.MapComponentTick)),
        (typeof(GameComponent), nameof(GameComponent.GameComponentTick)),
        (typeof(WorldComponent), nameof(WorldComponent.WorldComponentTick)),
        (typeof(WorldObject), nameof(WorldObject.Tick)),
        (typeof(WorldObject), nameof(WorldObject.TickInterval)),
        (typeof(Hediff), nameof(Hediff.Tick)),
        (typeof(Hediff), nameof(Hediff.TickInterval)),
        (typeof(HediffComp), nameof(HediffComp.CompPostTick)),
        (typeof(HediffComp), nameof(HediffComp.CompPostTickInterval)),
        (typeof(Need), nameof(Need.NeedInterval)),
        (typeof(JobDriver), nameof(JobDriver.DriverTick)),
        (typeof(JobDriver), nameof(JobDriver.DriverTickInterval)),
        (typeof(JobDriver), nameof(JobDriver.MakeNewToils)),
        (typeof(ThinkNode), nameof(ThinkNode.TryIssueJobPackage)),
        (typeof(ThinkNode_JobGiver), nameof(ThinkNode_JobGiver.TryGiveJob)),
        (typeof(ThinkNode_Conditional), nameof(ThinkNode_Conditional.Satisfied)),
        (typeof(WorkGiver_Scanner), nameof(WorkGiver_Scanner.JobOnThing)),
        (typeof(WorkGiver_Scanner), nameof(WorkGiver_Scanner.HasJobOnThing)),
        (typeof(WorkGiver_Scanner), nameof(WorkGiver_Scanner.PotentialWorkThingsGlobal)),
        (typeof(WorkGiver_Scanner), nameof(WorkGiver_Scanner.JobOnCell)),
        (typeof(WorkGiver_Scanner), nameof(WorkGiver_Scanner.HasJobOnCell)),
        (typeof(WorkGiver), nameof(WorkGiver.NonScanJob)),
        (typeof(IncidentWorker), nameof(IncidentWorker.CanFireNowSub)),
        (typeof(IncidentWorker), nameof(IncidentWorker.TryExecuteWorker)),
        (typeof(StorytellerComp), nameof(StorytellerComp.MakeIntervalIncidents)),
        (typeof(Verb), nameof(Verb.TryCastShot)),
        (typeof(Projectile), nameof(Projectile.Impact)),
        (typeof(LordJob), nameof(LordJob.LordJobTick)),
        (typeof(LordToil), nameof(LordToil.LordToilTick)),
        (typeof(LordToil), nameof(LordToil.UpdateAllDuties)),
        (typeof(MentalState), nameof(MentalState.MentalStateTick)),
    ];
    /// <summary>
    /// Returns the type's own declared methods only, not inherited ones, and nothing for a null
    /// type.
    /// </summary>
    internal static IEnumerable<MethodBase> DeclaredMethodsNamed(Type t, string name) =>
        t == null ? [] : AccessTools.GetDeclaredMethods(t).Where(m => m.Name == name).Cast<MethodBase>();

    // Mod types whose methods and constructors, including those of nested types, are all scanned.
    private static readonly string[] ModClockTypes =
    [
        "Stadtlabor.SettlementPlanner",
        "CustomBaseFramework.Planpruefer",
        "CustomBaseFramework.GenStep_CBFSettlement",
        "CustomBaseFramework.GenStep_CBFTerrain",
        "CustomBaseFramework.SettlementGen",
        "KCSG.SettlementGenUtils", "KCSG.SymbolResolver_GenerateRoad", "KCSG.SymbolResolver_ScatterPropsAround",
        "VehicleMapFramework.VehiclePawnWithMapCache",
        "PerspectiveShift.JobDriver_PSFishMinigame",
    ];

    /// <summary>
    /// A matching name alone selects a mod method here; the declaring type is not checked.
    /// </summary>
    private static readonly HashSet<string> TickNames =
    [
        nameof(Thing.Tick), nameof(Thing.TickRare), nameof(Thing.TickLong), nameof(Thing.TickInterval), nameof(Thing.DoTick),
        nameof(ThingComp.CompTick), nameof(ThingComp.CompTickRare), nameof(ThingComp.CompTickLong), nameof(ThingComp.CompTickInterval),
        nameof(MapComponent.MapComponentTick),
        nameof(WorldComponent.WorldComponentTick), nameof(GameComponent.GameComponentTick),
        nameof(HediffComp.CompPostTick), nameof(HediffComp.CompPostTickInterval), nameof(HediffGiver.PostTick)
    ];

    /// <summary>
    /// Every method and constructor of each listed type and of its nested types is passed to
    /// Rewrite, which still patches only those that read a clock.
    /// </summary>
    private static void RewriteModClockTypes()
    {
        // Walks nested types recursively, returning the type itself followed by its nested types
        // at every depth.
        IEnumerable<Type> Nested(Type x) => [x, .. x.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic).SelectMany(Nested)];
        foreach (string typeName in ModClockTypes)
        {
            Type type = AccessTools.TypeByName(typeName);
            if (type == null) continue;
            foreach (Type nested in Nested(type))
            {
                // Open generic types are skipped because their members cannot be patched without
                // type arguments.
                if (nested.ContainsGenericParameters) continue;
                // One MethodInfo per metadata member; GetMethods(NonPublic) also returns inherited duplicates.
                foreach (var method in nested.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    Rewrite(method, log: true);
                // Static constructors are included, so clock reads during type initialisation are
                // rewritten as well.
                foreach (var ctor in nested.GetConstructors(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    Rewrite(ctor, log: true);
            }
        }
    }
}
