using System.Linq;
using Xunit;

namespace ProgressionMP.Tests
{
    // C2, C3: CAI 5000 and Surveillance Shift in a session of two processes.
    public class CaiFogTests
    {
        const string Cai = "var m = Find.CurrentMap; var cai = m.GetComponent<CombatAI.MapComponent_CombatAI>(); var fog = m.GetComponent<CombatAI.MapComponent_FogGrid>();"
            + " var perf = Current.Game.GetComponent<CombatAI.PerformanceTracker>(); var far = new IntVec3(2, 0, 2);"
            + " int[] Updates() => new[] { m.GetComponent<CombatAI.SightTracker>().updates, m.GetComponent<CombatAI.AvoidanceTracker>().updates, m.GetComponent<CombatAI.WallGrid>().updates, cai.updates };";

        // C2: CAI's map components update every caiUpdateInterval (2) ticks inside the simulation and
        // never from frames; actions it queues in a command run there and then; its performance reads
        // as good; its fog is drawn but kept out of the game's fog grid, and reads unfogged inside the
        // simulation; the checksum stays equal.
        [Fact]
        public void CaiRunsInsideTheSimulation()
        {
            string[] mods = { "stubs/Mods/CAI5000" };
            var (host, client) = GameProcess.StartSession(33201, hostMods: mods, clientMods: mods);
            using (host)
            using (client)
            {
                foreach (var g in new[] { host, client })
                {
                    g.Run(Cai);
                    g.Run("ProgressionMP.Sync.CommandHandlers.Register(\"t.cai\", (c, r) => { var order = new System.Collections.Generic.List<string> { \"a\" };"
                        + " cai.asyncActions.EnqueueOffThreadAction(() => order.Add(\"off\")); cai.asyncActions.EnqueueMainThreadAction(() => order.Add(\"main\")); order.Add(\"b\");"
                        + " Log.Message($\"cai {string.Join(\",\", order)} fogged {fog.IsFogged(far)} {m.fogGrid.IsFogged(far)}\"); })");
                }
                host.Run("int t0 = Find.TickManager.TicksGame; var u0 = Updates();");
                host.Run("frames(30)");
                Assert.Equal("True", host.Run("Updates().SequenceEqual(u0)").Last());

                client.Run("Session.SendCommand(\"t.cai\")");
                GameProcess.WaitAll("cai a,off,main,b fogged False False", 10, host, client);
                host.Run("perf.performance = 0.1f; perf.tpsCriticallyLow = true;");
                Assert.Equal("1 False 1 1", host.Run("$\"{perf.Performance} {perf.TpsCriticallyLow} {CombatAI.Finder.P50} {CombatAI.Finder.P75}\"").Last());

                host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Normal;");
                Frames(150, host, client);
                host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Paused;");
                Frames(30, host, client);
                Assert.Equal("True", host.Run("Updates().Select((n, i) => n - u0[i]).All(d => d == Find.TickManager.TicksGame / 2 - t0 / 2)").Last());
                string state = "$\"{Find.TickManager.TicksGame} {string.Join(\",\", Updates())} {fog.IsFogged(far)} {m.fogGrid.IsFogged(far)} {perf.performance} {perf.tpsCriticallyLow}\"";
                string hostState = host.Run(state).Last();
                Assert.Equal(hostState, client.Run(state).Last());
                Assert.EndsWith(" True False 1 False", hostState);
                Assert.Equal("False", host.Run("Session.Players.Any(p => p.desynced)").Last());
            }
        }

