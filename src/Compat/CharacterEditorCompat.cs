using System;
using System.Linq;
using HarmonyLib;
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
    // machine refuses the same commands while someone edits, and the host takes the edited world
    // only from that player: the edits are sent once this machine has run its own ce.open.
    public sealed class CharacterEditorCompat : CompatModule
    {
        private const string OpenHandler = "ce.open";
        private const string CloseHandler = "ce.close";
        private const string EditorNamespace = "CharacterEditor";

        public override string Name => "Character Editor";
        public override string PackageId => "void.charactereditor";

        /// <summary>
        /// The player every machine agrees is editing, or -1.
        /// </summary>
        private static int editor = -1;

        /// <summary>
        /// The editor window is open on this machine, or was closed before every machine agreed.
        /// </summary>
        private static bool localOpen;

        /// <summary>
        /// This machine's player has the Character Editor open; their calls are not intercepted.
        /// </summary>
        public static bool LocalEditing => Session.InSession && localOpen;

        /// <summary>
        /// This machine must not tick or run commands: its player edits with the agreement of the
        /// others.
        /// </summary>
        public static bool HoldSim => Session.InSession && localOpen && editor == Session.LocalPlayerId;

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
        public static bool AllowCommand(SyncCommand cmd) =>
            editor < 0 || cmd.handler == OpenHandler || cmd.handler == CloseHandler;

        public override void Init()
        {
            if (!AccessTools.AllTypes().Any(IsEditorType))
                throw new Exception("no Character Editor window found");
            CommandHandlers.Register(OpenHandler, ExecOpen);
            CommandHandlers.Register(CloseHandler, ExecClose);
        }

        public override void FrameUpdate()
        {
            // Windows come and go while a world loads; AfterWorldLoaded starts over.
            if (!Lockstep.Active || Session.Loading) return;
            bool open = EditorOpen();
            if (open && !localOpen)
            {
                localOpen = true;
                Session.SendCommand(OpenHandler);
                return;
            }
            // A window closed before this machine ran its ce.open counts as open until it has.
            if (open || !localOpen || editor != Session.LocalPlayerId) return;
            localOpen = false;
            if (Session.IsHost)
            {
                Session.AddChat("You finished in the Character Editor. Everyone reloads with the changes.");
                Session.HostBeginReload("Character Editor changes by " + Session.LocalName);
            }
            else
            {
                Session.ClientSendEditedWorld();
            }
        }

        public override void AfterWorldLoaded()
        {
            // Everyone plays the loaded world now. A window still open is sent as opened again by
            // FrameUpdate, after this client has told the host it is ready.
            editor = -1;
            localOpen = false;
        }

        /// <summary>
        /// Host only: an editor who leaves frees the game for everyone, through the stream.
        /// </summary>
        public override void OnPlayerLeft(int playerId)
        {
            if (editor == playerId) Session.HostSendSystemCommand(playerId, CloseHandler);
        }

        private static void ExecOpen(SyncCommand cmd, ByteReader r)
        {
            if (editor >= 0) return;
            editor = cmd.playerId;
            Session.AddChat(Session.PlayerName(editor) + " opened the Character Editor. The game waits until they close it.");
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
