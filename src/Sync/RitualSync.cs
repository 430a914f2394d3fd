/*
 * Keeps ritual and gathering start windows in step across lockstep machines. A WindowStack.Add
 * prefix gives each such window opened during deterministic simulation a key built from the tick,
 * its type and its order on that tick. The Start prefix blocks the local start and sends a command
 * instead. The command carries that key, or, for a window without one, the ritual, target,
 * obligation index and organizer needed to rebuild it, plus the window's role assignment fields.
 * Exec runs that command: it finds or rebuilds the window, overwrites its assignments with the
 * sent copy, and either starts it at once or first asks other players whose avatars take part.
 * Answers, a repeated Begin or the issuer closing the window end the invitation, and the real
 * Start call runs with the running flag set so the prefixes let it through.
 */
using HarmonyLib;
using ProgressionMP.Compat;
using ProgressionMP.Net;
using RimWorld;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Verse;

namespace ProgressionMP.Sync
{
    // Ritual / gathering lobby windows (Dialog_BeginRitual, Dialog_BeginGathering ...): the
    // assignment tables can't be rebuilt on another machine, so the issuer owns the window and
    // ships its whole state through the sync serializer.
    public static class RitualSync
    {
        /// <summary>
        /// Name under which Exec is registered with CommandHandlers; the same name is passed to
        /// Session.SendCommand for both start and cancel commands.
        /// </summary>
        private const string Handler = "pmp.ritual";
        /// <summary>
        /// Cap on remembered window keys: when a 25th entry is added, the oldest (index 0) is
        /// dropped, so a window left open through 24 later keyed windows can no longer be found by
        /// its key.
        /// </summary>
        private const int MaxEntries = 24;
        /// <summary>
        /// First byte of every command: OpStart carries a full start request, OpCancel only an
        /// invitation key.
        /// </summary>
        private const byte OpStart = 0;
        private const byte OpCancel = 1;
        /// <summary>
        /// Tags written before each assignment field's payload in WriteState; tag 0 marks a null or
        /// unrecognised value and has no payload.
        /// </summary>
        private const byte KPawn = 1;
        private const byte KList = 2;
        private const byte KDictPawn = 3;
        private const byte KDictList = 4;
        /// <summary>
        /// Counter for the fallback key path; the token is combined with the sender's player id in
        /// Exec, so two players' tokens can't produce the same key.
        /// </summary>
        private static int nextToken;
        /// <summary>
        /// Set only while RunStart calls the real Start, so Prefix_Start and Prefix_PostClose let
        /// that call through instead of sending another command.
        /// </summary>
        private static bool running;

        private sealed class Entry
        {
            public string key;
            public Dialog_BeginLordJob window;
        }
        /// <summary>
        /// Kept oldest first: AddPrefix and Exec append, and trimming removes from the front.
        /// </summary>
        private static readonly List<Entry> entries = new List<Entry>();

        // An invitation in flight. The issuer shows theirs at once; everyone else gets a
        // Join / Stay out from PMP. Starting the job is deferred until every answer is in,
        // so all machines start it with the same roles and the same participants.
        private sealed class Invite
        {
            public string key;
            public Dialog_BeginLordJob window;
            public RitualRoleAssignments assignments;
            public int issuer;
            /// <summary>
            /// Emptied as answers arrive; when it reaches zero, Finish starts the job.
            /// </summary>
            public readonly Dictionary<Pawn, int> waiting = new Dictionary<Pawn, int>();   // pawn asked -> its owner
            /// <summary>
            /// The Join / Stay out boxes opened for this invitation, kept so CloseBoxes can remove
            /// any still open when it ends or is cancelled.
            /// </summary>
            public readonly List<Window> boxes = new List<Window>();
        }

        // key -> invitation, and the key counters - these stay in step on every machine because
        // the window is built on the tick and the order they are built in.
        private static readonly Dictionary<string, Invite> invites = new Dictionary<string, Invite>();
        /// <summary>
        /// Type full name -&gt; how many windows of that type have been keyed on countsTick;
        /// cleared the first time a window is added on a later tick.
        /// </summary>
        private static readonly Dictionary<string, int> counts = new Dictionary<string, int>();
        private static int countsTick = -1;
        /// <summary>
        /// Issuer-side map from fallback token to the window the player actually pressed Begin on,
        /// so Exec on that machine starts the original window rather than a rebuilt one.
        /// </summary>
        private static readonly Dictionary<int, Dialog_BeginLordJob> localByToken = new Dictionary<int, Dialog_BeginLordJob>();

