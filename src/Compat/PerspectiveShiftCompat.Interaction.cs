/*
 * Replays the mod's storage menu, stockpile settings, avatar interactions, romance answers and
 * ordered jobs through lockstep commands. On the issuing machine a prefix turns the UI action into
 * "ps.store", "ps.interact" or "ps.romance" and skips it locally. The matching Exec handler reruns
 * it in deterministic code under the issuer's avatar, after checking that the pawn, storage,
 * target and held item are still as the sender saw them. Each player's held storage item lives in
 * the game component under the player's name, so it persists in the save. Ordered-job ids are kept
 * the same way so SnapshotFor holds the click for them. FrameUpdate runs the local actions
 * deferred by RunLocal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ProgressionMP.Net;
using ProgressionMP.Sync;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace ProgressionMP.Compat;

public sealed partial class PerspectiveShiftCompat
{
    // Local actions deferred from deterministic code run here; then needs thresholds and
    // settings are flushed.
    public override void FrameUpdate()
    {
        // Deferred actions run only outside deterministic code. The list is copied and cleared
        // first, so the loop never walks a list that a running action changes.
        if (localActions.Count > 0 && !Lockstep.InDeterministic)
        {
            var actions = localActions.ToList();
            localActions.Clear();
            foreach (Action a in actions)
            {
                try { a(); } catch (Exception e) { PMPLog.Warning("Perspective Shift: " + e.Message); }
            }
        }
        // Deferred actions run even outside lockstep; threshold and settings upkeep does not.
        if (!Lockstep.Active) return;
        FlushNeedThresholds();
        // Every 30th frame, besides the immediate check after each draw of the settings window.
        if (++settingsCheckFrame >= 30) { settingsCheckFrame = 0; CheckSettings(); }
        FlushHostSettings();
    }

    /// <summary>
    /// Called on world load and on session end, so no fishing entry, pending threshold, queued
    /// action or headless dialog outlives a game.
    /// </summary>
    private void ResetInteractionState()
    {
        activeFishing.Clear();
        pendingThreshold.Clear();
        sentThreshold.Clear();
        localActions.Clear();
        storeHeadless = null;
    }

    /// <summary>
    /// The controlled pawn of a player, or null without a slot.
    /// </summary>
    private Pawn SlotPawn(int playerId) => slots.TryGetValue(playerId, out var s) ? s.pawn : null;

    // A player's name, from their slot while they have one (a leaving player's slot goes after they do).
    private static string PlayerKey(int playerId) => Instance.slots.TryGetValue(playerId, out var s) ? s.name : Session.PlayerName(playerId);

    // The item each player holds in a storage menu, kept by player name in the game component.
    private static Dictionary<string, Thing> HeldItems
    {
        // Null without a game component; the dictionary is created on first use.
        get
        {
            var comp = PMPGameComponent.Get();
            return comp == null ? null : (comp.psHeld ??= new Dictionary<string, Thing>());
        }
    }

    private static Thing HeldBy(int playerId)
    {
        var held = HeldItems;
        if (held == null || !held.TryGetValue(PlayerKey(playerId), out Thing t)) return null;
        // A destroyed or empty item reads as nothing held. The stale entry is removed only in
        // deterministic code, so every machine's dictionary changes at the same moment and local
        // reads leave it alone.
        if (t == null || t.Destroyed || t.stackCount <= 0) { if (Lockstep.InDeterministic) held.Remove(PlayerKey(playerId)); return null; }
        return t;
    }

    private static void SetHeld(int playerId, Thing t)
    {
        var held = HeldItems;
        if (held == null) return;
        string name = PlayerKey(playerId);
        // An item that is spawned or inside a container has left the hand. For example, a stack
        // placed into a slot is spawned, so the player's entry goes.
        if (t == null || t.Destroyed || t.stackCount <= 0 || t.Spawned || t.ParentHolder != null) held.Remove(name);
        else held[name] = t;
    }

    // A held item is put down next to the pawn, else into its inventory, else it is lost.
    private void DropHeld(int playerId, Pawn pawn)
    {
        // The entry is removed before any placement, so a failed placement cannot leave it behind.
        Thing held = HeldBy(playerId);
        if (held == null) return;
        HeldItems?.Remove(PlayerKey(playerId));
        // The slot pawn is the fallback when the caller passed none.
        if (pawn == null) pawn = SlotPawn(playerId);
        if (pawn?.MapHeld != null &&
            GenPlace.TryPlaceThing(held, pawn.PositionHeld, pawn.MapHeld, ThingPlaceMode.Near))
        {
            JobAudit.Note($"ps.store: {held.ThingID} put down next to {pawn.ThingID}");
            return;
        }
        // Second choice: the pawn's inventory, merging with an existing stack where possible.
        if (pawn?.inventory != null && pawn.inventory.innerContainer.TryAdd(held, true)) return;
        JobAudit.Note($"ps.store: {held.ThingID} could not be put anywhere and was lost");
        // Destroyed only after both placement and inventory refused it.
        if (!held.Destroyed) held.Destroy(DestroyMode.Vanish);
    }

    // ============================================================================
    //  Storage menu
    // ============================================================================

    // The slot order's grid reorder runs only in deterministic code.
    private static bool Prefix_OnlyInSim() => !Lockstep.Active || Lockstep.InDeterministic;

    /// <summary>
    /// True in lockstep whenever HandleClick was found.
    /// </summary>
    private static bool StoreSyncOn =>
        Instance?.m_storeHandleClick != null && Lockstep.Active;

    // The window draws the local player's held item; the slot order it may change while
    // drawing is put back afterwards.
    private static void Prefix_StoreContents(Window __instance, out object __state)
    {
        // A null state tells the finalizer there is nothing to restore.
        __state = null;
        if (!StoreSyncOn || Lockstep.InDeterministic) return;
        // The local draw shows the local player's held item on the cursor; the slot snapshot is a
        // copy of the live collections.
        Instance.f_storeCursor.SetValue(__instance, HeldBy(Session.LocalPlayerId));
        object comp = Instance.f_storeSlotComp?.GetValue(__instance);
        if (comp != null) __state = Instance.SnapshotSlots(comp);
    }

    private static Exception Finalizer_StoreContents(Exception __exception, Window __instance, object __state)
    {
        // A finalizer runs even when drawing threw; the exception is passed on unchanged.
        if (__state != null) Instance.RestoreSlots(Instance.f_storeSlotComp.GetValue(__instance), __state);
        return __exception;
    }

    // Clicks of this menu arrive through HandleClick and are sent as commands.
    private static bool Prefix_StoreHandleClick(Window __instance, Thing __0, int __1, IntVec3 __2, int __3)
    {
        // __0 to __3 are the clicked thing, mouse button, cell and slot index, the order ExecStore
        // reads them back.
        if (!StoreSyncOn || !Lockstep.ShouldIntercept) return true;
        ByteWriter w = Instance.BeginStoreCommand(__instance, StoreClick);
        // A menu with no storage thing swallows the click and sends nothing.
        if (w == null) return false;
        SyncSerializer.Write(w, __0);
        w.WriteInt(__1);
        w.WriteInt(__2.x); w.WriteInt(__2.y); w.WriteInt(__2.z);
        w.WriteInt(__3);
        // Payload: op, storage, held id, then thing, button, cell x, y, z and slot.
        Session.SendCommand("ps.store", w.ToArray());
        return false;
    }

    // DrawActionButton(Rect, Texture2D, string, bool, Action<int>) feeds every action button of
    // the menu; a callback that is one of the menu's own instance methods is sent as a command by
    // name.
    private static void Prefix_StoreActionButton(Window __instance, ref Action<int> __4)
    {
        // __4 is passed by ref, so the callback can be swapped before the button is drawn.
        if (!StoreSyncOn || !Lockstep.ShouldIntercept || __4 == null) return;
        MethodInfo target = __4.Method;
        // Only instance methods declared on the menu type are sent. ExecStore further accepts only
        // names starting with "<DoWindowContents>" that take one argument.
        if (target == null || target.IsStatic || target.DeclaringType != Instance.storeMenuType) return;
        Window dialog = __instance;
        // Captured now, because the replacement runs later when the button is pressed.
        string methodName = target.Name;
        // Locally the button now only sends the command; the menu's own method runs in ExecStore
        // on every machine.
        __4 = button =>
        {
            ByteWriter w = Instance.BeginStoreCommand(dialog, StoreAction);
            if (w == null) return;
            w.WriteString(methodName);
            w.WriteInt(button);
            Session.SendCommand("ps.store", w.ToArray());
        };
    }

    // Closing the menu while holding an item drops it through a command.
    private static bool Prefix_StorePreClose(Window __instance)
    {
        // In lockstep the menu's own PreClose never runs; locally only the cursor is cleared.
        if (!StoreSyncOn) return true;
        if (Lockstep.ShouldIntercept && HeldBy(Session.LocalPlayerId) is Thing held)
        {
            ByteWriter w = Instance.BeginStoreCommand(__instance, StoreClose);
            if (w != null) Session.SendCommand("ps.store", w.ToArray());
        }
        Instance.f_storeCursor.SetValue(__instance, null);
        return false;
    }

    private static bool Prefix_WindowClose(Window __instance)
    {
        // While ExecStore runs its headless dialog, a Close on that dialog is swallowed and
        // recorded, and ExecStore then drops the held item.
        if (storeHeadless == null || !ReferenceEquals(__instance, storeHeadless)) return true;
        storeHeadlessClosed = true;
        return false;
    }

    // Common op header: op byte, the storage thing and the held item's id. Returns null when
    // the menu has no storage thing.
    private ByteWriter BeginStoreCommand(Window dialog, byte op)
    {
        // Null means no storage thing; every caller then sends nothing.
        if (f_storeStorage.GetValue(dialog) is not Thing storage) return null;
        ByteWriter w = new ByteWriter();
        w.WriteByte(op);
        SyncSerializer.Write(w, storage);
        // -1 when nothing is held. ExecStore compares it with the issuer's held item at execution
        // time.
        w.WriteInt(HeldBy(Session.LocalPlayerId)?.thingIDNumber ?? -1);
        return w;
    }

    // ---------------- storage command execution ----------------

    private void ExecStore(SyncCommand cmd, ByteReader r)
    {
        // Header first (op, storage, expected held id), then the op's own arguments; StoreClose
        // has none.
        byte op = r.ReadByte();
        var storage = SyncSerializer.Read(r) as ThingWithComps;
        int expectedHeld = r.ReadInt();
        // click args: thing, button, cell, slot; action args: method name, button
        Thing thing = null; int button = 0; int slot = 0;
        IntVec3 cell = IntVec3.Invalid;
        string methodName = null;
        if (op == StoreClick)
        {
            thing = SyncSerializer.Read(r) as Thing;
            button = r.ReadInt();
            cell = new IntVec3(r.ReadInt(), r.ReadInt(), r.ReadInt());
            slot = r.ReadInt();
        }
        else if (op == StoreAction)
        {
            methodName = r.ReadString();
            button = r.ReadInt();
        }

        Pawn pawn = SlotPawn(cmd.playerId);
        Thing held = HeldBy(cmd.playerId);

        // A close drops the held item whatever state the pawn and storage are in; a null pawn
        // makes DropHeld fall back to the slot pawn.
        if (op == StoreClose) { DropHeld(cmd.playerId, pawn); return; }

        // The issuer's avatar and the storage must both be spawned on the same map.
        if (pawn == null || !pawn.Spawned || storage == null || !storage.Spawned ||
            storage.Map != pawn.Map)
        {
            JobAudit.Note($"ps.store: ignored (pawn {pawn?.ThingID ?? "none"}, storage {storage?.ThingID ?? "gone"})");
            return;
        }
        // For example, a click sent while holding #42 after an earlier command already put #42
        // down: held now reads -1, which differs from 42, so the click is ignored.
        if ((held?.thingIDNumber ?? -1) != expectedHeld)
        {
            JobAudit.Note($"ps.store: ignored, the held item changed since the click ({held?.ThingID ?? "none"}, expected #{expectedHeld})");
            return;
        }

        // Exact type match, so a subclass of the slot component is not used.
        ThingComp comp = storage.AllComps?.FirstOrDefault(c => c.GetType() == slotCompType);
        if (comp == null) { JobAudit.Note($"ps.store: {storage.ThingID} has no slot order"); return; }

        Window dialog;
        // A fresh dialog per command, never added to the window stack, so the menu's click code
        // runs on every machine without any UI.
        try { dialog = (Window)c_storeMenu.Invoke(new object[] { storage }); }
        catch (Exception e) { PMPLog.ErrorOnce("Perspective Shift storage menu: " + (e.InnerException ?? e), 23073); return; }
        // The dialog's cursor is the issuer's held item, so HandleClick works on that player's
        // hand and not the local one.
        f_storeCursor.SetValue(dialog, held);

        // Game.CurrentMap reports the pawn's map for the rest of the command; EndCommand clears
        // it.
        forcedCurrentMap = pawn.Map;
        storeHeadless = dialog;
        storeHeadlessClosed = false;
        try
        {
            // bring the slot order in line with the stockpile before the click runs
            m_reconcile?.Invoke(comp, new object[] { storage });
            m_buildSlots?.Invoke(comp, new object[] { storage });

            if (op == StoreClick)
            {
                if (thing != null)
                {
                    // The clicked thing must still be spawned on this map at the cell the sender
                    // saw. The return inside try still runs the finally block.
                    if (!thing.Spawned || thing.Map != storage.Map || thing.Position != cell)
                    {
                        JobAudit.Note($"ps.store: ignored, {thing.ThingID} is no longer in {cell}");
                        return;
                    }
                }
                JobAudit.Note($"ps.store: click {thing?.ThingID ?? "empty slot"} button {button} slot {slot}, holding {held?.ThingID ?? "nothing"}");
                m_storeHandleClick.Invoke(dialog, new object[] { thing, button, cell, slot });
            }
            else if (op == StoreAction)
            {
                // Only callbacks whose names start with "<DoWindowContents>" can be invoked by
                // name, and only when they take a single argument.
                MethodInfo action = methodName != null && methodName.StartsWith("<DoWindowContents>")
                    ? AccessTools.Method(storeMenuType, methodName) : null;
                if (action == null || action.IsStatic || action.GetParameters().Length != 1)
                {
                    JobAudit.Note($"ps.store: unknown action {methodName}");
                    return;
                }
                JobAudit.Note($"ps.store: action {methodName} button {button}, holding {held?.ThingID ?? "nothing"}");
                action.Invoke(dialog, new object[] { button });
            }
        }
        catch (Exception e) { PMPLog.ErrorOnce("Perspective Shift storage menu: " + (e.InnerException ?? e), 23074); }
        finally
        {
            // The finally block runs on every path, including the early returns, so held state,
            // close handling and slot rebuild always happen.
            storeHeadless = null;
            // Whatever is on the cursor after the click becomes the held item. Picking up a stack
            // stores it under the player's name; putting it into storage spawns it, so SetHeld
            // removes the entry.
            Thing after = f_storeCursor.GetValue(dialog) as Thing;
            SetHeld(cmd.playerId, after);
            // The click closed the dialog, so the held item is dropped next to the pawn.
            if (storeHeadlessClosed) DropHeld(cmd.playerId, pawn);
            try {
                // The slot order is rebuilt again after the click, but only while the storage
                // still exists.
                if (storage.Spawned) { m_reconcile?.Invoke(comp, new object[] { storage }); m_buildSlots?.Invoke(comp, new object[] { storage }); }
            }
            catch (Exception e) { PMPLog.ErrorOnce("Perspective Shift storage slots: " + (e.InnerException ?? e), 23075); }
            // Queued through RunLocal because this runs in deterministic code; the window list is
            // copied before closing so the loop does not walk a changing stack.
            if (storeHeadlessClosed && cmd.playerId == Session.LocalPlayerId)
            {
                // the issuer's own open menu over this storage closes too
                Type menuType = storeMenuType;
                RunLocal(() =>
                {
                    foreach (Window open in Find.WindowStack.Windows.Where(w => w.GetType() == menuType && ReferenceEquals(f_storeStorage.GetValue(w), storage)).ToList())
                        open.Close(false);
                });
            }
        }
    }

    // ---- save/restore of the slot order around a menu draw ----
    private sealed class SlotSnapshot { public Dictionary<int, int> ids; public HashSet<int> gaps; }

    /// <summary>
    /// Copies, so later changes to the live collections do not reach the snapshot.
    /// </summary>
    private object SnapshotSlots(object comp)
    {
        var ids = f_idToSlot?.GetValue(comp) as Dictionary<int, int>;
        var gaps = f_gapSlots?.GetValue(comp) as HashSet<int>;
        return new SlotSnapshot { ids = ids == null ? null : new Dictionary<int, int>(ids), gaps = gaps == null ? null : new HashSet<int>(gaps) };
    }
    private void RestoreSlots(object comp, object state)
    {
        // The component's own dictionary and set are cleared and refilled in place, so references
        // it holds stay valid.
        if (comp == null || state is not SlotSnapshot snap) return;
        if (snap.ids != null && f_idToSlot.GetValue(comp) is Dictionary<int, int> d) { d.Clear(); foreach (var kv in snap.ids) d[kv.Key] = kv.Value; }
        if (snap.gaps != null && f_gapSlots.GetValue(comp) is HashSet<int> g) { g.Clear(); g.UnionWith(snap.gaps); }
    }

    // ============================================================================
    //  Stockpile settings dialog
    // ============================================================================

    // Changes made in the mod's stockpile settings dialog are watched and synced.
    private static void Prefix_StoreSettings(Window __instance, out List<WatchSync.Snapshot> __state)
    {
        // Only when the local edit is to be sent; otherwise no watch is taken and the finalizer
        // does nothing.
        __state = null;
        if (!Lockstep.ShouldIntercept) return;
        var parent = Instance.f_settingsStorage.GetValue(__instance) as IStoreSettingsParent;
        // A dialog with no storage parent passes a null entry to the watch.
        __state = WatchSync.Begin(new object[] { parent?.GetStoreSettings() });
    }

    private static Exception Finalizer_StoreSettings(Exception __exception, List<WatchSync.Snapshot> __state)
    {
        // Begin's snapshots are handed to End after the draw; this runs even if drawing threw.
        if (__state != null) WatchSync.End(__state);
        return __exception;
    }

    // ============================================================================
    //  Avatar interactions
    // ============================================================================

    private static bool Prefix_PerformInteraction(Pawn __0, InteractionDef __1)
    {
        // __0 is the target pawn and __1 the interaction def.
        if (!Lockstep.ShouldIntercept || Instance == null) return true;
        // Incomplete arguments swallow the interaction and send nothing.
        if (__0 == null || __1 == null) return false;
        Session.SendCommand("ps.interact", SyncSerializer.WriteArgs(__0, __1));
        return false;
    }

    private void ExecInteract(SyncCommand cmd, ByteReader r)
    {
        var target = SyncSerializer.Read(r) as Pawn;
        var def = SyncSerializer.Read(r) as InteractionDef;
        // The initiator is always the issuer's own avatar pawn, never a pawn named in the command.
        Pawn pawn = SlotPawn(cmd.playerId);
        if (pawn == null || target == null || def == null || !pawn.Spawned || !target.Spawned || pawn.interactions == null)
        {
            JobAudit.Note($"ps.interact: ignored ({pawn?.ThingID ?? "no avatar"} -> {target?.ThingID ?? "?"})");
            return;
        }

        bool done = pawn.interactions.TryInteractWith(target, def);
        JobAudit.Note($"ps.interact: {pawn.ThingID} {def.defName} {target.ThingID}: {(done ? "done" : "refused")}");
        // The target's id is stamped with the current game tick whether the interaction was done
        // or refused.
        if (f_lastInteractionByTarget?.GetValue(null) is Dictionary<int, int> last)
            last[target.thingIDNumber] = Find.TickManager.TicksGame;
    }

    // ---------------- romance and marriage choices ----------------

    // A romance attempt or proposal to a controlled pawn waits for its player's answer: the
    // choice dialog opens for that player and the answer comes back as a command.
    private static bool Prefix_TryInteractWith(Pawn_InteractionsTracker __instance, Pawn __0, InteractionDef __1,
        ref bool __result, out bool __state)
    {
        // __state true tells the finalizer that this call set skipDialog and must clear it.
        __state = false;
        var self = Instance;
        if (self == null || !Lockstep.Active || !Session.InSession) return true;
        if (!ReferenceEquals(__1, InteractionDefOf.RomanceAttempt) && !ReferenceEquals(__1, InteractionDefOf.MarriageProposal)) return true;
        // an answer being applied runs without the dialog
        if (f_skipDialog.GetValue(null) is bool skip && skip) return true;
        // From here the call runs with skipDialog set, so the mod's own choice dialog never opens
        // from it; the finalizer clears the flag.
        f_skipDialog.SetValue(null, true);
        __state = true;
        // Outside deterministic code the interaction goes ahead, with the dialog suppressed.
        if (!Lockstep.InDeterministic) return true;
        int controller = self.ControllerId(__0);
        // A recipient with no controller answers as the game decides, with no dialog.
        if (controller < 0) return true;
        Pawn initiator = __instance.pawn;
        Pawn recipient = __0;
        InteractionDef def = __1;
        JobAudit.Note($"{initiator?.ThingID} {def.defName} {recipient.ThingID}: waiting for {Session.PlayerName(controller)} to answer");
        // Only the recipient's controller sees the dialog; it is skipped if either pawn died
        // before the frame it opens in.
        if (controller == Session.LocalPlayerId)
            self.RunLocal(() => { if (initiator == null || initiator.Dead || recipient.Dead) return;
                Find.WindowStack.Add((Window)self.c_choice.Invoke(new object[] { initiator, recipient, def })); });
        // The call reports success at once; the real outcome comes when ExecRomance applies the
        // answer.
        __result = true;
        return false;
    }

    private static Exception Finalizer_TryInteractWith(Exception __exception, bool __state)
    {
        if (__state) f_skipDialog.SetValue(null, false);
        return __exception;
    }

    // The chosen answer is sent as a command.
    private static bool Prefix_ChoiceExecute(Window __instance, object __0)
    {
        // In deterministic code, or outside lockstep, Execute runs as usual.
        if (!Lockstep.Active || Lockstep.InDeterministic) return true;
        var self = Instance;
        // __0 is the chosen answer enum, sent as an int with both pawns and the def.
        Session.SendCommand("ps.romance", SyncSerializer.WriteArgs(
            self.f_choiceInitiator.GetValue(__instance),
            self.f_choiceRecipient.GetValue(__instance),
            self.f_choiceIntDef.GetValue(__instance),
            Convert.ToInt32(__0)));
        // The dialog closes locally without executing the choice.
        __instance.Close(true);
        return false;
    }

    private void ExecRomance(SyncCommand cmd, ByteReader r)
    {
        var initiator = SyncSerializer.Read(r) as Pawn;
        var recipient = SyncSerializer.Read(r) as Pawn;
        var def = SyncSerializer.Read(r) as InteractionDef;
        // The answer is read as an int; anything else counts as 0.
        int answer = SyncSerializer.Read(r) is int a ? a : 0;
        if (initiator == null || recipient == null || def == null || initiator.Dead || recipient.Dead || initiator.interactions == null) return;
        // Only the recipient's current controller may answer.
        if (ControllerId(recipient) != cmd.playerId)
        {
            JobAudit.Note("ps.romance: ignored, " + Session.PlayerName(cmd.playerId) + " does not control " + recipient.ThingID);
            return;
        }
        object prev = f_forcedInteraction.GetValue(null);
        // The answer is forced as the mod's enum value and skipDialog keeps Prefix_TryInteractWith
        // out of the way. The finally block clears skipDialog and puts the previous forced value
        // back.
        f_forcedInteraction.SetValue(null, Enum.ToObject(f_forcedInteraction.FieldType, answer));
        f_skipDialog.SetValue(null, true);
        try
        {
            bool done = initiator.interactions.TryInteractWith(recipient, def);
            JobAudit.Note($"ps.romance: {initiator.ThingID} {def.defName} {recipient.ThingID}, answer {answer}: {(done ? "done" : "refused")}");
        }
        finally { f_skipDialog.SetValue(null, false); f_forcedInteraction.SetValue(null, prev); }
    }

    // ============================================================================
    //  Ordered jobs and floor blueprints
    // ============================================================================

    private static MethodInfo m_removeExistingFloorJob, m_shouldRemoveExistingFloorFirst;
    /// <summary>
    /// Direct access to Pawn_JobTracker's pawn field.
    /// </summary>
    private static readonly AccessTools.FieldRef<Pawn_JobTracker, Pawn> jobTrackerPawn =
        AccessTools.FieldRefAccess<Pawn_JobTracker, Pawn>("pawn");

    private void InitOrders()
    {
        Harmony h = PMPMod.Harmony;
        // The prefix uses Harmony's default priority.
        MethodInfo take = AccessTools.Method(typeof(Pawn_JobTracker), "TryTakeOrderedJob");
        if (take != null)
            h.Patch(take, prefix: new HarmonyMethod(typeof(PerspectiveShiftCompat), nameof(Prefix_TakeOrderedJob)));
        else
            PMPLog.Warning("Perspective Shift: Pawn_JobTracker.TryTakeOrderedJob not found; ordered jobs still need a held click.");

        m_removeExistingFloorJob = AccessTools.Method(typeof(WorkGiver_ConstructDeliverResources), "RemoveExistingFloorJob");
        m_shouldRemoveExistingFloorFirst = AccessTools.Method(typeof(WorkGiver_ConstructDeliverResources), "ShouldRemoveExistingFloorFirst");
        MethodInfo jobOnThing = AccessTools.Method(typeof(WorkGiver_ConstructDeliverResourcesToBlueprints), "JobOnThing");
        // Priority.Last, so the postfix sees __result after other postfixes have run.
        if (jobOnThing != null && m_removeExistingFloorJob != null)
            h.Patch(jobOnThing, postfix: new HarmonyMethod(typeof(PerspectiveShiftCompat), nameof(Postfix_BlueprintJob)) { priority = Priority.Last });
        else
            PMPLog.Warning("Perspective Shift: floor removal for floor blueprints not found; avatars cannot clear a floor before building one.");
    }

    /// <summary>
    /// Job loadIDs kept in the game component, or null without one.
    /// </summary>
    private static List<int> OrderedJobs => PMPGameComponent.Get()?.psOrderedJobs;

    // Jobs a command orders for an avatar (other than click replays) are remembered, so the
    // avatar keeps working them as if the click were held.
    private static void Prefix_TakeOrderedJob(Pawn_JobTracker __instance, Job __0)
    {
        Job job = __0;
        // Only jobs given while a command runs count, and not those from click replays, which
        // already hold the click.
        if (!Lockstep.Active || !Lockstep.ExecutingCommand || inClickReplay || job == null) return;
        var self = Instance;
        Pawn pawn = jobTrackerPawn(__instance);
        if (self == null || pawn == null || !self.slotByPawn.ContainsKey(pawn)) return;
        List<int> list = OrderedJobs;
        // Each job id is added once.
        if (list != null && !list.Contains(job.loadID)) list.Add(job.loadID);
    }

    private static bool IsOrderedJob(Job job)
    {
        if (job == null) return false;
        List<int> list = OrderedJobs;
        // SnapshotFor uses this to hold mouse0 down while an ordered job is current.
        return list != null && list.Count > 0 && list.Contains(job.loadID);
    }

    // Forget ordered jobs that no avatar has current or queued anymore.
    private void PruneOrderedJobs()
    {
        // Run from EndTick every tick. For example, if ordered job 17 is neither current nor
        // queued on any slot pawn, id 17 is dropped.
        List<int> list = OrderedJobs;
        if (list == null || list.Count == 0) return;
        var live = new HashSet<int>();
        foreach (Slot s in slots.Values)
        {
            var jobs = s.pawn?.jobs;
            if (jobs == null) continue;
            if (jobs.curJob != null) live.Add(jobs.curJob.loadID);
            if (jobs.jobQueue != null)
                foreach (QueuedJob q in jobs.jobQueue)
                    if (q?.job != null) live.Add(q.job.loadID);
        }
        list.RemoveAll(id => !live.Contains(id));
    }

    // An avatar's floor blueprint over an existing floor first removes that floor.
    private static void Postfix_BlueprintJob(WorkGiver_ConstructDeliverResourcesToBlueprints __instance, Pawn __0, Thing __1, ref Job __result)
    {
        Pawn pawn = __0;
        Thing t = __1;
        Job result = __result;
        // Acts only when the work giver found no job, in a session, for an avatar pawn.
        if (result != null || !Session.InSession || pawn == null) return;
        var self = Instance;
        if (self == null || !self.slotByPawn.ContainsKey(pawn)) return;
        // Only spawned terrain blueprints of the pawn's own faction.
        if (!(t is Blueprint bp) || !(bp.def.entityDefToBuild is TerrainDef) || bp.Faction != pawn.Faction || !bp.Spawned) return;
        if (__instance.def?.workType != WorkTypeDefOf.Construction) return;
        try
        {
            // If ShouldRemoveExistingFloorFirst was not found, this check is skipped and the
            // removal job is still tried.
            if (m_shouldRemoveExistingFloorFirst != null && !(bool)m_shouldRemoveExistingFloorFirst.Invoke(null, new object[] { pawn, bp })) return;
            if (!GenConstruct.CanTouchTargetFromValidCell(bp, pawn) || GenConstruct.FirstBlockingThing(bp, pawn) != null) return;
            // The floor-removal job replaces the null result.
            __result = m_removeExistingFloorJob.Invoke(__instance, new object[] { pawn, bp }) as Job;
        }
        catch (Exception e) { PMPLog.WarningOnce("Perspective Shift: floor removal job failed: " + (e.InnerException ?? e).Message, 1179406930); }
    }
}