        // C2: with the per-player fog setting on (the default) and Perspective Shift, each machine draws
        // CAI's fog around its own avatar only, and its status line says so; the checksum stays equal.
        [Fact]
        public void CaiFogIsDrawnAroundEachPlayersOwnAvatar()
        {
            string[] mods = { "stubs/Mods/CAI5000", "stubs/Mods/PerspectiveShift" };
            var (host, client) = GameProcess.StartSession(33203, hostMods: mods, clientMods: mods);
            using (host)
            using (client)
            {
                foreach (var g in new[] { host, client })
                {
                    g.Run(Cai + " Pawn Own() => ProgressionMP.Compat.PerspectiveShiftCompat.Instance.LocalPawn;");
                    g.Run("ProgressionMP.Sync.CommandHandlers.Register(\"t.move\", (c, r) => m.mapPawns.FreeColonists[1].Position = new IntVec3(45, 0, 45));");
                }
                Frames(2, host, client);
                host.Run("click(\"Take control\")");
                Frames(30, host, client);
                client.Run("click(\"Take control\")");
                Frames(30, host, client);
                client.Run("Session.SendCommand(\"t.move\")");
                host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Normal;");
                Frames(90, host, client);

                // (0, 24) is 24 cells from the host's avatar at (24, 24); (49, 49) is 6 from the client's at (45, 45).
                string fogAt = "$\"{Own().Position} {fog.IsFogged(new IntVec3(0, 0, 24))} {fog.IsFogged(new IntVec3(49, 0, 49))}\"";
                Assert.Equal("(24, 0, 24) False True", host.Run(fogAt).Last());
                Assert.Equal("(45, 0, 45) True False", client.Run(fogAt).Last());
                foreach (var g in new[] { host, client })
                {
                    string name = g.Run("Own().LabelShort").Last();
                    g.Run("click(\"Multiplayer\")");
                    Assert.Contains(g.Run("screen()"), l => l.StartsWith("Label:   CAI 5000: ") && l.EndsWith(", fog around " + name));
                }
                Assert.Equal("False", host.Run("Session.Players.Any(p => p.desynced)").Last());
            }
        }

        // C3: Surveillance Shift's limited awareness reads as off inside ticks and commands and is the
        // player's own again after; its fog is recalculated outside the simulation with that setting,
        // around the pawn each player selected (or the whole colony); the checksum stays equal.
        [Fact]
        public void SurveillanceShiftAwarenessIsOffInTheSimulation()
        {
            string[] mods = { "stubs/Mods/SurveillanceShift" };
            var (host, client) = GameProcess.StartSession(33202, hostMods: mods, clientMods: mods);
            using (host)
            using (client)
            {
                foreach (var g in new[] { host, client })
                {
                    g.Run("var m = Find.CurrentMap; SurveillanceShift.State.AwarenessMode = SurveillanceShift.AwarenessMode.Limited;");
                    g.Run("class Probe : MapComponent { public Probe(Map map) : base(map) { } bool done;"
                        + " public override void MapComponentTick() { if (!done) Log.Message(\"tick aware \" + SurveillanceShift.State.IsLimitedAwareness); done = true; } }");
                    g.Run("m.components.Add(new Probe(m)); ProgressionMP.Sync.CommandHandlers.Register(\"t.ss\", (c, r) => Log.Message(\"command aware \" + SurveillanceShift.State.IsLimitedAwareness));");
                }
                host.Run("Find.Selector.Select(m.mapPawns.FreeColonists[0]);");
                client.Run("Session.SendCommand(\"t.ss\")");
                GameProcess.WaitAll("command aware False", 10, host, client);
                host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Normal;");
                GameProcess.WaitAll("tick aware False", 10, host, client);
                Frames(90, host, client);

                // (31, 24) is 7 cells from the selected colonist at (24, 24), 5 from another at (26, 24).
                string state = "$\"{SurveillanceShift.State.IsLimitedAwareness} {m.GetComponent<SurveillanceShift.MapComponent_FogOfWar>().visible[m.cellIndices.CellToIndex(new IntVec3(31, 0, 24))]}\"";
                Assert.Equal("True False", host.Run(state).Last());
                Assert.Equal("True True", client.Run(state).Last());
                host.Run("click(\"Multiplayer\")");
                Assert.Contains("Label:   Surveillance Shift: awareness off in the simulation; fog colony view (no character)", host.Run("screen()"));
                Assert.Equal("False", host.Run("Session.Players.Any(p => p.desynced)").Last());
            }
        }

        // Runs n frames on each game side by side.
        static void Frames(int n, params GameProcess[] games)
        {
            foreach (var g in games) g.Send($"frames({n})");
            foreach (var g in games) g.Run("0");
        }
    }
}
