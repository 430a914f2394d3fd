using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.Sound;

namespace ProgressionMP.Sync;

/// <summary>
/// Cosmetic code (flecks, motes, one-shot sounds, effecters, fish shadows and a set of known
/// cosmetic mods) draws from the global RNG on the host's own timeline. Each of those methods
/// now runs on its own deterministic stream, seeded from (tick seed, per-tick counter), which
/// is pushed before the call and popped after it, so the simulation's Verse.Rand stream is
/// left exactly as it was.
/// </summary>
public static class RandIsolation
{
    /// <summary>True while an isolated cosmetic method is running.</summary>
    public static bool Isolating => depth > 0;

    public static int PatchedMethods { get; private set; }

    private static int counterTick = -1;
    private static int counter;
    private static int depth;

    public static void Init()
    {
        // Priority 850 runs this prefix before lower-priority prefixes, so their draws also land
        // on the isolated stream.
        var prefix = new HarmonyMethod(typeof(RandIsolation), nameof(Prefix), null) { priority = 850 };
        var finalizer = new HarmonyMethod(typeof(RandIsolation), nameof(Finalizer), null);
        // Distinct keeps a method from being patched twice. PatchedMethods counts only successful
        // patches.
        foreach (var m in Targets().Distinct())
        {
            try { PMPMod.Harmony.Patch(m, prefix: prefix, finalizer: finalizer); PatchedMethods++; }
            catch (Exception e) { PMPLog.Warning($"Could not isolate RNG in {m.DeclaringType?.Name}.{m.Name}: {e.Message}"); }
        }

        // While lockstep is deterministic, ShouldSpawnMotesAt answers from the map bounds alone.
        var shouldSpawn = new HarmonyMethod(typeof(RandIsolation), nameof(Prefix_ShouldSpawnMotesAt), null) { priority = 800 };
        foreach (var mi in AccessTools.GetDeclaredMethods(typeof(GenView)).Where(m => m.Name == nameof(GenView.ShouldSpawnMotesAt)))
        {
            var ps = mi.GetParameters();
            if (ps.Length < 2 || ps[0].ParameterType != typeof(IntVec3) || ps[1].ParameterType != typeof(Map)) continue;
            try { PMPMod.Harmony.Patch(mi, prefix: shouldSpawn); } catch (Exception e) { PMPLog.Warning($"Could not patch ShouldSpawnMotesAt: {e.Message}"); }
        }

        // FilthMaker refuses to make filth from inside an isolated cosmetic call.
        var filth = new HarmonyMethod(typeof(RandIsolation), nameof(Prefix_Filth), null) { priority = 800 };
        foreach (var mi in AccessTools.GetDeclaredMethods(typeof(FilthMaker)))
        {
            if (mi.Name != nameof(FilthMaker.TryMakeFilth) || mi.ReturnType != typeof(bool)) continue;
            var ps = mi.GetParameters();
            // Overloads are matched by parameter types and names. An overload with other parameter
            // names is left unpatched.
            if (ps.Length < 3 || ps[0].ParameterType != typeof(IntVec3) || ps[2].ParameterType != typeof(ThingDef) || ps[0].Name != "c" || ps[2].Name != "filthDef") continue;
            try { PMPMod.Harmony.Patch(mi, prefix: filth); } catch (Exception e) { PMPLog.Warning($"Could not guard FilthMaker.TryMakeFilth: {e.Message}"); }
        }

        PMPLog.Message($"Cosmetic RNG isolated in {PatchedMethods} methods.");
    }

