// Stand-in of CAI 5000's speed measures for this mod: the tracker that times the game's ticks on the real clock and
// the finder's search-time percentiles taken from the frame time.
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;

namespace CombatAI
{
    public class PerformanceTracker : GameComponent
    {
        // The share of the normal 60 ticks a second the game reached at its last tick.
        public float performance = 1f;
        public bool tpsCriticallyLow;
        private float lastTickTime;

        public PerformanceTracker(Game game) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void GameComponentTick()
        {
            float now = Time.realtimeSinceStartup;
            performance = Mathf.Clamp01(1f / 60f / Mathf.Max(now - lastTickTime, 0.0001f));
            tpsCriticallyLow = performance < 0.5f;
            lastTickTime = now;
        }

        public bool TpsCriticallyLow { [MethodImpl(MethodImplOptions.NoInlining)] get => tpsCriticallyLow; }

        public float Performance { [MethodImpl(MethodImplOptions.NoInlining)] get => performance; }
    }

    public static class Finder
    {
        // Milliseconds half and three quarters of the searches stay within.
        public static float P50 { [MethodImpl(MethodImplOptions.NoInlining)] get => Time.deltaTime * 500f; }

        public static float P75 { [MethodImpl(MethodImplOptions.NoInlining)] get => Time.deltaTime * 750f; }
    }
}
