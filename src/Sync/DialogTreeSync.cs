using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ProgressionMP.Net;
using RimWorld;
using Verse;

namespace ProgressionMP.Sync;

/// <summary>
/// Syncs dialog-node-tree (Dialog_NodeTree) dialogs.
///
/// A choice made in a synced dialog is not run where it was clicked: it is sent to the host as a
/// command and run on every machine. Machines that never opened the dialog rebuild it from the
/// letter it belongs to, without showing it, and run the choice on that copy.
/// </summary>
public static class DialogTreeSync
{
    /// <summary>
    /// Command name for choice commands; the same string is used to register the handler and to
    /// send, so it must match on every machine.
    /// </summary>
    private const string Handler = "pmp.dia";

    /// <summary>The key each synced dialog on this machine is known by.</summary>
    private static readonly Dictionary<Dialog_NodeTree, string> keyOf = new();

    /// <summary>The dialog a choice command is run on, by key.</summary>
    private static readonly Dictionary<string, Dialog_NodeTree> execOf = new();

    /// <summary>Keys of dialogs whose choice has been sent and has not come back yet.</summary>
    private static readonly HashSet<string> inFlight = new();

    /// <summary>
    /// Keys of dialogs opened in a deterministic tick are numbered from zero within each tick. If
    /// every machine opens them in the same order, every machine gets the same key, e.g. the second
    /// dialog in tick 60000 is "D:60000:1".
    /// </summary>
    private static int detTick = -1;
    private static int detCount;

    /// <summary>Dialogs opened from a letter on this machine, by key.</summary>
    private static readonly Dictionary<string, Dialog_NodeTree> shownOf = new();

    /// <summary>Counts the dialogs opened from letters, so that their keys differ.</summary>
    private static int openCounter;

    /// <summary>The letter OpenLetter is running for, so the dialog made in it is theirs.</summary>
    private static Letter openingLetter;

    /// <summary>
    /// Set while OpenLetter is run on purpose, to find out which dialog a letter builds without
    /// showing it (so the command carrying a choice can rebuild that dialog on a machine the
    /// letter has not been opened on).
    /// </summary>
    private static bool capturing;
    /// <summary>
    /// The dialog the capture prefix took from WindowStack.Add instead of showing it; the last one
    /// added wins.
    /// </summary>
    private static Dialog_NodeTree captured;

    /// <summary>Set while a choice command runs an option, so the Activate patch lets that through.</summary>
    private static bool passthrough;

    /// <summary>
    /// Used both as the greyed-out reason and as the message shown when a click is refused.
    /// </summary>
    public const string HostOnlyReason = "Only the host can choose event options.";

    /// <summary>The disabled reason an option had before the greying replaced it for one draw.</summary>
    private static string savedReason;

    public static void Init()
    {
        CommandHandlers.Register(Handler, Exec);

        var h = PMPMod.Harmony;

        // A priority above Priority.First puts this prefix ahead of others, so capturing and
        // keying decide before them.
        h.Patch(AccessTools.Method(typeof(WindowStack), nameof(WindowStack.Add)),
            prefix: new HarmonyMethod(typeof(DialogTreeSync), nameof(Prefix_WindowAdd)) { priority = 1000 });
        // Runs first so a synced click is stopped before other prefixes act on it.
        h.Patch(AccessTools.Method(typeof(DiaOption), nameof(DiaOption.Activate)),
            prefix: new HarmonyMethod(typeof(DialogTreeSync), nameof(Prefix_Activate)) { priority = Priority.First });

        var optOnGui = AccessTools.Method(typeof(DiaOption), nameof(DiaOption.OptOnGUI));
        // Without OptOnGUI only the greying is lost; choices are still routed through the host.
        if (optOnGui != null)
            h.Patch(optOnGui,
                prefix: new HarmonyMethod(typeof(DialogTreeSync), nameof(Prefix_OptOnGUI)),
                finalizer: new HarmonyMethod(typeof(DialogTreeSync), nameof(Finalizer_OptOnGUI)));

        var count = 0;
        // DeclaredMethod only returns a body a type declares itself, so each OpenLetter body is
        // patched once. Letter is added because AllSubclasses leaves it out.
        foreach (var type in GenTypes.AllSubclasses(typeof(Letter)).Concat(new[] { typeof(Letter) }))
        {
            var open = AccessTools.DeclaredMethod(type, nameof(Letter.OpenLetter));
            if (open == null || open.IsAbstract || open.GetMethodBody() == null)
                continue;

            // One letter type failing to patch does not stop the others from being watched.
            try
            {
                h.Patch(open,
                    prefix: new HarmonyMethod(typeof(DialogTreeSync), nameof(Prefix_OpenLetter)),
                    finalizer: new HarmonyMethod(typeof(DialogTreeSync), nameof(Finalizer_OpenLetter)));
                count++;
            }
            catch (Exception e)
            {
                PMPLog.Warning("Dialog sync: could not patch " + type.Name + ".OpenLetter: " + e.Message);
            }
        }

        PMPLog.Message($"Dialog sync: {count} letter types watched.");
    }

