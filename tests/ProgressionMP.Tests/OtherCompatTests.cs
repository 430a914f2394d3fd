/*
 * Each test starts one host and one client, both with one compatibility mod loaded, and checks
 * that the mod's state reads the same on both machines. State is set through script strings.
 * Changes that must happen inside the simulation go through RunInSim, so both games apply them
 * from a single command. Each check formats one line of state on each process and compares it with
 * one expected string, so any machine that ran differently fails.
 */
using System.Linq;
using Xunit;

namespace ProgressionMP.Tests
{
    // C5, C6, C7, C9: the compatibility modules of Big and Small, Pause Other Settlements,
    // Performance Optimizer and Vehicle Framework, each with its stand-in on a host and a client.
    public class OtherCompatTests
    {
        // Registers a command on both machines that runs the given code inside the simulation,
        // has the client send it, and waits until both have run it.
        static void RunInSim(GameProcess host, GameProcess client, string name, string code)
        {
            // The handler is registered on both machines before anything is sent. The doubled
            // braces in the interpolated string become single braces, so the given code lands
            // inside the lambda body. The name serves both as the command id and as the log text
            // that WaitAll looks for.
            foreach (var g in new[] { host, client })
                g.Run($"ProgressionMP.Sync.CommandHandlers.Register(\"{name}\", (c, r) => {{ {code} Log.Message(\"ran {name}\"); }})");
            // Only the client sends the command, so the host logging the same line shows that it
            // reached the other machine and ran there too.
            client.Run($"Session.SendCommand(\"{name}\")");
            GameProcess.WaitAll("ran " + name, 30, host, client);
        }

        [Fact]
        public void BigAndSmallCountersFollowTheGameTickAfterALoad()
        {
            string[] mods = { "stubs/Mods/BigAndSmall" };
            var (host, client) = GameProcess.StartSession(33301, hostMods: mods, clientMods: mods);
            using (host)
            using (client)
            {
                // Time runs for sixty frames and is then paused, so the game tick stays fixed
                // while the counters are set and compared.
                host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Normal; frames(60); Find.TickManager.CurTimeSpeed = TimeSpeed.Paused");
                // Each machine's counter started at its own moment; an update is due 20 ticks on
                // and a cache entry is 5 ticks old.
                foreach (var (g, start) in new[] { (host, 500), (client, 9000) })
                    g.Run($"BigAndSmall.BS.internalTick = {start}; BigAndSmall.BigAndSmallCache.schedulePostUpdate[{start + 20}] = null; "
                        + $"BigAndSmall.HumanoidPawnScaler.Cache[Find.CurrentMap.mapPawns.FreeColonists[0]] = new BigAndSmall.BSCache {{ creationTick = {start - 5} }}");
                // The two machines' counters start far apart, at 500 and 9000, and both must be
                // rebased onto the loaded game tick, so the state line compares offsets rather
                // than raw values.
                host.Run("click(\"Resync everyone\")");
                GameProcess.WaitAll("World loaded for epoch 3", 60, host, client);
                // Every figure is an offset from the game tick t: 0 for the three counters (the
                // tens and hundreds ones against t/10 and t/100), 20 for the scheduled update and
                // -5 for the cache entry. These are the gaps set before the load. For example, the
                // host's 500 with an update at 520 must become t and t+20.
                string state = "int t = Find.TickManager.TicksGame; $\"{t > 0} {BigAndSmall.BS.internalTick - t} {BigAndSmall.BS.internalTick10 - t / 10} {BigAndSmall.BS.internalTick100 - t / 100} "
                    + "{BigAndSmall.BigAndSmallCache.schedulePostUpdate.Keys.Single() - t} {BigAndSmall.HumanoidPawnScaler.Cache.Values.Single().creationTick - t}\"";
                Assert.Equal("True 0 0 0 20 -5", host.Run(state).Last());
                Assert.Equal("True 0 0 0 20 -5", client.Run(state).Last());
            }
        }

