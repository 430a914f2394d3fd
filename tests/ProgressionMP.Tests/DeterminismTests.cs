/*
 * Runs a host and a client of the example game as two processes and checks that the simulation
 * reads the same values on both and that a change made outside it is caught. Each test starts a
 * session, either directly or after the host has ticked alone. It registers the same command
 * handlers in both processes by running script lines, sends a command from the client, and uses
 * WaitAll to wait until both print a marker. Then it compares the log lines each process
 * collected. Both and Last work only on those collected output lines.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ProgressionMP.Tests
{
    // L9-L12, L17-L22: what a command or a tick reads is the same on every machine, and a change made
    // outside the simulation is caught by the checksum and written up in the desync reports.
    public class DeterminismTests
    {
        // Runs a line in both games at once, so their frames run side by side.
        private static void Both(string line, params GameProcess[] games)
        {
            // Marks are taken before anything is sent, so each WaitFor only scans output printed
            // after this call and a "both-done" line left by an earlier call cannot end the wait.
            var marks = games.Select(g => g.Mark).ToArray();
            // Every game gets its line and its marker before any wait begins; the quoted marker
            // string prints once the line before it has been handled.
            foreach (var g in games) { g.Send(line); g.Send("\"both-done\""); }
            // Waits one game at a time, each from its own mark; the default 60-second limit of
            // WaitFor applies to each game.
            for (int i = 0; i < games.Length; i++) games[i].WaitFor("both-done", marks[i]);
        }

        /// <summary>
        /// Last with a predicate throws when no line matches, so a missing log message fails the
        /// test right at the lookup.
        /// </summary>
        private static string Last(GameProcess g, string text) => g.Lines.Last(l => l.Contains(text));

        // The host plays its colony alone past tick 120, then the client joins from the main menu.
        private static (GameProcess host, GameProcess client) JoinAfterHostPlayed(int port, string[] mods)
        {
            // Host and client get the same mod list.
            var host = new GameProcess(mods);
            var client = new GameProcess(mods);
            // Starts a new colony on the host and hosts it on the given port through the
            // Multiplayer tab.
            foreach (string line in new[] { "newColony()", "click(\"Multiplayer\")", $"type(\"Port\", \"{port}\")", "click(\"Host this colony\")" })
                host.Run(line);
            // Only the host exists in the session yet, so the wait targets only the host.
            GameProcess.WaitAll("Everyone is in sync", 30, host);
            // The session starts paused, so the host unpauses it to let the colony tick before
            // anyone joins.
            host.Run("Find.TickManager.TogglePaused()");
            // The client joins only after the tick 120 marker, so it loads a game that the host
            // has already advanced on its own.
            GameProcess.WaitAll("SimTestMod tick 120", 40, host);
            foreach (string line in new[] { "click(\"Join Multiplayer...\")", "type(\"Your name\", \"Bob\")", $"type(\"Port\", \"{port}\")", "click(\"Connect\")" })
                client.Run(line);
            // Both processes must report the world loaded for epoch 2 before the test goes on.
            GameProcess.WaitAll("World loaded for epoch 2", 60, host, client);
            return (host, client);
        }

        // L9, L10, L11: a client's command finds things by id wherever they are, runs with the
        // client's selection and with the forced or shared map, and leaves each player's own
        // selection and view as they were.
        [Fact]
        public void CommandsSeeTheSendersThingsSelectionAndMap()
        {
            // Each test uses its own port.
            var (host, client) = GameProcess.StartSession(32711);
            using (host)
            using (client)
            {
                foreach (var g in new[] { host, client })
                {
                    // These fields stay in the script session, so Setup and the handlers declared
                    // below can reach them; every step runs on both machines so each has the same
                    // code.
                    g.Run("Thing held, cargo, onSite; Pawn worldPawn;");
                    // Setup puts a Steel stack in a colonist's inventory, a pawn among the world
                    // pawns, a WoodLog in a caravan on tile 2, and a Steel stack on a map
                    // generated for a site on tile 3. These are four different places where the id
                    // lookup has to find a thing.
                    g.Run("void Setup() { held = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(\"Steel\")); Find.Maps[0].mapPawns.FreeColonists[0].inventory.innerContainer.TryAdd(held);"
                        + " worldPawn = PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed(\"Colonist\"), Faction.OfPlayer); Find.WorldPawns.PassToWorld(worldPawn);"
                        + " var caravan = new Caravan { ID = 7 }; caravan.Tile = 2; cargo = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(\"WoodLog\")); caravan.items.Add(cargo); Find.WorldObjects.Add(caravan);"
                        + " var site = new MapParent { ID = 8 }; site.Tile = 3; Find.WorldObjects.Add(site);"
                        + " onSite = GenSpawn.Spawn(DefDatabase<ThingDef>.GetNamed(\"Steel\"), new IntVec3(5, 0, 5), MapGenerator.GenerateMap(new IntVec3(20, 1, 20), site, null)); Log.Message(\"setup done\"); }");
                    // NoInlining keeps every call going through this method's own body, so the
                    // transpiler patched onto it next is not bypassed by an inlined copy.
                    g.Run("[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] Map SimMap() => Find.CurrentMap;");
                    g.Run("[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] Map SessionMap() => Find.CurrentMap;");
                    // SimMap gets the transpiler that nulls the map inside the simulation and
                    // SessionMap gets the one that nulls it while a session is active; the asserts
                    // below expect SimMap to be null only inside the command and SessionMap to be
                    // null both inside and after it.
                    g.Run("ProgressionMP.Sync.MapContext.Patch(((Func<Map>)SimMap).Method, \"NullInSimTranspiler\", \"test\"); ProgressionMP.Sync.MapContext.Patch(((Func<Map>)SessionMap).Method, \"NullWhenActiveTranspiler\", \"test\");");
                    g.Run("ProgressionMP.Sync.CommandHandlers.Register(\"t.setup\", (c, r) => Setup());");
                    // The handler reads six ids from the payload. It applies the sender's
                    // selection only for the scope of the using block, reads CurrentMap under a
                    // forced map, and logs all of it with the naming check and both patched map
                    // getters.
                    g.Run("ProgressionMP.Sync.CommandHandlers.Register(\"t.ctx\", (c, r) => { string found = string.Join(\",\", Enumerable.Range(0, 6).Select(_ => ProgressionMP.Sync.ThingLookup.Find(r.ReadInt())?.ThingID ?? \"null\"));"
                        + " string sel; using (ProgressionMP.Sync.SelectionContext.Apply(ProgressionMP.Sync.SelectionContext.Read(r))) sel = string.Join(\"+\", Find.Selector.SelectedObjects);"
                        + " string forced; using (ProgressionMP.Sync.MapContext.Force(Find.Maps[1])) forced = Find.CurrentMap.ToString();"
                        + " Log.Message($\"ctx found {found} sel {sel} forced {forced} naming {NamePlayerFactionAndSettlementUtility.CanNameAnythingNow()} sim {SimMap()?.ToString() ?? \"null\"} session {SessionMap()?.ToString() ?? \"null\"}\"); });");
                }
                // Setup runs as a command, so both machines create the objects inside the
                // simulation, in the same order; the ids the client sends next must resolve on the
                // host as well.
                client.Run("Session.SendCommand(\"t.setup\")");
                GameProcess.WaitAll("setup done", 10, host, client);

                host.Run("Find.Selector.Select(Find.Maps[0].mapPawns.FreeColonists[0])");
                // The client selects another colonist and switches its view to the site map, so
                // both its selection and its map differ from the host's.
                client.Run("Find.Selector.Select(Find.Maps[0].mapPawns.FreeColonists[1]); Current.Game.CurrentMap = Find.Maps[1];");
                // Writes the thing ids of the five prepared things plus 999, which matches
                // nothing. The sender's selection follows the ids, matching the order the handler
                // reads them in.
                client.Run("var w = new ProgressionMP.Net.ByteWriter(); foreach (Thing t in new[] { Find.Maps[0].mapPawns.FreeColonists[2], held, worldPawn, cargo, onSite }) w.WriteInt(t.thingIDNumber);"
                    + " w.WriteInt(999); ProgressionMP.Sync.SelectionContext.Write(w); Session.SendCommand(\"t.ctx\", w.ToArray());");
                GameProcess.WaitAll("ctx found", 10, host, client);

                // The leading "] " matches the logged message line; the client's line must be
                // identical.
                string ctx = Last(host, "] ctx found");
                Assert.Equal(ctx, Last(client, "] ctx found"));
                // Expected trace: five things are found and the sixth id gives null; the selection
                // is the client's Human1, not the host's Human0; the forced map shows; both
                // patched getters give null inside the command.
                Assert.Matches(@"ctx found Human2,Steel\d+,Human\d+,WoodLog\d+,Steel\d+,null sel Human1 forced Map-\d+ naming True sim null session null$", ctx);
                // The unknown id 999 is reported by name on the host.
                Assert.Contains(host.Lines, l => l.EndsWith("Thing not found for sync: id 999"));
                string after = "string.Join(\"+\", Find.Selector.SelectedObjects) + \" \" + Find.CurrentMap + \" \" + NamePlayerFactionAndSettlementUtility.CanNameAnythingNow() + \" \" + SimMap() + \" \" + (SessionMap()?.ToString() ?? \"null\")";
                // After the command, the host still has its own Human0, its map and its naming
                // state; SimMap is no longer null outside the simulation.
                Assert.Equal("Human0 Map-0 True Map-0 null", host.Run(after).Last());
                // The client keeps Human1 and its switched map, and the backreference requires
                // SimMap to equal that same map.
                Assert.Matches(@"^Human1 (Map-\d+) False \1 null$", client.Run(after).Last());
            }
        }

        // L12, L19, L20, L21, L22: a mod's tick reads clocks, an unseeded System.Random, Task.Run,
        // Parallel.For, the game's clock- and camera-reading tracker, the sky glow a command set and
        // the float menu's pawn; a long event queued by a command runs with the same seed and knows
        // its player. Every value is the same on both machines, also after the host played alone.
        [Fact]
        public void SimulationReadsTheSameValuesOnEveryMachine()
        {
            // Joins after the host has played alone with SimTestMod loaded, so the client starts
            // from a game that has already ticked.
            var (host, client) = JoinAfterHostPlayed(32712, new[] { "tests/data/SimTestMod" });
            using (host)
            using (client)
            {
                foreach (var g in new[] { host, client })
                {
                    // The sky command sets glow to 0.25, which the tick lines below must report on
                    // both machines.
                    g.Run("ProgressionMP.Sync.CommandHandlers.Register(\"t.sky\", (c, r) => Find.Maps[0].skyManager.curSky = new SkyTarget { glow = 0.25f })");
                    // The long event logs a Rand.Int, the id of a newly made thing and whether the
                    // local player is the responsible one, which shows the event's seed, its id
                    // counter and its player.
                    g.Run("ProgressionMP.Sync.CommandHandlers.Register(\"t.long\", (c, r) => LongEventHandler.QueueLongEvent(() => Log.Message("
                        + "$\"long event {Rand.Int} {ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(\"Steel\")).thingIDNumber} {ProgressionMP.Sync.ViewSwitch.LocalIsResponsible}\"), \"t\", false, null))");
                }
                // The client's camera moves, its float menu opens for a pawn and its interface draws a
                // random number: none of it may reach the simulation.
                client.Run("Find.CameraDriver.JumpToCurrentMapLoc(new Vector3(30, 0, 30)); FloatMenuMakerMap.makingFor = Find.Maps[0].mapPawns.FreeColonists[0]; Rand.Int.ToString()");
                // Both commands come from the client, so the host must replay them in the same
                // ticks.
                client.Run("Session.SendCommand(\"t.sky\"); Session.SendCommand(\"t.long\");");
                GameProcess.WaitAll("long event", 10, host, client);
                // Unpauses so the game runs on to tick 240.
                host.Run("Find.TickManager.TogglePaused()");
                GameProcess.WaitAll("SimTestMod tick 240", 40, host, client);

                // Picks the tick 180 and tick 240 lines that both machines must print the same.
                string[] Ticks(GameProcess g) => g.Lines.Where(l => l.Contains("SimTestMod tick 180:") || l.Contains("SimTestMod tick 240:")).ToArray();
                Assert.Equal(Ticks(host), Ticks(client));
                // The tick 240 line must show these fixed clock readings and not the wall clock of
                // either machine.
                Assert.Contains("now 00:00:04.000 utc 00:00:04.000 env 4000 ", Ticks(host)[1]);
                // Splitting on " random " keeps only the text before the random part, which must
                // end with the realtime value.
                Assert.EndsWith(" realtime 4", Ticks(host)[1].Split(" random ")[0]);
                // The tracker reading does not follow the client's camera jump, the glow is the
                // one the command set, and the float menu pawn is hidden from the simulation.
                Assert.EndsWith(" tracker 4 (0,0,-1,-1) glow 0.25 makingFor none", Ticks(host)[1]);
                // The client's own interface value stays as it was set; only the simulation's
                // reading of it differs.
                Assert.Equal("Human0", client.Run("FloatMenuMakerMap.makingFor").Last());

                // The long event lines differ only in who is responsible: the host prints False
                // and the client prints True.
                string hostLong = Last(host, "] long event"), clientLong = Last(client, "] long event");
                Assert.EndsWith(" False", hostLong);
                // [..^6] drops the final six characters " False" (a space and five letters), so
                // the rest of the host line plus " True" must equal the client line exactly.
                Assert.Equal(hostLong[..^6] + " True", clientLong);
                // Expects no -1 in the line, so making a thing inside the long event got a real
                // id.
                Assert.DoesNotContain(" -1 ", hostLong);
            }
        }

        // L17, L18: the checksum is equal while in sync; a thing spawned on the client outside the
        // simulation makes it differ, the host marks the desync and both write a report with every
        // section.
        [Fact]
        public void OutsideChangeBreaksTheChecksumAndIsReported()
        {
            // A plain session without mods on its own port.
            var (host, client) = GameProcess.StartSession(32713);
            using (host)
            using (client)
            {
                foreach (var g in new[] { host, client })
                {
                    // Formats the checksum as 16 hexadecimal digits so both log lines compare as
                    // plain text.
                    g.Run("ProgressionMP.Sync.CommandHandlers.Register(\"t.sum\", (c, r) => Log.Message(\"checksum \" + ProgressionMP.Sync.Determinism.ComputeChecksum(out _).ToString(\"X16\")))");
                    // The lord with loadID 4 is added on both machines; the report must list it as
                    // "lord 4".
                    g.Run("Find.Maps[0].lordManager.AddLord(new Verse.AI.Group.Lord { loadID = 4 })");
                }
                host.Run("Find.TickManager.TogglePaused()");
                // Runs 150 frames on both side by side after the host unpauses.
                Both("frames(150)", host, client);
                // The checksum is computed inside a command, so both machines compute it at the
                // same tick.
                client.Run("Session.SendCommand(\"t.sum\")");
                GameProcess.WaitAll("checksum ", 10, host, client);
                Assert.Equal(Last(host, "checksum "), Last(client, "checksum "));
                // A DesyncTick of -1 means no desync has been marked; the host must also hold its
                // own checksum for tick 120.
                Assert.Equal("-1 True", host.Run("Session.DesyncTick + \" \" + ProgressionMP.Sync.Determinism.TryGetHostChecksum(120, out _)").Last());
                Assert.Equal("-1", client.Run("Session.DesyncTick").Last());

                // The client spawns Steel directly, outside any command, which changes only its
                // own world.
                client.Run("GenSpawn.Spawn(DefDatabase<ThingDef>.GetNamed(\"Steel\"), new IntVec3(10, 0, 10), Find.Maps[0])");
                // Both machines must write a report.
                GameProcess.WaitAll("Desync report written", 20, host, client);

                // Report files end with the author and "_client" or "host" plus ".txt"; Single
                // requires exactly one per machine.
                string Report(GameProcess g, string author) => File.ReadAllText(Directory.GetFiles(Path.Combine(g.DataDir, "ProgressionMP_Desyncs"), $"*_{author}.txt").Single());
                string hostReport = Report(host, "host"), clientReport = Report(client, "Bob_client");
                // The host's report names the client as the desynced player and the checksum as
                // the kind of mismatch.
                Assert.Matches(@"Desynced player:   Bob\r?\nKind:              tick checksum: state differs at tick \d+", hostReport);
                // Each section heading and sample entry must appear in both reports.
                foreach (string part in new[] {
                    "==================== state right after the synchronized load\ntick=8 ",
                    "==================== random numbers drawn per tick", "\ntick 9: ",
                    "==================== job timeline", "==================== map generation since the load",
                    "\n  lord 4 ", "==================== defs per type", "  ThingDef\n",
                    "==================== world changes made OUTSIDE the simulation (this machine only: prime suspects)\n",
                    "==================== errors and warnings logged during the session",
                    "==================== recent commands", "(Bob) t.sum [",
                    "==================== running mods, in load order", "lantatec.progressionmultiplayer  Progression Multiplayer",
                    "==================== mod settings fingerprints", "(PMPSettings, this mod: expected to differ)" })
                {
                    // Carriage returns are removed so the "\n" inside each expected part matches
                    // on any line-ending convention.
                    Assert.Contains(part, hostReport.Replace("\r", ""));
                    Assert.Contains(part, clientReport.Replace("\r", ""));
                }
                // The host changed nothing outside the simulation, so its section lists none.
                Assert.Contains("OUTSIDE the simulation (this machine only: prime suspects)\n(none: good)", hostReport.Replace("\r", ""));
                // The client's report lists the outside spawn with its tick, its thing and its
                // cell.
                Assert.Matches(@"tick \d+ spawned: Steel-1 @\(10, 0, 10\)", clientReport);
                Assert.Contains("[OUTSIDE SIM] warning: [ProgressionMP:Bob] [desync watch] spawned outside the simulation", clientReport);
            }
        }
    }
}
