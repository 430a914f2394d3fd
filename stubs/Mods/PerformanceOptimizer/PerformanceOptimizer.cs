// Stand-in of the Performance Optimizer mod for this mod: the mod applies its optimizations under its Harmony id, each a
// class whose patch keeps a game method's answers in a cache.
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace PerformanceOptimizer
{
    public class PerformanceOptimizerMod : Mod
    {
        public PerformanceOptimizerMod(ModContentPack content) : base(content)
        {
            new Harmony("Taranchuk.PerformanceOptimizer").PatchAll(typeof(PerformanceOptimizerMod).Assembly);
        }
    }

    // Whether a thing is forbidden, answered from the cache for RefreshRate ticks.
    [HarmonyPatch(typeof(ForbidUtility), nameof(ForbidUtility.IsForbidden))]
    public static class Optimization_ForbidUtility_IsForbidden
    {
        public const int RefreshRate = 30;
        public static Dictionary<Thing, (bool forbidden, int tick)> cache = new Dictionary<Thing, (bool, int)>();

        public static void Postfix(Thing t, ref bool __result)
        {
            int now = GenTicks.TicksGame;
            if (cache.TryGetValue(t, out var hit) && now - hit.tick < RefreshRate) __result = hit.forbidden;
            else cache[t] = (__result, now);
        }
    }

    // The size of a text in a font, kept once measured: a layout path.
    [HarmonyPatch(typeof(Text), nameof(Text.CalcSize))]
    public static class Optimization_Text_CalcSize
    {
        public static Dictionary<(GameFont, string), Vector2> cache = new Dictionary<(GameFont, string), Vector2>();

        public static bool Prefix(string text, ref Vector2 __result) => text == null || !cache.TryGetValue((Text.Font, text), out __result);

        public static void Postfix(string text, Vector2 __result)
        {
            if (text != null) cache[(Text.Font, text)] = __result;
        }
    }
}