        [Fact]
        public void PauseOtherSettlementsFollowsEveryPlayersViewAndTheHostsSettings()
        {
            string[] mods = { "stubs/Mods/PauseOtherSettlements" };
            var (host, client) = GameProcess.StartSession(33302, hostMods: mods, clientMods: mods);
            using (host)
            using (client)
            {
                // The outpost's generated map is the second one, Find.Maps[1], and the caravan's
                // id 3 is the value that pausedCaravans later lists.
                RunInSim(host, client, "t.pos", "var s = new Settlement { ID = 2, factionInt = Faction.OfPlayer, Name = \"Outpost\" }; s.Tile = 2; Find.WorldObjects.Add(s); "
                    + "MapGenerator.GenerateMap(new IntVec3(20, 1, 20), s, null); Find.WorldObjects.Add(new Caravan { ID = 3, Tile = 3 });");
                // The client views the outpost's map before pausing it, so the first check runs
                // with the paused map in one player's view.
                client.Run("Current.Game.CurrentMap = Find.Maps[1]; frames(30)");
                client.Run("PauseOtherSettlementsSimulation.SimulationManager.SetSettlementPaused(2, true); PauseOtherSettlementsSimulation.SimulationManager.SetAnomalyMapPaused(Find.Maps[1].uniqueID, true); "
                    + "PauseOtherSettlementsSimulation.CaravanSimulationSystem.SetCaravanPaused(Find.WorldObjects.Caravans[0], true); "
                    + "Find.World.GetComponent<PauseOtherSettlementsSimulation.CustomNameWorldComponent>().SetCustomName(2, \"Haven\")");
                // The fields are: whether the outpost's map simulates, the paused tiles, the count
                // of paused anomaly maps, the paused caravans, and the custom name of tile 2.
                string state = "frames(30); var st = Find.World.GetComponent<PauseOtherSettlementsSimulation.CustomNameWorldComponent>(); "
                    + "$\"{PauseOtherSettlementsSimulation.SimulationManager.ShouldSimulateMap(Find.Maps[1])} {string.Join(\",\", st.pausedTiles)} {st.pausedAnomalyMaps.Count} {string.Join(\",\", st.pausedCaravans)} {st.customNames[2]}\"";
                // The paused outpost runs while the client looks at it, on both machines.
                Assert.Equal("True 2 1 3 Haven", host.Run(state).Last());
                Assert.Equal("True 2 1 3 Haven", client.Run(state).Last());
                // When the client looks back at the first map, the outpost must stop simulating on
                // both machines, while its pause records and name stay as they were.
                client.Run("Current.Game.CurrentMap = Find.Maps[0]; frames(30)");
                Assert.Equal("False 2 1 3 Haven", host.Run(state).Last());
                Assert.Equal("False 2 1 3 Haven", client.Run(state).Last());

                // The host's quick settings reach the client; the client's edit is put back.
                string pauseCaravans = "frames(30); PauseOtherSettlementsSimulation.PauseOtherSettlementsSimulation.Settings.pauseCaravans";
                // Both machines open the quick settings window, because the client later clicks
                // the same toggle in its own copy.
                foreach (var g in new[] { host, client })
                    g.Run("Find.WindowStack.Add(new PauseOtherSettlementsSimulation.Window_QuickSettings()); frames(2)");
                host.Run("click(\"Pause caravans\")");
                Assert.Equal("False", host.Run(pauseCaravans).Last());
                Assert.Equal("False", client.Run(pauseCaravans).Last());
                // The mark is taken before the client's click, so WaitFor matches only the notice
                // that this click triggers.
                int mark = client.Mark;
                client.Run("click(\"Pause caravans\")");
                client.WaitFor("every player uses the host's Pause Other Settlements settings", mark);
                // The client's toggle is put back, so it still reads the host's False.
                Assert.Equal("False", client.Run(pauseCaravans).Last());
            }
        }

