/*
 * Swaps calls to System.Random, Task.Run, Parallel.For and Parallel.ForEach inside mod methods for
 * the static wrappers in this class. Init applies a Harmony transpiler to each method that ILScan
 * lists for the mod assemblies and whose IL references a mapped member. BuildMaps builds the
 * lookup tables once, and Matches, ReplacementFor and the transpiler all read them. At call time
 * each wrapper checks InSim. Outside the deterministic simulation it forwards to the real API;
 * inside it draws from Verse.Rand or runs the work inline on the calling thread, in order. The
 * push, pop and seed helpers set generator states for a load or for a scoped block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading.Tasks;
using HarmonyLib;
using Verse;

namespace ProgressionMP.Sync;

/// <summary>
/// Redirects System.Random draws and worker-thread launches in mod code to Verse.Rand
/// and inline execution while the simulation runs deterministically.
/// </summary>
public static class SimRandom
{
    /// <summary>
    /// Marker type. The transpiler turns new Random(seed) into NewSeeded, and Redirect leaves
    /// instances of this type alone, so code that seeds its own generator keeps the sequence that
    /// seed gives.
    /// </summary>
    public sealed class SeededRandom : Random
    {
        public SeededRandom(int seed) : base(seed)
        {
        }
    }
    /// <summary>
    /// Saves the state of UnityEngine.Random and seeds it; PopUnity puts the saved state back.
    /// </summary>
    public static void PushUnity(int seed)
    {
        // Stays null off the main thread or when reading the state throws. A null entry is still
        // pushed, so each PushUnity lines up with one PopUnity.
        UnityEngine.Random.State? saved = null;
        try
        {
            if (UnityData.IsInMainThread)
            {
                saved = UnityEngine.Random.state;
                // XOR with a fixed constant gives Unity a seed different from the value passed in
                // and from the one SeedForLoad uses.
                UnityEngine.Random.InitState(seed ^ 0x55A1E7);
            }
        }
        catch (Exception e)
        {
            saved = null;
            PMPLog.WarningOnce("Could not seed UnityEngine.Random: " + e.Message, 0x55A1E7);
        }

        unityStack.Push(saved);
    }

    /// <summary>
    /// Holds one entry per PushUnity not yet popped, so nested pushes restore in reverse order.
    /// </summary>
    private static readonly Stack<UnityEngine.Random.State?> unityStack = new();

    public static void PopUnity()
    {
        // A Pop with no matching Push is ignored instead of throwing.
        if (unityStack.Count == 0)
        {
            return;
        }

        UnityEngine.Random.State? saved = unityStack.Pop();
        // A null entry means nothing was seeded, so there is nothing to restore.
        if (saved.HasValue)
        {
            try
            {
                UnityEngine.Random.state = saved.Value;
            }
            catch
            {
            }
        }
    }

    // Seeds Verse.Rand, which the redirected draws below use.
    private static void SetRandSeed(int seed)
    {
        try
        {
            // Casting through uint first stops sign extension. For example, seed -1 becomes
            // 0xFFFFFFFF instead of setting all 64 bits.
            Rand.StateCompressed = (ulong)(uint)seed;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Seeds Verse.Rand and, on the main thread, UnityEngine.Random for a load.
    /// </summary>
    public static void SeedForLoad(int seed)
    {
        SetRandSeed(seed);
        try
        {
            if (UnityData.IsInMainThread)
            {
                UnityEngine.Random.InitState(seed ^ 0x10AD);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Draws are redirected only while lockstep is active, inside its deterministic section, and
    /// while RandIsolation is not isolating.
    /// </summary>
    private static bool InSim => Lockstep.Active && Lockstep.InDeterministic && !RandIsolation.Isolating;
    // Instances made by the rewritten Random(int) constructor keep their own seeded sequence.
    private static bool Redirect(Random r) => InSim && r is not SeededRandom;

    /// <summary>
    /// Has the same signature as the Random(int) constructor, so the transpiler can replace newobj
    /// with call without changing the stack.
    /// </summary>
    public static Random NewSeeded(int seed) => new SeededRandom(seed);

    // ---------------- System.Random ----------------

    public static int Next(Random r)
    {
        if (!Redirect(r))
        {
            return r.Next();
        }
        return Rand.Range(0, int.MaxValue);
    }

    public static int Next(Random r, int max)
    {
        if (!Redirect(r))
        {
            return r.Next(max);
        }
        // Random.Next(max) throws for a negative max. Here any max of zero or less returns 0
        // without consuming a draw.
        if (max > 0)
        {
            return Rand.Range(0, max);
        }
        return 0;
    }

    public static int Next(Random r, int min, int max)
    {
        if (!Redirect(r))
        {
            return r.Next(min, max);
        }
        // For max <= min this returns min and consumes no Rand draw, whereas Random.Next throws
        // when min > max.
        if (max > min)
        {
            return Rand.Range(min, max);
        }
        return min;
    }

    public static double NextDouble(Random r)
    {
        if (!Redirect(r))
        {
            return r.NextDouble();
        }
        // A drawn value of exactly 1 becomes a constant just below 1, which keeps the half-open
        // range that NextDouble callers rely on.
        var v = Rand.Value;
        return v < 1.0 ? v : 0.99999999; // Rand.Value is in [0,1] with closed ends
    }

    public static float NextSingle(Random r)
    {
        if (!Redirect(r))
        {
            return r.NextSingle();
        }
        var v = Rand.Value;
        return v < 1f ? v : 0.9999999f;
    }

    public static long NextInt64(Random r)
    {
        if (!Redirect(r))
        {
            return r.NextInt64();
        }
        // Builds 63 bits from two draws, in order: the first draw's 32 bits sit at bits 31–62 and
        // the second draw's upper 31 bits fill bits 0–30. For example, draws 1 and 2 give (1 <<
        // 31) | 1 = 2147483649.
        var u = (long)(uint)Rand.Int;
        return ((u << 31) | (uint)(Rand.Int >>> 1)) & long.MaxValue;
    }

    public static long NextInt64(Random r, long max)
    {
        if (!Redirect(r))
        {
            return r.NextInt64(max);
        }
        // Scales one float draw by max and truncates the result. Math.Min handles Value == 1: with
        // max 10, a value of 1.0 gives 10, which is clamped to 9.
        return max > 0 ? Math.Min(max - 1, (long)(Rand.Value * max)) : 0;
    }

    public static long NextInt64(Random r, long min, long max)
    {
        if (!Redirect(r))
        {
            return r.NextInt64(min, max);
        }
        // Uses the same scaling over the width max - min, then adds min. For example, min 5, max 8
        // and Value 0.5 give 5 + (long)1.5 = 6.
        return max > min ? min + Math.Min(max - min - 1, (long)((double)Rand.Value * (max - min))) : min;
    }

    public static void NextBytes(Random r, byte[] buffer)
    {
        if (!Redirect(r))
        {
            r.NextBytes(buffer);
            return;
        }
        // Takes one Rand draw per byte, in index order, so the buffer length decides how far Rand
        // advances.
        for (int i = 0; i < buffer.Length; i++)
        {
            buffer[i] = (byte)Rand.Range(0, 256);
        }
    }

    // --------------- parallelism ---------------

    public static Task Run(Action a)
    {
        if (!InSim)
        {
            return Task.Run(a);
        }
        // Runs on the calling thread before returning, so an exception thrown by the action
        // propagates here instead of being stored in the task.
        a();
        return Task.CompletedTask;
    }

    public static Task<T> Run<T>(Func<T> f)
    {
        if (!InSim)
        {
            return Task.Run(f);
        }
        // The function runs to completion now, and its result is wrapped in a task that has
        // already finished.
        return Task.FromResult(f());
    }

    public static Task RunTask(Func<Task> f)
    {
        if (!InSim)
        {
            return Task.Run(f);
        }
        // The task returned by the function is handed back as is, not awaited. A null return
        // becomes a completed task.
        return f() ?? Task.CompletedTask;
    }

    public static ParallelLoopResult For(int from, int to, Action<int> body)
    {
        if (!InSim)
        {
            return Parallel.For(from, to, body);
        }
        // Runs a sequential ascending loop on the calling thread, so body calls happen in index
        // order.
        for (int i = from; i < to; i++)
        {
            body(i);
        }
        return Completed();
    }

    public static ParallelLoopResult ForOpts(int from, int to, ParallelOptions opts, Action<int> body)
    {
        if (!InSim)
        {
            return Parallel.For(from, to, opts, body);
        }
        // Same ordered loop as For. The options, including cancellation and degree of parallelism,
        // are not consulted in the simulation.
        for (int i = from; i < to; i++)
        {
            body(i);
        }
        return Completed();
    }

    public static ParallelLoopResult ForEach<T>(IEnumerable<T> source, Action<T> body)
    {
        if (!InSim)
        {
            return Parallel.ForEach(source, body);
        }
        // Items run one at a time, in the order the source enumerates them.
        foreach (var item in source)
        {
            body(item);
        }
        return Completed();
    }

    public static ParallelLoopResult ForEachOpts<T>(IEnumerable<T> source, ParallelOptions opts, Action<T> body)
    {
        if (!InSim)
        {
            return Parallel.ForEach(source, opts, body);
        }
        foreach (var item in source)
        {
            body(item);
        }
        return Completed();
    }

    // A loop result marked as completed, set through reflection.
    private static ParallelLoopResult Completed()
    {
        // The struct is boxed so that FieldInfo.SetValue changes this copy; passing an unboxed
        // struct would change only a temporary box.
        object result = default(ParallelLoopResult);
        // Tries both field names. If neither is found or setting fails, the default result, whose
        // IsCompleted is false, comes back.
        var f = AccessTools.Field(typeof(ParallelLoopResult), "_completed") ??
                AccessTools.Field(typeof(ParallelLoopResult), "m_completed");
        try
        {
            f?.SetValue(result, true);
        }
        catch
        {
        }
        return (ParallelLoopResult)result;
    }

    // --------------- IL rewrite ---------------

    internal static MethodInfo Wrapper(string name, params Type[] args) =>
        AccessTools.Method(typeof(SimRandom), name, args);

    /// <summary>
    /// Maps exact Random, Task and Parallel members to their wrappers. It stays null until
    /// BuildMaps runs.
    /// </summary>
    private static Dictionary<MethodBase, MethodInfo> plain;
    /// <summary>
    /// Maps keys of generic method definitions to the name of the generic wrapper that is
    /// instantiated at each call site.
    /// </summary>
    private static Dictionary<string, string> generic;
    private static ConstructorInfo randomSeededCtor;

    /// <summary>
    /// Identifies an overload by declaring type, name and parameter type names, so same-named
    /// generic definitions with different parameters get separate keys.
    /// </summary>
    private static string Key(MethodInfo def) =>
        def.DeclaringType?.FullName + "::" + def.Name + "(" +
        string.Join(",", def.GetParameters().Select(p => p.ParameterType.ToString())) + ")";

    private static void BuildMaps()
    {
        // The maps are built only once; later calls return at once.
        if (plain != null)
        {
            return;
        }
        plain = new Dictionary<MethodBase, MethodInfo>();
        generic = new Dictionary<string, string>();

        // Skips the pair when either member is not found.
        void P(MethodBase from, MethodInfo to)
        {
            if (from != null && to != null)
            {
                plain[from] = to;
            }
        }

        var R = typeof(Random);
        // Instance methods map to static wrappers that take the Random first, which matches the
        // original call's stack layout of receiver followed by arguments.
        P(AccessTools.Method(R, "Next", Type.EmptyTypes), Wrapper("Next", R));
        P(AccessTools.Method(R, "Next", [typeof(int)]), Wrapper("Next", R, typeof(int)));
        P(AccessTools.Method(R, "Next", [typeof(int), typeof(int)]), Wrapper("Next", R, typeof(int), typeof(int)));
        P(AccessTools.Method(R, "NextDouble", Type.EmptyTypes), Wrapper("NextDouble", R));
        P(AccessTools.Method(R, "NextBytes", [typeof(byte[])]), Wrapper("NextBytes", R, typeof(byte[])));
        P(AccessTools.Method(R, "NextSingle", Type.EmptyTypes), Wrapper("NextSingle", R));
        P(AccessTools.Method(R, "NextInt64", Type.EmptyTypes), Wrapper("NextInt64", R));
        P(AccessTools.Method(R, "NextInt64", [typeof(long)]), Wrapper("NextInt64", R, typeof(long)));
        P(AccessTools.Method(R, "NextInt64", [typeof(long), typeof(long)]), Wrapper("NextInt64", R, typeof(long), typeof(long)));
        // Only the Random(int) constructor is rewritten. Instances made with new Random() stay
        // plain, and their draws are redirected in the simulation.
        randomSeededCtor = R.GetConstructor([typeof(int)]);

        var T = typeof(Task);
        P(AccessTools.Method(T, "Run", [typeof(Action)]), Wrapper("Run", typeof(Action)));
        // Task.Run(Func<Task>) goes to RunTask, which returns the inner task instead of wrapping
        // it.
        P(AccessTools.Method(T, "Run", [typeof(Func<Task>)]), Wrapper("RunTask", typeof(Func<Task>)));
        var P_ = typeof(Parallel);
        P(AccessTools.Method(P_, "For", [typeof(int), typeof(int), typeof(Action<int>)]), Wrapper("For", typeof(int), typeof(int), typeof(Action<int>)));
        P(AccessTools.Method(P_, "For", [typeof(int), typeof(int), typeof(ParallelOptions), typeof(Action<int>)]),
            Wrapper("ForOpts", typeof(int), typeof(int), typeof(ParallelOptions), typeof(Action<int>)));

        foreach (var m in typeof(Task).GetMethods(BindingFlags.Public | BindingFlags.Static))
        {
            if (m.Name != "Run" || !m.IsGenericMethodDefinition)
            {
                continue;
            }
            var ps = m.GetParameters();
            // Keeps Run<TResult>(Func<TResult>) only. The Func<Task<TResult>> overload has a Task
            // result type, and the CancellationToken overloads have two parameters, so both are
            // excluded.
            if (ps.Length == 1 && ps[0].ParameterType.GetGenericTypeDefinition() == typeof(Func<>))
            {
                var resultType = ps[0].ParameterType.GetGenericArguments()[0];
                // A bare generic parameter counts as object, which is not a Task.
                if (!typeof(Task).IsAssignableFrom(resultType.IsGenericParameter ? typeof(object) : resultType))
                {
                    generic[Key(m)] = "Run";
                }
            }
        }

        foreach (var m in typeof(Parallel).GetMethods(BindingFlags.Public | BindingFlags.Static))
        {
            if (m.Name != "ForEach" || !m.IsGenericMethodDefinition)
            {
                continue;
            }
            var ps = m.GetParameters();
            bool srcEnum(int i) => ps[i].ParameterType.IsGenericType && ps[i].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>);
            bool act(int i) => ps[i].ParameterType.IsGenericType && ps[i].ParameterType.GetGenericTypeDefinition() == typeof(Action<>);
            // Only the (source, body) and (source, options, body) shapes are mapped. Overloads
            // taking a Partitioner, a loop state or an index stay unchanged.
            if (ps.Length == 2 && srcEnum(0) && act(1))
            {
                generic[Key(m)] = "ForEach";
            }
            else if (ps.Length == 3 && srcEnum(0) && ps[1].ParameterType == typeof(ParallelOptions) && act(2))
            {
                generic[Key(m)] = "ForEachOpts";
            }
        }
    }

    private static MethodInfo ReplacementFor(MemberInfo member)
    {
        // Checks exact matches first. The plain map must already exist, so BuildMaps has to run
        // before this is reached.
        if (member is MethodBase mb && plain.TryGetValue(mb, out var exact))
        {
            return exact;
        }
        if (member is MethodInfo mi && mi.IsGenericMethod && !mi.IsGenericMethodDefinition &&
            generic.TryGetValue(Key(mi.GetGenericMethodDefinition()), out var name))
        {
            // Picks the generic wrapper of that name, such as Run<T> rather than Run(Action), and
            // closes it over the call site's type arguments. For example, Task.Run<int> becomes
            // Run<int>.
            return typeof(SimRandom).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(x => x.Name == name && x.IsGenericMethodDefinition)
                ?.MakeGenericMethod(mi.GetGenericArguments());
        }
        return null;
    }

    /// <summary>
    /// Predicate passed to ILScan: a method qualifies when it constructs Random(int) or calls any
    /// mapped member.
    /// </summary>
    private static bool Matches(MemberInfo member) =>
        member == randomSeededCtor || ReplacementFor(member) != null;

    public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        BuildMaps();
        var newSeeded = AccessTools.Method(typeof(SimRandom), "NewSeeded");
        foreach (var code in instructions)
        {
            if (code.opcode == OpCodes.Newobj && code.operand is ConstructorInfo ci && ci == randomSeededCtor)
            {
                code.opcode = OpCodes.Call;
                code.operand = newSeeded;
            }
            else if ((code.opcode == OpCodes.Call || code.opcode == OpCodes.Callvirt) && code.operand is MethodInfo target)
            {
                var replacement = ReplacementFor(target);
                if (replacement != null)
                {
                    // A virtual call becomes a static call because the wrapper takes the receiver
                    // as its first argument. When not redirected, the wrapper still calls the
                    // Random method virtually, so subclass overrides still apply.
                    code.opcode = OpCodes.Call;
                    code.operand = replacement;
                }
            }
            yield return code;
        }
    }

    /// <summary>
    /// Counts methods that Harmony patched successfully. Failed patches are logged and not counted.
    /// </summary>
    public static int PatchedMethods { get; private set; }

    public static void Init()
    {
        BuildMaps();
        var transpiler = new HarmonyMethod(typeof(SimRandom), nameof(Transpiler));
        var names = new List<string>();
        foreach (var asm in ILScan.ModAssemblies())
        {
            foreach (var method in ILScan.MethodsOf(asm))
            {
                if (!ILScan.References(method, Matches))
                {
                    continue;
                }
                try
                {
                    PMPMod.Harmony.Patch(method, transpiler: transpiler);
                    PatchedMethods++;
                    // At most 400 names are kept for the dev-mode log line.
                    if (names.Count < 400)
                    {
                        names.Add(asm.GetName().Name + ":" + method.DeclaringType?.Name + "." + method.Name);
                    }
                }
                catch (Exception e)
                {
                    PMPLog.Warning($"Could not make {method.DeclaringType?.Name}.{method.Name} deterministic: {e.Message}");
                }
            }
        }
        PMPLog.Message("Unseeded System.Random and worker threads made deterministic " +
                       $"in the simulation for {PatchedMethods} mod methods.");
        if (Prefs.DevMode && names.Count > 0)
        {
            PMPLog.Message("  " + string.Join(", ", names));
        }
    }

    // Seeds Verse.Rand with the session seed when a session load starts.
    [HarmonyPatch(typeof(SavedGameLoaderNow), nameof(SavedGameLoaderNow.LoadGameFromSaveFileNow))]
    private static class Patch_LoadNow
    {
        private static void Prefix()
        {
            // Runs only while a session load is in progress; other loads leave Rand as it is.
            if (Session.Loading)
            {
                SetRandSeed(Lockstep.sessionSeed);
            }
        }
    }
}