    /// <summary>Everything tracked here belongs to the world being left.</summary>
    public static void ResetForLoad()
    {
        keyOf.Clear();
        execOf.Clear();
        shownOf.Clear();
        inFlight.Clear();
        openingLetter = null;
        capturing = false;
        captured = null;
        detTick = -1;
        detCount = 0;
    }

    /// <summary>
    /// The outer letter is kept in __state, so an override that calls base OpenLetter still leaves
    /// the outer letter in place afterwards.
    /// </summary>
    private static void Prefix_OpenLetter(Letter __instance, out Letter __state)
    {
        __state = openingLetter;
        openingLetter = __instance;
    }

    private static Exception Finalizer_OpenLetter(Exception __exception, Letter __state)
    {
        // Restored even when OpenLetter throws; otherwise later dialogs would be keyed to a letter
        // that is no longer opening.
        openingLetter = __state;
        return __exception;
    }

    /// <summary>
    /// Gives every dialog opened during lockstep a key: one opened inside a deterministic tick is
    /// keyed by tick and order and is run on directly, one opened from a letter is keyed by the
    /// letter and this player. While capturing, the dialog is taken instead of shown.
    /// </summary>
    private static bool Prefix_WindowAdd(Window window)
    {
        if (window is not Dialog_NodeTree dialog || !Lockstep.Active)
            return true;

        // Checked before any key is given, so a rebuilt copy never gets a key or a counter number
        // of its own.
        if (capturing)
        {
            captured = dialog;
            return false;
        }

        // A dialog added again keeps its first key.
        if (keyOf.ContainsKey(dialog))
            return true;

        if (Lockstep.InDeterministic)
        {
            // Copies opened while randomness is isolated are thrown away again, and must not
            // take numbers from the sequence the other dialogs' keys come from.
            if (RandIsolation.Isolating)
                return true;

            var tick = Find.TickManager.TicksGame;
            if (tick != detTick)
            {
                detTick = tick;
                detCount = 0;
            }
            keyOf[dialog] = "D:" + tick + ":" + (detCount++);
            // Each machine holds its own instance under the shared key, so a choice runs on it
            // directly.
            execOf[keyOf[dialog]] = dialog;
            return true;
        }

        if (openingLetter != null)
        {
            // The letter ID, this player and a counter keep keys apart when two players open the
            // same letter, or one player reopens it, e.g. "L:42:3:7".
            var key = "L:" + openingLetter.ID + ":" + Session.LocalPlayerId + ":" + (++openCounter);
            keyOf[dialog] = key;
            // Only shownOf is filled, so the choice runs on a captured copy on every machine, this
            // one included, and the shown copy then follows it.
            shownOf[key] = dialog;
        }

        // Dialogs that are neither deterministic nor from a letter stay unkeyed and work locally.
        return true;
    }

    /// <summary>Whether a synced dialog is drawn on a machine that is not the host's.</summary>
    private static bool HostChooses(Dialog_NodeTree d) =>
        d != null && Lockstep.Active && Session.InSession && !Session.IsHost
        && d is not Dialog_Negotiation && keyOf.ContainsKey(d);

    /// <summary>A close option with nothing behind it.</summary>
    private static bool IsPlainClose(DiaOption o) =>
        o.resolveTree && o.action == null && o.link == null && o.linkLateBind == null;

    /// <summary>
    /// Greys out the options of a synced dialog on machines other than the host's, except a plain
    /// close; the option's own disabled state is put back once it is drawn.
    /// </summary>
    private static void Prefix_OptOnGUI(DiaOption __instance, out bool __state)
    {
        __state = false;
        // Options that are already disabled keep their own reason. __state tells the finalizer
        // whether anything needs putting back.
        if (__instance.disabled || !HostChooses(__instance.dialog as Dialog_NodeTree) || IsPlainClose(__instance))
            return;

        // A single slot is enough only while option draws do not nest; the finalizer empties it
        // after every draw.
        savedReason = __instance.disabledReason;
        __instance.disabled = true;
        __instance.disabledReason = HostOnlyReason;
        __state = true;
    }

    private static Exception Finalizer_OptOnGUI(Exception __exception, DiaOption __instance, bool __state)
    {
        if (__state)
        {
            // Only reached for options that were enabled before, so false is their original state.
            __instance.disabled = false;
            __instance.disabledReason = savedReason;
            savedReason = null;
        }
        return __exception;
    }