        /// <summary>
        /// Registers the command handler and installs the Harmony patches; the field handles are
        /// looked up last, but they are read only when a patched method fires.
        /// </summary>
        public static void Init()
        {
            CommandHandlers.Register(Handler, Exec);

            var harmony = PMPMod.Harmony;
            // Priority 900 puts this prefix ahead of prefixes at the default priority, so the key
            // is taken as the window is pushed.
            harmony.Patch(AccessTools.Method(typeof(WindowStack), nameof(WindowStack.Add)),
                prefix: new HarmonyMethod(typeof(RitualSync), nameof(AddPrefix)) { priority = 900 });

            // Every ritual and gathering window that exposes Start() is patched, by declaration.
            int buttons = 0;
            // Priority.First so the interception runs before other prefixes on Start and can
            // cancel the original.
            var m = new HarmonyMethod(typeof(RitualSync), nameof(Prefix_Start)) { priority = Priority.First };
            foreach (var type in AllDialogTypes())
            {
                // DeclaredMethod returns only a Start declared on this exact type, so each
                // override is patched once and a subclass that only inherits Start is covered by
                // its base's patch; an abstract declaration has no body to patch.
                var start = AccessTools.DeclaredMethod(type, "Start", Type.EmptyTypes);
                if (start == null || start.IsAbstract)
                    continue;
                try
                {
                    harmony.Patch(start, prefix: m);
                    buttons++;
                }
                catch (Exception e) { PMPLog.Warning($"Could not sync {type.Name}.Start: {e.Message}"); }
            }

            // Patched on the Window base, so every closing window passes through the prefix, which
            // filters to ritual windows itself.
            harmony.Patch(AccessTools.Method(typeof(Window), nameof(Window.PostClose)),
                prefix: new HarmonyMethod(typeof(RitualSync), nameof(Prefix_PostClose)));

            // Private fields of Dialog_BeginRitual used to rebuild the window elsewhere;
            // obligation and organizer are read through null checks, and ritual is checked before
            // the rebuild path uses it.
            f_ritual = AccessTools.Field(typeof(Dialog_BeginRitual), "ritual");
            f_target = AccessTools.Field(typeof(Dialog_BeginRitual), "target");
            f_obligation = AccessTools.Field(typeof(Dialog_BeginRitual), "obligation");
            f_organizer = AccessTools.Field(typeof(Dialog_BeginRitual), "organizer");

            PMPLog.Message($"Ritual and gathering start windows are synced ({buttons} Begin buttons).");
        }

        private static IEnumerable<Type> AllDialogTypes()
        {
            // The core game assembly is scanned first, then mod assemblies.
            foreach (var asm in ILScan.ModAssemblies().Prepend(typeof(Pawn).Assembly))
            {
                Type[] types;
                // An assembly whose types can't be listed is skipped rather than failing Init.
                try { types = AccessTools.GetTypesFromAssembly(asm); }
                catch { continue; }
                // The test also matches Dialog_BeginLordJob itself; Init skips its Start if it is
                // abstract or not declared there.
                foreach (var t in types)
                    if (t != null && typeof(Dialog_BeginLordJob).IsAssignableFrom(t))
                        yield return t;
            }
        }

        /// <summary>
        /// Clears all per-game state on load so keys, invitations and tokens from the previous game
        /// can't match windows in the new one; nextToken keeps counting.
        /// </summary>
        public static void ResetForLoad()
        {
            entries.Clear();
            invites.Clear();
            counts.Clear();
            countsTick = -1;
            localByToken.Clear();
            running = false;
        }

        // Assigns a key to every ritual window when it is added, so the key is always the same.
        private static void AddPrefix(Window window)
        {
            // Windows opened outside deterministic lockstep simulation, or inside RandIsolation,
            // get no key here and later take the fallback path in Prefix_Start.
            if (!(window is Dialog_BeginLordJob d) || !Lockstep.Active || !Lockstep.InDeterministic || RandIsolation.Isolating)
                return;
            // A window added twice keeps its first key, and the counter isn't advanced.
            if (entries.Any(e => ReferenceEquals(e.window, d)))
                return;
            int tick = Find.TickManager.TicksGame;
            // Example: two windows of one type added on tick 60000 get keys 60000:<type full
            // name>:0 and 60000:<type full name>:1; a window of that type on tick 60001 restarts
            // at 0.
            if (tick != countsTick) { counts.Clear(); countsTick = tick; }
            string typeName = d.GetType().FullName;
            counts.TryGetValue(typeName, out int n);
            counts[typeName] = n + 1;
            entries.Add(new Entry { key = tick + ":" + typeName + ":" + n, window = d });
            if (entries.Count > MaxEntries)
                entries.RemoveAt(0);
        }

