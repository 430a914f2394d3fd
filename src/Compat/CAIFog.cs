/*
 * Keeps Combat AI's fog of war out of the game's own fog grid during a session and makes its fog
 * checks report "not fogged" inside deterministic lockstep code, so fog that differs between
 * clients cannot change pathing or simulation results. Init patches the fog component's native fog
 * write and every bool IsFogged overload, then tries the optional per-player display. The static
 * flags follow the session's save and load calls to decide whether an unfog write may still reach
 * the native grid.
 */
using System;
using System.Linq;
using HarmonyLib;
using ProgressionMP;
using ProgressionMP.Sync;

namespace ProgressionMP.Compat
{
    /// <summary>
    /// Combat AI's fog of war is made client-safe and, behind its own per-player option, switched
    /// to per-player display.
    /// </summary>
    public static class CAIFog
    {
        /// <summary>
        /// True only between BeforeSessionSave and the next load, and only if no world was loaded
        /// in this session; while true, writes that clear fog are let through.
        /// </summary>
        private static bool allowClearForSave;
        /// <summary>
        /// Set once a world has loaded in the session and reset when the session ends.
        /// </summary>
        private static bool sessionWorldLoaded;
        /// <summary>
        /// Counts blocked writes, so the notice below is logged only for the first one.
        /// </summary>
        private static int blockedWrites;

        public static void Init(Harmony h)
        {
            Type compType = AccessTools.TypeByName("CombatAI.MapComponent_FogGrid");
            if (compType == null)
            {
                PMPLog.Warning("CAI: MapComponent_FogGrid not found; fog of war is not made multiplayer-safe.");
                return;
            }

            var writes = AccessTools.Method(compType, "WriteNativeFogBit");
            if (writes != null)
                h.Patch(writes, prefix: new HarmonyMethod(typeof(CAIFog), nameof(Prefix_WriteNativeFogBit)) { priority = Priority.First });
            else
                PMPLog.Warning("CAI: WriteNativeFogBit not found. CAI fog may still write the game's fog grid and desync pathing.");

            // Every declared IsFogged overload returning bool gets the same prefix, whatever its
            // parameters.
            int patched = 0;
            foreach (var m in AccessTools.GetDeclaredMethods(compType)
                .Where(m => m.Name == "IsFogged" && m.ReturnType == typeof(bool)))
            {
                h.Patch(m, prefix: new HarmonyMethod(typeof(CAIFog), nameof(Prefix_IsFogged)) { priority = Priority.First });
                patched++;
            }
            if (patched == 0) PMPLog.Warning("CAI: MapComponent_FogGrid.IsFogged not found.");

            // Per-player display is optional, so its failure must not cost the pathing safety above.
            try { PerPlayerFog.Init(h, compType); }
            catch (Exception e)
            {
                PerPlayerFog.Status = "shared (per-player fog unavailable: " + e.Message + ")";
                PMPLog.Warning("CAI: per-player fog of war unavailable: " + e.Message);
            }
        }

        public static void BeforeSessionSave()
        {
            allowClearForSave = !sessionWorldLoaded;
        }

        public static void BeforeLoad()
        {
            allowClearForSave = false;
        }

        public static void AfterWorldLoaded()
        {
            sessionWorldLoaded = true;
            allowClearForSave = false;
        }

        public static void OnSessionEnded()
        {
            sessionWorldLoaded = false;
            allowClearForSave = false;
            PerPlayerFog.Clear();
        }

        private static bool Prefix_WriteNativeFogBit(object[] __args)
        {
            if (!Session.InSession) return true;
            // Passes a write through only when its second argument is the bool false; any other
            // write in a session is skipped.
            if (allowClearForSave && __args.Length > 1 && __args[1] is bool visible && !visible) return true;
            if (blockedWrites++ == 0)
                PMPLog.Message("CAI: fog of war is kept out of the game's fog grid during the session (it is still drawn).");
            return false;
        }

        private static bool Prefix_IsFogged(ref bool __result)
        {
            // Outside deterministic lockstep code the original check runs, so local display still
            // sees fog.
            if (!Lockstep.Active || !Lockstep.InDeterministic) return true;
            __result = false;
            return false;
        }
    }
}
