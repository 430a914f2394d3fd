// Stand-in of the Big and Small mod for this mod: its own tick counters, and the schedules and pawn cache it stamps
// with them.
using System.Collections.Generic;
using Verse;

namespace BigAndSmall
{
    // The mod's own counters: the ticks it has counted since the program started, not the game's tick.
    public static class BS
    {
        public static int internalTick;
        public static int internalTick10;
        public static int internalTick100;
    }

    // Counts every game tick.
    public class BSTicker : GameComponent
    {
        public BSTicker(Game game) { }

        public override void GameComponentTick()
        {
            BS.internalTick++;
            if (BS.internalTick % 10 == 0) BS.internalTick10++;
            if (BS.internalTick % 100 == 0) BS.internalTick100++;
        }
    }

    // Pawns whose cache is to be updated, by the counter's value when it is due.
    public static class BigAndSmallCache
    {
        public static Dictionary<int, HashSet<Pawn>> schedulePostUpdate = new Dictionary<int, HashSet<Pawn>>();
        public static Dictionary<int, HashSet<Pawn>> scheduleFullUpdate = new Dictionary<int, HashSet<Pawn>>();
    }

    // One pawn's cached values, stamped with the counter's value when they were made.
    public class BSCache
    {
        public int creationTick;
    }

    public static class HumanoidPawnScaler
    {
        public static Dictionary<Pawn, BSCache> Cache = new Dictionary<Pawn, BSCache>();
    }
}
