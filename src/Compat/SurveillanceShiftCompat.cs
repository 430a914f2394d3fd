using System;
using System.Reflection;
using HarmonyLib;
using ProgressionMP.Sync;
using RimWorld;
using Verse;

namespace ProgressionMP.Compat
{
    /// <summary>Surveillance Shift's "Limited Awareness" mode makes fog reveal
    /// only what the local player's colonists can see. In a session the
    /// simulation must not depend on that per-player setting, so while a tick
    /// or a command is simulated the awareness mode reads as "off" and is
    /// restored afterwards.
    ///
    /// <para>Fog on the current map is then recalculated outside the
    /// simulation, and the mod's cached awareness answer is completed to the
    /// LOCAL player's pawn.</para></summary>
    public sealed class SurveillanceShiftCompat : CompatModule
    {
        /// <summary>
        /// Fog is recalculated at most once per this many game ticks per map, unless the local pawn
        /// has moved since the last recalculation.
        /// </summary>
        private const int RecalcIntervalTicks = 12;
        private static int lastRecalcTick = int.MinValue;
        private static IntVec3 lastPos = IntVec3.Invalid;
        private static int lastMapId = -1;
        private static string status = "not running";

        public override string Name { get { return "Surveillance Shift"; } }
        public override string PackageId { get { return "mitalix.SurveillanceShift"; } }

        public override void Init()
        {
            // The members the simulation override needs are required, so Init throws without them.
            // The cache and fog members below are optional and only log a warning.
            Type state = AccessTools.TypeByName("SurveillanceShift.State")
                ?? throw new Exception("SurveillanceShift.State not found");
            f_awareness = AccessTools.Field(state, "AwarenessMode")
                ?? throw new Exception("State.AwarenessMode not found");
            // EnterSim writes 0 through Enum.ToObject, which needs an enum field type.
            if (!f_awareness.FieldType.IsEnum)
            {
                throw new Exception("State.AwarenessMode is not an enum");
            }
            // May be null. Prefix_FogUpdate then skips the "limited" check and recalculates
            // anyway.
            m_isLimited = AccessTools.PropertyGetter(state, "IsLimitedAwareness");

            Harmony harmony = PMPMod.Harmony;

            Type mc = AccessTools.TypeByName("SurveillanceShift.ModCompatibility");
            f_lastCacheFrame = mc == null ? null : AccessTools.Field(mc, "lastCacheFrame");
            f_cachedAwarenessPawn = mc == null ? null : AccessTools.Field(mc, "cachedAwarenessPawn");
            f_cachedAwarenessAuthentic = mc == null ? null : AccessTools.Field(mc, "cachedAwarenessAuthentic");
            MethodInfo ensure = mc == null ? null
                : AccessTools.Method(mc, "EnsureFrameCache");
            // The mod caches its awareness answer once per frame. During the
            // simulation that cache is discarded so it is recomputed from the
            // simulated state; outside it, a fog recalculation completes the
            // answer to the local player's pawn.
            if (ensure != null && f_lastCacheFrame != null)
            {
                // The prefix runs first so no earlier prefix sees the stale cache. The postfix
                // runs last so its local-pawn answer is the one left in the cache.
                harmony.Patch(ensure,
                    prefix: new HarmonyMethod(typeof(SurveillanceShiftCompat),
                        nameof(Prefix_EnsureFrameCache)) { priority = Priority.First },
                    postfix: new HarmonyMethod(typeof(SurveillanceShiftCompat),
                        nameof(Postfix_EnsureFrameCache)) { priority = Priority.Last });
            }
            else
            {
                PMPLog.Warning("Surveillance Shift: avatar cache not found; its fog and colonist "
                    + "bar may flicker in a session.");
            }

            Type fog = AccessTools.TypeByName("SurveillanceShift.MapComponent_FogOfWar");
            m_recalc = fog == null ? null
                : AccessTools.Method(fog, "RecalculateVisibility");
            MethodInfo mcu = fog == null ? null
                : AccessTools.DeclaredMethod(fog, "MapComponentUpdate");
            if (m_recalc != null && mcu != null)
            {
                harmony.Patch(mcu,
                    prefix: new HarmonyMethod(typeof(SurveillanceShiftCompat),
                        nameof(Prefix_FogUpdate)) { priority = Priority.First });
            }
            else
            {
                PMPLog.Warning("Surveillance Shift: fog component not found; its fog will not "
                    + "update in a session.");
            }
        }

        public override void BeginTick()
        {
            EnterSim();
        }

        public override void BeginCommand(SyncCommand cmd)
        {
            EnterSim();
        }

        public override void EndTick()
        {
            ExitSim();
        }

        public override void EndCommand(SyncCommand cmd)
        {
            ExitSim();
        }

        public override void AbortTick()
        {
            // Drops every held level at once, so AwarenessMode is restored even when the matching
            // End calls do not come.
            while (simDepth > 0)
            {
                ExitSim();
            }
        }

        public override void OnSessionEnded()
        {
            // A simulation level still held at teardown would leave
            // AwarenessMode forced off; restore the player's own setting.
            while (simDepth > 0)
            {
                ExitSim();
            }
            // The position and map are kept, so the interval check below still compares against
            // them.
            lastRecalcTick = int.MinValue;
            status = "not running";
        }

        public override void AfterWorldLoaded()
        {
            lastRecalcTick = int.MinValue;
            lastMapId = -1;
        }

        // ---- the simulation override ----

        private static FieldInfo f_awareness;
        private static FieldInfo f_lastCacheFrame;
        private static FieldInfo f_cachedAwarenessPawn;
        private static FieldInfo f_cachedAwarenessAuthentic;
        private static MethodInfo m_isLimited;
        private static MethodInfo m_recalc;
        private static object savedMode;
        private static int simDepth;
        private static bool forceLocal;