        /// <summary>
        /// Returns null for a window AddPrefix didn't key or one already trimmed from entries.
        /// </summary>
        private static string KeyOf(Dialog_BeginLordJob d)
            => entries.FirstOrDefault(e => ReferenceEquals(e.window, d))?.key;

        /// <summary>
        /// Returning true lets the real Start run, which happens only during RunStart or when
        /// Lockstep.ShouldIntercept is false. Every other press becomes a command and the local
        /// Start is suppressed, even if building the command throws.
        /// </summary>
        private static bool Prefix_Start(Dialog_BeginLordJob __instance)
        {
            if (running || !Lockstep.ShouldIntercept)
                return true;
            try
            {
                // A window with an open invitation is addressed by the invitation's key.
                var inv = invites.Values.FirstOrDefault(i => ReferenceEquals(i.window, __instance));
                // The invitation flag written next tells Exec whether this press came while an
                // invitation was open, meaning 'start without the rest'.
                string key = inv?.key ?? KeyOf(__instance);

                var w = new ByteWriter();
                w.WriteByte(OpStart);
                w.WriteBool(inv != null);
                // Layout: op, invited flag, key flag, then either the key or token, ritual,
                // target, obligation index and organizer, then the assignment state.
                if (key != null) { w.WriteBool(true); w.WriteString(key); }
                else
                {
                    // A window the simulation didn't open has no ritual object to rebuild it from.
                    if (!(__instance is Dialog_BeginRitual) || f_ritual?.GetValue(__instance) == null)
                    {
                        Messages.Message("Progression Multiplayer: this window was not opened by a synced action, so it can't be started in multiplayer.",
                            MessageTypeDefOf.RejectInput, false);
                        PMPLog.Warning($"{__instance.GetType().Name} was opened outside the simulation and has no ritual to rebuild it from; Begin was blocked.");
                        return false;
                    }
                    // Pre-incremented, so the first fallback press sends token 1; receivers form
                    // the key f:<sender id>:<token>.
                    int token = ++nextToken;
                    localByToken[token] = __instance;
                    w.WriteBool(false);
                    w.WriteInt(token);
                    SyncSerializer.Write(w, f_ritual.GetValue(__instance));
                    SyncSerializer.Write(w, (TargetInfo)f_target.GetValue(__instance));
                    // The obligation is sent as its index in the ritual's activeObligations so
                    // each receiver picks its own copy; -1 when there is none or IndexOf finds no
                    // match.
                    var ritual = (Precept_Ritual)f_ritual.GetValue(__instance);
                    var obligation = f_obligation?.GetValue(__instance) as RitualObligation;
                    w.WriteInt(obligation == null || ritual.activeObligations == null ? -1 :
                        ritual.activeObligations.IndexOf(obligation));
                    SyncSerializer.Write(w, f_organizer?.GetValue(__instance) as Pawn);
                }

                // The window's role assignments come after the key, so they are there whichever
                // path applied above. The player saw them on screen - start with that state, not
                // a fresh default - and each machine edits its own copy of the window while it is
                // open, so the assignments can't be rebuilt on the other machines from their state.
                WriteState(w, FindAssignments(__instance));

                Session.SendCommand(Handler, w.ToArray());
            }
            catch (Exception e) { PMPLog.Error("Could not send the ritual start: " + e); }
            return false;
        }

        // The issuer closing the ritual window while its invitation is open cancels it for
        // everyone - otherwise the Begin button would stay stuck.
        private static void Prefix_PostClose(Window __instance)
        {
            // Skipped while RunStart is running, so a Start that closes the window sends no
            // cancel; Finish has removed the invitation before that anyway.
            if (running || !(__instance is Dialog_BeginLordJob d) || !Lockstep.ShouldIntercept)
                return;
            // Only the machine of the player who issued the invitation sends the cancel.
            var inv = invites.Values.FirstOrDefault(i => ReferenceEquals(i.window, d) && i.issuer == Session.LocalPlayerId);
            if (inv == null)
                return;
            var w = new ByteWriter();
            w.WriteByte(OpCancel);
            w.WriteString(inv.key);
            Session.SendCommand(Handler, w.ToArray());
        }

