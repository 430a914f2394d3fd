/*
 * Keeps a per-player table of viewed maps in step across peers. Each frame the local peer sends
 * its current map's uniqueID through the view handler when it changes. Exec applies every player's
 * report in command order, so all peers build the same table. The host sends a Leave marker when a
 * player departs, which removes that player's entry. Changed fires only when the table actually
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProgressionMP.Net;
using Verse;
using Map = Verse.Map;

namespace ProgressionMP.Sync
{
    public static class MapViews
    {
        public static event Action Changed;

        private const string Handler = "pmp.view";
        /// <summary>
        /// Distinct from -1, which means a player views no map.
        /// </summary>
        private const int Leave = -2;

        /// <summary>
        /// Keyed by player id; the sorted order makes iteration, and so FirstViewedHomeMap, the
        /// same on every peer.
        /// </summary>
        private static readonly SortedDictionary<int, int> views = new();
        /// <summary>
        /// int.MinValue matches no map id, so the first frame always sends.
        /// </summary>
        private static int lastSent = int.MinValue;

        public static void Init() => CommandHandlers.Register(Handler, Exec);

        public static bool AnyPlayerViewing(Map map)
        {
            if (map == null)
            {
                return false;
            }

            foreach (var kv in views)
            {
                if (kv.Value == map.uniqueID)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Yields each viewed map once, in player-id order, skipping -1 entries and ids no longer
        /// found.
        /// </summary>
        public static IEnumerable<Map> ViewedMaps()
        {
            var seen = new HashSet<int>();
            foreach (var kv in views)
            {
                if (kv.Value >= 0 && seen.Add(kv.Value))
                {
                    var m = SyncSerializer.FindMap(kv.Value);
                    if (m != null)
                    {
                        yield return m;
                    }
                }
            }
        }

        public static Map FirstViewedHomeMap() => ViewedMaps().FirstOrDefault(m => m.IsPlayerHome);

        public static void FrameUpdate()
        {
            if (!Lockstep.Active || Current.ProgramState != ProgramState.Playing || Session.Loading)
            {
                return;
            }

            // -1 is reported when no map is current.
            int now = Find.CurrentMap?.uniqueID ?? -1;
            if (now == lastSent)
            {
                return;
            }

            lastSent = now;
            var w = new ByteWriter();
            w.WriteInt(now);
            Session.SendCommand(Handler, w.ToArray());
        }

        public static void ResetForLoad()
        {
            views.Clear();
            lastSent = int.MinValue;
        }

        public static void HostPlayerLeft(int playerId)
        {
            var w = new ByteWriter();
            w.WriteInt(Leave);
            Session.HostSendSystemCommand(playerId, Handler, w.ToArray());
        }

        private static void Exec(SyncCommand cmd, ByteReader r)
        {
            int map = r.ReadInt();
            bool changed;
            if (map == Leave)
            {
                changed = views.Remove(cmd.playerId);
            }
            else
            {
                // Counts as a change when the player is new or views a different map.
                changed = !views.TryGetValue(cmd.playerId, out int old) || old != map;
                views[cmd.playerId] = map;
            }

            if (!changed)
            {
                return;
            }

            // Exceptions from listeners are logged so the command still completes.
            try { Changed?.Invoke(); } catch (Exception e) { PMPLog.Error("Map view change handler: " + e); }
        }

        public static string Describe()
            => string.Join(", ", views.Select(kv => $"{Session.PlayerName(kv.Key)}={kv.Value}"));
    }
}