        [Fact]
        public void PerformanceOptimizerSimulationCachesAreOffForTheSession()
        {
            string[] mods = { "stubs/Mods/PerformanceOptimizer" };
            var (host, client) = GameProcess.StartSession(33303, hostMods: mods, clientMods: mods);
            using (host)
            using (client)
            {
                // Both processes must log the startup notice before any check, so the patch is
                // already off when the forbidden flag is read.
                foreach (var g in new[] { host, client })
                    g.WaitFor("Performance Optimizer: turned off 1 simulation-affecting patch(es)");
                string forbidden = "frames(30); Find.CurrentMap.listerThings.AllThings.First(t => t.def.defName == \"Steel\").IsForbidden(null)";
                Assert.Equal("False", host.Run(forbidden).Last());
                Assert.Equal("False", client.Run(forbidden).Last());
                // The forbid runs inside the simulation on both machines, and IsForbidden must
                // then report True on each without waiting on any earlier result.
                RunInSim(host, client, "t.forbid", "((ThingWithComps)Find.Maps[0].listerThings.AllThings.First(t => t.def.defName == \"Steel\")).GetComp<CompForbiddable>().Forbidden = true;");
                Assert.Equal("True", host.Run(forbidden).Last());
                Assert.Equal("True", client.Run(forbidden).Last());
                host.Run("click(\"Multiplayer\")");
                // screen() dumps the visible labels, so the Multiplayer window opened by the click
                // must show the count of caches turned off.
                Assert.Contains("Label:   Performance Optimizer: 1 simulation caches off", host.Run("screen()"));
            }
        }

        [Fact]
        public void VehicleFrameworkRunsSingleThreadedAndItsCaravansOnBothMachines()
        {
            string[] mods = { "stubs/Mods/VehicleFramework" };
            var (host, client) = GameProcess.StartSession(33304, hostMods: mods, clientMods: mods);
            using (host)
            using (client)
            {
                // The setting reads False on both machines while the session lasts, and reads True
                // again on the client once it disconnects.
                string threads = "Vehicles.VehicleMod.settings.debug.debugUseMultithreading";
                Assert.Equal("False", host.Run(threads).Last());
                Assert.Equal("False", client.Run(threads).Last());

                // The cart is built inside the command, so both games draw its thing id from
                // UniqueIDsManager at the same point and spawn it at the same cell.
                RunInSim(host, client, "t.cart", "var v = new Vehicles.VehiclePawn { def = DefDatabase<ThingDef>.GetNamed(\"Human\"), thingIDNumber = Find.UniqueIDsManager.GetNextThingID() }; "
                    + "v.handlers.Add(new Vehicles.VehicleRoleHandler { uniqueID = 7, vehicle = v }); GenSpawn.Spawn(v, new IntVec3(30, 0, 30), Find.Maps[0]);");
                // The client forms a caravan of one colonist, seated in the cart.
                client.Run("var d = new Dialog_FormCaravan(Find.CurrentMap); Find.WindowStack.Add(d); d.transferables[0].ForceTo(1); "
                    + "var cart = Find.CurrentMap.mapPawns.AllPawns.OfType<Vehicles.VehiclePawn>().Single(); "
                    + "Vehicles.CaravanHelper.assignedSeats.SetAssignment(new Vehicles.AssignedSeat((Pawn)d.transferables[0].AnyThing, cart.handlers[0]))");
                // Sending forms the caravan from the client's dialog. The host then runs frames,
                // so the command reaches it before the client starts the path.
                client.Run("click(\"Send\")");
                host.Run("frames(30)");
                // Only the client starts the path to tile 5, so the moving flag and destination on
                // the host show that the path order was synced.
                client.Run("frames(30); Find.WorldObjects.AllWorldObjects.OfType<Vehicles.World.VehicleCaravan>().Single().vehiclePather.StartPath(5, null)");
                // The count is 2, one colonist and the cart. The seated occupant's id must equal
                // the first free colonist's id that the host reads.
                string caravan = "frames(30); var vc = Find.WorldObjects.AllWorldObjects.OfType<Vehicles.World.VehicleCaravan>().Single(); "
                    + "$\"{vc.pawns.Count} {vc.pawns.OfType<Vehicles.VehiclePawn>().Single().handlers[0].occupants.Single().thingIDNumber} {vc.vehiclePather.moving} {vc.vehiclePather.destTile}\"";
                string expected = host.Run("Find.CurrentMap.mapPawns.FreeColonists[0].thingIDNumber").Last();
                Assert.Equal($"2 {expected} True 5", host.Run(caravan).Last());
                Assert.Equal($"2 {expected} True 5", client.Run(caravan).Last());

                client.Run("click(\"Multiplayer\")");
                client.Run("click(\"Disconnect\")");
                // After the disconnect the client's multithreading setting is back to True.
                Assert.Equal("True", client.Run(threads).Last());
            }
        }
    }
}