        private static FieldInfo f_ritual, f_target, f_obligation, f_organizer;

        /// <summary>
        /// Cancel drops the invitation, closes its boxes and tells the issuer; an unknown key, such
        /// as one already finished, is ignored. Start resolves the window, applies the sent
        /// assignments, and then starts or invites.
        /// </summary>
        private static void Exec(SyncCommand cmd, ByteReader r)
        {
            if (r.ReadByte() == OpCancel)
            {
                string ck = r.ReadString();
                if (invites.TryGetValue(ck, out var cv))
                {
                    invites.Remove(ck);
                    CloseBoxes(cv);
                    using (Lockstep.UIOwner(cv.issuer))
                        Messages.Message("Ritual cancelled.", MessageTypeDefOf.RejectInput, false);
                }
                return;
            }
            bool wasInvited = r.ReadBool();
            string key;
            Dialog_BeginLordJob window;
            if (r.ReadBool())
            {
                key = r.ReadString();
                // An open invitation's window is used first, since the entry for the key may
                // already have been trimmed.
                window = invites.TryGetValue(key, out var inv) ? inv.window : entries.FirstOrDefault(e => e.key == key)?.window;
            }
            else
            {
                int token = r.ReadInt();
                // These four values are read even when the window is found, so the reader stays
                // aligned with the state that follows.
                var ritual = SyncSerializer.Read(r) as Precept_Ritual;
                var targetInfo = (TargetInfo)SyncSerializer.Read(r);
                int obligIndex = r.ReadInt();
                var organizer = SyncSerializer.Read(r) as Pawn;
                key = "f:" + cmd.playerId + ":" + token;
                window = invites.TryGetValue(key, out var inv) ? inv.window : entries.FirstOrDefault(e => e.key == key)?.window;
                // The issuer already holds the window this key refers to; anyone else rebuilds one.
                if (window == null)
                {
                    // On the issuer's machine the token leads back to the pressed window; other
                    // machines build a new one from the ritual, and an obligation index outside
                    // their list yields no obligation.
                    if (cmd.playerId == Session.LocalPlayerId)
                        localByToken.TryGetValue(token, out window);
                    else if (ritual != null)
                    {
                        var obligation = obligIndex >= 0 && ritual.activeObligations != null && obligIndex < ritual.activeObligations.Count
                            ? ritual.activeObligations[obligIndex] : null;
                        window = ritual.GetRitualBeginWindow(targetInfo, obligation, null, organizer) as Dialog_BeginLordJob;
                    }
                    if (window != null)
                    {
                        // Keyed so a later command with the same fallback key finds this window
                        // instead of rebuilding it again.
                        entries.Add(new Entry { key = key, window = window });
                        if (entries.Count > MaxEntries) entries.RemoveAt(0);
                    }
                }
            }
            // Returning here leaves the assignment state unread; nothing else is read from this
            // command.
            if (window == null)
            {
                PMPLog.Warning($"Ritual start {key} from {Session.PlayerName(cmd.playerId)}: this machine has no copy of the window; nothing started here.");
                return;
            }

            // An invitation is already open for this window and its assignments are in place,
            // so the serialized copy is skipped.
            if (invites.TryGetValue(key, out var invite))
            {
                // The state is consumed even though it is discarded.
                SkipState(r);
                // A start from someone who hadn't seen this invitation open is dropped, so a first
                // press arriving while an invitation is pending doesn't start it early.
                if (!wasInvited)
                    return;
                // Begin pressed again after inviting someone: start with whoever answered.
                foreach (var pending in invite.waiting.Keys.ToList())
                    invite.assignments?.RemoveParticipant(pending);
                // Emptied so any late answer finds no pending pawn and Answer returns early.
                invite.waiting.Clear();
                Finish(invite);
                return;
            }

            // The sent copy overwrites this machine's table, so the job starts from the issuer's
            // view of the roles.
            var assignments = FindAssignments(window);
            ReadState(r, assignments);
            JobAudit.Note($"ritual start {key} by p{cmd.playerId}: {DescribeAssignments(assignments)}");
            // When no other player's avatar takes part, or the avatar integration is unavailable,
            // the job starts at once.
            var ask = AvatarsToAsk(assignments, cmd.playerId);
            if (ask.Count == 0)
            {
                RunStart(window, cmd.playerId);
                return;
            }

            // Everyone else's avatars get a Join / Stay out question.
            var inv2 = new Invite { key = key, window = window, assignments = assignments, issuer = cmd.playerId };
            foreach (var (pawn, owner) in ask)
                inv2.waiting[pawn] = owner;
            invites[key] = inv2;

            string what = RitualLabel(window);
            foreach (var (pawn, owner) in ask)
            {
                var p = pawn;
                // Role text: the role's label, 'a spectator' when the pawn has no role, and 'a
                // participant' when the label is empty.
                string role = assignments.RoleForPawn(p)?.Label ?? (TaggedString)"a spectator";
                if (role.NullOrEmpty()) role = "a participant";
                // acceptAction and cancelAction also route through Answer, so dismissing the box
                // counts as Join or Stay out.
                var box = new Dialog_MessageBox(
                    $"{Session.PlayerName(cmd.playerId)} wants your character {p.LabelShort} to take part in {what} " +
                    $"as {role}.\n\nJoin? Your character will follow the ritual until it ends.",
                    "Join", () => Answer(key, p, true), "Stay out", () => Answer(key, p, false),
                    title: "Ritual invitation", acceptAction: () => Answer(key, p, true), cancelAction: () => Answer(key, p, false),
                    layer: WindowLayer.Dialog);
                inv2.boxes.Add(box);
                // The box is built here and kept in boxes, and is added with the UI owner set to
                // the avatar's player.
                using (Lockstep.UIOwner(owner))
                    Find.WindowStack.Add(box);
            }
            // Distinct collapses a player asked about several pawns into one name.
            using (Lockstep.UIOwner(cmd.playerId))
                Messages.Message("Waiting for " + string.Join(", ", ask.Select(a => Session.PlayerName(a.owner)).Distinct())
                    + " to answer. Press the begin button again to start without them.", MessageTypeDefOf.CautionInput, false);
        }