        private static void EnterSim()
        {
            if (!Lockstep.Active)
            {
                return;
            }
            // Only the outermost level saves and overrides the mode. A command simulated inside a
            // tick must not save the forced-off value as the player's own.
            if (simDepth++ > 0)
            {
                return;
            }
            savedMode = f_awareness.GetValue(null);
            // 0 is the value treated as "off". A mode that is already 0 is left unwritten.
            if (Convert.ToInt32(savedMode) != 0)
            {
                f_awareness.SetValue(null, Enum.ToObject(f_awareness.FieldType, 0));
            }
            // An answer cached under the player's mode must not be reused inside the simulation.
            InvalidateCache();
        }

        private static void ExitSim()
        {
            // Extra End calls, or calls made while Lockstep was inactive at Enter, leave the depth
            // at zero.
            if (simDepth == 0)
            {
                return;
            }
            if (--simDepth > 0)
            {
                return;
            }
            // The saved mode is written back only if the mode is still 0. A value set to something
            // else during the simulation is kept.
            if (savedMode != null && Convert.ToInt32(f_awareness.GetValue(null)) == 0)
            {
                f_awareness.SetValue(null, savedMode);
            }
            savedMode = null;
            InvalidateCache();
        }

        private static void InvalidateCache()
        {
            if (f_lastCacheFrame != null)
            {
                // -1 is assumed never to equal the frame the cache was filled in, so the next
                // EnsureFrameCache recomputes.
                f_lastCacheFrame.SetValue(null, -1);
            }
        }

        // During deterministic simulation the cached answer is always
        // discarded before the recomputation, whichever caller asks.
        private static void Prefix_EnsureFrameCache()
        {
            if (Lockstep.Active && Lockstep.InDeterministic)
            {
                f_lastCacheFrame.SetValue(null, -1);
            }
        }

        // During simulation the freshly computed answer is discarded again so
        // it never leaks out; outside it, a forced fog recalculation gets the
        // local player's pawn as the awareness answer.
        private static void Postfix_EnsureFrameCache()
        {
            if (!Lockstep.Active)
            {
                return;
            }
            if (Lockstep.InDeterministic)
            {
                f_lastCacheFrame.SetValue(null, -1);
                return;
            }
            // forceLocal is true only inside the recalculation started by Prefix_FogUpdate.
            if (!forceLocal || f_cachedAwarenessPawn == null
                || f_cachedAwarenessAuthentic == null)
            {
                return;
            }
            Pawn pawn = LocalPawn;
            if (pawn == null)
            {
                return;
            }
            f_cachedAwarenessPawn.SetValue(null, pawn);
            f_cachedAwarenessAuthentic.SetValue(null, true);
        }

        private static Pawn LocalPawn
        {
            get { return PerspectiveShiftCompat.Available
                ? PerspectiveShiftCompat.Instance.LocalPawn : null; }
        }

        private static void Prefix_FogUpdate(MapComponent __instance)
        {
            if (!Lockstep.Active || Lockstep.InDeterministic)
            {
                return;
            }
            try
            {
                Map map = __instance.map;
                // Only the map being viewed is recalculated.
                if (map == null || map != Find.CurrentMap)
                {
                    return;
                }
                if (m_isLimited != null)
                {
                    object limited = m_isLimited.Invoke(null, null);
                    if (!(limited is bool b) || !b)
                    {
                        status = "awareness not limited";
                        return;
                    }
                }
                // A spectator keeps the simulation's visibility; fog is only
                // recomputed for the local player's own view.
                Pawn spectated = PerspectiveShiftCompat.Spectated;
                if (spectated != null && spectated != LocalPawn)
                {
                    status = "spectating (host's visibility)";
                    return;
                }
                Pawn local = LocalPawn;
                bool perPlayer = PMPMod.Settings.perPlayerFog
                    && local != null && local.Spawned && local.Map == map;
                int tickNow = Find.TickManager.TicksGame;
                // A recalculation is skipped only when the map is unchanged, the per-player pawn
                // has not moved, and fewer than 12 ticks have passed. A tick count lower than the
                // last one, as after a reload, forces a recalculation.
                if (!(perPlayer && local.Position != lastPos)
                    && map.uniqueID == lastMapId
                    && tickNow >= lastRecalcTick
                    && (long)tickNow - lastRecalcTick < RecalcIntervalTicks)
                {
                    return;
                }
                lastRecalcTick = tickNow;
                lastMapId = map.uniqueID;
                // Invalid never equals a real position, so switching back to per-player counts as
                // a move.
                lastPos = perPlayer ? local.Position : IntVec3.Invalid;
                status = perPlayer ? "fog around " + local.LabelShort
                    : "colony view (no character)";
                // Discard the cached answer so the recalculation recomputes
                // it; the postfix completes it to the local player.
                InvalidateCache();
                // Reset in finally and invalidated again, so the local-pawn answer is not left
                // cached for other callers after the recalculation.
                forceLocal = perPlayer;
                try
                {
                    m_recalc.Invoke(__instance, new object[] { false, null });
                }
                finally
                {
                    forceLocal = false;
                    InvalidateCache();
                }
            }
            catch (Exception e)
            {
                // Invoke wraps the mod's exception, so the inner message is logged. The key limits
                // this to one warning.
                PMPLog.WarningOnce("Surveillance Shift: fog update failed: "
                    + (e.InnerException ?? e).Message, 0x53534647);
            }
        }

        public override string StatusLine
        {
            get { return "Surveillance Shift: awareness off in the simulation; fog " + status; }
        }
    }
}
