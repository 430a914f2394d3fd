/*
 * Controls which map code sees as current. Scope temporarily points Game.currentMapIndex at a
 * given map and restores the saved index on Dispose. The transpilers rewrite calls to
 * Find.CurrentMap and Game.CurrentMap inside target methods into static replacements. While
 * simulating, those replacements return null or the first home map some player views, instead of
 * this peer's own view. Patch applies a named transpiler to one method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Map = Verse.Map;

namespace ProgressionMP.Sync
{
    public static class MapContext
    {
        public readonly struct Scope : IDisposable
        {
            private readonly sbyte saved;
            private readonly bool active;

            public Scope(Map map)
            {
                var g = Current.Game;
                // A null map, no game, or a map not in the list leaves the scope inactive, and the
                // index is not touched.
                int i = map == null || g == null ? -1 : g.Maps.IndexOf(map);
                active = i >= 0;
                saved = active ? g.currentMapIndex : (sbyte)-1;
                if (active)
                {
                    g.currentMapIndex = (sbyte)i;
                }
            }

            public void Dispose()
            {
                if (!active)
                {
                    return;
                }

                var g = Current.Game;
                // Restored only while the saved index is still within the map list, since the list
                // may have shrunk during the scope.
                if (g != null && saved < g.Maps.Count)
                {
                    g.currentMapIndex = saved;
                }
            }
        }

        public static Scope Force(Map map) => new(map);

        private static readonly MethodInfo findCurrentMap = AccessTools.PropertyGetter(typeof(Find), nameof(Find.CurrentMap));
        private static readonly MethodInfo gameCurrentMap = AccessTools.PropertyGetter(typeof(Game), nameof(Game.CurrentMap));

        /// <summary>
        /// Simulated code under RandIsolation is treated as not simulating.
        /// </summary>
        private static bool InSim => Lockstep.Active && Lockstep.InDeterministic && !RandIsolation.Isolating;

        public static Map NullInSim() => InSim ? null : Find.CurrentMap;
        /// <summary>
        /// The Game variants take the instance as a parameter because a rewritten instance call
        /// leaves the Game receiver on the stack.
        /// </summary>
        public static Map NullInSimG(Game g) => InSim ? null : g.CurrentMap;

        public static Map NullWhenActive() => Lockstep.Active ? null : Find.CurrentMap;
        public static Map NullWhenActiveG(Game g) => Lockstep.Active ? null : g.CurrentMap;

        public static Map ViewedHomeInSim() => InSim ? MapViews.FirstViewedHomeMap() : Find.CurrentMap;

        public static Map ViewedHomeInSimG(Game g) => InSim ? MapViews.FirstViewedHomeMap() : g.CurrentMap;

        /// <summary>
        /// Swaps call or callvirt of either getter for a call to the named static replacement.
        /// callvirt becomes call because the target is static, and any Game receiver already on the
        /// stack becomes its argument. All other instructions pass through unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> Replace(IEnumerable<CodeInstruction> instructions,
            string stat, string inst)
        {
            var sh = AccessTools.Method(typeof(MapContext), stat);
            var sg = AccessTools.Method(typeof(MapContext), inst);
            foreach (var ins in instructions)
            {
                if (ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
                {
                    var m = ins.operand as MethodInfo;
                    if (m != null)
                    {
                        if (m == findCurrentMap)
                        {
                            ins.opcode = OpCodes.Call;
                            ins.operand = sh;
                        }
                        else if (m == gameCurrentMap)
                        {
                            ins.opcode = OpCodes.Call;
                            ins.operand = sg;
                        }
                    }
                }

                yield return ins;
            }
        }

        public static IEnumerable<CodeInstruction> NullInSimTranspiler(IEnumerable<CodeInstruction> i) =>
            Replace(i, nameof(NullInSim), nameof(NullInSimG));

        public static IEnumerable<CodeInstruction> NullWhenActiveTranspiler(IEnumerable<CodeInstruction> i) =>
            Replace(i, nameof(NullWhenActive), nameof(NullWhenActiveG));

        public static IEnumerable<CodeInstruction> ViewedHomeTranspiler(IEnumerable<CodeInstruction> i) =>
            Replace(i, nameof(ViewedHomeInSim), nameof(ViewedHomeInSimG));

        /// <summary>
        /// Returns false for null, abstract or bodyless methods. A failed patch is logged as a
        /// warning and returns false instead of throwing.
        /// </summary>
        public static bool Patch(MethodBase m, string transpiler, string what)
        {
            if (m == null || m.IsAbstract || m.GetMethodBody() == null)
            {
                return false;
            }

            try
            {
                PMPMod.Harmony.Patch(m, transpiler: new HarmonyMethod(typeof(MapContext), transpiler));
                return true;
            }
            catch (Exception e)
            {
                PMPLog.Warning($"Could not patch the current-map read in {m.DeclaringType?.Name}.{m.Name} ({what}): {e.Message}");
                return false;
            }
        }
    }
}