        /// <summary>
        /// Ignores answers for a finished or cancelled invitation and repeat answers for the same
        /// pawn. A refusal removes the pawn from the participants, and the last outstanding answer
        /// starts the job. Example: two pawns asked, one joins, one stays out; the second answer
        /// empties waiting, and Finish starts with only the joiner added.
        /// </summary>
        private static void Answer(string key, Pawn pawn, bool join)
        {
            if (!invites.TryGetValue(key, out var inv) || !inv.waiting.ContainsKey(pawn))
                return;
            int owner = inv.waiting[pawn];
            inv.waiting.Remove(pawn);
            if (!join)
                inv.assignments?.RemoveParticipant(pawn);
            JobAudit.Note($"ritual {key}: {Session.PlayerName(owner)} {(join ? "joins" : "stays out")} with {pawn.ThingID}");
            using (Lockstep.UIOwner(inv.issuer))
                Messages.Message($"{Session.PlayerName(owner)}: {pawn.LabelShort} {(join ? "joins the ritual" : "stays out of the ritual")}.",
                    MessageTypeDefOf.NeutralEvent, false);
            if (inv.waiting.Count == 0)
                Finish(inv);
        }

        /// <summary>
        /// Removes the invitation before starting, so neither a late answer nor the window closing
        /// during Start can act on it again.
        /// </summary>
        private static void Finish(Invite inv)
        {
            invites.Remove(inv.key);
            CloseBoxes(inv);
            RunStart(inv.window, inv.issuer);
        }

        /// <summary>
        /// Only boxes still open are removed.
        /// </summary>
        private static void CloseBoxes(Invite inv)
        {
            foreach (var box in inv.boxes)
                if (Find.WindowStack.IsOpen(box))
                    Find.WindowStack.TryRemove(box, false);
        }

        /// <summary>
        /// Calls the real Start on this machine's window. An exception is logged, and finally
        /// clears running so later presses are intercepted again.
        /// </summary>
        private static void RunStart(Dialog_BeginLordJob window, int issuer)
        {
            running = true;
            try
            {
                using (Lockstep.UIOwner(issuer))
                    window.Start();
            }
            catch (Exception e)
            {
                PMPLog.Error("Ritual start failed: " + e);
            }
            finally { running = false; }
        }

