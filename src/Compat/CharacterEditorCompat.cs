using System;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using ProgressionMP.Net;
using ProgressionMP.Sync;

namespace ProgressionMP.Compat
{
    // Character Editor changes pawns straight from its window, in ways no command can carry. In a
    // session the player who opens it edits this machine's copy of the world, not intercepted,
    // while the game waits for everyone; when the window closes, everyone reloads from the edited
    // world. A client sends its world to the host; the host's own edits are already in the world
    // it reloads from. Which player edits is agreed through the command stream (ce.open), so every
    // machine refuses the same commands while someone edits.
    public sealed class CharacterEditorCompat : CompatModule
    {
        private const string OpenHandler = "ce.open";
        private const string CloseHandler = "ce.close";
        private const string EditorNamespace = "CharacterEditor";

        /// <summary>
        /// How long a client waits for the host's reload after sending its edited world before it
        /// asks for a resync instead.
        /// </summary>
        private const float ReloadWait = 15f;

        public override string Name => "Character Editor";
        public override string PackageId => "void.charactereditor";

        /// <summary>
        /// The player every machine agrees is editing, or -1.
        /// </summary>
        private static int editor = -1;

        /// <summary>
        /// The editor window is open on this machine.
        /// </summary>
        private static bool localOpen;

        /// <summary>
        /// A client sent its edited world and holds until the host's reload arrives.
        /// </summary>
        private static bool awaitingReload;
        private static float resyncAt;

        /// <summary>
        /// This machine's player has the Character Editor open; their calls are not intercepted.
        /// </summary>
        public static bool LocalEditing => Session.InSession && localOpen;

        /// <summary>
        /// This machine must not tick or run commands: its player edits with the agreement of the
        /// others, or it waits for the world its edits went into.
        /// </summary>
        public static bool HoldSim =>
            Session.InSession && ((localOpen && editor == Session.LocalPlayerId) || awaitingReload);

        /// <summary>
        /// The host stops ticking while any player edits.
        /// </summary>
        public static bool WorldLocked => Session.InSession && editor >= 0;

        /// <summary>
        /// The host accepts an edited world only from the player who edits.
        /// </summary>
        public static bool IsEditor(int playerId) => editor >= 0 && editor == playerId;

        /// <summary>
        /// While a player edits, no command but this module's own runs: the edited world replaces
        /// whatever they would change.
        /// </summary>
        public static bool AllowCommand(SyncCommand cmd)
        {
            if (editor < 0 || cmd.handler == OpenHandler || cmd.handler == CloseHandler) return true;
            if (cmd.playerId == Session.LocalPlayerId)
                Messages.Message($"{Session.PlayerName(editor)} is using the Character Editor. Your action was not carried out.", MessageTypeDefOf.RejectInput, false);
            return false;
        }

        public override void Init()
        {
            if (!AccessTools.AllTypes().Any(IsEditorType))
                throw new Exception("no Character Editor window found");
            CommandHandlers.Register(OpenHandler, ExecOpen);
            CommandHandlers.Register(CloseHandler, ExecClose);
        }

        public override string StatusLine =>
            editor >= 0 ? $"Character Editor: {Session.PlayerName(editor)} is editing, the game waits" : null;

        public override void FrameUpdate()
        {
            // Windows come and go while a world loads; AfterWorldLoaded looks again.
            if (!Lockstep.Active || Session.Loading) return;
            if (awaitingReload && Time.realtimeSinceStartup > resyncAt)
            {
                // The host did not take the edited world, for example because it came too late.
                // This machine's world has the edits in it, so it is fetched again.
                resyncAt = Time.realtimeSinceStartup + ReloadWait;
                Session.RequestResync();
            }
            bool open = EditorOpen();
            if (open == localOpen) return;
            localOpen = open;
            if (open)
            {
                Session.SendCommand(OpenHandler);
                return;
            }
            if (Session.IsHost)
            {
                Session.AddChat("You finished in the Character Editor. Everyone reloads with the changes.");
                Session.HostBeginReload("Character Editor changes by " + Session.LocalName);
            }
            else
            {
                Session.ClientSendEditedWorld();
                awaitingReload = true;
                resyncAt = Time.realtimeSinceStartup + ReloadWait;
            }
        }

        public override void AfterWorldLoaded()
        {
            // Everyone plays the loaded world now. A window still open edits again.
            editor = -1;
            awaitingReload = false;
            localOpen = EditorOpen();
            if (localOpen) Session.SendCommand(OpenHandler);
        }

        /// <summary>
        /// Host only: an editor who leaves frees the game for everyone, through the stream.
        /// </summary>
        public override void OnPlayerLeft(int playerId)
        {
            if (editor == playerId) Session.HostSendSystemCommand(playerId, CloseHandler);
        }

        public override void OnSessionEnded()
        {
            editor = -1;
            awaitingReload = false;
        }

        private static void ExecOpen(SyncCommand cmd, ByteReader r)
        {
            if (editor < 0)
            {
                editor = cmd.playerId;
                Session.AddChat(Session.PlayerName(editor) + " opened the Character Editor. The game waits until they close it.");
            }
            else if (editor != cmd.playerId && cmd.playerId == Session.LocalPlayerId)
            {
                Messages.Message($"{Session.PlayerName(editor)} is already using the Character Editor. Changes you make now are not kept.", MessageTypeDefOf.RejectInput, false);
            }
        }

        private static void ExecClose(SyncCommand cmd, ByteReader r)
        {
            if (editor == cmd.playerId) editor = -1;
        }

        private static bool IsEditorType(Type t) =>
            t != null && typeof(Window).IsAssignableFrom(t) && t.Namespace != null && t.Namespace.StartsWith(EditorNamespace);

        private static bool EditorOpen()
        {
            var stack = Find.WindowStack;
            if (stack == null) return false;
            foreach (Window w in stack.Windows)
                if (IsEditorType(w?.GetType())) return true;
            return false;
        }
    }
}
