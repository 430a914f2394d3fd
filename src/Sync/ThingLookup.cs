using System.Collections.Generic;
using RimWorld.Planet;
using Verse;

namespace ProgressionMP.Sync
{
    /// <summary>
    /// Resolves a thing id to a live thing for received jobs, designations and targets.
    /// Searches map things and pawns first, then things held in containers on a map, then
    /// world pawns and the contents of caravans.
    /// </summary>
    public static class ThingLookup
    {
        private static readonly List<Thing> tmp = new List<Thing>();

        /// <summary>
        /// Inside this method the bare name Find means this method, so the game's Find class is
        /// always written as Verse.Find. The first match in search order wins. A miss scans every
        /// source before logging a warning.
        /// </summary>
        public static Thing Find(int id)
        {
            // Negative ids return null without logging a warning.
            if (id < 0)
                return null;
            foreach (var map in Verse.Find.Maps)
            {
                var things = map.listerThings.AllThings;
                for (int i = 0; i < things.Count; i++)
                    if (things[i].thingIDNumber == id)
                        return things[i];
                foreach (var pawn in map.mapPawns.AllPawns)
                    if (pawn.thingIDNumber == id)
                        return pawn;
            }
            // Anything still held in a container on a map.
            foreach (var map in Verse.Find.Maps)
            {
                // The shared buffer is cleared for each map so results from an earlier map or call
                // can never match.
                tmp.Clear();
                ThingOwnerUtility.GetAllThingsRecursively(map, ThingRequest.ForGroup(ThingRequestGroup.Everything), tmp, true, null, false);
                foreach (var t in tmp)
                    if (t.thingIDNumber == id)
                        return t;
            }
            // Everything else lives in the world rather than on a map: world pawns and
            // things carried in a caravan.
            foreach (var p in Verse.Find.WorldPawns.AllPawnsAliveOrDead)
                if (p.thingIDNumber == id)
                    return p;
            foreach (var caravan in Verse.Find.WorldObjects.Caravans)
                foreach (var t in caravan.AllThings)
                    if (t.thingIDNumber == id)
                        return t;
            PMPLog.Warning("Thing not found for sync: id " + id);
            return null;
        }
    }
}