        // Participants whose avatar a player other than the issuer controls.
        private static List<(Pawn pawn, int owner)> AvatarsToAsk(RitualRoleAssignments a, int issuer)
        {
            // Players are visited by ascending id, so the list and the boxes built from it come
            // out in the same order each time. Each other player counts at most once, with the
            // pawn PawnOfPlayer returns, and a throw from PawnParticipating counts as not taking
            // part.
            var result = new List<(Pawn, int)>();
            if (a == null || !PerspectiveShiftCompat.Available)
                return result;
            var compat = PerspectiveShiftCompat.Instance;
            foreach (int id in Session.Players.Select(p => p.id).OrderBy(i => i))
            {
                if (id == issuer) continue;
                var pawn = compat.PawnOfPlayer(id);
                if (pawn == null) continue;
                bool part;
                try { part = a.PawnParticipating(pawn); } catch { part = false; }
                if (part) result.Add((pawn, id));
            }
            return result;
        }

        /// <summary>
        /// Only a Dialog_BeginRitual with a readable ritual gets its name; other windows and any
        /// reflection failure fall back to the generic text.
        /// </summary>
        private static string RitualLabel(Dialog_BeginLordJob w)
        {
            try
            {
                if (w is Dialog_BeginRitual)
                    if (f_ritual?.GetValue(w) is Precept_Ritual pr)
                        return pr.LabelCap;
            }
            catch { }
            return "a ritual";
        }

        // The window's assignment table, read off whichever type of the window's family declares it.
        private static RitualRoleAssignments FindAssignments(Dialog_BeginLordJob d)
        {
            // Walks from the concrete type up to, but not into, Window, so the most derived
            // declaring type wins. A field holding null is passed over, and null is returned when
            // nothing matches.
            for (var t = d.GetType(); t != null && t != typeof(Window); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (typeof(RitualRoleAssignments).IsAssignableFrom(f.FieldType)
                        && f.GetValue(d) is RitualRoleAssignments a)
                        return a;
            return null;
        }

        // The editable state of an assignment table: every field holding a pawn, a pawn list,
        // a role-to-pawn dictionary or a role-to-pawns dictionary, whichever of the family declares it.
        private static IEnumerable<FieldInfo> StateFields(Type t)
        {
            // Fields are matched by exact type, so subclasses of these collections or dictionaries
            // with other key types are not synced; a derived class's fields come before its
            // base's.
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
                    | BindingFlags.DeclaredOnly))
                {
                    if (f.Name.StartsWith("tmp", StringComparison.Ordinal))
                        continue;   // serialization scratch, not state
                    var ft = f.FieldType;
                    if (ft == typeof(Pawn) || ft == typeof(List<Pawn>)
                        || ft == typeof(Dictionary<string, Pawn>)
                        || ft == typeof(Dictionary<string, List<Pawn>>))
                        yield return f;
                }
        }

        /// <summary>
        /// A null list is written as count 0 and a null pawn as id -1, so the count always matches
        /// the entries that follow.
        /// </summary>
        private static void WritePawns(ByteWriter w, IEnumerable<Pawn> pawns)
        {
            var list = pawns?.ToList() ?? new List<Pawn>();
            w.WriteInt(list.Count);
            foreach (var p in list)
                w.WriteInt(p?.thingIDNumber ?? -1);
        }

        /// <summary>
        /// Ids that don't resolve to a Pawn are dropped, so the list can be shorter than the count
        /// read.
        /// </summary>
        private static List<Pawn> ReadPawns(ByteReader r)
        {
            int n = r.ReadInt();
            var list = new List<Pawn>();
            for (int i = 0; i < n; i++)
            {
                if (ThingLookup.Find(r.ReadInt()) is Pawn p)
                    list.Add(p);
            }
            return list;
        }