    /// <summary>
    /// A click on a synced dialog's option is sent as a command instead of being run, and runs on
    /// every machine once it comes back.
    /// </summary>
    private static bool Prefix_Activate(DiaOption __instance)
    {
        // passthrough lets Exec's own Activate call through.
        if (passthrough || !Lockstep.ShouldIntercept)
            return true;

        // Unkeyed dialogs are not synced and run locally.
        if (__instance.dialog is not Dialog_NodeTree dialog || !keyOf.TryGetValue(dialog, out var key))
            return true;

        if (HostChooses(dialog))
        {
            // A plain close only closes this machine's copy
            if (IsPlainClose(__instance))
            {
                // Closing forgets the local copy, so a later choice for this key does not try to
                // move a closed dialog.
                keyOf.Remove(dialog);
                shownOf.Remove(key);
                // The close action is left to the host's choice, which runs it on every machine;
                // a copy kept in execOf gets it back for that.
                var closeAction = dialog.closeAction;
                dialog.closeAction = null;
                dialog.Close();
                dialog.closeAction = closeAction;
                return false;
            }

            Messages.Message(HostOnlyReason, MessageTypeDefOf.RejectInput, historical: false);
            return false;
        }

        // The option is sent as its index in the current node. An option not in that list runs
        // locally.
        var optionIndex = dialog.curNode?.options?.IndexOf(__instance) ?? -1;
        if (optionIndex < 0)
            return true;

        // A choice for this dialog is on its way already
        if (!inFlight.Add(key))
            return false;

        var w = new ByteWriter();
        w.WriteString(key);
        w.WriteInt(optionIndex);
        // Not run here; it runs when the command comes back, on this machine as well.
        Session.SendCommand(Handler, w.ToArray());
        return false;
    }

    private static void Exec(SyncCommand cmd, ByteReader r)
    {
        var key = r.ReadString();
        var optionIndex = r.ReadInt();

        // Cleared before anything can be skipped, so a skipped command still frees the key for
        // another click.
        inFlight.Remove(key);

        // The dialog this machine shows its player for the same key, if any
        shownOf.TryGetValue(key, out var shown);

        if (!execOf.TryGetValue(key, out var dialog))
        {
            // Only a dialog opened from a letter can be rebuilt here: the letter is opened again
            // without showing anything, and the dialog it would show is captured
            var parts = key.Split(':');
            // Split always yields at least one part, so parts[0] is safe. Deterministic keys with
            // no instance here cannot be rebuilt.
            if (parts[0] != "L" || parts.Length < 2 || !int.TryParse(parts[1], out var letterId))
            {
                PMPLog.Warning("Dialog choice skipped: dialog " + key + " is not open on this machine.");
                return;
            }

            var letter = PlayerChoiceSync.LetterById(letterId);
            if (letter == null)
            {
                // A dialog with no letter behind it any more still closes
                if (shown != null)
                    shown.Close(false);
                return;
            }

            // The WindowStack.Add prefix takes the dialog instead of showing it. The finally
            // clears the flag even if OpenLetter throws, so later dialogs are shown again.
            capturing = true;
            captured = null;
            try
            {
                letter.OpenLetter();
            }
            catch (Exception e)
            {
                PMPLog.Warning($"Dialog choice: reopening letter {letterId} failed: {e.Message}");
            }
            finally
            {
                capturing = false;
            }

            dialog = captured;
            captured = null;
            if (dialog == null)
            {
                PMPLog.Warning($"Dialog choice skipped: letter {letterId} has no dialog.");
                return;
            }
            // Kept until the tree closes, so any further choice on the same dialog (same key)
            // acts on this instance instead of reopening the letter again
            execOf[key] = dialog;
        }

        // Machines whose dialog shows a different node may have fewer options; the choice is
        // skipped rather than running another option.
        if (dialog.curNode?.options is not { } options || optionIndex >= options.Count)
        {
            PMPLog.Warning($"Dialog choice skipped: option {optionIndex} not in dialog {key}.");
            return;
        }

        var option = options[optionIndex];
        // Points the option at the dialog the choice runs on, which may be a captured copy.
        option.dialog = dialog;
        // Read before Activate, which may close the dialog.
        var wasOpen = Find.WindowStack.IsOpen(dialog);

        passthrough = true;
        try
        {
            option.Activate();
        }
        finally
        {
            passthrough = false;
        }

        var resolved = option.resolveTree;
        if (resolved)
        {
            // A dialog that was never shown still runs what closing it would have run
            if (!wasOpen)
                dialog.closeAction?.Invoke();

            // Dropped so that a later command with the same key finds nothing and rebuilds the
            // dialog from the letter.
            execOf.Remove(key);
            keyOf.Remove(dialog);
        }

        // The copy shown to this machine's player follows the one the choice ran on
        if (shown != null && shown != dialog)
        {
            if (resolved)
            {
                // Cleared because the copy the choice ran on has already run the close action;
                // without this it would run twice on this machine.
                shown.closeAction = null;
                shown.Close(false);
                keyOf.Remove(shown);
                shownOf.Remove(key);
                return;
            }

            // Keeps the shown copy on the same node, so the next option index refers to the same
            // options.
            if (shown.curNode != dialog.curNode)
                shown.GotoNode(dialog.curNode);
        }
    }
}