    private static IEnumerable<MethodBase> Targets()
    {
        // Static fleck and mote makers; duplicates are removed by Distinct() in Init.
        foreach (var t in new[] { typeof(FleckMaker), typeof(MoteMaker) })
            foreach (var m in AccessTools.GetDeclaredMethods(t))
                if (m.IsStatic && !m.IsGenericMethodDefinition && !m.IsSpecialName && !m.IsConstructor && m.GetMethodBody() != null) yield return m;

        foreach (var m in AccessTools.GetDeclaredMethods(typeof(SoundStarter)))
            if (!m.IsGenericMethodDefinition) yield return m;

        foreach (var name in new[] { nameof(Effecter.Trigger), nameof(Effecter.EffectTick) })
        {
            var m = AccessTools.Method(typeof(Effecter), name);
            if (m != null) yield return m;
        }

        // The type is absent on game builds that lack it, and then nothing is yielded.
        var fish = AccessTools.TypeByName("Verse.FishShadowComponent");
        var fishTick = fish == null ? null : AccessTools.DeclaredMethod(fish, "MapComponentTick");
        if (fishTick != null) yield return fishTick;

        foreach (var m in AccessTools.GetDeclaredMethods(typeof(FleckManager)))
            if (m.Name == nameof(FleckManager.CreateFleck) && !m.IsGenericMethodDefinition) yield return m;
        var flecksTick = AccessTools.DeclaredMethod(typeof(FleckManager), nameof(FleckManager.FleckManagerTick));
        if (flecksTick != null) yield return flecksTick;

        foreach (var c in typeof(Mote).GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            if (c.GetMethodBody() != null) yield return c;

        foreach (var m in MoteTicks())
            yield return m;

        // Known cosmetic mods, resolved by full type name and exact method name.
        var cosmeticModNames = new HashSet<string>(CosmeticModMethods.Select(c => c.Type));
        var resolved = new List<Type>();
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (asm.IsDynamic) continue;
            Type[] types;
            // An assembly whose types cannot be loaded is skipped.
            try { types = AccessTools.GetTypesFromAssembly(asm); } catch { continue; }
            foreach (var t in types)
                if (t != null && t.FullName != null && cosmeticModNames.Contains(t.FullName)) resolved.Add(t);
        }
        // The same full type name may resolve in more than one assembly, and each match is
        // patched.
        foreach (var t in resolved)
        {
            var names = CosmeticModMethods.First(c => c.Type == t.FullName).Methods;
            foreach (var name in names)
                foreach (var m in AccessTools.GetDeclaredMethods(t))
                    if (m.Name == name && !m.IsGenericMethodDefinition && m.GetMethodBody() != null) yield return m;
        }
    }

    internal static readonly (string Type, string[] Methods)[] CosmeticModMethods =
    {
        ("Footsteps.FootstepManager", new[] { "TryPlayFootstep", "ProcessWASD", "PlayFootstepAt" }),
        ("Flecker.MapComponent_FleckManager", new[] { "MapComponentTick" }),
        ("Flecker.CompFlecker", new[] { "ThrowFleck" }),
        ("BloodAnimations.FleckMaker", new[]
        {
            "CreateFleckBlood140", "CreateFleckBloodDirectional", "CreateFleckDeathBlood", "CreateFleckHeavy360",
            "CreateFleckBleed", "CreateFleckBleedPuddle", "CreateFleckRicochet", "CreateMoteImpactFlyingPiece",
            "CreateMoteGroundImpactFlyingPiece",
        }),
        ("BloodAnimations.Bullet_Impact", new[] { "Impact" }),
        ("BloodAnimations.DamageWorker_AddInjury_ApplyToPawn", new[] { "ApplyToPawn" }),
        ("BloodAnimations.GenLeaving_DropFilthDueToDamage", new[] { "DropFilthDueToDamage" }),
        ("BloodAnimations.Pawn_HealthTracker_HealthTick", new[] { "HealthTick" }),
        ("BloodAnimations.Pawn_Kill", new[] { "Kill" }),
        ("BloodAnimations.Verb_TryCastNextBurstShot", new[] { "TryCastNextBurstShot", "ThrowCasing", "ThrowCasingTurret" }),
        ("BloodAnimations.SubEffecter_SprayerTriggeredBlood", new[] { "SubTrigger" }),
        ("DreamsDamageIndicators.DamageIndicatorTracker", new[]
        {
            "RegisterDamage", "RegisterMiss", "RegisterDeath", "RegisterShieldAbsorb", "Aggregate",
        }),
        ("DreamsDamageIndicators.DamageNumberMote", new[] { "SpawnFor" }),
        ("DreamsDamageIndicators.FlyingDamageNumberMote", new[] { "SpawnFor" }),
    };

