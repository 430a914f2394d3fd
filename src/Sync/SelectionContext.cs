using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ProgressionMP.Net;
using RimWorld.Planet;
using Verse;

namespace ProgressionMP.Sync
{
    /// <summary>
    /// Makes one job's effect come out the same on every client, with each of them free to
    /// select something different (or nothing).
    ///
    /// The selection is not synced, so the sending client's map and world selection is
    /// written with the command and swapped into Find.Selector and Find.WorldSelector for
    /// the command's duration, then the local selection is put back.
    ///
    /// Swapping the SAME list
    /// (not a copy) keeps anything holding a reference seeing the
    /// change.
    /// </summary>
    public static class SelectionContext
    {
        public sealed class Data
        {
            public List<object> objs = new List<object>();
            public List<WorldObject> world = new List<WorldObject>();
            public PlanetTile tile = PlanetTile.Invalid;
        }

        /// <summary>Swaps each selection in on construction and the previous one back on
        /// Dispose.</summary>
        public readonly struct Scope : System.IDisposable
        {
            private readonly List<object> saved;
            private readonly List<WorldObject> savedWorld;
            private readonly PlanetTile savedTile;
            public Scope(Data d)
            {
                // The live list itself is cleared and refilled, so anything holding a reference to
                // it sees the swapped selection.
                var selected = Find.Selector.selected;
                // The selection is copied before the clear. A null Data swaps in an empty
                // selection.
                saved = new List<object>(selected);
                selected.Clear();
                if (d != null)
                    selected.AddRange(d.objs);
                var ws = Find.WorldSelector;
                if (ws != null)
                {
                    savedWorld = new List<WorldObject>(ws.selected);
                    savedTile = ws.selectedTile;
                    ws.selected.Clear();
                    if (d != null) ws.selected.AddRange(d.world);
                    ws.selectedTile = d != null ? d.tile : PlanetTile.Invalid;
                }
                else
                {
                    // With no world selector at construction, Dispose leaves the world selection
                    // untouched.
                    savedWorld = null;
                    savedTile = PlanetTile.Invalid;
                }
            }

            public void Dispose()
            {
                // Zones and other non-Thing entries are always put back.
                var selected = Find.Selector.selected;
                selected.Clear();
                // Don't put back a thing that was destroyed while swapped in
                foreach (var o in saved)
                    if (!(o is Thing t && t.Destroyed))
                        selected.Add(o);
                var ws = Find.WorldSelector;
                if (ws != null && savedWorld != null)
                {
                    ws.selected.Clear();
                    foreach (var o in savedWorld)
                        if (!o.Destroyed)
                            ws.selected.Add(o);
                    ws.selectedTile = savedTile;
                }
            }
        }

        public static void Write(ByteWriter w)
        {
            // Only things and zones are written and anything else selected is dropped. The count
            // is taken after filtering so it matches the entries.
            var list = Find.Selector.SelectedObjectsListForReading.Where(o => o is Thing || o is Zone).ToList();
            w.WriteInt(list.Count);
            foreach (var o in list)
                SyncSerializer.Write(w, o);
            var ws = Find.WorldSelector;
            var obj = ws?.selected ?? new List<WorldObject>();
            w.WriteInt(obj.Count);
            foreach (var o in obj)
                SyncSerializer.Write(w, o);
            // The tile is always written, as Invalid when there is no world selector, so Read can
            // always consume it.
            SyncSerializer.Write(w, ws?.selectedTile ?? PlanetTile.Invalid);
        }

        public static Data Read(ByteReader r)
        {
            var d = new Data();
            int n = r.ReadInt();
            for (int i = 0; i < n; i++)
            {
                var o = SyncSerializer.Read(r);
                // An entry that reads as null is dropped, but its bytes have been consumed, so the
                // stream stays aligned.
                if (o != null) d.objs.Add(o);
            }
            n = r.ReadInt();
            for (int i = 0; i < n; i++)
                if (SyncSerializer.Read(r) is WorldObject wo)
                    d.world.Add(wo);
            if (SyncSerializer.Read(r) is PlanetTile tile)
                d.tile = tile;
            return d;
        }

        /// <summary>Swaps this selection in until the returned scope is disposed.</summary>
        public static Scope Apply(Data d) => new Scope(d);

        /// <summary>
        /// A new instance on every access, so callers never share one.
        /// </summary>
        public static Data Empty => new Data();
    }
}
