/*
 * Drives the game clock during a lockstep session. Harmony prefixes take over TickManagerUpdate:
 * the host ticks on real time, but never more than the lag limit ahead of the slowest client.
 * Clients tick only up to the host's target tick and run each queued command once the game reaches
 * that command's afterTick. Every simulated entry (a tick, a command or a wrapped long event)
 * raises a depth counter and pushes Rand and Unity random states seeded from sessionSeed and the
 * tick. The outermost entry and exit restore and capture id and static state. HoldPaused keeps the
 * game paused until a player command unpauses it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using ProgressionMP.Net;
using RimWorld;
using UnityEngine;
using Verse;
using Map = Verse.Map;

namespace ProgressionMP.Sync
{
    public static class Lockstep
    {
        /// <summary>
        /// While false inside a session, the update prefix runs no ticks and the DoSingleTick
        /// prefix refuses any tick asked for; outside a session the vanilla methods run untouched.
        /// </summary>
        public static bool Active;

        /// <summary>
        /// Nesting depths for the three kinds of simulated code. Their sum, SimDepth, lets EnterSim
        /// and ExitSim act only at the outermost entry and exit.
        /// </summary>
        private static int tickDepth;
        private static int commandDepth;
        private static int deterministicDepth;

        /// <summary>
        /// Combined with the tick number in TickSeed, so every peer holding the same value draws
        /// the same random numbers for the same tick.
        /// </summary>
        public static int sessionSeed;

        /// <summary>
        /// While true, the CurTimeSpeed setter patch blocks unpausing unless a command is running,
        /// and HostUpdate re-pauses if the game was unpaused anyway; a command that unpauses clears
        /// it.
        /// </summary>
        public static bool HoldPaused;

        /// <summary>
        /// Incremented for each wrapped long event, so events queued in the same tick still get
        /// distinct seeds; reset by ResetForEpoch.
        /// </summary>
        private static int longEventCounter;
        /// <summary>
        /// Set when simulated code queues a long event, so the current frame's tick loop stops
        /// after the tick that queued it.
        /// </summary>
        private static bool stopTickingThisFrame;

        /// <summary>
        /// Wall-clock budget for ticking per frame, about 33.3 ms.
        /// </summary>
        private const double TickBudgetMs = 1000.0 / 30;
        /// <summary>
        /// Upper bound on client catch-up ticks in one frame.
        /// </summary>
        private const int MaxTicksPerFrame = 90;

        private static readonly Stopwatch frameClock = new Stopwatch();

        public static bool InTick => tickDepth > 0;

        public static int ExecutingPlayer { get; private set; } = -1;

        public static bool ExecutingCommand => commandDepth > 0;

        public static bool InDeterministic => tickDepth > 0 || commandDepth > 0 || deterministicDepth > 0;

        /// <summary>
        /// True for code running during play outside any tick, command or deterministic block, and
        /// not during local character editing. The GetNextID patch hands out -1 in this state, and
        /// the speed-setter patch lets such changes through.
        /// </summary>
        public static bool ShouldIntercept =>
            Active && !InDeterministic
                   && !Compat.CharacterEditorCompat.LocalEditing
                   && Current.ProgramState == ProgramState.Playing;

        public static string ExecutingHandler { get; private set; }

        /// <summary>
        /// int.MinValue means no override, so SuppressLocalUI falls back to ExecutingPlayer.
        /// </summary>
        private static int uiOwner = int.MinValue;

        /// <summary>
        /// True while a command runs on behalf of another player. Example: player 2's command
        /// executing on player 1's peer compares 2 with 1, giving true; inside UIOwner(1) it
        /// compares 1 with 1, giving false.
        /// </summary>
        public static bool SuppressLocalUI
            => commandDepth > 0 && (uiOwner != int.MinValue ? uiOwner : ExecutingPlayer) != Session.LocalPlayerId;

        /// <summary>
        /// Meant for a using block; scopes nest because each one restores the owner it replaced.
        /// </summary>
        public static IDisposable UIOwner(int playerId) => new UIOwnerScope(playerId);

        private sealed class UIOwnerScope : IDisposable
        {
            private readonly int prev;

            public UIOwnerScope(int owner)
            {
                prev = uiOwner;
                uiOwner = owner;
            }

            public void Dispose() => uiOwner = prev;
        }

        /// <summary>
        /// Clears depth counters and execution state, so a counter left raised by an interrupted
        /// tick cannot make later code look deterministic. sessionSeed and HoldPaused are kept.
        /// </summary>
        public static void ResetForEpoch()
        {
            deterministicDepth = commandDepth = tickDepth = 0;
            longEventCounter = 0;
            DetClock.Reset();
            ExecutingPlayer = -1;
            ExecutingHandler = null;
            stopTickingThisFrame = false;
        }

        private static int SimDepth => tickDepth + commandDepth + deterministicDepth;

        /// <summary>
        /// Must be called before the depth counter is raised, so SimDepth 0 means this is the
        /// outermost entry.
        /// </summary>
        private static void EnterSim()
        {
            if (SimDepth == 0 && Active)
            {
                IdGuard.Restore();
                SimStatics.Enter();
            }
        }

        /// <summary>
        /// Must be called after the depth counter is lowered, so SimDepth 0 means this was the
        /// outermost exit.
        /// </summary>
        private static void ExitSim()
        {
            if (SimDepth == 0 && Active)
            {
                IdGuard.Capture();
                SimStatics.Exit();
            }
        }

        public static void EnterDeterministic()
        {
            EnterSim();
            deterministicDepth++;
        }

        public static void ExitDeterministic()
        {
            // Clamped so an unmatched exit cannot drive the depth negative.
            deterministicDepth = Math.Max(0, deterministicDepth - 1);
            ExitSim();
        }

        /// <summary>
        /// Gives every peer the same seed for a given tick. DoSingleTick seeds with the tick about
        /// to run; Execute mixes this with the command's seq.
        /// </summary>
        public static int TickSeed(int tick) => Gen.HashCombineInt(sessionSeed, tick);

        /// <summary>
        /// Runs one command with its player and handler set as current, then restores the previous
        /// values so a command executed inside another command leaves the outer one's state intact.
        /// </summary>
        public static void Execute(SyncCommand cmd)
        {
            EnterSim();
            commandDepth++;
            var prevPlayer = ExecutingPlayer;
            var prevHandler = ExecutingHandler;
            ExecutingPlayer = cmd.playerId;
            ExecutingHandler = cmd.handler;

            // Id counters are sampled before the handler so the number of job and thing ids the
            // command consumed can be reported afterwards.
            var uids = Find.UniqueIDsManager;
            int jobIdBefore = uids?.nextJobID ?? 0;
            int thingIdBefore = uids?.nextThingID ?? 0;
            bool pausedBefore = Find.TickManager.Paused;

            // Mixing the tick seed with seq gives each command in a tick its own stream, identical
            // on all peers; for example, seq 7 and seq 8 at the same tick get different seeds.
            int commandSeed = Gen.HashCombineInt(TickSeed(Find.TickManager.TicksGame), cmd.seq);
            Rand.PushState(commandSeed);
            SimRandom.PushUnity(commandSeed);

            // Handler exceptions, and those of the note and the begin hook, are logged and
            // swallowed, so the finally block still unwinds and later commands still run.
            try
            {
                Determinism.NoteCommand(cmd);
                Compat.ModCompat.BeginCommand(cmd);
                if (Compat.CharacterEditorCompat.AllowCommand(cmd))
                {
                    CommandHandlers.Dispatch(cmd);
                }
            }
            catch (Exception e)
            {
                PMPLog.Error($"SyncCommand '{cmd.handler}' from player {cmd.playerId} failed: {e}");
            }
            finally
            {
                try { Compat.ModCompat.EndCommand(cmd); } catch (Exception e) { PMPLog.Error("EndCommand: " + e); }

                // A command that unpaused a game that was paused and held ends the hold, so
                // HostUpdate stops re-pausing.
                if (HoldPaused && pausedBefore && !Find.TickManager.Paused)
                {
                    HoldPaused = false;
                }

                // Fetched again after the handler rather than reusing the earlier reference, and
                // skipped if no manager exists.
                uids = Find.UniqueIDsManager;
                if (uids != null)
                {
                    Determinism.NoteCommandDone(uids.nextJobID - jobIdBefore, uids.nextThingID - thingIdBefore);
                }

                // Popped in reverse order of the pushes, before the depth is lowered.
                SimRandom.PopUnity();
                Rand.PopState();
                ExecutingPlayer = prevPlayer;
                ExecutingHandler = prevHandler;
                commandDepth--;
                ExitSim();
            }
        }

        /// <summary>
        /// Host replacement for the vanilla per-frame update. It runs pending commands, then
        /// accumulates real time and ticks until caught up. Ticking is capped at twice the speed
        /// multiplier per frame, the lag limit against the slowest client and the frame budget.
        /// </summary>
        public static void HostUpdate(TickManager tm)
        {
            // Accumulated time is zeroed so no backlog of ticks builds up while the simulation is
            // held.
            if (Compat.CharacterEditorCompat.HoldSim)
            {
                tm.realTimeToTickThrough = 0;
                return;
            }

            Session.HostExecutePending();

            if (HoldPaused && !tm.Paused)
            {
                PMPLog.WarningOnce(
                    "Something other than a player unpaused the game after loading. Re-paused.", 32339);
                tm.curTimeSpeed = TimeSpeed.Paused;
            }

            // Any stall discards accumulated time, but the tick target is still flushed this
            // frame.
            if (Session.WaitingForReady
                || tm.Paused
                || Compat.CharacterEditorCompat.WorldLocked
                || LongEventHandler.AnyEventNowOrWaiting)
            {
                tm.realTimeToTickThrough = 0;
                Session.HostFlushTickTarget();
                return;
            }

            float tickTime = tm.CurTimePerTick;
            // When the frame time is within 10% of one tick's duration, exactly one tick's worth
            // is added, so small jitter does not yield alternating 0 and 2 ticks. Example:
            // tickTime 0.0167 with deltaTime 0.0170 adds 0.0167.
            if (Mathf.Abs(Time.deltaTime - tickTime) < tickTime * 0.1f)
            {
                tm.realTimeToTickThrough += tickTime;
            }
            else
            {
                tm.realTimeToTickThrough += Time.deltaTime;
            }

            float speedMultiplier = tm.TickRateMultiplier;
            int maxLag = Session.Config.maxLagTicks;

            int ticksThisFrame = 0;
            stopTickingThisFrame = false;
            frameClock.Restart();
            // At speed multiplier 3 this allows at most 6 ticks in one frame.
            while (tm.realTimeToTickThrough > 0 && ticksThisFrame < speedMultiplier * 2)
            {
                // Stops once the host is maxLag ticks ahead of the slowest client; with maxLag 30,
                // host at 1030 and slowest client at 1000, no further tick runs.
                if (tm.TicksGame - Session.HostSlowestClientTick() >= maxLag)
                {
                    break;
                }

                tm.DoSingleTick();
                tm.realTimeToTickThrough -= tickTime;
                ticksThisFrame++;

                // A long event queued by simulated code, or a pause, ends ticking for this frame.
                if (stopTickingThisFrame || tm.Paused)
                {
                    break;
                }

                if (frameClock.Elapsed.TotalMilliseconds > TickBudgetMs)
                {
                    break;
                }
            }

            tm.ticksThisFrame = ticksThisFrame;
            // Leftover time is dropped, so time lost to the caps is never caught up in later
            // frames.
            if (tm.realTimeToTickThrough > 0)
            {
                tm.realTimeToTickThrough = 0;
            }

            Session.HostFlushTickTarget();
        }

        /// <summary>
        /// Client counterpart. It ticks only toward HostTargetTick and runs each stream command
        /// when TicksGame equals its afterTick, that is, after tick afterTick has finished and
        /// before the next one.
        /// </summary>
        public static void ClientUpdate(TickManager tm)
        {
            if (Compat.CharacterEditorCompat.HoldSim)
            {
                return;
            }

            var stream = Session.Stream;

            stopTickingThisFrame = false;
            frameClock.Restart();
            int ticksThisFrame = 0;

            // The per-frame cap is the distance to the host target, clamped to 1..90; 200 ticks
            // behind gives 90, 5 behind gives 5.
            int maxPerFrame = Mathf.Clamp(Session.HostTargetTick - tm.TicksGame, 1, MaxTicksPerFrame);

            while (!LongEventHandler.AnyEventNowOrWaiting)
            {
                // Due commands are drained before the stop checks, so every command for the
                // current tick runs even when no further tick is allowed this frame.
                if (stream.Count > 0 && stream.Peek().afterTick <= tm.TicksGame)
                {
                    var cmd = stream.Dequeue();
                    // An afterTick below the current tick means the host ran this command at a
                    // tick this peer has already passed.
                    if (cmd.afterTick < tm.TicksGame)
                    {
                        PMPLog.ErrorOnce(
                            $"SyncCommand '{cmd.handler}' arrived late ({cmd.afterTick} < {tm.TicksGame}). Expect a desync.",
                            330257);
                    }

                    Execute(cmd);
                    continue;
                }

                if (tm.TicksGame >= Session.HostTargetTick || ticksThisFrame >= maxPerFrame || stopTickingThisFrame)
                {
                    break;
                }

                if (frameClock.Elapsed.TotalMilliseconds >= TickBudgetMs)
                {
                    break;
                }

                tm.DoSingleTick();
                ticksThisFrame++;
            }

            tm.ticksThisFrame = ticksThisFrame;
            Session.ClientMaybeAck(tm.TicksGame);
        }

        /// <summary>
        /// Takes over TickManagerUpdate for the whole session. ticksThisFrame is zeroed first so it
        /// reads 0 on frames where nothing ticks.
        /// </summary>
        [HarmonyPatch(typeof(TickManager), nameof(TickManager.TickManagerUpdate))]
        private static class Patch_TickManagerUpdate
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(TickManager __instance)
            {
                if (!Session.InSession)
                {
                    return true;
                }

                __instance.ticksThisFrame = 0;

                if (!Active)
                {
                    return false;
                }

                if (Session.IsHost)
                {
                    HostUpdate(__instance);
                }
                else
                {
                    ClientUpdate(__instance);
                }

                return false;
            }
        }

        /// <summary>
        /// __state records whether Prefix entered simulation, so Postfix and Finalizer undo only
        /// what Prefix did even if Active changes during the tick.
        /// </summary>
        [HarmonyPatch(typeof(TickManager), nameof(TickManager.DoSingleTick))]
        private static class Patch_DoSingleTick
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(TickManager __instance, out bool __state)
            {
                __state = Active;
                if (!__state)
                {
                    if (Session.InSession)
                    {
                        PMPLog.WarningOnce(
                            "Skipped a game tick requested while the session was loading (for example by the 'pause on load' option).",
                            32337);
                        return false;
                    }

                    return true;
                }

                EnterSim();
                tickDepth++;
                // Seeds with the tick about to run, TicksGame + 1, matching the numbering TickSeed
                // is given elsewhere.
                Rand.PushState(TickSeed(__instance.TicksGame + 1));
                SimRandom.PushUnity(TickSeed(__instance.TicksGame + 1));
                RandAudit.BeginTick(__instance.TicksGame + 1);
                FrameState.BeforeTick();
                Compat.ModCompat.BeginTick();
                return true;
            }

            [HarmonyPriority(Priority.First)]
            private static void Postfix(bool __state)
            {
                if (__state)
                {
                    PawnFacingSync.AfterTick();
                    Compat.ModCompat.EndTick();
                    Determinism.AfterTick();
                }
            }

            /// <summary>
            /// Always runs, so the depth and random stacks are unwound even when the tick throws.
            /// The exception is returned, so it still propagates.
            /// </summary>
            private static Exception Finalizer(Exception __exception, bool __state)
            {
                if (__state)
                {
                    tickDepth = Math.Max(0, tickDepth - 1);
                    if (__exception != null)
                    {
                        try { Compat.ModCompat.AbortTick(); } catch { }
                        RandAudit.AbortTick();
                    }
                    SimRandom.PopUnity();
                    Rand.PopState();
                    ExitSim();
                }

                return __exception;
            }
        }

        [HarmonyPatch(typeof(TickManager), nameof(TickManager.CurTimeSpeed), MethodType.Setter)]
        private static class Patch_HoldPaused
        {
            /// <summary>
            /// Priority above First puts this prefix ahead of other first-priority prefixes on the
            /// setter.
            /// </summary>
            [HarmonyPriority(Priority.First + 100)]
            private static bool Prefix(TimeSpeed value)
            {
                if (!Session.InSession || !HoldPaused || value == TimeSpeed.Paused)
                {
                    return true;
                }

                // A command changing speed away from Paused ends the hold.
                if (ExecutingCommand)
                {
                    HoldPaused = false;
                    return true;
                }

                if (ShouldIntercept)
                {
                    return true;
                }

                PMPLog.WarningOnce(
                    $"Blocked an automatic change of game speed to {value} while the session waits for a player to unpause.",
                    32338);
                return false;
            }
        }

        /// <summary>
        /// While Active, the getter reports false, so force-pause conditions never stop ticking on
        /// this peer.
        /// </summary>
        [HarmonyPatch(typeof(TickManager), nameof(TickManager.ForcePaused), MethodType.Getter)]
        private static class Patch_ForcePaused
        {
            private static bool Prefix(ref bool __result)
            {
                if (!Active)
                {
                    return true;
                }

                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Outside simulated code during play, returns -1 without advancing the counter, so local
        /// actions do not consume ids that other peers would not consume.
        /// </summary>
        [HarmonyPatch(typeof(UniqueIDsManager), nameof(UniqueIDsManager.GetNextID))]
        private static class Patch_GetNextID
        {
            private static bool Prefix(ref int __result)
            {
                if (!ShouldIntercept)
                {
                    return true;
                }

                __result = -1;
                return false;
            }
        }

        [HarmonyPatch(typeof(Autosaver), nameof(Autosaver.AutosaverTick))]
        private static class Patch_Autosaver
        {
            /// <summary>
            /// While Active, only the host autosaves.
            /// </summary>
            private static bool Prefix() => !Active || Session.IsHost;
        }

        [HarmonyPatch]
        private static class Patch_QueueLongEvent
        {
            /// <summary>
            /// Targets every QueueLongEvent and ExecuteWhenFinished overload whose first parameter
            /// is an Action.
            /// </summary>
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                foreach (var m in AccessTools.GetDeclaredMethods(typeof(LongEventHandler)))
                {
                    if (m.Name != "QueueLongEvent" && m.Name != "ExecuteWhenFinished")
                    {
                        continue;
                    }

                    var parms = m.GetParameters();
                    if (parms.Length != 0 && parms[0].ParameterType == typeof(Action))
                    {
                        yield return m;
                    }
                }
            }

            /// <summary>
            /// An action queued from simulated code runs later, outside the tick or command that
            /// queued it. It is wrapped so it runs as a deterministic block, using a seed fixed at
            /// queue time and the view owner captured now.
            /// </summary>
            private static void Prefix(object[] __args)
            {
                if (!Active || !InDeterministic || __args[0] is not Action original)
                {
                    return;
                }

                // The counter makes seeds distinct for several events queued in one tick; two
                // events at the same tick use counter values n and n+1.
                int seed = Gen.HashCombineInt(TickSeed(Find.TickManager.TicksGame), ++longEventCounter);
                int viewOwner = ViewSwitch.Capture();
                // With no captured view owner, the player whose command queued the event owns it.
                if (viewOwner == int.MinValue && ExecutingCommand)
                {
                    viewOwner = ExecutingPlayer;
                }
                __args[0] = new Action(() =>
                {
                    EnterSim();
                    deterministicDepth++;
                    Rand.PushState(seed);
                    SimRandom.PushUnity(seed);
                    int prevViewId = ViewSwitch.Enter(viewOwner);
                    try { original(); }
                    finally
                    {
                        ViewSwitch.Exit(prevViewId);
                        SimRandom.PopUnity();
                        Rand.PopState();
                        deterministicDepth = Math.Max(0, deterministicDepth - 1);
                        ExitSim();
                    }
                });
                // Ticking stops for this frame so the queued event can run before another tick.
                stopTickingThisFrame = true;
            }
        }
    }
}
