/*
 * Runs one multiplayer session, as host or as client, and drives it from Update, which first polls
 * world loading and then pumps the host's or the client's network queues. The host owns the world.
 * Each reload increases Epoch, saves the game, sends the compressed save with seed, config and
 * player list to every client, and loads the same file itself, so all sides start from one state.
 * Commands from any player queue on the host, get the current tick and a per-epoch sequence
 * number, and are broadcast and executed there, while clients queue them in Stream and follow the
 * host's tick target. Load-time and per-tick state hashes are compared to detect desyncs, and most
 * epoch-tagged packets from another epoch are ignored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ProgressionMP.Compat;
using ProgressionMP.Net;
using ProgressionMP.Sync;
using ProgressionMP.UI;
using RimWorld;
using UnityEngine;
using Verse;

namespace ProgressionMP
{
    /// <summary>
    /// Static state, so a game process holds at most one session; StartHost and Join both return
    /// early while InSession is true.
    /// </summary>
    public static class Session
    {
        public static Role Role { get; private set; } = Role.None; // role of the current session
        /// <summary>
        /// The host is always 0. A client learns its id from the Welcome packet, and Stop resets it
        /// to -1.
        /// </summary>
        public static int LocalPlayerId { get; private set; } = -1; // this client's player id
        /// <summary>
        /// Players[0] is the host's own entry, added first in StartHost with no connection;
        /// OnWorldLoaded writes through Players[0] on that basis.
        /// </summary>
        public static readonly List<PlayerInfo> Players = new List<PlayerInfo>(); // all players, host first
        public static SessionConfig Config = new SessionConfig(); // lag limit, checksum and CAI update intervals, copied from the host
        public static string Status = ""; // short message shown in the UI

        /// <summary>
        /// Role.None doubles as the "not in a session" flag; Update, SendCommand, SendChat and Stop
        /// all check it first.
        /// </summary>
        public static bool InSession => Role != Role.None;
        public static bool IsHost => Role == Role.Host;
        public static bool IsClient => Role == Role.Client;
        public static string LocalName => PMPMod.Settings.Username; // every client keeps its own name, set in the Progression settings
        /// <summary>
        /// Incremented by every HostBeginReload on the host and overwritten from each Reload packet
        /// on clients.
        /// </summary>
        public static int Epoch { get; private set; } // world generation. Host and every client must agree on it, otherwise no input is executed
        /// <summary>
        /// Set by every reload and cleared in HostCheckAllReady once every entry in Players is
        /// ready.
        /// </summary>
        public static bool WaitingForReady { get; private set; } // host only: somebody has not loaded the world yet
        public static bool Loading => loadPending;
        /// <summary>
        /// Reset to 0 on each reload and afterwards changed only by TickTarget packets that carry
        /// the current epoch.
        /// </summary>
        public static int HostTargetTick { get; private set; } // client only: newest tick target received from host
        public static readonly List<string> ChatLog = new List<string>();
        public static int DesyncTick = -1;     // tick we disagreed on (seq or state), -1 = in sync
        public static string DesyncInfo;       // description shown in the UI
        public static string SaveFingerprint { get; private set; } = "-"; // short hash of the save of the current epoch

        static Server server;
        static Connection hostConn; // client: connection to the host
        static readonly List<Connection> handshaking = new List<Connection>(); // host: connected, not checked yet
        static readonly List<GameDataCheck> gameDataChecks = new List<GameDataCheck>(); // host: asked the client for its def lists
        const float GameDataListTimeout = 30f; // the client's def lists are large; give them this long before rejecting
        /// <summary>
        /// Pending def-list comparison for a client whose mod list matched but whose per-mod def
        /// hashes did not. When the list arrives or the deadline passes the client is rejected; if
        /// its connection closes first the entry is simply removed.
        /// </summary>
        private sealed class GameDataCheck
        {
            public Connection conn;
            public string name;
            public List<string> mods; // mods whose defs differ
            /// <summary>
            /// Compared with Time.realtimeSinceStartup, so pausing the game does not stop this
            /// timer.
            /// </summary>
            public float deadline;
        }
        static readonly Queue<SyncCommand> hostPending = new Queue<SyncCommand>(); // host: commands waiting for the next flush
        /// <summary>
        /// Reset to 0 by every reload; together with Epoch it numbers every command the host
        /// broadcasts.
        /// </summary>
        static int nextSeq;      // host: seq counter
        /// <summary>
        /// Tick of the last TickTarget sent. Resetting it to -1 on reload makes the first target of
        /// a new epoch go out even at the same tick as before.
        /// </summary>
        static int lastSentTarget = -1;
        static ulong hostLoadChecksum; // host: state hash right after loading the world
        static int hostLoadTick = -1;  // host: tick the world was loaded at
        /// <summary>
        /// Host: real time of each player's last accepted resync request, used to drop repeats
        /// within 10 seconds.
        /// </summary>
        static readonly Dictionary<int, float> lastResyncRequestByPlayer = new Dictionary<int, float>();
        public static readonly Queue<SyncCommand> Stream = new Queue<SyncCommand>(); // client: commands waiting to be executed
        static int ackFrames;          // client: frames since the last ack
        /// <summary>
        /// Set back to -1 on every reload so the first ack of the new epoch is not held back.
        /// </summary>
        static int lastAckSent = -1;   // client: tick of the last ack
        static float lastResyncRequestSent = -100f; // client: time of the last resync request

        /// <summary>
        /// Monotonic millisecond clock for ping. The host sends its own reading, the client echoes
        /// it in Pong, and the round trip is measured on this clock alone.
        /// </summary>
        static readonly Stopwatch pingClock = Stopwatch.StartNew();
        /// <summary>
        /// Starts at -10000 so the first HostScoreboard call is already past the one-second
        /// interval.
        /// </summary>
        static long lastScoreboardMs = -10000; // host: time of last scoreboard send
        const long ScoreboardIntervalMs = 1000; // host: how often the player list with pings is sent
        /// <summary>
        /// -1 while loading makes progress. PollLoad stops the session once loading has been idle
        /// for more than 10 real seconds without producing the expected game.
        /// </summary>
        static float loadStalledSince = -1f;    // when the world stopped loading without finishing

        // session save files
        const string HostSaveName = "ProgressionMP_Host";
        const string EditSaveName = "ProgressionMP_Edited"; // this client's, for sending world structure edits back to the host
        /// <summary>
        /// Includes the local player id, so each client id writes its own save file.
        /// </summary>
        static string ClientSaveName => "ProgressionMP_Client_" + LocalPlayerId;
        public static int HostPort { get; private set; }

        /// <summary>
        /// Marked volatile so a write made from the game's loading code is seen by PollLoad.
        /// </summary>
        static volatile Game loadedGame;        // set by the game itself while it finishes loading
        /// <summary>
        /// True from LoadSave until PollLoad finishes or gives up. While it is set the host handles
        /// no handshakes or player messages and the client reads no frames.
        /// </summary>
        static bool loadPending;

        // ---------------- Setup ----------------

        public static string PlayerName(int id) => Players.FirstOrDefault(p => p.id == id)?.name ?? "Player " + id;
        /// <summary>
        /// Includes the host's id 0, even though the host's entry has no connection.
        /// </summary>
        public static IEnumerable<int> ConnectedPlayerIds => Players.Select(p => p.id);

        /// <summary>Host the loaded colony on the given port.</summary>

        public static void StartHost(int port)
        {
            // Does nothing while already hosting or joined.
            if (InSession) return;
            // Hosting needs a running colony because the first reload saves the current game.
            if (Current.ProgramState != ProgramState.Playing)
            {
                Messages.Message("Load a colony before hosting.", MessageTypeDefOf.RejectInput, historical: false);
                return;
            }
            try
            {
                // If opening the port throws, no session state has been touched yet, so returning
                // leaves the game outside a session.
                server = new Server(port);
            }
            catch (Exception e)
            {
                Find.WindowStack.Add(new Dialog_MessageBox("Could not open port " + port + ":\n" + e.Message));
                return;
            }
            // The host takes id 0 and is marked ready at once; it never sends a Ready packet to
            // itself.
            Role = Role.Host;
            HostPort = port;
            LocalPlayerId = 0;
            Players.Clear();
            Players.Add(new PlayerInfo { id = 0, name = LocalName, ready = true });
            // The host's own settings become the session config; clients receive a copy in every
            // Reload packet.
            Config = SessionConfig.FromLocalSettings();
            // Sent to clients in each Reload packet and used by LoadSave to seed SimRandom on
            // every side before a load.
            Lockstep.sessionSeed = new System.Random().Next(); // one seed for the whole session
            // Starts at 0 so the reload below makes the first played epoch 1.
            Epoch = 0;
            ChatLog.Clear();
            AddChat("Hosting on port " + port + ".");
            PMPLog.Message("Hosting on port " + port + " as '" + LocalName + "'.");
            LogGameDataChanges();
            // The host reloads its own colony at session start, so its world goes through the same
            // save and load as the clients' worlds.
            HostBeginReload("Session started");
        }

        /// <summary>The game data can change while the game is running (some mods add or remove defs after
        /// startup). Log what changed since the main menu appeared.</summary>
        static void LogGameDataChanges()
        {
            // Failures here only cost a log entry, so they are caught and turned into a warning.
            try
            {
                string changed = WorldTrace.DescribeChangesSinceStartup(40);
                if (!changed.NullOrEmpty())
                    PMPLog.Message("Game data changed since this game started (defs added or removed after the main menu appeared):\n" + changed.TrimEnd());
            }
            catch (Exception e) { PMPLog.Warning("Could not compare the game data with startup: " + e.Message); }
        }

        static string ModNames(List<string> ids)
        {
            // Maps each package id to the display name of a running mod that matches it ignoring
            // case, and keeps the id when none matches. It shows at most 12, so 15 ids give 12
            // names plus " (+3 more)".
            var names = ids.Select(id => LoadedModManager.RunningModsListForReading.FirstOrDefault(m => m.PackageId.EqualsIgnoreCase(id))?.Name ?? id).ToList();
            return string.Join(", ", names.Take(12)) + (names.Count > 12 ? $" (+{names.Count - 12} more)" : "");
        }

        /// <summary>Leave the session and disconnect everyone.</summary>
        public static void Stop(string reason = "Session closed")
        {
            // Calling it outside a session does nothing, which lets PollLoad, ClientPump and the
            // client handlers call it without checking first.
            if (!InSession) return;
            PMPLog.Message("Leaving session: " + reason);
            if (IsHost)
            {
                // The host's entry has no connection, so only clients are disconnected here.
                // Connections still handshaking or waiting on a game-data check are not in Players
                // and are closed separately.
                foreach (var p in Players)
                    p.conn?.Disconnect(reason);
                foreach (var c in handshaking)
                    c.Disconnect(reason);
                foreach (var c in gameDataChecks)
                    c.conn.Disconnect(reason);
                server?.Stop();
                server = null;
            }
            else
            {
                hostConn?.Disconnect("Left");
                hostConn = null;
            }
            handshaking.Clear();
            gameDataChecks.Clear();
            hostPending.Clear();
            Stream.Clear();
            Players.Clear();
            Lockstep.Active = false;
            Lockstep.HoldPaused = false;   // nobody should be stuck with a frozen game after leaving
            Lockstep.ResetForEpoch();      // and no matching cap from a session that is over
            WaitingForReady = false;
            // Clearing loadPending also stops PollLoad from finishing a load that was started
            // before leaving.
            loadPending = false;
            loadedGame = null;
            lastResyncRequestByPlayer.Clear();
            Role = Role.None;
            LocalPlayerId = -1;
            DesyncTick = -1;
            Status = "";
            // A failing compat hook must not stop the leave from completing, so its exception is
            // only logged.
            try { ModCompat.OnSessionEnded(); } catch (Exception e) { PMPLog.Error("OnSessionEnded: " + e); }
            Messages.Message("Multiplayer: " + reason, MessageTypeDefOf.NeutralEvent, historical: false);
        }

        // ---------------- Host: (re)load ----------------

        /// <summary>Host only. Save the current world, send it to all clients and make sure everybody loads the same epoch.</summary>

        public static void HostBeginReload(string reason, byte[] saveOverride = null)
        {
            // Ignored on clients; they ask for a reload through RequestResync instead.
            if (!IsHost) return;
            // Refused while loadPending is set, because Epoch would advance again before the
            // previous epoch's world had finished loading.
            if (loadPending)
            {
                Messages.Message("Multiplayer: a reload is already in progress.", MessageTypeDefOf.RejectInput, historical: false);
                return;
            }
            // Every reload starts a new epoch, so packets still in flight from the previous one
            // carry the old number and the epoch checks drop them.
            Epoch++;
            nextSeq = 0;            // sequence is per epoch
            lastSentTarget = -1;
            WaitingForReady = true;
            Lockstep.Active = false; // nobody executes stale commands while worlds are being replaced
            DesyncTick = -1;
            // Everybody, host included, must report ready again; HostCheckAllReady clears
            // WaitingForReady once they have.
            foreach (var p in Players)
            {
                p.ready = false;
                p.desynced = false;
            }
            Status = "Reloading: " + reason;

            byte[] save;
            // With an override, which is a client's edited world, the bytes are first written to
            // the host save path, because LoadSave loads by name and the host must load exactly
            // what it sends.
            if (saveOverride != null)
            {
                save = saveOverride;
                File.WriteAllBytes(GenFilePaths.FilePathForSavedGame(HostSaveName), save);
            }
            else
            {
                // Otherwise the live game is saved and the file read back, so the host sends the
                // same file it will load itself.
                ModCompat.BeforeSessionSave();
                GameDataSaveLoader.SaveGame(HostSaveName);
                save = File.ReadAllBytes(GenFilePaths.FilePathForSavedGame(HostSaveName));
            }
            // Captured mod settings travel with the save; clients apply them in ClientHandleReload
            // before loading.
            byte[] modSettings = ModSettingsMirror.CaptureHostSettings();
            SaveFingerprint = Fingerprint(save);

            // Packet layout: epoch, seed, config, player list, fingerprint, compressed settings,
            // compressed save. ClientHandleReload reads the fields in exactly this order.
            var w = new ByteWriter();
            w.WriteInt(Epoch);
            w.WriteInt(Lockstep.sessionSeed);
            Config.Write(w);
            WritePlayers(w);
            w.WriteString(SaveFingerprint);
            w.WriteBytes(GZip.Compress(modSettings));
            w.WriteBytes(GZip.Compress(save));
            byte[] data = w.ToArray();
            // The host's own entry has no connection and is skipped by the null-conditional call.
            foreach (var p in Players)
                p.conn?.Send(Packet.Reload, data);
            // Players.Count - 1 counts the clients, because only the host's entry lacks a
            // connection.
            PMPLog.Message($"Reload epoch {Epoch} ({reason}): save {save.Length / 1024} KB (fingerprint {SaveFingerprint}), sent {data.Length / 1024} KB to {Players.Count - 1} client(s).");

            // The host loads the file it just sent, which sets loadPending and starts the PollLoad
            // cycle.
            LoadSave(HostSaveName);
        }

        static void LoadSave(string saveName)
        {
            // Lockstep stays off until OnWorldLoaded turns it back on after the new world has been
            // hashed.
            Lockstep.Active = false;
            Lockstep.HoldPaused = false;   // a finished world load means this pause reason, if it was one, is over
            ModCompat.BeforeLoad();

            // Id tracking from the previous world is cleared before loading; OnWorldLoaded applies
            // and captures it again for the new world.
            IdAlignment.Clear();
            IdGuard.Clear();
            // Cleared before LoadGame so a game reported by an earlier load cannot be taken for
            // this one.
            loadedGame = null;
            loadStalledSince = -1f;
            loadPending = true;
            // Every side seeds SimRandom from the shared session seed before the load begins.
            SimRandom.SeedForLoad(Lockstep.sessionSeed);
            // Returns before loading is finished. The game later reports the result through
            // NotifyGameLoaded, and PollLoad notices it in a later Update.
            GameDataSaveLoader.LoadGame(saveName);
        }

        public static void NotifyGameLoaded(Game game)
        {
            // Only games loaded while a session load is pending are recorded; any other load is
            // ignored.
            if (loadPending)
                loadedGame = game;
        }

        static void PollLoad()
        {
            // Runs at the start of every Update. A load counts as done only when no long event is
            // pending, the recorded game is Current.Game, and the program state is Playing.
            if (!loadPending)
                return;
            // A queued long event means loading is still in progress, so the stall timer is reset.
            if (LongEventHandler.AnyEventNowOrWaiting)
            {
                loadStalledSince = -1f; // still loading
                return;
            }
            // Requiring Current.Game to be the recorded instance rules out a notification that
            // belongs to a different game.
            if (loadedGame is Game game && Current.Game == game && Current.ProgramState == ProgramState.Playing)
            {
                loadPending = false;
                loadedGame = null;
                OnWorldLoaded();
                return;
            }
            // Loading has gone idle without a usable world. The first idle frame starts the timer,
            // and after more than 10 real seconds the session is stopped.
            if (loadStalledSince < 0)
                loadStalledSince = Time.realtimeSinceStartup;
            else if (Time.realtimeSinceStartup - loadStalledSince > 10f)
            {
                loadPending = false;
                Stop("World failed to load");
                // A world still running after the failed load is left by going to the main menu.
                if (Current.ProgramState == ProgramState.Playing)
                    GenScene.GoToMainMenu();
            }
        }

        static void OnWorldLoaded()
        {
            if (!InSession)
                return;
            // Per-world state is reset in a fixed order: the game is paused and held, each sync
            // module resets, ids are realigned, compat hooks run, and only then are ids and state
            // captured.
            Lockstep.ResetForEpoch();
            Find.TickManager.CurTimeSpeed = TimeSpeed.Paused;
            Lockstep.HoldPaused = true;
            Determinism.Reset();
            MapViews.ResetForLoad();
            ViewSwitch.ResetForLoad();
            CommandWindows.ResetForLoad();
            RitualSync.ResetForLoad();
            CaravanSync.ResetForLoad();
            PlayerChoiceSync.ResetForLoad();
            PolicySync.ResetForLoad();
            WatchSync.ResetForLoad();
            InterceptGuard.ResetForLoad();
            IdAlignment.Apply();
            ModCompat.AfterWorldLoaded();
            IdGuard.Capture();
            // The hash is taken after every reset and compat hook, so host and clients compare the
            // same post-load state.
            ulong hash = Determinism.TakeLoadSnapshot();
            int tick = Find.TickManager.TicksGame;
            // Lockstep runs again only after the snapshot, so no command can change the state
            // before it is hashed.
            Lockstep.Active = true;

            PMPLog.Message($"World loaded for epoch {Epoch} at tick {tick} (state hash {hash:X16}, save {SaveFingerprint}).");
            // The host counts as ready at once, with its load tick as its first ack. A client
            // sends epoch, tick and hash in a Ready packet, and HostHandle compares them with
            // hostLoadTick and hostLoadChecksum.
            if (IsHost)
            {
                hostLoadChecksum = hash;
                hostLoadTick = tick;
                // Players[0] is the host's entry, id 0, added first in StartHost.
                Players[0].ready = true;
                Players[0].lastAckEpoch = Epoch;
                Players[0].lastAckTick = tick;
                HostCheckAllReady();
            }
            else
            {
                var w = new ByteWriter();
                w.WriteInt(Epoch);
                w.WriteInt(tick);
                w.WriteULong(hash);
                hostConn?.Send(Packet.Ready, w);
                Status = "In game";
            }
        }

        static void HostCheckAllReady()
        {
            // Does nothing outside a reload, so calls from HostDropPlayer or late Ready packets
            // after the wait has ended change nothing.
            if (!WaitingForReady)
                return;
            // Every entry, host included, must be ready. A player who leaves is removed from
            // Players, so a drop can end the wait.
            bool allReady = Players.All(p => p.ready);
            if (allReady)
            {
                WaitingForReady = false;
                Status = "In game";
                AddChat("Everyone is in sync. The game starts paused.");
            }
            else
            {
                // Lists the names of all players who are not ready yet.
                Status = "Waiting for " + string.Join(", ", Players.Where(p => !p.ready).Select(p => p.name));
            }
        }

        // ---------------- Client: join ----------------

        public static void Join(string address, int port)
        {
            // Does nothing while already hosting or joined.
            if (InSession) return;
            try
            {
                Status = $"Connecting to {address}:{port}...";
                // Connect can throw. Role is set only after it succeeds, so a failed attempt
                // leaves no session behind.
                hostConn = Connection.Connect(address, port, 8000);
            }
            catch (Exception e)
            {
                Status = "";
                Find.WindowStack.Add(new Dialog_MessageBox("Could not connect:\n" + e.Message));
                return;
            }
            // From here the client is in a session but has no player id until Welcome arrives.
            Role = Role.Client;
            Players.Clear();
            Stream.Clear();
            ChatLog.Clear();
            Status = "Handshaking...";

            // Hello layout: protocol version, name, count and lowercased package ids in load
            // order, then count and per-mod def hashes. HostHandleHello reads the hashes only when
            // the protocol matches its own.
            var w = new ByteWriter();
            w.WriteInt(PMPMod.ProtocolVersion);
            w.WriteString(LocalName);
            var mods = ModList();
            w.WriteInt(mods.Count);
            foreach (var mod in mods)
                w.WriteString(mod);
            var defHashes = WorldTrace.PerModDefHashes();
            w.WriteInt(defHashes.Count);
            foreach (var kv in defHashes)
            {
                w.WriteString(kv.Key);
                w.WriteULong(kv.Value);
            }
            hostConn.Send(Packet.Hello, w);
        }

        /// <summary>
        /// Lowercased so host and client ids compare exactly; load order is kept because
        /// CompareModLists also checks order.
        /// </summary>
        public static List<string> ModList() => LoadedModManager.RunningModsListForReading.Select(m => m.PackageId.ToLowerInvariant()).ToList();

        // ---------------- Commands ----------------

        public static void SendCommand(string handler, byte[] data = null)
        {
            // The host's own commands skip the network and join the same queue as clients'
            // commands, so they get a seq and tick like any other.
            if (!InSession) return;
            if (IsHost)
            {
                hostPending.Enqueue(new SyncCommand { playerId = LocalPlayerId, handler = handler, data = data });
                return;
            }
            // A client sends only handler and payload; the host fills in the player id from the
            // connection and adds tick and seq when it flushes the queue.
            var w = new ByteWriter();
            w.WriteString(handler);
            w.WriteBytes(data);
            hostConn?.Send(Packet.Command, w);
        }

        public static void HostSendSystemCommand(int asPlayer, string handler, byte[] data = null)
        {
            // Lets the host queue a command under any player's id; does nothing on clients.
            if (IsHost)
                hostPending.Enqueue(new SyncCommand { playerId = asPlayer, handler = handler, data = data });
        }

        public static void HostExecutePending()
        {
            // Every command drained in one call gets the current tick as afterTick and consecutive
            // seq numbers. For example, three commands queued at tick 500 with nextSeq 7 become
            // seq 7, 8 and 9, all after tick 500.
            int tick = Find.TickManager.TicksGame;
            while (hostPending.Count > 0)
            {
                var cmd = hostPending.Dequeue();
                cmd.afterTick = tick;
                cmd.seq = nextSeq++;
                // Each command goes to the clients before the host executes it, tagged with Epoch
                // so clients drop it after a reload.
                var w = new ByteWriter();
                w.WriteInt(Epoch);
                cmd.WriteStream(w);
                byte[] data = w.ToArray();
                foreach (var p in Players)
                    p.conn?.Send(Packet.StreamCommand, data);
                Lockstep.Execute(cmd);
            }
        }

        public static void HostFlushTickTarget()
        {
            int tick = Find.TickManager.TicksGame;
            // At most one target is sent per tick value; repeated calls during the same tick send
            // nothing.
            if (tick == lastSentTarget) return;
            lastSentTarget = tick;
            var w = new ByteWriter();
            w.WriteInt(Epoch);
            w.WriteInt(tick);
            byte[] data = w.ToArray();
            foreach (var p in Players)
                p.conn?.Send(Packet.TickTarget, data);
        }

        public static int HostSlowestClientTick()
        {
            // Lowest ack tick among players with a connection who acked in this epoch; the host's
            // entry has no connection and is skipped. With acks 120 and 95 it returns 95. With no
            // such player, as right after a reload or when hosting alone, it returns the host's
            // current tick.
            int slowest = int.MaxValue;
            foreach (var p in Players)
            {
                if (p.conn != null && p.lastAckEpoch == Epoch && p.lastAckTick < slowest)
                    slowest = p.lastAckTick;
            }
            return slowest != int.MaxValue ? slowest : Find.TickManager.TicksGame;
        }

        public static void ClientSendEditedWorld()
        {
            // Saves this client's current world and sends it compressed with the epoch. The host
            // discards it if the epoch has moved on, a reload is running, or this player is not
            // the editor.
            if (!IsClient || hostConn == null) return;
            GameDataSaveLoader.SaveGame(EditSaveName);
            byte[] save = File.ReadAllBytes(GenFilePaths.FilePathForSavedGame(EditSaveName));
            var w = new ByteWriter();
            w.WriteInt(Epoch);
            w.WriteBytes(GZip.Compress(save));
            hostConn.Send(Packet.EditorWorld, w);
            PMPLog.Message($"Sent the edited world to the host: {save.Length / 1024} KB.");
        }

        public static void ClientMaybeAck(int tick)
        {
            ackFrames++;
            // Sends at most one ack per tick value, and otherwise waits until 6 calls have passed
            // or the tick is 30 past the last ack. With the last ack at 100, tick 104 on the third
            // call is skipped, while tick 131 is sent at once.
            if (tick == lastAckSent || (ackFrames < 6 && tick - lastAckSent < 30)) return;
            ackFrames = 0;
            lastAckSent = tick;
            var w = new ByteWriter();
            w.WriteInt(Epoch);
            w.WriteInt(tick);
            hostConn?.Send(Packet.Ack, w);
        }

        public static void ClientSendChecksum(int tick, ulong hash)
        {
            // The host compares the hash with its own for that tick via
            // Determinism.TryGetHostChecksum; ticks it has no hash for are not compared.
            var w = new ByteWriter();
            w.WriteInt(Epoch);
            w.WriteInt(tick);
            w.WriteULong(hash);
            hostConn?.Send(Packet.Checksum, w);
        }

        // ---------------- Chat and presence ----------------

        public static void SendChat(string text)
        {
            // Empty text and calls outside a session are ignored.
            if (text.NullOrEmpty() || !InSession) return;
            if (IsHost)
            {
                BroadcastChat(LocalName, text);
                return;
            }
            // A client sends only the text; the host rebroadcasts it under the name registered for
            // this connection.
            var w = new ByteWriter();
            w.WriteString(text);
            hostConn?.Send(Packet.Chat, w);
        }

        static void BroadcastChat(string from, string text)
        {
            // Layout is sender name, then text. Every client, including the one that sent it,
            // receives it and adds it to its chat log.
            var w = new ByteWriter();
            w.WriteString(from);
            w.WriteString(text);
            byte[] data = w.ToArray();
            foreach (var p in Players)
                p.conn?.Send(Packet.Chat, data);
            AddChat(from + ": " + text);
            // The pop-up notice is skipped when the sender name equals the local name.
            if (from != LocalName)
                Messages.Message("[" + from + "] " + text, MessageTypeDefOf.SilentInput, historical: false);
        }

        public static void AddChat(string line)
        {
            ChatLog.Add(line);
            // Keeps the newest 200 lines by dropping the oldest.
            if (ChatLog.Count > 200)
                ChatLog.RemoveAt(0);
        }

        public static void SendPresence(Packet type, byte[] data)
        {
            // Ignored outside a session or without data.
            if (!InSession || data == null) return;
            if (IsHost)
            {
                // The host has no connection to itself, so it relays its own presence straight to
                // the clients.
                HostRelayPresence(LocalPlayerId, type, data, null);
                return;
            }
            hostConn?.Send(type, data);
        }

        static void HostRelayPresence(int fromId, Packet type, byte[] data, PlayerInfo except)
        {
            // Prefixes the sender id so receivers know whose presence it is. It goes only to ready
            // players other than the sender, so a client still loading receives none.
            var w = new ByteWriter();
            w.WriteInt(fromId);
            w.WriteBytes(data);
            byte[] relayed = w.ToArray();
            foreach (var p in Players)
            {
                if (p != except && p.conn != null && p.ready)
                    p.conn.Send(type, relayed);
            }
        }

        // ---------------- Pump ----------------

        public static void Update()
        {
            if (!InSession) return;
            // Exceptions from the load poll or the pumps are only logged, so one failing frame
            // does not end the session.
            try
            {
                PollLoad();
                // PollLoad can stop the session when a load stalls, so InSession is checked again
                // before pumping.
                if (!InSession) return;
                if (IsHost)
                    HostPump();
                else
                    ClientPump();
            }
            catch (Exception e) { PMPLog.Error("Network error: " + e); }
        }

        static void HostPump()
        {
            // New connections are collected even while loading, but nothing else in the pump runs
            // until the load is done.
            while (server != null && server.Accepted.TryDequeue(out var incoming))
            {
                handshaking.Add(incoming);
                PMPLog.Message("Incoming connection.");
            }
            if (loadPending) return;

            // Iterates backwards so entries can be removed by index, and stops once a Hello has
            // started a reload, because a join calls HostBeginReload and sets loadPending.
            for (int i = handshaking.Count - 1; i >= 0 && !loadPending; i--)
            {
                // Only one queued frame per connection is read each pump; a frame that is not
                // Hello is discarded and the connection keeps waiting.
                var conn = handshaking[i];
                if (conn.Closed)
                    handshaking.RemoveAt(i);
                else if (conn.Incoming.TryDequeue(out var frame) && frame.type == Packet.Hello)
                {
                    handshaking.RemoveAt(i);
                    HostHandleHello(conn, new ByteReader(frame.data));
                }
            }

            // Game-data checks are not paused by loading. Each entry ends when its connection
            // closes, when its answer arrives, or when the deadline passes.
            for (int i = gameDataChecks.Count - 1; i >= 0; i--)
            {
                // As with handshakes, a frame other than GameDataList is discarded and the check
                // keeps waiting.
                var check = gameDataChecks[i];
                if (check.conn.Closed)
                    gameDataChecks.RemoveAt(i);
                else if (check.conn.Incoming.TryDequeue(out var frame) && frame.type == Packet.GameDataList)
                {
                    gameDataChecks.RemoveAt(i);
                    HostFinishGameDataCheck(check, new ByteReader(frame.data));
                }
                else if (Time.realtimeSinceStartup > check.deadline)
                {
                    gameDataChecks.RemoveAt(i);
                    HostReject(check.conn, check.name, GameDataRejectText(check.mods, null));
                }
            }

            // Iterates a copy because HostHandle and HostDropPlayer can remove players during the
            // loop.
            foreach (var p in Players.ToList())
            {
                if (p.conn == null) continue;
                // Stops reading mid-queue once a message starts a reload; the remaining frames
                // wait for the pump after the load.
                while (!loadPending && p.conn.Incoming.TryDequeue(out var frame))
                    HostHandle(p, frame);
                // A closed connection is dropped only after its queued frames are read, so a final
                // Disconnect message is handled first; HostDropPlayer ignores a player already
                // removed.
                if (p.conn.Closed)
                    HostDropPlayer(p, p.conn.CloseReason ?? "Disconnected");
            }

            if (!loadPending)
                HostScoreboard();
        }

        static void HostScoreboard()
        {
            long now = pingClock.ElapsedMilliseconds;
            // Runs at most once per ScoreboardIntervalMs of the ping clock.
            if (now - lastScoreboardMs < ScoreboardIntervalMs) return;
            lastScoreboardMs = now;

            // The ping carries the host's clock reading; clients echo it unchanged in Pong.
            var ping = new ByteWriter();
            ping.WriteLong(now);
            byte[] pingData = ping.ToArray();
            foreach (var p in Players)
                p.conn?.Send(Packet.Ping, pingData);

            // When lockstep is not running, every ticksBehind is -1. When it is, the host's entry
            // is 0 and a ready client acked in this epoch gets the gap, for example tick 1000 with
            // an ack at 985 gives 15.
            bool running = Lockstep.Active && !WaitingForReady && Current.Game != null;
            int tick = running ? Find.TickManager.TicksGame : 0;
            foreach (var p in Players)
            {
                if (p.conn == null)
                {
                    p.pingMs = 0;
                    p.ticksBehind = running ? 0 : -1;
                }
                else
                    p.ticksBehind = running && p.ready && p.lastAckEpoch == Epoch ? Math.Max(0, tick - p.lastAckTick) : -1;
            }

            // Layout: epoch, count, then id, ping, ticks behind and desync flag per player.
            // Clients ignore it for another epoch and update only players already in their list.
            var w = new ByteWriter();
            w.WriteInt(Epoch);
            w.WriteInt(Players.Count);
            foreach (var p in Players)
            {
                w.WriteInt(p.id);
                w.WriteInt(p.pingMs);
                w.WriteInt(p.ticksBehind);
                w.WriteBool(p.desynced);
            }
            byte[] data = w.ToArray();
            foreach (var p in Players)
                p.conn?.Send(Packet.Scoreboard, data);
        }

        // ---------------- Host: handshake ----------------

        static void HostHandleHello(Connection conn, ByteReader r)
        {
            // The whole header is read first, because the rejection checks below need the name and
            // the mod list.
            int protocol = r.ReadInt();
            string name = (r.ReadString() ?? "").Trim();
            int modCount = r.ReadInt();
            var mods = new List<string>();
            for (int i = 0; i < modCount; i++)
                mods.Add(r.ReadString());
            var defHashes = new Dictionary<string, ulong>();
            // Def hashes are read only when the protocol matches; other protocols are rejected
            // below anyway.
            if (protocol == PMPMod.ProtocolVersion)
            {
                int count = r.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    string mod = r.ReadString();
                    defHashes[mod] = r.ReadULong();
                }
            }

            // Checks stop at the first failure: protocol, empty name, name already taken ignoring
            // case (host included), then mod list and load order.
            string reject;
            if (protocol != PMPMod.ProtocolVersion)
                reject = $"Version mismatch: the host runs Progression Multiplayer v{PMPMod.Version} (protocol {PMPMod.ProtocolVersion}), yours uses protocol {protocol}. Everyone needs the same version.";
            else if (name.NullOrEmpty())
                reject = "Empty player name.";
            else if (Players.Any(p => p.name.EqualsIgnoreCase(name)))
                reject = "The name '" + name + "' is already taken.";
            else
                reject = CompareModLists(ModList(), mods);
            if (reject != null)
            {
                HostReject(conn, name, reject);
                return;
            }

            // Mods in changedOnHost are only logged and allowed; only the returned list of
            // differing mods holds up the join.
            var differing = WorldTrace.DiffDefs(defHashes, out var changedOnHost);
            if (changedOnHost.Count > 0)
                PMPLog.Message(name + "'s game data differs in " + ModNames(changedOnHost) + ", but matches what the host had when its game started: the host's game changed those defs afterwards (for example when it loaded the colony), and so will " + name + "'s when it loads the save. Allowed. Changes on the host since startup:\n" + WorldTrace.DescribeChangesSinceStartup(20));
            // A differing mod does not reject at once. The client is asked for its def names in
            // those mods so the rejection can list the exact differences.
            if (differing.Count > 0)
            {
                PMPLog.Message($"Game data differs from {name}'s in: {string.Join(", ", differing)}. Asking for their def lists.");
                var query = new ByteWriter();
                query.WriteInt(differing.Count);
                foreach (string mod in differing)
                    query.WriteString(mod);
                conn.Send(Packet.GameDataQuery, query);
                gameDataChecks.Add(new GameDataCheck { conn = conn, name = name, mods = differing, deadline = Time.realtimeSinceStartup + GameDataListTimeout });
                return;
            }

            // The new id is one more than the highest in use, so players 0 and 3 give id 4, and a
            // freed id below the highest is not reused.
            int id = Players.Max(p => p.id) + 1;
            conn.playerId = id;
            conn.playerName = name;
            Players.Add(new PlayerInfo { id = id, name = name, conn = conn });
            var welcome = new ByteWriter();
            welcome.WriteInt(id);
            // Welcome carries only the id; the world follows in the Reload packet that
            // HostBeginReload sends below.
            conn.Send(Packet.Welcome, welcome);
            AddChat(name + " joined.");
            HostBroadcastPlayerList();
            // Every join reloads everyone, so the new player starts from the same fresh save as
            // the others.
            HostBeginReload(name + " joined");
        }

        static void HostReject(Connection conn, string name, string reject)
        {
            // The reason is sent before disconnecting so the client can show it to the player.
            var w = new ByteWriter();
            w.WriteString(reject);
            conn.Send(Packet.Reject, w);
            conn.Disconnect(reject);
            PMPLog.Message("Rejected " + name + ": " + reject);
        }

        static void HostFinishGameDataCheck(GameDataCheck check, ByteReader r)
        {
            // Maps each mod id to its set of def names, compared ordinally. A malformed list is
            // logged and becomes null, which still rejects, only without per-def detail.
            var theirs = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            try
            {
                int modCount = r.ReadInt();
                for (int i = 0; i < modCount; i++)
                {
                    string mod = r.ReadString();
                    int defCount = r.ReadInt();
                    var defs = new HashSet<string>(StringComparer.Ordinal);
                    for (int j = 0; j < defCount; j++)
                        defs.Add(r.ReadString());
                    theirs[mod] = defs;
                }
            }
            catch (Exception e)
            {
                PMPLog.Warning("Could not read " + check.name + "'s def lists: " + e.Message);
                theirs = null;
            }
            // The answer never admits the player; it only makes the rejection text more precise.
            HostReject(check.conn, check.name, GameDataRejectText(check.mods, theirs, check.name));
        }

        static string GameDataRejectText(List<string> diff, Dictionary<string, HashSet<string>> theirs, string name = null)
        {
            var text = new StringBuilder();
            text.Append("Your game data does not match the host's, although the mod list does. These mods provide different content: ").Append(ModNames(diff)).Append('.');
            // Mods that both differ and changed on the host after its startup get an extra hint in
            // the text.
            List<string> changed = WorldTrace.ChangedSinceStartup();
            var changedAndDiffering = changed.Intersect(diff).ToList();
            if (changedAndDiffering.Count > 0)
                text.Append("\n\nThe host's game data in ").Append(ModNames(changedAndDiffering)).Append(" changed after its main menu appeared. The Combat Extended auto-patcher does this when its \"patch suggested mods\" window is closed: close that window the same way on both PCs (or restart both games) before joining.");

            // With the client's lists available, builds a full report for a file on the host and a
            // shorter per-mod summary for the message.
            if (theirs != null)
            {
                var report = new StringBuilder();
                report.AppendLine($"Game data comparison: host '{LocalName}' and '{name}', {DateTime.Now:yyyy-MM-dd HH:mm:ss}, Progression Multiplayer v{PMPMod.Version}");
                if (changed.Count > 0)
                    report.AppendLine("Defs added or removed on the host after its main menu appeared:").Append(WorldTrace.DescribeChangesSinceStartup(0));
                var hostDefs = WorldTrace.DefNamesOf(diff);
                foreach (string mod in diff)
                {
                    // A mod missing on either side counts as an empty set, so all of its defs show
                    // up as only on the other side.
                    var mine = new HashSet<string>(hostDefs.TryGetValue(mod, out var hostList) ? hostList : new List<string>(), StringComparer.Ordinal);
                    var other = theirs.TryGetValue(mod, out var theirSet) ? theirSet : new HashSet<string>(StringComparer.Ordinal);
                    // Ordinal sorting keeps both listings in a stable order.
                    var onlyHost = mine.Where(x => !other.Contains(x)).OrderBy(x => x, StringComparer.Ordinal).ToList();
                    var onlyTheirs = other.Where(x => !mine.Contains(x)).OrderBy(x => x, StringComparer.Ordinal).ToList();
                    string modName = ModNames(new List<string> { mod });

                    report.AppendLine().AppendLine($"== {modName} ({mod}): host {mine.Count} defs, {name} {other.Count} defs");
                    report.AppendLine($"-- only on the host ({onlyHost.Count}):");
                    foreach (string def in onlyHost)
                        report.AppendLine("   " + def);
                    report.AppendLine($"-- only on {name}'s game ({onlyTheirs.Count}):");
                    foreach (string def in onlyTheirs)
                        report.AppendLine("   " + def);

                    text.Append($"\n\n{modName}: {onlyHost.Count} only on the host");
                    // At most 4 names per side appear in the message; 6 differing defs show 4
                    // followed by ", ...".
                    if (onlyHost.Count > 0)
                        text.Append(" (").Append(string.Join(", ", onlyHost.Take(4))).Append(onlyHost.Count > 4 ? ", ..." : "").Append(')');
                    text.Append($", {onlyTheirs.Count} only on yours");
                    if (onlyTheirs.Count > 0)
                        text.Append(" (").Append(string.Join(", ", onlyTheirs.Take(4))).Append(onlyTheirs.Count > 4 ? ", ..." : "").Append(')');
                    text.Append('.');
                }
                // Writing the report is best effort. A failure only logs a warning and leaves the
                // file name out of the message.
                try
                {
                    Directory.CreateDirectory(Determinism.ReportFolder);
                    // Every character of the name that is not a letter or digit becomes '_' in the
                    // file name.
                    string safeName = new string((name ?? "player").Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
                    string path = Path.Combine(Determinism.ReportFolder, $"gamedata_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{safeName}.txt");
                    File.WriteAllText(path, report.ToString());
                    PMPLog.Message("Game data comparison written to " + path);
                    text.Append("\n\nThe full list is saved on the host's PC: ProgressionMP_Desyncs\\").Append(Path.GetFileName(path)).Append('.');
                }
                catch (Exception e) { PMPLog.Warning("Could not write the game data comparison: " + e.Message); }
            }

            // The general update hint is added only when no differing mod changed on the host
            // after startup.
            if (changedAndDiffering.Count == 0)
                text.Append("\n\nUsually a mod updated on one PC only: in Steam, unsubscribe and resubscribe to it (or restart Steam so it updates), then restart RimWorld.");
            if (ModCompat.IsModActive("Owlchemist.CherryPicker"))
                text.Append(" Cherry Picker removes content at startup from its own settings: copy the host's Cherry Picker settings too.");
            return text.ToString();
        }

        static string CompareModLists(List<string> host, List<string> client)
        {
            // Summ shows at most 8 ids, so 10 become 8 followed by " (+2 more)".
            string Summ(List<string> list) => string.Join(", ", list.Take(8)) + (list.Count > 8 ? $" (+{list.Count - 8} more)" : "");

            // Set differences come first: mods missing on the client and mods only on the client.
            // Only when both are empty is the load order compared position by position, reporting
            // the first mismatch with a 1-based index.
            var missing = host.Except(client).ToList();
            var extra = client.Except(host).ToList();
            if (missing.Count == 0 && extra.Count == 0)
            {
                for (int i = 0; i < host.Count; i++)
                {
                    if (host[i] != client[i])
                        return $"Mod load order differs (first difference at #{i + 1}: host '{host[i]}', yours '{client[i]}').";
                }
                // null means the lists match and the join may go on.
                return null;
            }
            string result = "Your mod list does not match the host's.";
            if (missing.Count > 0)
                result += "\nMissing: " + Summ(missing);
            if (extra.Count > 0)
                result += "\nNot on host: " + Summ(extra);
            return result;
        }

        // ---------------- Host: messages ----------------

        static void HostHandle(PlayerInfo p, NetFrame f)
        {
            // Dispatches one frame from a joined player; packet types not listed are ignored.
            var r = new ByteReader(f.data);
            switch (f.type)
            {
                case Packet.Command:
                {
                    string handler = r.ReadString();
                    byte[] data = r.ReadBytes();
                    // Commands from a player who is not ready are dropped, so nothing runs from a
                    // client still loading the current epoch.
                    if (p.ready)
                        hostPending.Enqueue(new SyncCommand { playerId = p.id, handler = handler, data = data });
                    break;
                }
                case Packet.Ready:
                {
                    int epoch = r.ReadInt();
                    int tick = r.ReadInt();
                    ulong hash = r.ReadULong();
                    // A Ready for another epoch is ignored, and the player stays not ready until
                    // it loads the current one.
                    if (epoch != Epoch) break;
                    p.ready = true;
                    p.lastAckEpoch = epoch;
                    p.lastAckTick = tick;
                    // The load tick is checked before the hash. Either mismatch marks the player
                    // desynced, but the player still counts as ready.
                    if (tick != hostLoadTick)
                    {
                        PMPLog.Warning($"{p.name} reports the world loaded at tick {tick}, the host loaded it at tick {hostLoadTick}.");
                        HostReportDesync(p, tick, $"load: {p.name} loaded the world at tick {tick} but the host loaded it at tick {hostLoadTick} (a different or stale world)");
                    }
                    else if (hash != hostLoadChecksum)
                    {
                        PMPLog.Warning(p.name + " loaded the world with a different state hash. The save/load round trip is not identical.");
                        HostReportDesync(p, tick, "load: same tick, but the state right after loading differs");
                    }
                    HostCheckAllReady();
                    break;
                }
                case Packet.Ack:
                {
                    int epoch = r.ReadInt();
                    int tick = r.ReadInt();
                    // Acks from another epoch are ignored so HostSlowestClientTick never mixes
                    // ticks from two worlds.
                    if (epoch != Epoch) break;
                    p.lastAckEpoch = epoch;
                    p.lastAckTick = tick;
                    break;
                }
                case Packet.Checksum:
                {
                    int epoch = r.ReadInt();
                    int tick = r.ReadInt();
                    ulong hash = r.ReadULong();
                    // Compared only for the current epoch and only while the player is not already
                    // marked desynced, so one divergence yields one report.
                    if (epoch == Epoch && !p.desynced && Determinism.TryGetHostChecksum(tick, out ulong hostHash) && hostHash != hash)
                        HostReportDesync(p, tick, $"tick checksum: state differs at tick {tick}");
                    break;
                }
                case Packet.EditorWorld:
                {
                    int epoch = r.ReadInt();
                    byte[] world = GZip.Decompress(r.ReadBytes());
                    // Accepted only in the current epoch, outside a reload, and from the player
                    // the Character Editor compat marks as the editor.
                    if (epoch != Epoch || WaitingForReady || !CharacterEditorCompat.IsEditor(p.id))
                    {
                        AddChat(p.name + "'s Character Editor changes arrived too late and were not used.");
                        break;
                    }
                    AddChat(p.name + " finished in the Character Editor. Everyone reloads with the changes.");
                    // The client's world becomes the host's save for this reload.
                    HostBeginReload("Character Editor changes by " + p.name, world);
                    break;
                }
                case Packet.ResyncRequest:
                {
                    // Refused during a running reload, and limited to once per 10 seconds per
                    // player; a repeat within that time is dropped silently.
                    float now = Time.realtimeSinceStartup;
                    if (WaitingForReady)
                    {
                        AddChat(p.name + " requested a resync, but a reload is already running.");
                        break;
                    }
                    if (lastResyncRequestByPlayer.TryGetValue(p.id, out float last) && now - last < 10f)
                        break;
                    lastResyncRequestByPlayer[p.id] = now;
                    AddChat(p.name + " requested a resync.");
                    HostBeginReload("Resync requested by " + p.name);
                    break;
                }
                case Packet.DesyncReport:
                {
                    int epoch = r.ReadInt();
                    int tick = r.ReadInt();
                    string report = Encoding.UTF8.GetString(GZip.Decompress(r.ReadBytes()));
                    // The file name is built with the current epoch, then any "_e<epoch>_" part is
                    // replaced with the epoch the client reported.
                    Determinism.WriteReportFile(Determinism.ReportFileName(tick, FileNamePart(p.name) + "_client").Replace($"_e{Epoch}_", $"_e{epoch}_"), report);
                    break;
                }
                case Packet.Pong:
                {
                    // Round trip measured from the echoed host timestamp, never below 0. A
                    // negative pingMs means no sample yet; otherwise the old and new values are
                    // averaged rounding up, so 40 and 61 give 51.
                    int rtt = (int)Math.Max(0L, pingClock.ElapsedMilliseconds - r.ReadLong());
                    p.pingMs = p.pingMs < 0 ? rtt : (p.pingMs + rtt + 1) / 2;
                    break;
                }
                case Packet.Chat:
                    // Rebroadcast under the connection's registered name to every client, the
                    // sender included.
                    BroadcastChat(p.name, r.ReadString());
                    break;
                case Packet.Presence:
                case Packet.MapPing:
                    // Applied on the host, then relayed to every other ready client.
                    PlayerPresence.Receive(f.type, p.id, f.data);
                    HostRelayPresence(p.id, f.type, f.data, p);
                    break;
                case Packet.Disconnect:
                    HostDropPlayer(p, r.ReadString());
                    break;
            }
        }

        static void HostReportDesync(PlayerInfo p, int tick, string kind)
        {
            // Marks the player, records the tick for the UI, writes the host's own report and
            // tells every client, each of which writes its own report and sends it back as
            // DesyncReport.
            p.desynced = true;
            DesyncTick = tick;
            DesyncInfo = $"{p.name} desynced at tick {tick}.";
            AddChat(DesyncInfo + " Anyone can press Resync.");
            Determinism.WriteReportFile(Determinism.ReportFileName(tick, LocalName + "_host"), Determinism.BuildReport(kind, tick, p.name));
            var w = new ByteWriter();
            w.WriteInt(Epoch);
            w.WriteInt(tick);
            w.WriteString(p.name);
            w.WriteString(kind);
            foreach (var player in Players)
                player.conn?.Send(Packet.Desync, w.ToArray());
        }

        public static void RequestResync()
        {
            if (!InSession) return;
            // On the host this reloads at once. A client is refused while loading and limited
            // locally to once per 10 seconds, and the host then applies its own limit.
            if (IsHost)
            {
                HostBeginReload("Manual resync");
                return;
            }
            if (loadPending)
            {
                Messages.Message("Multiplayer: still loading.", MessageTypeDefOf.RejectInput, historical: false);
                return;
            }
            if (Time.realtimeSinceStartup - lastResyncRequestSent < 10f)
            {
                Messages.Message("Multiplayer: resync already requested. Wait a few seconds.", MessageTypeDefOf.RejectInput, historical: false);
                return;
            }
            lastResyncRequestSent = Time.realtimeSinceStartup;
            hostConn?.Send(Packet.ResyncRequest, new ByteWriter());
            AddChat("You requested a resync from the host.");
        }

        static string FileNamePart(string name)
        {
            // Every character that is not a letter or digit becomes '_'; a null name becomes
            // "player".
            return new string((name ?? "player").Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
        }

        static string Fingerprint(byte[] data)
        {
            // Hex of the first 8 SHA-256 bytes with the dashes removed, giving 16 characters.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data), 0, 8).Replace("-", "");
        }

        static void HostDropPlayer(PlayerInfo p, string reason)
        {
            // Returns if the player was already removed, so a Disconnect message followed by a
            // closed connection drops the player only once.
            if (!Players.Contains(p)) return;
            Players.Remove(p);
            p.conn?.Close(reason);
            AddChat(p.name + " left (" + reason + ").");
            ModCompat.OnPlayerLeft(p.id);
            MapViews.HostPlayerLeft(p.id);
            HostBroadcastPlayerList();
            // Rechecking readiness lets a reload finish when the only player still loading leaves.
            HostCheckAllReady();
        }

        static void HostBroadcastPlayerList()
        {
            var w = new ByteWriter();
            WritePlayers(w);
            byte[] data = w.ToArray();
            foreach (var p in Players)
                p.conn?.Send(Packet.PlayerList, data);
        }

        static void WritePlayers(ByteWriter w)
        {
            // Only id and name are sent; ready, ping and desync state travel in other packets.
            w.WriteInt(Players.Count);
            foreach (var p in Players)
            {
                w.WriteInt(p.id);
                w.WriteString(p.name);
            }
        }

        static void ReadPlayers(ByteReader r)
        {
            int count = r.ReadInt();
            // Replaces the whole local list, so ping, lag and desync values from earlier
            // scoreboards are lost until the next one arrives.
            Players.Clear();
            for (int i = 0; i < count; i++)
                Players.Add(new PlayerInfo { id = r.ReadInt(), name = r.ReadString() });
        }

        // ---------------- Client: messages ----------------

        static void ClientPump()
        {
            if (hostConn == null) return;
            // Frames are held back while loading. A Reload starts a load, so the frames queued
            // behind it wait until the new world is in.
            while (!loadPending && hostConn.Incoming.TryDequeue(out var frame))
            {
                ClientHandle(frame);
                // Reject, a damaged Reload or Disconnect can stop the session, and Stop also
                // clears hostConn, so the loop must end here.
                if (!InSession) return;
            }
            // A closed connection is noticed only after the queued frames are read, so a final
            // Reject or Disconnect still shows its own reason.
            if (hostConn.Closed)
                Stop("Lost connection to host: " + hostConn.CloseReason);
        }

        static void ClientHandle(NetFrame f)
        {
            var r = new ByteReader(f.data);
            switch (f.type)
            {
                case Packet.Welcome:
                    LocalPlayerId = r.ReadInt();
                    Status = "Joined. Waiting for world...";
                    break;
                // Answers with def names for only the listed mods: a count, then for each mod its
                // id, def count and names, in the layout HostFinishGameDataCheck reads.
                case Packet.GameDataQuery:
                {
                    int count = r.ReadInt();
                    var mods = new List<string>();
                    for (int i = 0; i < count; i++)
                        mods.Add(r.ReadString());
                    Status = "Comparing game data with the host...";
                    PMPLog.Message("The host's game data differs from this game's in: " + string.Join(", ", mods) + ". Sending their def lists.");
                    LogGameDataChanges();
                    var defs = WorldTrace.DefNamesOf(mods);
                    var w = new ByteWriter();
                    w.WriteInt(defs.Count);
                    foreach (var kv in defs)
                    {
                        w.WriteString(kv.Key);
                        w.WriteInt(kv.Value.Count);
                        foreach (string def in kv.Value)
                            w.WriteString(def);
                    }
                    hostConn.Send(Packet.GameDataList, w);
                    break;
                }
                case Packet.Reject:
                {
                    string reason = r.ReadString();
                    PMPLog.Warning("The host rejected the connection: " + reason);
                    Stop("Rejected by host");
                    Find.WindowStack.Add(new Dialog_MessageBox("The host rejected the connection:\n\n" + reason));
                    break;
                }
                case Packet.Reload:
                    ClientHandleReload(r);
                    break;
                case Packet.StreamCommand:
                    // Commands tagged with another epoch are discarded.
                    if (r.ReadInt() == Epoch)
                        Stream.Enqueue(SyncCommand.ReadStream(r));
                    break;
                case Packet.TickTarget:
                    if (r.ReadInt() == Epoch)
                        HostTargetTick = r.ReadInt();
                    break;
                case Packet.Desync:
                {
                    // The client writes its own report and sends a compressed copy back, so the
                    // host ends up with both sides.
                    if (r.ReadInt() != Epoch) break;
                    DesyncTick = r.ReadInt();
                    string who = r.ReadString();
                    string kind = r.ReadString();
                    DesyncInfo = $"{who} desynced at tick {DesyncTick}.";
                    AddChat(DesyncInfo + " Press Resync to reload from the host.");
                    string report = Determinism.BuildReport(kind, DesyncTick, who);
                    Determinism.WriteReportFile(Determinism.ReportFileName(DesyncTick, LocalName + "_client"), report);
                    var w = new ByteWriter();
                    w.WriteInt(Epoch);
                    w.WriteInt(DesyncTick);
                    w.WriteBytes(GZip.Compress(Encoding.UTF8.GetBytes(report)));
                    hostConn?.Send(Packet.DesyncReport, w);
                    break;
                }
                case Packet.Chat:
                {
                    string from = r.ReadString();
                    string text = r.ReadString();
                    AddChat(from + ": " + text);
                    if (from != LocalName)
                        Messages.Message("[" + from + "] " + text, MessageTypeDefOf.SilentInput, historical: false);
                    break;
                }
                case Packet.PlayerList:
                    ReadPlayers(r);
                    break;
                case Packet.Presence:
                case Packet.MapPing:
                {
                    int fromId = r.ReadInt();
                    byte[] data = r.ReadBytes();
                    // Entries carrying this client's own id are not applied.
                    if (fromId != LocalPlayerId)
                        PlayerPresence.Receive(f.type, fromId, data);
                    break;
                }
                case Packet.Ping:
                    // Echoes the host's timestamp unchanged so the host can compute the round trip
                    // on its own clock.
                    hostConn?.Send(Packet.Pong, f.data);
                    break;
                case Packet.Scoreboard:
                {
                    if (r.ReadInt() != Epoch) break;
                    int count = r.ReadInt();
                    for (int i = 0; i < count; i++)
                    {
                        int id = r.ReadInt();
                        int pingMs = r.ReadInt();
                        int ticksBehind = r.ReadInt();
                        bool desynced = r.ReadBool();
                        // Unknown ids are skipped, for example a player who is not yet in this
                        // client's list.
                        var player = Players.FirstOrDefault(x => x.id == id);
                        if (player != null)
                        {
                            player.pingMs = pingMs;
                            player.ticksBehind = ticksBehind;
                            player.desynced = desynced;
                        }
                    }
                    break;
                }
                case Packet.Disconnect:
                    Stop("Host closed the session: " + r.ReadString());
                    break;
            }
        }

        static void ClientHandleReload(ByteReader r)
        {
            // Fields are read in the order HostBeginReload wrote them; Epoch and seed are replaced
            // before the fingerprint is checked.
            Epoch = r.ReadInt();
            Lockstep.sessionSeed = r.ReadInt();
            Config = SessionConfig.Read(r);
            ReadPlayers(r);
            string expected = r.ReadString();
            byte[] modSettings = GZip.Decompress(r.ReadBytes());
            byte[] save = GZip.Decompress(r.ReadBytes());
            SaveFingerprint = Fingerprint(save);
            // A mismatch stops the session before anything is written to disk or loaded.
            if (SaveFingerprint != expected)
            {
                Stop("The world received from the host is damaged");
                Find.WindowStack.Add(new Dialog_MessageBox($"The world received from the host does not match what the host sent (fingerprint {SaveFingerprint}, expected {expected}). Try joining again."));
                return;
            }
            // Queued commands, tick target, ack tick and desync marker from the old epoch are
            // cleared so nothing carries over into the new world.
            Stream.Clear();
            HostTargetTick = 0;
            lastAckSent = -1;
            DesyncTick = -1;
            Lockstep.Active = false;
            Status = "Loading world...";
            // The host's mod settings are applied before the world is saved to disk and loaded.
            ModSettingsMirror.ApplyHostSettings(modSettings);
            ModCompat.BeforeSessionSave();
            // Written under this client's own save name, then loaded through the same LoadSave
            // path the host uses.
            File.WriteAllBytes(GenFilePaths.FilePathForSavedGame(ClientSaveName), save);
            PMPLog.Message($"Reload epoch {Epoch}: loading {save.Length / 1024} KB world.");
            LoadSave(ClientSaveName);
        }
    }
}
