// Test mod: every 60 ticks its game component logs what the tick read from real clocks, an unseeded
// System.Random, Task.Run, Parallel.For, the game's clock-reading map tracker, the sky glow and the
// float menu's pawn. In a session the line must be the same on every machine.
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using RimWorld;
using UnityEngine;
using Verse;

namespace SimTestMod
{
    public class SimTestComponent : GameComponent
    {
        static readonly Stopwatch sinceStart = Stopwatch.StartNew();
        readonly Stopwatch watch = Stopwatch.StartNew();
        readonly System.Random random = new System.Random();

        public SimTestComponent(Game game) { }

        public override void GameComponentTick()
        {
            int tick = Find.TickManager.TicksGame;
            if (tick % 60 != 0) return;
            int fromTask = 0;
            Task.Run(() => fromTask = random.Next(1000)).Wait();
            int[] parts = new int[3];
            Parallel.For(0, parts.Length, i => parts[i] = random.Next(1000));
            Map map = Find.Maps[0];
            Log.Message($"SimTestMod tick {tick}: now {DateTime.Now:HH:mm:ss.fff} utc {DateTime.UtcNow:HH:mm:ss.fff} env {Environment.TickCount}"
                + $" watch {watch.ElapsedMilliseconds} {sinceStart.ElapsedMilliseconds} stamp {Stopwatch.GetTimestamp()} realtime {Time.realtimeSinceStartup} random {new System.Random().Next(1000)}"
                + $" task {fromTask} parallel {string.Join(",", parts)} tracker {map.brightnessTracker.lastTickTime} {map.brightnessTracker.lastViewRect}"
                + $" glow {map.skyManager.curSkyGlowInt} makingFor {FloatMenuMakerMap.makingFor?.ToString() ?? "none"}");
        }
    }
}
