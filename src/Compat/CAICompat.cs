/*
 * Takes CAI's frame-driven updates, background actions and speed-measured values out of each PC's
 * timing while lockstep is active. The MapComponentUpdate of the listed components is blocked by a
 * prefix and called instead from EndTick, on every map and in type-name order, every
 * caiUpdateInterval ticks. Queued actions run inline while deterministic code executes, and the
 * finder and performance values are pinned to fixed numbers. Fog suppression is pushed in
 * BeginTick and BeginCommand and popped in EndTick and EndCommand; AbortTick pops whatever is
 * still open. Save, load and session hooks are handed to CAIFog.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ProgressionMP.Sync;
using Verse;

namespace ProgressionMP.Compat
{
    // CAI's sight / avoidance / wall-damage trackers update from frame-rate callbacks, the
    // threat / corpse-sight / reservation asyncs run on whatever thread the host's PC gives
    // them, and the finder's P50 / P75 sample a wall-clock timer. All of that decides how a
    // pawn reacts, so it had to be funnelled through our deterministic tick.
    public sealed class CAICompat : CompatModule
    {
        /// <summary>
        /// Each type found here gets the frame-update prefix and is driven from EndTick; a missing
        /// type is warned about and skipped.
        /// </summary>
        static readonly string[] TickDrivenComponents =
        {
            "CombatAI.SightTracker",
            "CombatAI.AvoidanceTracker",
            "CombatAI.MapComponent_CombatAI",
            "CombatAI.WallGrid",
        };

        /// <summary>
        /// Stay null when the fog API is missing, and PushFog and PopFog then do nothing.
        /// </summary>
        static MethodInfo pushFogSuppress, popFogSuppress;
        /// <summary>
        /// Set only around EndTick's own call, so Prefix_FrameUpdate lets that call through and
        /// blocks the frame-rate ones.
        /// </summary>
        static bool inDrivenUpdate;

        public override string Name => "CAI 5000 (Advanced AI + Fog of War)";
        public override string PackageId => "Krkr.rule56";

        public override void Init()
        {
            var h = PMPMod.Harmony;

            foreach (var name in TickDrivenComponents)
            {
                var type = AccessTools.TypeByName(name);
                // DeclaredMethod only finds a MapComponentUpdate declared on the type itself, not
                // an inherited one.
                var m = type == null ? null : AccessTools.DeclaredMethod(type, "MapComponentUpdate");
                if (m == null)
                {
                    PMPLog.Warning($"CAI: {name}.MapComponentUpdate not found.");
                    continue;
                }
                componentTypes.Add(type);
                // VeryHigh priority lets the gate run ahead of other prefixes on the same method.
                h.Patch(m, prefix: new HarmonyMethod(typeof(CAICompat), nameof(Prefix_FrameUpdate)) { priority = Priority.VeryHigh });
            }
            // the same components are ticked in a fixed order on every PC
            componentTypes = componentTypes.OrderBy(t => t.FullName, StringComparer.Ordinal).ToList();

            var AsyncActions = AccessTools.TypeByName("CombatAI.AsyncActions");
            foreach (var name in new[] { "EnqueueOffThreadAction", "EnqueueMainThreadAction" })
            {
                var m = AsyncActions == null ? null : AccessTools.Method(AsyncActions, name);
                // Both the off-thread and the main-thread queue use the same prefix.
                if (m != null) h.Patch(m, prefix: new HarmonyMethod(typeof(CAICompat), nameof(Prefix_Enqueue)) { priority = Priority.VeryHigh });
                else PMPLog.Warning($"CAI: AsyncActions.{name} not found. AI may desync.");
            }

            var Finder = AccessTools.TypeByName("CombatAI.Finder");
            foreach (var prop in new[] { "P50", "P75" })
            {
                var getter = Finder == null ? null : AccessTools.PropertyGetter(Finder, prop);
                if (getter == null) continue;
                // The prefix must match the getter's return type for __result to bind; a getter of
                // any other type is left unpatched.
                var name =
                    getter.ReturnType == typeof(float) ? nameof(Prefix_PerfFloat) :
                    getter.ReturnType == typeof(int) ? nameof(Prefix_PerfInt) : null;
                if (name != null) h.Patch(getter, prefix: new HarmonyMethod(typeof(CAICompat), name));
            }

            var FogHook = AccessTools.TypeByName("CombatAI.Patches.FogGrid_IsFogged_Patch");
            pushFogSuppress = FogHook == null ? null : AccessTools.Method(FogHook, "PushSuppressCAIFogOnly");
            popFogSuppress = FogHook == null ? null : AccessTools.Method(FogHook, "PopSuppressCAIFogOnly");
            // Only the push method is checked here; PopFog tests its own handle.
            if (pushFogSuppress == null)
            {
                PMPLog.Warning("CAI: fog suppression API not found. Fog of war may leak into the simulation.");
            }

            // PerformanceTracker measures the TPS by timing its own ticks, so it slows down on a
            // slow PC. CAI's AI reacts to that number, which made guard / panic / raid behaviour
            // differ between PCs. Freeze it at "good" for every pawn.
            var Perf = AccessTools.TypeByName("CombatAI.PerformanceTracker");
            perfValueField = Perf == null ? null : AccessTools.Field(Perf, "performance");
            perfCriticalField = Perf == null ? null : AccessTools.Field(Perf, "tpsCriticallyLow");
            var perfTick = Perf == null ? null : AccessTools.DeclaredMethod(Perf, "GameComponentTick");
            if (perfTick != null)
            {
                h.Patch(perfTick, prefix: new HarmonyMethod(typeof(CAICompat), nameof(Prefix_PerfTick)) { priority = Priority.VeryHigh });
            }
            else
            {
                PMPLog.Warning("CAI: PerformanceTracker.GameComponentTick not found. AI reactions may depend on each PC's speed.");
            }
            foreach (var kv in new[] { ("TpsCriticallyLow", nameof(Prefix_False)), ("Performance", nameof(Prefix_PerfFloat)) })
            {
                var getter = Perf == null ? null : AccessTools.PropertyGetter(Perf, kv.Item1);
                if (getter == null) continue;
                // The prefix is picked from the getter's return type, so a bool getter always
                // returns false and a float getter always returns 1.
                if (getter.ReturnType == typeof(bool) || getter.ReturnType == typeof(float))
                {
                    h.Patch(getter, prefix: new HarmonyMethod(
                        typeof(CAICompat),
                        getter.ReturnType == typeof(bool) ? nameof(Prefix_False) : nameof(Prefix_PerfFloat)));
                }
            }

            CAIFog.Init(h);
        }

        static FieldInfo perfValueField, perfCriticalField;
        /// <summary>
        /// Skips the measuring tick and writes performance 1 and tpsCriticallyLow false into the
        /// instance, each only when the field has the expected type.
        /// </summary>
        static bool Prefix_PerfTick(object __instance)
        {
            if (!Lockstep.Active) return true;
            if (perfValueField != null && perfValueField.FieldType == typeof(float)) perfValueField.SetValue(__instance, 1f);
            if (perfCriticalField != null && perfCriticalField.FieldType == typeof(bool)) perfCriticalField.SetValue(__instance, false);
            return false;
        }

        static bool Prefix_False(ref bool __result)
        {
            if (!Lockstep.Active) return true;
            __result = false;
            return false;
        }

        public override void BeforeSessionSave() => CAIFog.BeforeSessionSave();
        public override void BeforeLoad() => CAIFog.BeforeLoad();
        public override void AfterWorldLoaded() => CAIFog.AfterWorldLoaded();
        public override void OnSessionEnded() => CAIFog.OnSessionEnded();

        // Frame updates of the tick-driven components only run when called from EndTick

        static bool Prefix_FrameUpdate() => !Lockstep.Active || inDrivenUpdate;

        static System.Collections.Generic.List<Type> componentTypes = new System.Collections.Generic.List<Type>();

        /// <summary>
        /// While deterministic code runs, an Action passed as the first argument is run at once on
        /// the current thread and the queueing is skipped; any other argument, or lockstep off,
        /// lets the original method queue it.
        /// </summary>
        static bool Prefix_Enqueue(object[] __args)
        {
            if (Lockstep.Active && Lockstep.InDeterministic && __args[0] is Action action)
            {
                action();
                return false;
            }
            return true;
        }

        static bool Prefix_PerfFloat(ref float __result)
        {
            if (!Lockstep.Active) return true;
            __result = 1f;
            return false;
        }

        /// <summary>
        /// Used for a finder getter that returns int instead of float.
        /// </summary>
        static bool Prefix_PerfInt(ref int __result)
        {
            if (!Lockstep.Active) return true;
            __result = 1;
            return false;
        }

        // Push/Pop are depth-counted; only what this module pushed is popped again.
        int suppressDepth;
        void PushFog() { if (pushFogSuppress != null) { pushFogSuppress.Invoke(null, null); suppressDepth++; } }
        /// <summary>
        /// The depth check keeps a pop from undoing a push this module never made, such as an
        /// EndCommand whose BeginCommand ran with lockstep off.
        /// </summary>
        void PopFog() { if (popFogSuppress != null && suppressDepth > 0) { popFogSuppress.Invoke(null, null); suppressDepth--; } }

        public override void BeginTick()
        {
            if (Lockstep.Active) PushFog();
        }

        public override void BeginCommand(SyncCommand cmd)
        {
            // A fog lookup while a command executes must see the same answer on every PC.
            if (Lockstep.Active) PushFog();
        }
        public override void EndCommand(SyncCommand cmd) => PopFog();
        /// <summary>
        /// Drains all open pushes and closes the update gate, so an interrupted tick or command
        /// leaves no suppression or open gate behind.
        /// </summary>
        public override void AbortTick()
        {
            while (suppressDepth > 0) PopFog();
            inDrivenUpdate = false;
        }

        public override void EndTick()
        {
            try
            {
                if (!Lockstep.Active) return;

                // Math.Max turns an interval of zero or less into 1, so the components update
                // every tick. Example: with 5, tick 100 updates and tick 101 returns.
                int interval = Math.Max(1, Session.Config.caiUpdateInterval);
                // These early returns still reach the finally below, so the BeginTick push is
                // always popped.
                if (Find.TickManager.TicksGame % interval != 0) return;

                foreach (var map in Find.Maps)
                    foreach (var type in componentTypes)
                    {
                        // Matches the exact type only, so a subclass component is not driven.
                        var comp = map.components.FirstOrDefault(c => c.GetType() == type);
                        if (comp == null) continue;
                        inDrivenUpdate = true;
                        // A throwing component is logged once per type and the rest still update.
                        try { comp.MapComponentUpdate(); }
                        catch (Exception ex) { PMPLog.ErrorOnce($"CAI {type.Name} tick update: {ex}", type.GetHashCode()); }
                        finally { inDrivenUpdate = false; }
                    }
            }
            finally
            {
                // Pops the suppression pushed in BeginTick, also when the drive above throws.
                PopFog();
            }
        }

        /// <summary>
        /// Reports the configured interval and the fog state from PerPlayerFog.
        /// </summary>
        public override string StatusLine =>
            $"CAI 5000: tick-driven sight every {Session.Config.caiUpdateInterval} tick(s), fog kept out of the simulation" +
            $", AI speed-independent, fog {PerPlayerFog.Status}";
    }
}
