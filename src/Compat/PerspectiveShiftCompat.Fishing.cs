/*
 * Runs the fishing minigame, its time-speed changes and the mod's loss-of-control hook inside
 * lockstep. Transpile_FishWindow turns the job driver's WindowStack.Add and IsOpen calls into
 * FishOpen and FishIsOpen. In deterministic code these record the pawn's controller in
 * activeFishing on every machine and add the window only on that controller's machine. On that
 * machine, Prefix_FishResolve and Prefix_FishPreClose turn the dialog's result into a "ps.fish"
 * command. ExecFish checks the command against activeFishing before granting skill and resolving
 * the catch everywhere, and Prefix_RevokeControl releases the slot of a pawn its player can no
 * longer control.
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
using UnityEngine;
using Verse;
using Verse.Sound;

namespace ProgressionMP.Compat;

public sealed partial class PerspectiveShiftCompat
{
    // ---------------- fishing minigame, time speed, loss of control ----------------
    // The minigame window opens only for the fishing pawn's controller, its result comes back
    // as a command, and the catch is resolved for everyone.

    private static readonly MethodInfo m_wsAdd = AccessTools.Method(typeof(WindowStack), nameof(WindowStack.Add), new[] { typeof(Window) });
    private static readonly MethodInfo m_wsIsOpen = AccessTools.Method(typeof(WindowStack), nameof(WindowStack.IsOpen), new[] { typeof(Window) });
    /// <summary>
    /// Setter of TickManager.CurTimeSpeed; Transpile_LocalTimeSpeed swaps calls to it for
    /// SetTimeSpeedOutsideSession.
    /// </summary>
    private static readonly MethodInfo m_setTimeSpeed = AccessTools.PropertySetter(typeof(TickManager), nameof(TickManager.CurTimeSpeed));

    /// <summary>
    /// The window calls are instance calls whose receiver and argument are already on the stack, so
    /// a static replacement taking (WindowStack, Window) consumes the same stack and the rest of
    /// the IL is left as it was.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpile_FishWindow(IEnumerable<CodeInstruction> instructions)
    {
        foreach (CodeInstruction ci in instructions)
        {
            if ((ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt) && ci.operand is MethodInfo m)
            {
                if (m == m_wsAdd)
                {
                    // A static method cannot be the target of callvirt, so the opcode becomes call
                    // along with the new operand.
                    ci.opcode = OpCodes.Call;
                    ci.operand = AccessTools.Method(typeof(PerspectiveShiftCompat), nameof(FishOpen));
                }
                else if (m == m_wsIsOpen)
                {
                    ci.opcode = OpCodes.Call;
                    ci.operand = AccessTools.Method(typeof(PerspectiveShiftCompat), nameof(FishIsOpen));
                }
            }
            yield return ci;
        }
    }

    /// <summary>
    /// Same rewrite for the time-speed setter: the TickManager receiver and the TimeSpeed value on
    /// the stack become SetTimeSpeedOutsideSession's two arguments.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpile_LocalTimeSpeed(IEnumerable<CodeInstruction> instructions)
    {
        foreach (CodeInstruction ci in instructions)
        {
            if ((ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt) && ci.operand is MethodInfo m && m == m_setTimeSpeed)
            {
                ci.opcode = OpCodes.Call;
                ci.operand = AccessTools.Method(typeof(PerspectiveShiftCompat), nameof(SetTimeSpeedOutsideSession));
            }
            yield return ci;
        }
    }

    public static void SetTimeSpeedOutsideSession(TickManager tm, TimeSpeed speed)
    {
        // In a session the dialog's speed change is dropped, so the game speed stays the same on
        // every machine.
        if (Session.InSession) return;
        tm.CurTimeSpeed = speed;
    }

    /// <summary>
    /// Outside lockstep, outside deterministic code, or for any window other than the fishing
    /// dialog, this behaves exactly as WindowStack.Add.
    /// </summary>
    public static void FishOpen(WindowStack stack, Window window)
    {
        var self = Instance;
        if (self == null || !Lockstep.Active || !Lockstep.InDeterministic || window == null || window.GetType() != self.fishDialogType)
        {
            stack.Add(window);
            return;
        }
        Pawn pawn = self.f_fishPawn.GetValue(window) as Pawn;
        int controller = self.ControllerId(pawn);
        // A pawn with no controller gets no minigame: the window is never added and no
        // activeFishing entry is made, so FishIsOpen reports false for it.
        if (pawn == null || controller < 0)
        {
            JobAudit.Note("fishing: " + (pawn?.ThingID ?? "?") + " has no player; minigame skipped");
            return;
        }
        // Runs in deterministic code, so every machine records the same pawn-to-player entry;
        // ExecFish later accepts a result only from this player.
        self.activeFishing[pawn.thingIDNumber] = controller;
        JobAudit.Note("fishing: " + pawn.ThingID + " hooked a fish, minigame for " + Session.PlayerName(controller));
        // Only the controller's machine shows the window. RunLocal queues it until FrameUpdate, so
        // the dead check is made at that later moment.
        if (controller == Session.LocalPlayerId)
            self.RunLocal(() => { if (!pawn.Dead) Find.WindowStack.Add(window); });
    }

    /// <summary>
    /// In deterministic code the answer comes from activeFishing and not from the local window
    /// stack, so every machine gets the same answer although only one of them has the window.
    /// </summary>
    public static bool FishIsOpen(WindowStack stack, Window window)
    {
        var self = Instance;
        if (self == null || !Lockstep.Active || !Lockstep.InDeterministic || window == null || window.GetType() != self.fishDialogType)
            return stack.IsOpen(window);
        Pawn pawn = self.f_fishPawn.GetValue(window) as Pawn;
        if (pawn == null || !self.activeFishing.TryGetValue(pawn.thingIDNumber, out int player)) return false;
        // The minigame stays open while the recorded player still controls the pawn. If control
        // moved to another player, or to nobody (-1), the entry is dropped and every machine sees
        // it as closed.
        if (self.ControllerId(pawn) == player) return true;
        self.activeFishing.Remove(pawn.thingIDNumber);
        JobAudit.Note($"fishing: {pawn.ThingID} minigame ended, {Session.PlayerName(player)} no longer controls the pawn");
        return false;
    }

    /// <summary>
    /// __0 is the win flag. On the controller's machine the dialog's local result display is set up
    /// by hand (resolved, won, result timer, escape sound and message), and the catch is left to
    /// the "ps.fish" command.
    /// </summary>
    private static bool Prefix_FishResolve(Window __instance, bool __0)
    {
        var self = Instance;
        // Outside lockstep, or inside deterministic code, the dialog's own Resolve runs.
        if (self == null || !Lockstep.Active || Lockstep.InDeterministic) return true;
        // A second Resolve on the same dialog does nothing, so at most one result is sent per
        // dialog.
        if (self.f_fishResolved.GetValue(__instance) is bool resolved && resolved) return false;
        // Stopping the reel sound is best-effort; the optional members are used only when they
        // were found at init.
        try { self.m_fishStopReel?.Invoke(__instance, null); } catch { }
        self.f_fishResolved.SetValue(__instance, true);
        self.f_fishWon?.SetValue(__instance, __0);
        self.f_fishResultTimer?.SetValue(__instance, __0 ? 0.55f : 1.1f);
        Pawn pawn = self.f_fishPawn.GetValue(__instance) as Pawn;
        if (!__0)
        {
            DefDatabase<SoundDef>.GetNamedSilentFail("PS_FishEscape")?.PlayOneShotOnCamera();
            Messages.Message((string)"PS_FishingEscapedMessage".Translate(), pawn, MessageTypeDefOf.RejectInput, false);
        }
        // The outcome byte sent is FishWon or FishLost, matching __0.
        self.SendFishResult(__instance, __0 ? FishWon : FishLost);
        return false;
    }

    /// <summary>
    /// A dialog closed before any result sends FishAbandoned, so activeFishing is cleared on every
    /// machine. This prefix returns nothing, so PreClose itself still runs.
    /// </summary>
    private static void Prefix_FishPreClose(Window __instance)
    {
        var self = Instance;
        if (self == null || !Lockstep.Active || Lockstep.InDeterministic) return;
        // Marked resolved first, so a Resolve arriving after the close sends nothing more.
        if (self.f_fishResolved.GetValue(__instance) is bool resolved && resolved) return;
        self.f_fishResolved.SetValue(__instance, true);
        self.SendFishResult(__instance, FishAbandoned);
    }

    /// <summary>
    /// Payload order is pawn, cell x, y, z, then the outcome byte, which ExecFish reads back in the
    /// same order. A dialog without a cell sends IntVec3.Invalid.
    /// </summary>
    private void SendFishResult(Window dialog, byte outcome)
    {
        Pawn pawn = f_fishPawn.GetValue(dialog) as Pawn;
        if (pawn == null) return;
        IntVec3 cell = f_fishCell.GetValue(dialog) is IntVec3 c ? c : IntVec3.Invalid;
        ByteWriter w = new ByteWriter();
        SyncSerializer.Write(w, pawn);
        w.WriteInt(cell.x);
        w.WriteInt(cell.y);
        w.WriteInt(cell.z);
        w.WriteByte(outcome);
        Session.SendCommand("ps.fish", w.ToArray());
    }

    private void ExecFish(SyncCommand cmd, ByteReader r)
    {
        Pawn pawn = SyncSerializer.Read(r) as Pawn;
        IntVec3 cell = new IntVec3(r.ReadInt(), r.ReadInt(), r.ReadInt());
        byte outcome = r.ReadByte();
        // A result is applied only if the sender is the player recorded for this pawn. Because the
        // entry is removed right after, a duplicate or late second result is ignored as well.
        if (pawn == null || !activeFishing.TryGetValue(pawn.thingIDNumber, out int player) || player != cmd.playerId)
        {
            JobAudit.Note("ps.fish: ignored, no minigame of " + Session.PlayerName(cmd.playerId) + " on " + (pawn?.ThingID ?? "?"));
            return;
        }
        activeFishing.Remove(pawn.thingIDNumber);
        JobAudit.Note($"ps.fish: {pawn.ThingID} {(outcome == FishWon ? "caught" : outcome == FishLost ? "lost" : "abandoned")} at {cell}");
        // An abandoned minigame, or a pawn that died or despawned meanwhile, only clears the
        // entry; no skill and no catch.
        if (outcome == FishAbandoned || pawn.Dead || !pawn.Spawned) return;
        // Animals skill experience: 260 for a catch, 60 for a lost fish.
        pawn.skills?.Learn(SkillDefOf.Animals, outcome == FishWon ? 260f : 60f, false, false);
        if (outcome == FishWon)
        {
            // Game.CurrentMap reports the pawn's map while ResolveCatch runs (Patch_CurrentMap);
            // EndCommand clears it again.
            forcedCurrentMap = pawn.Map;
            try { m_resolveCatch.Invoke(null, new object[] { pawn, cell }); }
            catch (Exception e) { PMPLog.ErrorOnce("Perspective Shift fishing: " + (e.InnerException ?? e), 23089); }
        }
    }

    // A controlled pawn that dies, is kidnapped or leaves direct control releases its slot;
    // its player is offered another pawn.
    private static bool Prefix_RevokeControl(Pawn __0)
    {
        // Outside lockstep the mod's own RevokeControl runs unchanged; in lockstep it never runs.
        var self = Instance;
        if (self == null || !Lockstep.Active) return true;
        Pawn pawn = __0;
        // Outside deterministic code the call is swallowed, so only the replayed call on every
        // machine releases a slot.
        if (!Lockstep.InDeterministic || pawn == null) return false;
        int controller = self.ControllerId(pawn);
        // A pawn no player controls has no slot to release.
        if (controller < 0) return false;
        // While the mod's CurrentMode field reads 1, a living pawn that is not kidnapped keeps its
        // controller.
        if (f_currentMode != null && Convert.ToInt32(f_currentMode.GetValue(null)) == 1 && !pawn.Dead && !KidnapUtility.IsKidnapped(pawn)) return false;
        JobAudit.Note($"{Session.PlayerName(controller)} lost control of {pawn.ThingID} ({(pawn.Dead ? "dead" : pawn.Downed ? "downed" : "gone")})");
        // keepMapping false also forgets the saved player-to-pawn mapping, so the pawn is not
        // given back on the next load.
        self.ReleaseFor(controller, false);
        // Only the player who lost the pawn sees the message. The chooser opens only if Candidates
        // yields at least one free colonist.
        if (controller == Session.LocalPlayerId)
            self.RunLocal(() =>
            {
                Messages.Message((string)"PS_LostControl".Translate(), MessageTypeDefOf.NegativeEvent, true);
                if (Candidates().Any()) ProgressionMP.UI.Dialog_ChooseCharacter.Open();
            });
        return false;
    }
}
