// Stand-in of CAI 5000's map components for this mod: trackers that update from frames and count their updates, and
// the async actions the AI queues off and back onto the main thread.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Verse;

namespace CombatAI
{
    public class SightTracker : MapComponent
    {
        public int updates;

        public SightTracker(Map map) : base(map) { }

        // The colony's sight, which the fog reads, from where its pawns stand.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void MapComponentUpdate()
        {
            updates++;
            map.GetComponent<MapComponent_FogGrid>()?.sight.Update(map.mapPawns.FreeColonistsSpawned);
        }
    }

    public class AvoidanceTracker : MapComponent
    {
        public int updates;

        public AvoidanceTracker(Map map) : base(map) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void MapComponentUpdate() => updates++;
    }

    public class WallGrid : MapComponent
    {
        public int updates;

        public WallGrid(Map map) : base(map) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void MapComponentUpdate() => updates++;
    }

    public class MapComponent_CombatAI : MapComponent
    {
        public int updates;
        public readonly AsyncActions asyncActions = new AsyncActions();

        public MapComponent_CombatAI(Map map) : base(map) { }

        // Runs what was queued for the main thread.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void MapComponentUpdate()
        {
            updates++;
            asyncActions.ExecuteMainThreadActions();
        }
    }

    public class AsyncActions
    {
        private readonly Queue<Action> offThread = new Queue<Action>();
        private readonly Queue<Action> mainThread = new Queue<Action>();

        // Queued and run on a worker thread.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnqueueOffThreadAction(Action action)
        {
            lock (offThread) offThread.Enqueue(action);
            Task.Run(() => Run(offThread));
        }

        // Queued until the CAI map component's next update.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnqueueMainThreadAction(Action action)
        {
            lock (mainThread) mainThread.Enqueue(action);
        }

        public void ExecuteMainThreadActions() => Run(mainThread);

        private static void Run(Queue<Action> queue)
        {
            while (true)
            {
                Action action;
                lock (queue)
                {
                    if (queue.Count == 0) return;
                    action = queue.Dequeue();
                }
                action();
            }
        }
    }
}
