/*
 * Connects the mod's avatar HUD and its interaction features to the lockstep session through
 * Harmony patches whose targets are found by name at run time. InitHud patches gizmo drawing,
 * pinned needs and the load postfix. InitInteractions registers the "ps.*" command handlers, then
 * looks up the members of each feature group (storage menu, stockpile settings, interactions,
 * romance choice, Fulfill needs, fishing, shared settings) and patches a group only when its
 * members were found. Each local Patch helper turns a missing target into a warning and a failing
 * patch into a logged error, so one unmatched piece switches off only its own feature. RunLocal
 * keeps effects meant for a single machine out of deterministic code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using ProgressionMP.Net;
using ProgressionMP.Sync;
using RimWorld;
using Verse;

namespace ProgressionMP.Compat;

public sealed partial class PerspectiveShiftCompat
{
    // ---------------- avatar HUD ----------------
    // The avatar's panel gizmos (DrawPlayerGizmos) go through the gizmo sync, and its pinned
    // needs (HandlePinnedNeeds) are drawn only by the avatar's own player.

    private static FieldInfo f_pendingDeathMenu;

    // Only some of these shapes exist in a given Perspective Shift version; a missing one
    // leaves that part of the HUD sync off, not the mod.
    private void InitHud()
    {
        // Patches go on the multiplayer mod's shared Harmony instance.
        Harmony h = PMPMod.Harmony;
        // Transpilers are added without a priority; prefixes use Priority.First like the other patches in
        // this module.
        void Patch(MethodBase target, string what, string prefix = null, string transpiler = null)
        {
            // A null target only logs a warning; InitHud carries on with the next patch.
            if (target == null) { PMPLog.Warning($"Perspective Shift: {what} not found; that part of the HUD sync is off."); return; }
            try
            {
                // A Harmony exception while patching is logged and does not stop the remaining
                // patches.
                h.Patch(target,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(PerspectiveShiftCompat), prefix) { priority = Priority.First },
                    transpiler: transpiler == null ? null : new HarmonyMethod(typeof(PerspectiveShiftCompat), transpiler));
            }
            catch (Exception e) { PMPLog.Error($"Perspective Shift: patching {what} failed: {e.Message}"); }
        }

        // DrawPlayerGizmos keeps running; only its GetGizmos calls are rewritten by
        // Transpile_HudGizmos.
        Patch(AccessTools.Method(avatarType, "DrawPlayerGizmos"), "Avatar.DrawPlayerGizmos", transpiler: nameof(Transpile_HudGizmos));
        Patch(AccessTools.Method(avatarType, "HandlePinnedNeeds"), "Avatar.HandlePinnedNeeds", prefix: nameof(Prefix_PinnedNeeds));
        // A static flag on the mod's State type; Prefix_LoadGamePostfix writes it with a null
        // instance.
        f_pendingDeathMenu = AccessTools.Field(stateType, "pendingDeathMenu");
        // a game loaded in a session does not open the mod's pending death menu
        Type loadPatch = AccessTools.TypeByName("PerspectiveShift.Game_LoadGame_Patch");
        // The load postfix is patched only when the flag exists, since the prefix does nothing
        // else.
        if (f_pendingDeathMenu != null)
            Patch(loadPatch == null ? null : AccessTools.Method(loadPatch, "Postfix"),
                  "Game_LoadGame_Patch.Postfix", prefix: nameof(Prefix_LoadGamePostfix));
    }

    // The panel's GetGizmos calls go through the gizmo sync, so clicks on its gizmos replay.
    private static IEnumerable<CodeInstruction> Transpile_HudGizmos(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo target = AccessTools.Method(typeof(Thing), nameof(Thing.GetGizmos));
        MethodInfo tracked = AccessTools.Method(typeof(PerspectiveShiftCompat), nameof(TrackedHudGizmos));
        int replaced = 0;
        foreach (CodeInstruction ci in instructions)
        {
            // Matched by name, no parameters and a Thing-derived declaring type, so a call to an
            // override such as Pawn.GetGizmos is caught as well as Thing.GetGizmos. The receiver
            // left on the stack becomes TrackedHudGizmos' argument.
            if ((ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call) &&
                ci.operand is MethodInfo m && m.Name == "GetGizmos" && m.GetParameters().Length == 0 &&
                typeof(Thing).IsAssignableFrom(m.DeclaringType))
            {
                // Static target, so the opcode becomes call.
                ci.opcode = OpCodes.Call;
                ci.operand = tracked;
                replaced++;
            }
            yield return ci;
        }
        // When no call matched, the IL still passes through unchanged and only a warning is
        // logged.
        if (replaced == 0)
            PMPLog.Warning("Perspective Shift: the HUD's gizmo list was not found; HUD gizmo clicks fall back to matching by label.");
    }

    /// <summary>
    /// Static bridge with the (Thing) shape the transpiled call site needs.
    /// </summary>
    public static IEnumerable<Gizmo> TrackedHudGizmos(Thing thing) => GizmoSync.TrackedGizmos(thing);

    // only the avatar's own player draws its pinned needs
    private static bool Prefix_PinnedNeeds(object __instance)
    {
        var self = Instance;
        if (self == null || !Lockstep.Active) return true;
        // In lockstep an avatar with no slot draws no pinned needs at all, and one with a slot
        // draws them only for the player who owns that slot. Outside lockstep the mod draws as
        // usual.
        return self.slotByAvatar.TryGetValue(__instance, out Slot slot) && slot.playerId == Session.LocalPlayerId;
    }

    /// <summary>
    /// Returns nothing, so the mod's postfix still runs afterwards, only with the death-menu flag
    /// already false.
    /// </summary>
    private static void Prefix_LoadGamePostfix()
    {
        if (Session.InSession || Session.Loading)
            f_pendingDeathMenu?.SetValue(null, false);
    }

    /// <summary>
    /// Hooks the storage menu, stockpile settings, avatar interactions, romance choices, Fulfill
    /// needs toggles, fishing and shared settings. Groups whose members are not found are skipped
    /// with a warning.
    /// </summary>
    private void InitInteractions()
    {
        Harmony h = PMPMod.Harmony;
        int patched = 0;
        // Unlike InitHud's helper, this one also takes a finalizer and a prefix priority, which
        // defaults to Priority.First.
        void Patch(MethodBase target, string what, string prefix = null, string finalizer = null,
                   string transpiler = null, int priority = Priority.First)
        {
            if (target == null) { PMPLog.Warning($"Perspective Shift: {what} not found; that part of the interaction sync is off."); return; }
            try
            {
                h.Patch(target,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(PerspectiveShiftCompat), prefix) { priority = priority },
                    finalizer: finalizer == null ? null : new HarmonyMethod(typeof(PerspectiveShiftCompat), finalizer),
                    transpiler: transpiler == null ? null : new HarmonyMethod(typeof(PerspectiveShiftCompat), transpiler));
                // Counts only patches Harmony accepted; the total is logged at the end.
                patched++;
            }
            catch (Exception e) { PMPLog.Error($"Perspective Shift: patching {what} failed: {e.Message}"); }
        }

        // These names must match the strings passed to Session.SendCommand in the matching
        // prefixes.
        CommandHandlers.Register("ps.store", ExecStore);
        CommandHandlers.Register("ps.interact", ExecInteract);
        CommandHandlers.Register("ps.romance", ExecRomance);
        CommandHandlers.Register("ps.needs", ExecNeeds);
        CommandHandlers.Register("ps.fish", ExecFish);
        CommandHandlers.Register("ps.settings", ExecSettings);

        // storage menus
        storeMenuType = AccessTools.TypeByName("PerspectiveShift.Dialog_StorageMenu");
        slotCompType = AccessTools.TypeByName("PerspectiveShift.CompStorageSlotOrder");
        if (storeMenuType != null && slotCompType != null)
        {
            // The one-argument constructor, which ExecStore calls with the storage thing.
            c_storeMenu = AccessTools.GetDeclaredConstructors(storeMenuType).FirstOrDefault(c => c.GetParameters().Length == 1);
            f_storeStorage = AccessTools.Field(storeMenuType, "storage");
            f_storeCursor = AccessTools.Field(storeMenuType, "cursorItem");
            f_storeSlotComp = AccessTools.Field(storeMenuType, "slotComp");
            m_storeHandleClick = AccessTools.Method(storeMenuType, "HandleClick");
            f_idToSlot = AccessTools.Field(slotCompType, "thingIDToSlot");
            f_gapSlots = AccessTools.Field(slotCompType, "gapSlots");
            m_reconcile = AccessTools.Method(slotCompType, "ReconcileStaleEntries");
            m_buildSlots = AccessTools.Method(slotCompType, "BuildSlotArray");
            // HandleClick must take exactly four arguments, because Prefix_StoreHandleClick binds
            // __0 to __3 and ExecStore invokes it with thing, button, cell and slot.
            if (c_storeMenu == null || f_storeStorage == null || f_storeCursor == null || m_storeHandleClick == null || m_storeHandleClick.GetParameters().Length != 4)
                PMPLog.Warning("Perspective Shift: storage menu members changed; storage menu clicks are not synced.");
            else
            {
                // A prefix and finalizer pair, so the slot order saved before drawing is put back
                // even if drawing throws.
                Patch(AccessTools.Method(storeMenuType, "DoWindowContents"), "Dialog_StorageMenu.DoWindowContents",
                    prefix: nameof(Prefix_StoreContents), finalizer: nameof(Finalizer_StoreContents));
                Patch(m_storeHandleClick, "Dialog_StorageMenu.HandleClick", prefix: nameof(Prefix_StoreHandleClick));
                Patch(AccessTools.Method(storeMenuType, "DrawActionButton"), "Dialog_StorageMenu.DrawActionButton",
                    prefix: nameof(Prefix_StoreActionButton));
                Patch(AccessTools.Method(storeMenuType, "PreClose"), "Dialog_StorageMenu.PreClose",
                    prefix: nameof(Prefix_StorePreClose));
                // Window.Close is patched for every window; Prefix_WindowClose acts only on the
                // dialog ExecStore is running.
                Patch(AccessTools.Method(typeof(Window), nameof(Window.Close)), "Window.Close", prefix: nameof(Prefix_WindowClose));
            }
            // the slot order's grid reorder only runs in deterministic code
            Patch(AccessTools.Method(slotCompType, "ReorderCellThingGrid"), "CompStorageSlotOrder.ReorderCellThingGrid", prefix: nameof(Prefix_OnlyInSim));
        }
        else PMPLog.Warning("Perspective Shift: storage menu not found; storage menu clicks are not synced.");

        // stockpile settings
        storeSettingsType = AccessTools.TypeByName("PerspectiveShift.Dialog_StorageSettings");
        // Without the storage field there is nothing for the watch to read, so the dialog is left
        // unpatched.
        f_settingsStorage = storeSettingsType == null ? null : AccessTools.Field(storeSettingsType, "storage");
        if (f_settingsStorage != null)
            Patch(AccessTools.Method(storeSettingsType, "DoWindowContents"), "Dialog_StorageSettings.DoWindowContents",
                prefix: nameof(Prefix_StoreSettings), finalizer: nameof(Finalizer_StoreSettings));

        // avatar interactions
        Type interactionsType = AccessTools.TypeByName("PerspectiveShift.FloatMenuOptionProvider_AvatarInteraction");
        // Optional; ExecInteract updates it only when it was found.
        f_lastInteractionByTarget = interactionsType == null ? null : AccessTools.Field(interactionsType, "lastInteractionByTarget");
        Patch(interactionsType == null ? null : AccessTools.Method(interactionsType, "PerformInteraction"),
            "FloatMenuOptionProvider_AvatarInteraction.PerformInteraction", prefix: nameof(Prefix_PerformInteraction));

        // romance and marriage choices are answered by the recipient's player
        f_skipDialog = AccessTools.Field(stateType, "skipDialog");
        f_forcedInteraction = AccessTools.Field(stateType, "forcedInteraction");
        // Read by Prefix_RevokeControl, so it is looked up even when the choice dialog is not
        // found.
        f_currentMode = AccessTools.Field(stateType, "CurrentMode");
        choiceType = AccessTools.TypeByName("PerspectiveShift.Dialog_InteractionChoice");
        if (choiceType != null && f_skipDialog != null && f_forcedInteraction != null)
        {
            // The three-argument constructor (initiator, recipient, def), which
            // Prefix_TryInteractWith invokes to open the dialog.
            c_choice = AccessTools.GetDeclaredConstructors(choiceType).FirstOrDefault(c => c.GetParameters().Length == 3);
            f_choiceInitiator = AccessTools.Field(choiceType, "initiator");
            f_choiceRecipient = AccessTools.Field(choiceType, "recipient");
            f_choiceIntDef = AccessTools.Field(choiceType, "intDef");
            if (c_choice != null && f_choiceInitiator != null && f_choiceRecipient != null && f_choiceIntDef != null)
            {
                // Patches the game's TryInteractWith for every pawn; the prefix acts only on
                // romance attempts and marriage proposals.
                Patch(AccessTools.Method(typeof(Pawn_InteractionsTracker), nameof(Pawn_InteractionsTracker.TryInteractWith)),
                    "Pawn_InteractionsTracker.TryInteractWith",
                    prefix: nameof(Prefix_TryInteractWith), finalizer: nameof(Finalizer_TryInteractWith));
                Patch(AccessTools.Method(choiceType, "Execute"), "Dialog_InteractionChoice.Execute",
                    prefix: nameof(Prefix_ChoiceExecute));
            }
        }

        // Fulfill needs toggles
        m_setAutoNeedEnabled = AccessTools.Method(stateType, "SetAutoNeedEnabled");
        m_setAutoNeedThreshold = AccessTools.Method(stateType, "SetAutoNeedThreshold");
        // The mod's need enum is taken from SetAutoNeedEnabled's first parameter. ExecNeeds and
        // the need-prefs code use it to turn the sent integers back into enum values; it stays
        // null if the method was not found.
        autoNeedType = m_setAutoNeedEnabled?.GetParameters()[0].ParameterType;
        Patch(m_setAutoNeedEnabled, "State.SetAutoNeedEnabled", prefix: nameof(Prefix_SetAutoNeedEnabled));
        Patch(m_setAutoNeedThreshold, "State.SetAutoNeedThreshold", prefix: nameof(Prefix_SetAutoNeedThreshold));
        // Lets the threshold slider show a value that is still waiting for its command.
        Patch(AccessTools.Method(stateType, "GetAutoNeedThreshold"), "State.GetAutoNeedThreshold", prefix: nameof(Prefix_GetAutoNeedThreshold));

        // fishing minigame
        fishDialogType = AccessTools.TypeByName("PerspectiveShift.Dialog_FishingMinigame");
        fishDriverType = AccessTools.TypeByName("PerspectiveShift.JobDriver_PSFishMinigame");
        m_resolveCatch = AccessTools.Method(AccessTools.TypeByName("PerspectiveShift.PSFishingUtility"), "ResolveCatch");
        if (fishDialogType != null && fishDriverType != null)
        {
            f_fishPawn = AccessTools.Field(fishDialogType, "pawn");
            f_fishCell = AccessTools.Field(fishDialogType, "cell");
            f_fishResolved = AccessTools.Field(fishDialogType, "resolved");
            f_fishWon = AccessTools.Field(fishDialogType, "won");
            f_fishResultTimer = AccessTools.Field(fishDialogType, "resultTimer");
            m_fishStopReel = AccessTools.Method(fishDialogType, "StopReelLoop");
            // f_fishWon, f_fishResultTimer and m_fishStopReel are optional; Prefix_FishResolve
            // reaches them through null-conditional calls.
            if (f_fishPawn == null || f_fishCell == null || f_fishResolved == null || m_resolveCatch == null)
                PMPLog.Warning("Perspective Shift: fishing minigame members changed; the minigame is not synced.");
            else
            {
                // the job driver's minigame window opens only for the pawn's controller
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(fishDriverType))
                    if (!m.IsAbstract && m.GetMethodBody() != null && !m.ContainsGenericParameters)
                        Patch(m, $"JobDriver_PSFishMinigame.{m.Name}", transpiler: nameof(Transpile_FishWindow));
                // the minigame's result is sent as a command
                Patch(AccessTools.Method(fishDialogType, "Resolve"), "Dialog_FishingMinigame.Resolve",
                    prefix: nameof(Prefix_FishResolve));
                Patch(AccessTools.Method(fishDialogType, "PreClose"), "Dialog_FishingMinigame.PreClose",
                    prefix: nameof(Prefix_FishPreClose));
            }
            // the minigame's time speed changes apply only outside a session
            foreach (string m in new[] { nameof(Window.PreOpen), nameof(Window.WindowUpdate), nameof(Window.PreClose) })
                Patch(AccessTools.Method(fishDialogType, m), $"Dialog_FishingMinigame.{m}", transpiler: nameof(Transpile_LocalTimeSpeed));
        }
        // TryToggleInspectTab's speed changes are likewise dropped in a session.
        Patch(AccessTools.Method(avatarType, "TryToggleInspectTab"), "Avatar.TryToggleInspectTab", transpiler: nameof(Transpile_LocalTimeSpeed));
        // losing control of a pawn releases its player's slot
        Patch(AccessTools.Method(stateType, "RevokeControl"), "State.RevokeControl", prefix: nameof(Prefix_RevokeControl));

        // the host's gameplay settings are shared
        Type settingsT = AccessTools.TypeByName("PerspectiveShift.PerspectiveShiftMod");
        f_modSettingsField = settingsT == null ? null : AccessTools.Field(settingsT, "settings");
        // The live settings object, or the one captured in Init.
        var ps = PsSettingsObj;
        if (ps != null)
        {
            foreach (string name in SharedSettingNames)
            {
                FieldInfo f = AccessTools.Field(ps.GetType(), name);
                // Only instance fields of bool, int, float, double or enum type are shared, the
                // only types TryParseSetting can read back.
                if (f == null || f.IsStatic) continue;
                Type t = f.FieldType;
                if (t == typeof(bool) || t == typeof(int) || t == typeof(float) || t == typeof(double) || t.IsEnum)
                    sharedSettingFields.Add(f);
            }
            // The settings window gets a finalizer so any edit is checked right after each draw.
            Patch(settingsT == null ? null : AccessTools.Method(settingsT, "DoSettingsWindowContents"),
                "PerspectiveShiftMod.DoSettingsWindowContents", finalizer: nameof(Finalizer_SettingsWindow));
        }
        PMPLog.Message($"Perspective Shift: {patched} interaction patches, {sharedSettingFields.Count} shared settings.");
    }

    /// <summary>
    /// Read fresh each time from the mod's static field, falling back to the object captured in
    /// Init.
    /// </summary>
    private object PsSettingsObj => f_modSettingsField?.GetValue(null) ?? psSettings;

    /// <summary>
    /// Inside deterministic lockstep code the action is queued in localActions, and FrameUpdate
    /// runs it once deterministic code is over. Elsewhere it runs at once, with exceptions logged
    /// as warnings.
    /// </summary>
    private void RunLocal(Action a)
    {
        if (a == null) return;
        if (Lockstep.Active && Lockstep.InDeterministic) { localActions.Add(a); return; }
        try { a(); }
        catch (Exception e) { PMPLog.Warning("Perspective Shift: " + e.Message); }
    }
}