    /// <summary>Tick, TickInterval, TimeInterval and SpawnSetup declared on any Mote subclass,
    /// in the game assembly and every mod assembly.</summary>
    private static IEnumerable<MethodBase> MoteTicks()
    {
        var names = new HashSet<string>() { "Tick", "TickInterval", "TimeInterval", "SpawnSetup" };
        // The results are collected into a list because C# does not allow yield return inside a
        // try block that has a catch.
        var found = new List<MethodBase>();
        foreach (var asm in ILScan.ModAssemblies().Prepend(typeof(Mote).Assembly))
        {
            Type[] types;
            try { types = AccessTools.GetTypesFromAssembly(asm); } catch { continue; }
            foreach (var t in types)
            {
                try
                {
                    // Open generic Mote types are skipped because only closed methods are
                    // collected.
                    if (t == null || t.ContainsGenericParameters || !typeof(Mote).IsAssignableFrom(t)) continue;
                    foreach (var m in AccessTools.GetDeclaredMethods(t))
                        if (names.Contains(m.Name) && !m.IsAbstract && !m.IsGenericMethodDefinition && m.GetMethodBody() != null)
                            found.Add(m);
                }
                catch { /* a type whose Mote base cannot resolve in this load order */ }
            }
        }
        return found;
    }

    /// <summary>How many filth spawns were refused inside isolated cosmetic calls.</summary>
    public static int BlockedFilth { get; private set; }

    /// <summary>Refuses FilthMaker.TryMakeFilth while an isolated cosmetic call is running under
    /// deterministic lockstep, and records the refusal.</summary>
    private static bool Prefix_Filth(IntVec3 c, ThingDef filthDef, ref bool __result)
    {
        // Outside isolated calls, or outside deterministic lockstep, filth is made as usual.
        if (depth == 0 || !Lockstep.Active || !Lockstep.InDeterministic) return true;
        // Returning false skips TryMakeFilth, and the caller sees false as if no filth was made.
        __result = false;
        BlockedFilth++;
        SimWatch.RecordCosmetic("filth refused", $"{filthDef?.defName} @{c}");
        return false;
    }

    /// <summary>
    /// Pushes a stream seeded from the tick seed and a per-tick counter onto Verse.Rand and
    /// SimRandom. A nested call only bumps the depth count.
    /// </summary>
    private static void Prefix(out bool __state)
    {
        __state = false;
        // A nested call must not push again. It still sets __state so that its finalizer undoes
        // exactly this increment.
        if (depth > 0) { depth++; __state = true; return; }
        // Outside deterministic lockstep nothing is pushed, and __state stays false, so the
        // finalizer leaves depth and both stacks alone.
        if (!Lockstep.Active || !Lockstep.InDeterministic) return;

        var ticks = Find.TickManager.TicksGame;
        // The counter restarts at zero on each new game tick, so seeds depend only on the tick and
        // the call's position within it.
        if (ticks != counterTick) { counterTick = ticks; counter = 0; }

        // Seed example: the third isolated call in a tick gets HashCombineInt(TickSeed(ticks) ^
        // 0x3C05_E71C, 3), so machines that make the same isolated calls in the same order draw
        // the same numbers.
        var seed = Gen.HashCombineInt(Lockstep.TickSeed(ticks) ^ 0x3C05_E71C, ++counter);
        Rand.PushState(seed);
        SimRandom.PushUnity(seed);
        depth = 1;
        __state = true;
    }

    private static Exception Finalizer(Exception __exception, bool __state)
    {
        // The finalizer runs even when the method throws, so the pushes are always undone. The
        // pops run in reverse order of the pushes.
        if (__state && --depth == 0)
        {
            SimRandom.PopUnity();
            Rand.PopState();
        }
        // Returning the exception rethrows it unchanged.
        return __exception;   // never swallow
    }

    /// <summary>Outside isolated calls and under deterministic lockstep, GenView.ShouldSpawnMotesAt
    /// answers true exactly when the cell is inside the map.</summary>
    private static bool Prefix_ShouldSpawnMotesAt(object[] __args, ref bool __result)
    {
        // Inside an isolated call, and outside deterministic lockstep, the original method
        // answers.
        if (depth > 0 || !Lockstep.Active || !Lockstep.InDeterministic) return true;
        // Only overloads whose first two parameters are IntVec3 and Map were patched, so this cast
        // matches them.
        var cell = (IntVec3)__args[0];
        var map = __args[1] as Map;
        // A null map gives false. Otherwise the answer depends only on the cell and the map size,
        // so it is the same on every machine.
        __result = map != null && GenGrid.InBounds(cell, map);
        return false;
    }
}