        /// <summary>
        /// A null table writes a field count of 0, which ReadState reads as nothing to apply;
        /// otherwise each field is written as name, kind tag, payload.
        /// </summary>
        private static void WriteState(ByteWriter w, RitualRoleAssignments a)
        {
            if (a == null)
            {
                w.WriteInt(0);
                return;
            }
            var fields = StateFields(a.GetType()).ToList();
            w.WriteInt(fields.Count);
            foreach (var f in fields)
            {
                w.WriteString(f.Name);
                var v = f.GetValue(a);
                // A field holding null matches no type pattern and is written as kind 0 with no
                // payload.
                switch (v)
                {
                    case Pawn pawn:
                        w.WriteByte(KPawn);
                        w.WriteInt(pawn.thingIDNumber);
                        break;
                    case List<Pawn> list:
                        w.WriteByte(KList);
                        WritePawns(w, list);
                        break;
                    case Dictionary<string, Pawn> one:
                        w.WriteByte(KDictPawn);
                        w.WriteInt(one.Count);
                        // Entries are sorted by key with ordinal comparison, so the bytes don't
                        // depend on dictionary insertion order.
                        foreach (var kv in one.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                        {
                            w.WriteString(kv.Key);
                            w.WriteInt(kv.Value?.thingIDNumber ?? -1);
                        }
                        break;
                    case Dictionary<string, List<Pawn>> many:
                        w.WriteByte(KDictList);
                        w.WriteInt(many.Count);
                        foreach (var kv in many.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                        {
                            w.WriteString(kv.Key);
                            WritePawns(w, kv.Value);
                        }
                        break;
                    default:
                        w.WriteByte(0);
                        break;
                }
            }
        }

        /// <summary>
        /// Fields are matched by name, so their order in the stream doesn't matter, and a name the
        /// receiver lacks is parsed and thrown away. If a base and a derived class both declare the
        /// name, the derived one is used.
        /// </summary>
        private static void ReadState(ByteReader r, RitualRoleAssignments a)
        {
            var fields = a == null
                ? new Dictionary<string, FieldInfo>()
                : StateFields(a.GetType()).GroupBy(f => f.Name).ToDictionary(g => g.Key, g => g.First());
            int count = r.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string name = r.ReadString();
                fields.TryGetValue(name, out var f);
                byte kind = r.ReadByte();
                object value = null;
                switch (kind)
                {
                    case KPawn:
                        value = ThingLookup.Find(r.ReadInt()) as Pawn;
                        break;
                    case KList:
                        value = ReadPawns(r);
                        break;
                    case KDictPawn:
                        {
                            int n = r.ReadInt();
                            var d = new Dictionary<string, Pawn>();
                            for (int j = 0; j < n; j++)
                            {
                                string key = r.ReadString();
                                var p = ThingLookup.Find(r.ReadInt()) as Pawn;
                                // Roles whose pawn doesn't resolve are left out of the dictionary
                                // entirely.
                                if (p != null) d[key] = p;
                            }
                            value = d;
                            break;
                        }
                    case KDictList:
                        {
                            int n = r.ReadInt();
                            var d = new Dictionary<string, List<Pawn>>();
                            for (int j = 0; j < n; j++)
                            {
                                string key = r.ReadString();
                                d[key] = ReadPawns(r);
                            }
                            value = d;
                            break;
                        }
                }
                // Values are read before this check, so the reader stays aligned when the field is
                // unknown or there is no table.
                if (f == null || a == null)
                    continue;
                // The field keeps its identity and content: the window holds its table by
                // reference, so a replacement collection would not reach it.
                switch (f.GetValue(a))
                {
                    case List<Pawn> list when value is List<Pawn> src:
                        list.Clear();
                        list.AddRange(src);
                        break;
                    case Dictionary<string, Pawn> one when value is Dictionary<string, Pawn> src:
                        one.Clear();
                        foreach (var kv in src) one[kv.Key] = kv.Value;
                        break;
                    case Dictionary<string, List<Pawn>> many when value is Dictionary<string, List<Pawn>> src:
                        many.Clear();
                        // The outer dictionary is refilled in place, but each role's list is the
                        // freshly read one.
                        foreach (var kv in src) many[kv.Key] = kv.Value;
                        break;
                    default:
                        // Pawn fields, fields that held null and type mismatches are assigned
                        // directly; kind 0 clears the field.
                        f.SetValue(a, kind == 0 ? null : value);
                        break;
                }
            }
        }

        // Read past the serialized state without a table to apply it to.
        private static void SkipState(ByteReader r) => ReadState(r, null);

        /// <summary>
        /// Used for the audit note: each participant as ThingID=role id, or spectator; a throw
        /// while reading the table yields just the exception type's name.
        /// </summary>
        private static string DescribeAssignments(RitualRoleAssignments a)
        {
            if (a == null)
                return "(no assignments)";
            try
            {
                var list = new List<string>();
                foreach (Pawn p in a.Participants)
                {
                    var role = a.RoleForPawn(p);
                    list.Add(p.ThingID + "=" + (role?.id ?? "spectator"));
                }
                return string.Join(", ", list);
            }
            catch (Exception e) { return "(" + e.GetType().Name + ")"; }
        }
    }
}
