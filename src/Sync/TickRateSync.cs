using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace ProgressionMP.Sync
{
    /// <summary>
    /// Makes simulation-affecting tick rates independent of what the local camera is doing,
    /// while a multiplayer session runs deterministic code (and only then).
    ///
    /// In a session, things and non-animal pawns are forced to one fixed map rate, and
    /// projectiles and world objects tick at the fast rate. Animals keep the engine's rate.
    /// Types in other loaded assemblies whose rate getter reads the camera are found and
    /// patched the same way. Nothing touches a single-player game.
    /// </summary>
    public static class TickRateSync
    {
        /// <summary>Rate for things and non-animal pawns; same for every client.</summary>
        public const int MapThingRate = 3;

        /// <summary>Per-tick things: projectiles and world objects.</summary>
        public const int FastRate = 1;

        /// <summary>Number of rate getters in other assemblies that were found reading the
        /// camera and patched.</summary>
        public static int PatchedMods { get; private set; }
        /// <summary>
        /// A call into any of these types marks a getter as camera-dependent.
        /// </summary>
        private static readonly HashSet<string> cameraMembers = new HashSet<string>
        {
            "Verse.CameraDriver",
            "RimWorld.Planet.WorldRendererUtility",
            "RimWorld.Planet.WorldCameraDriver",
        };

        public static void Init()
        {
            var h = PMPMod.Harmony;

            h.Patch(AccessTools.Method(typeof(GenTicks), nameof(GenTicks.GetCameraUpdateRate)),
                prefix: new HarmonyMethod(typeof(TickRateSync), nameof(Prefix_MapRate)) { priority = Priority.First });

            h.Patch(AccessTools.DeclaredPropertyGetter(typeof(Thing), nameof(Thing.UpdateRateTicks)),
                prefix: new HarmonyMethod(typeof(TickRateSync), nameof(Prefix_MapRate)) { priority = Priority.First });
            h.Patch(AccessTools.DeclaredPropertyGetter(typeof(Pawn), nameof(Pawn.UpdateRateTicks)),
                prefix: new HarmonyMethod(typeof(TickRateSync), nameof(Prefix_PawnRate)) { priority = Priority.First });

            var fast = new HarmonyMethod(typeof(TickRateSync), nameof(Prefix_FastRate)) { priority = Priority.First };
            // The getter is null when the type declares none of its own; that type is then left as
            // it is.
            foreach (var t in new[] { typeof(Projectile), typeof(WorldObject) })
            {
                var g = AccessTools.DeclaredPropertyGetter(t, nameof(Thing.UpdateRateTicks));
                if (g != null) h.Patch(g, prefix: fast);
            }

            // Sweep every other loaded assembly for rate getter overrides that read the
            // camera themselves, and pin them the same way.
            var coreAssembly = typeof(Thing).Assembly;
            var byCamera = new HarmonyMethod(typeof(TickRateSync), nameof(Prefix_MapRate)) { priority = Priority.First };
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The core assembly's types were patched explicitly above. Dynamic assemblies are
                // skipped.
                if (asm == coreAssembly || asm.IsDynamic) continue;
                foreach (var t in AccessTools.GetTypesFromAssembly(asm))
                {
                    bool thing = typeof(Thing).IsAssignableFrom(t), world = typeof(WorldObject).IsAssignableFrom(t);
                    if (!thing && !world) continue;
                    MethodInfo p;
                    // A type whose members cannot be reflected is skipped so the sweep can go on.
                    try { p = AccessTools.DeclaredPropertyGetter(t, nameof(Thing.UpdateRateTicks)); }
                    catch { continue; }
                    // An abstract getter has no body to read or patch.
                    if (p == null || p.IsAbstract) continue;
                    if (!ReadsCamera(p)) continue;
                    try
                    {
                        // World objects and projectiles get the fast rate and every other thing
                        // gets the fixed map rate, the same as the core types.
                        h.Patch(p, prefix: world || typeof(Projectile).IsAssignableFrom(t) ? fast : byCamera);
                        PatchedMods++;
                        PMPLog.Message($"Interval tick rate of {t.FullName} ({asm.GetName().Name}) made camera-independent in sessions.");
                    }
                    catch (Exception e) { PMPLog.Warning($"Could not fix the tick rate of {t.FullName}: {e.Message}"); }
                }
            }
        }

        /// <summary>Whether a getter reads anything that depends on the camera.</summary>
        private static bool ReadsCamera(MethodInfo m)
        {
            try
            {
                // Only calls made directly in the getter's own instructions are seen. A camera
                // read behind a helper method is not detected.
                foreach (var inst in PatchProcessor.GetOriginalInstructions(m))
                {
                    if (!(inst.operand is MethodBase b)) continue;
                    var type = b.DeclaringType?.FullName;
                    if (type != null && cameraMembers.Contains(type)) return true;
                    // Find.CurrentMap is the map being viewed, so it varies per client just like
                    // the camera.
                    if (type == "Verse.Find" && (b.Name == "get_CameraDriver" || b.Name == "get_CurrentMap" || b.Name == "get_WorldCameraDriver")) return true;
                }
            }
            catch { /* unreadable method, leave it alone */ }
            return false;
        }

        /// <summary>
        /// Both conditions are needed, so that UI and rendering outside deterministic code keep the
        /// engine's camera-based rates.
        /// </summary>
        private static bool InSim => Lockstep.Active && Lockstep.InDeterministic;

        private static bool Prefix_MapRate(ref int __result)
        {
            // Returning true runs the original getter. Returning false skips it and hands back
            // __result.
            if (!InSim) return true;
            __result = MapThingRate;
            return false;
        }

        private static bool Prefix_PawnRate(Pawn __instance, ref int __result)
        {
            if (!InSim) return true;
            // A pawn with null RaceProps counts as non-animal and is pinned.
            if (__instance.RaceProps?.Animal == true) return true;
            __result = MapThingRate;
            return false;
        }

        private static bool Prefix_FastRate(ref int __result)
        {
            if (!InSim) return true;
            __result = FastRate;
            return false;
        }
    }
}
