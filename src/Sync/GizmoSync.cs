/*
 * Turns gizmo clicks and right-click menu picks into commands so that every peer replays them.
 * Init patches each Command's ProcessInput and each gizmo's right-click option getter. A
 * transpiler swaps GetGizmos in the gizmo grid drawer for TrackedGizmos, which records each
 * gizmo's owner and its ordinal among gizmos of the same type. A click or menu pick writes the
 * owner, gizmo type, ordinal, selection, input snapshot and map id; Execute and ExecuteMenu read
 * these back in the same order, find the gizmo again by type and ordinal, and run it inside the
 * forced map, selection and input scopes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Verse;
using RimWorld.Planet;
using ProgressionMP.Net;
using ProgressionMP.Compat;

namespace ProgressionMP.Sync;

/// Gizmos bypass the normal input pipeline, so mouse capture would not fire.
public static class GizmoSync
{
    /// <summary>
    /// Command ids registered in Init; the senders and the handlers Execute and ExecuteMenu must
    /// agree on each string.
    /// </summary>
    const string Handler = "g";
    const string MenuHandler = "gr";

    public static void Init()
    {
        CommandHandlers.Register(Handler, Execute);

        // The prefix is first so it can skip the click before other prefixes act; the finalizer is
        // last so the guard is closed even when an exception escapes.
        var prefix = new HarmonyMethod(typeof(GizmoSync), nameof(PrefixProcessInput)) { priority = Priority.First };
        var guard  = new HarmonyMethod(typeof(GizmoSync), nameof(GuardFinalizer)) { priority = Priority.Last };
        int patched = 0;
        // Command itself plus all its subclasses, but only a type that declares its own
        // ProcessInput is patched, so an inherited body is patched once, at the type that declares
        // it.
        foreach (var type in GenTypes.AllSubclasses(typeof(Command)).Concat(new[] { typeof(Command) }))
        {
            // Designator subclasses are left unpatched by this loop.
            if (typeof(Designator).IsAssignableFrom(type)) continue;
            var m = AccessTools.DeclaredMethod(type, "ProcessInput", new[] { typeof(UnityEngine.Event) });
            // Abstract or bodiless methods have nothing to patch.
            if (m == null || m.IsAbstract || m.GetMethodBody() == null) continue;
            // A failed patch logs a warning and is left out of the count; the loop goes on with
            // the next type.
            try { PMPMod.Harmony.Patch(m, prefix: prefix, finalizer: guard); patched++; }
            catch (System.Exception e) { PMPLog.Warning($"Gizmo patch failed for {type.Name}: {e.Message}"); }
        }
        PMPLog.Message($"Gizmo sync: {patched} command types patched.");

        CommandHandlers.Register(MenuHandler, ExecuteMenu);

        // Right-click options come from Gizmo.RightClickFloatMenuOptions, not ProcessInput,
        // so options that act directly bypass the pipeline above.
        // Menu chosen on one client only, options wrapped on whichever client shows it.
        var wrap = new HarmonyMethod(typeof(GizmoSync), nameof(PostfixRightClickOptions)) { priority = Priority.Last };
        int menus = 0;
        foreach (var type in GenTypes.AllSubclasses(typeof(Gizmo)).Concat(new[] { typeof(Gizmo) }))
        {
            var getter = AccessTools.DeclaredPropertyGetter(type, nameof(Gizmo.RightClickFloatMenuOptions));
            if (getter == null || getter.IsAbstract || getter.GetMethodBody() == null) continue;
            try { PMPMod.Harmony.Patch(getter, postfix: wrap); menus++; }
            catch (System.Exception e) { PMPLog.Warning($"Gizmo menu patch failed for {type.Name}: {e.Message}"); }
        }
        PMPLog.Message($"Gizmo sync: right-click menus of {menus} gizmo types patched.");
    }

    /// Remembered so ProcessInput / menu replay finds the gizmo by index even when
    /// GetGizmos returns a fresh instance; weak so processed-away gizmos release.
    static readonly ConditionalWeakTable<Gizmo, OwnerInfo> owners
        = new ConditionalWeakTable<Gizmo, OwnerInfo>();

    /// <summary>
    /// ordinal is the gizmo's position among the owner's non-dev gizmos of exactly the same runtime
    /// type.
    /// </summary>
    sealed class OwnerInfo { public ISelectable owner; public int ordinal; }

    /// GetGizmos with each non-dev gizmo's owner and per-type ordinal remembered.
    public static IEnumerable<Gizmo> TrackedGizmos(ISelectable owner)
    {
        // Counts start fresh on every call, so ordinals restart at 0 each time the grid is built:
        // gizmos A (Command_Action), B (Command_Toggle), C (Command_Action) get ordinals 0, 0 and
        // 1.
        var counts = new Dictionary<System.Type, int>();
        foreach (var g in owner.GetGizmos())
        {
            if (g == null) continue;
            if (!IsDevGizmo(g))
            {
                var t = g.GetType();
                counts.TryGetValue(t, out int n);
                counts[t] = n + 1;
                // ConditionalWeakTable.Add throws on an existing key, so a gizmo instance seen
                // again has its entry removed first and then replaced.
                owners.Remove(g);
                owners.Add(g, new OwnerInfo { owner = owner, ordinal = n });
            }
            // Dev gizmos are still yielded, only not tracked; because this is a lazy iterator,
            // tracking happens as the drawer enumerates.
            yield return g;
        }
    }

    /// Dev-mode debug gizmos, recognised by a "DEV" label prefix, stay local.
    static bool IsDevGizmo(Gizmo g) =>
        (g is Command c ? c.defaultLabel : null) is string label
        && label.StartsWith("DEV", System.StringComparison.Ordinal);

    /// <summary>
    /// Returns true, letting the click run locally, when nothing is intercepted or the send fails.
    /// A non-null __state means the click was sent and the local ProcessInput was skipped.
    /// </summary>
    static bool PrefixProcessInput(Gizmo __instance, out InterceptGuard __state)
    {
        __state = null;
        if (!Lockstep.ShouldIntercept || IsDevGizmo(__instance)) return true;
        if (!SendClick(__instance)) return true;
        __state = InterceptGuard.Begin(__instance);
        return false;
    }

    /// <summary>
    /// Returns the incoming exception unchanged, so errors still propagate after the guard ends.
    /// </summary>
    static System.Exception GuardFinalizer(System.Exception __exception, InterceptGuard __state)
    {
        __state?.End();
        return __exception;
    }

    /// Sends the click as a command; false if the owner can't be resolved or serialized.
    static bool SendClick(Gizmo gizmo)
    {
        if (!TryResolveOwner(gizmo, out var owner, out int ordinal)) return false;
        try
        {
            // The write order here must match the read order in Execute.
            var w = new ByteWriter();
            SyncSerializer.Write(w, owner);
            w.WriteString(gizmo.GetType().FullName);
            w.WriteInt(ordinal);
            SelectionContext.Write(w);
            InputSnapshot.Capture().Write(w);
            // -1 when there is no current map.
            w.WriteInt(Find.CurrentMap?.uniqueID ?? -1);
            Session.SendCommand(Handler, w.ToArray());
            return true;
        }
        catch (SyncSerializerException e)
        {
            // Keyed by the gizmo type's hash, so repeated failures for one type warn once.
            PMPLog.WarningOnce($"Gizmo {gizmo.GetType().Name} could not be synced: {e.Message}", gizmo.GetType().GetHashCode());
            return false;
        }
    }

    [HarmonyPatch(typeof(GizmoGridDrawer), nameof(GizmoGridDrawer.DrawGizmoGridFor))]
    static class Patch_DrawGizmoGridFor
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var getGizmos = AccessTools.Method(typeof(ISelectable), nameof(ISelectable.GetGizmos));
            var tracked = AccessTools.Method(typeof(GizmoSync), nameof(TrackedGizmos));
            int replaced = 0;
            foreach (var ins in instructions)
            {
                // Both call and callvirt are matched. A static call to TrackedGizmos works because
                // the ISelectable already on the stack becomes its only argument.
                if ((ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call)
                    && ins.operand is MethodInfo mi && mi == getGizmos)
                {
                    ins.opcode = OpCodes.Call;
                    ins.operand = tracked;
                    replaced++;
                }
                yield return ins;
            }
            // Runs after every instruction has been yielded; if no call was found, the drawer is
            // left unchanged and clicks go unsynced.
            if (replaced == 0) PMPLog.Error("Gizmo sync: GetGizmos call not found in DrawGizmoGridFor. Gizmo clicks will not sync.");
        }
    }

    static bool TryResolveOwner(Gizmo g, out ISelectable owner, out int ordinal)
    {
        // Entries whose owner is null fall through to the label search.
        if (owners.TryGetValue(g, out var info) && info.owner != null)
        {
            owner = info.owner;
            ordinal = info.ordinal;
            return true;
        }
        // Not remembered: match by type and label among the selected objects and
        // the extra gizmo owners.
        string label = (g as Command)?.Label;
        // Fallback pool of selected objects plus extra owners, with duplicates removed so no owner
        // is searched twice.
        var pool = Find.Selector.SelectedObjectsListForReading.OfType<ISelectable>()
            .Concat(ModCompat.ExtraGizmoOwners()).Distinct().ToList();
        foreach (var s in pool)
        {
            // i counts only non-dev gizmos of the same type, like TrackedGizmos does, and the
            // first label match wins: if two Command_Actions are labelled "X" and "Y", a click on
            // "Y" yields ordinal 1.
            int i = 0;
            foreach (var other in ModCompat.GizmosForReplay(s))
            {
                if (other == null || other.GetType() != g.GetType() || IsDevGizmo(other)) continue;
                if ((other as Command)?.Label == label)
                {
                    owner = s;
                    ordinal = i;
                    return true;
                }
                i++;
            }
        }
        owner = null;
        ordinal = -1;
        return false;
    }

    /// <summary>
    /// Marks options already wrapped, so an option instance that is enumerated again is not wrapped
    /// a second time, which would nest the send.
    /// </summary>
    static readonly ConditionalWeakTable<FloatMenuOption, object> wrappedOptions
        = new ConditionalWeakTable<FloatMenuOption, object>();

    static void PostfixRightClickOptions(Gizmo __instance, ref IEnumerable<FloatMenuOption> __result)
    {
        if (__result == null || !Lockstep.ShouldIntercept || IsDevGizmo(__instance)) return;
        __result = WrapOptions(__result, __instance);
    }

    static IEnumerable<FloatMenuOption> WrapOptions(IEnumerable<FloatMenuOption> options, Gizmo gizmo)
    {
        // index counts every option, including null or actionless ones, so it equals the position
        // that ElementAtOrDefault uses in ExecuteMenu.
        int index = 0;
        foreach (var opt in options)
        {
            if (opt != null && opt.action != null && !wrappedOptions.TryGetValue(opt, out _))
            {
                var original = opt.action;
                // Copied to a local so each closure keeps its own position instead of the final
                // index.
                int at = index;
                opt.action = () => MenuOptionChosen(gizmo, at, original);
                wrappedOptions.Add(opt, null);
            }
            index++;
            yield return opt;
        }
    }

    /// Sends the picked option as a command; runs the original action instead
    /// when it can't be synced.
    static void MenuOptionChosen(Gizmo gizmo, int index, System.Action original)
    {
        // Runs the original action locally when interception is off at the moment of choosing or
        // when the owner cannot be found.
        if (!Lockstep.ShouldIntercept || !TryResolveOwner(gizmo, out var owner, out int ordinal))
        {
            original();
            return;
        }
        try
        {
            var w = new ByteWriter();
            SyncSerializer.Write(w, owner);
            w.WriteString(gizmo.GetType().FullName);
            w.WriteInt(ordinal);
            // The option index follows the ordinal; ExecuteMenu reads the fields in this order.
            w.WriteInt(index);
            SelectionContext.Write(w);
            InputSnapshot.Capture().Write(w);
            w.WriteInt(Find.CurrentMap?.uniqueID ?? -1);
            Session.SendCommand(MenuHandler, w.ToArray());
        }
        catch (SyncSerializerException e)
        {
            // The XOR keeps this once-key apart from SendClick's key for the same gizmo type.
            PMPLog.WarningOnce($"Gizmo menu option of {gizmo.GetType().Name} could not be synced: {e.Message}", gizmo.GetType().GetHashCode() ^ 0x4D45);
            original();
        }
    }

    static void ExecuteMenu(SyncCommand cmd, ByteReader r)
    {
        // Every field is read before any check, so the whole payload is consumed even when the
        // command is dropped.
        var target = SyncSerializer.Read(r) as ISelectable;
        var gizmoType = SyncSerializer.ResolveType(r.ReadString());
        int ordinal = r.ReadInt();
        int index = r.ReadInt();
        var sel = SelectionContext.Read(r);
        var input = InputSnapshot.Read(r);
        var map = SyncSerializer.FindMap(r.ReadInt());
        if (target == null || gizmoType == null) return;
        // Commands whose target was destroyed before dispatch are dropped without a message.
        if (target is Thing tt && tt.Destroyed) return;
        if (target is WorldObject wo && wo.Destroyed) return;
        // The scopes are disposed in reverse order when the block ends, including on return.
        using (MapContext.Force(map))
        using (SelectionContext.Apply(sel))
        using (InputVirtualizer.Use(input))
        {
            var gizmo = ModCompat.GizmosForReplay(target)
                .Where(x => x != null && x.GetType() == gizmoType && !IsDevGizmo(x))
                .ElementAtOrDefault(ordinal);
            // The option is looked up in a list rebuilt on this peer, at the index the sender
            // counted.
            var option = gizmo?.RightClickFloatMenuOptions?.ElementAtOrDefault(index);
            if (option == null) { PMPLog.Warning($"Gizmo menu option {gizmoType.Name}#{ordinal}/{index} not found on {target}."); return; }
            // Disabled options are skipped silently, unlike disabled gizmos in Execute.
            if (option.Disabled) return;
            option.action?.Invoke();
        }
    }

    static void Execute(SyncCommand cmd, ByteReader r)
    {
        var target = SyncSerializer.Read(r) as ISelectable;
        var gizmoType = SyncSerializer.ResolveType(r.ReadString());
        int ordinal = r.ReadInt();
        var sel = SelectionContext.Read(r);
        var input = InputSnapshot.Read(r);
        var map = SyncSerializer.FindMap(r.ReadInt());
        if (target == null || gizmoType == null) return;
        if (target is Thing t && t.Destroyed) return;
        if (target is WorldObject wo && wo.Destroyed) return;
        // Caravan targets are noted with the sending player's id before the replay.
        if (target is Caravan car) ViewSwitch.NoteOrdered(car, cmd.playerId);
        using (MapContext.Force(map))
        using (SelectionContext.Apply(sel))
        using (InputVirtualizer.Use(input))
        {
            // ordinal counts gizmos of the same type, as TrackedGizmos does.
            var gizmo = ModCompat.GizmosForReplay(target)
                .Where(x => x != null && x.GetType() == gizmoType && !IsDevGizmo(x))
                .ElementAtOrDefault(ordinal);
            if (gizmo == null)
            {
                PMPLog.Warning($"Gizmo {gizmoType.Name}#{ordinal} not found on {target}.");
                return;
            }
            // Preconditions can change between click and dispatch; the player who
            // clicked is shown the reason.
            if (gizmo.Disabled)
            {
                // Only the player whose command is executing sees the rejection message, and only
                // when a reason is set.
                if (Lockstep.ExecutingPlayer == Session.LocalPlayerId && !gizmo.disabledReason.NullOrEmpty())
                    Messages.Message(gizmo.disabledReason, RimWorld.MessageTypeDefOf.RejectInput, false);
                return;
            }
            // Replayed with the event captured at click time.
            gizmo.ProcessInput(InputVirtualizer.CurrentEvent());
        }
    }
}
