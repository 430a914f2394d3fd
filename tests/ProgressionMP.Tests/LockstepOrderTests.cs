/*
 * Drives a host and a client of the example through the lockstep core: how ticks are paced and
 * paused, how player orders replay on both machines, and how the value codec round-trips values.
 * The session tests start with GameProcess.StartSession and run script lines on each process. They
 * read results back as the last output line of Run and compare host with client. Together runs
 * both sides' lines at once. The codec tests call SyncSerializer directly, writing into a
 * ByteWriter and reading the bytes back, either inside one game process or in the test process
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ProgressionMP.Net;
using ProgressionMP.Sync;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

namespace ProgressionMP.Tests
{
    // L1-L8, L13-L16: the lockstep core in a host and a client of the example.
    public class LockstepOrderTests
    {
        /// <summary>
        /// A script expression spliced into the lines below to read the current game tick.
        /// </summary>
        const string Ticks = "Find.TickManager.TicksGame";

        // Runs a line on each game at once, so their frames run side by side; returns the host's output.
        static string[] Together(GameProcess host, string hostLine, GameProcess client, string clientLine)
        {
            // client.Run blocks until its token prints, so it runs on a pool thread while the
            // host's line runs here; Wait rethrows a client failure wrapped in an
            // AggregateException.
            var other = Task.Run(() => client.Run(clientLine));
            string[] output = host.Run(hostLine);
            other.Wait();
            return output;
        }

        /// <summary>
        /// Parses the last output line as an int, so output that is not an integer throws a
        /// FormatException.
        /// </summary>
        static int Int(GameProcess g, string expression) => int.Parse(g.Run(expression).Last());

        // L1, L2, L13: the session starts paused and only a player's unpause ends that; the host ticks
        // at the chosen speed, at most maxLagTicks past the client, not during a long event or while
        // a player loads; the client runs up to the host's tick. L14: a force-pausing window does not
        // stop the session. L3: a mod's component draws the same random numbers and ids on both in
        // every tick. L15: ids taken outside the simulation are refused or given back; the counters
        // stay equal. L16: only the host autosaves.
        [Fact]
        public void TicksFollowTheHostAtThePlayersSpeed()
        {
            var (host, client) = GameProcess.StartSession(32611);
            using (host)
            using (client)
            {
                // One string holding tick, speed and the hold flag, so a single comparison checks
                // all three.
                string hold = Ticks + " + \" \" + Find.TickManager.CurTimeSpeed + \" \" + ProgressionMP.Sync.Lockstep.HoldPaused";
                string start = host.Run(hold).Last();
                // A new session starts paused and held.
                Assert.EndsWith(" Paused True", start);
                Assert.Equal(start, client.Run(hold).Last());
                // Setting the speed directly, as no player would, must be undone with a logged
                // warning.
                host.Run("Find.TickManager.curTimeSpeed = TimeSpeed.Normal; frames(10);");
                host.WaitFor("Something other than a player unpaused the game after loading. Re-paused.");
                // A speed change made inside a deterministic section is blocked while the hold
                // lasts.
                host.Run("ProgressionMP.Sync.Lockstep.EnterDeterministic(); Find.TickManager.CurTimeSpeed = TimeSpeed.Fast; ProgressionMP.Sync.Lockstep.ExitDeterministic(); frames(10);");
                host.WaitFor("Blocked an automatic change of game speed to Fast while the session waits for a player to unpause.");
                // After both attempts, tick, speed and hold are exactly as at the start.
                Assert.Equal(start, host.Run(hold).Last());

                // Every 20 ticks the Probe component logs the tick, a Rand.Int and a fresh thing
                // id; these lines must match on both machines.
                string probe = "class Probe : GameComponent { public override void GameComponentTick() { if (Find.TickManager.TicksGame % 20 == 0) "
                    + "Log.Message(\"probe \" + Find.TickManager.TicksGame + \" \" + Rand.Int + \" \" + Find.UniqueIDsManager.GetNextThingID()); } }";
                // Reads every public field of UniqueIDsManager by reflection, so each id counter
                // is compared, not only the thing counter.
                string ids = "string.Join(\",\", typeof(UniqueIDsManager).GetFields().Select(f => f.GetValue(Find.UniqueIDsManager)))";
                foreach (var g in new[] { host, client })
                {
                    g.Run(probe);
                    // Puts the autosave 30 ticks away, so an autosave falls inside the ticks this
                    // test runs.
                    g.Run("Current.Game.components.Add(new Probe()); Current.Game.autosaver.ticksSinceSave = Autosaver.AutosaveIntervalTicks - 30;");
                    // Outside the simulation, GetNextThingID must return -1 and leave every
                    // counter as it was: the value read before must equal the value read after the
                    // call.
                    Assert.Equal("-1 " + g.Run(ids).Last(), g.Run("Find.UniqueIDsManager.GetNextThingID() + \" \" + " + ids).Last());
                }
                // Takes five thing ids outside the simulation on the client only; they must later
                // be given back so the counters match the host again.
                client.Run("Find.UniqueIDsManager.nextThingID += 5;");
                // A force-pausing window on the host must not stop the session.
                host.Run("Find.WindowStack.Add(new Dialog_MessageBox(\"Hello\") { forcePause = true });");

                // The speed change comes from the client player and must set the host's pace.
                client.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Normal");
                // Counts the ticks that pass during 60 host frames.
                string measure = $"var t0 = {Ticks}; frames(60); {Ticks} - t0";
                // The client gets 70 frames, so it keeps running for the whole 60 the host
                // measures.
                int normal = int.Parse(Together(host, measure, client, "frames(70)").Last());
                // The Normal range (30–120) and the Fast range (121–360) do not overlap, so the
                // Fast run must be strictly faster.
                Assert.InRange(normal, 30, 120);
                // Calling TickManagerUpdate inside a long event must add no ticks.
                Assert.Contains("[Message] ticks during a long event: 0", host.Run("LongEventHandler.QueueLongEvent(() => { int t = " + Ticks + "; Find.TickManager.TickManagerUpdate(); "
                    + "Log.Message(\"ticks during a long event: \" + (" + Ticks + " - t)); }, \"Test\", false, null); frames(1);"));
                client.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Fast");
                int fast = int.Parse(Together(host, measure, client, "frames(70)").Last());
                Assert.InRange(fast, 121, 360);

                // Lets the client catch up before the lag test.
                client.Run("frames(10)");
                // The host then runs 30 frames alone with maxLagTicks 20, and must stop exactly 20
                // ticks ahead of the client.
                Assert.Equal("20", host.Run($"Session.Config.maxLagTicks = 20; frames(30); {Ticks} - Session.HostSlowestClientTick()").Last());
                client.Run("frames(30)");
                // After 30 frames the client has reached the host's tick.
                Assert.Equal(Int(host, Ticks), Int(client, Ticks));

                // After this toggle both machines must end on the same tick.
                host.Run("Find.TickManager.TogglePaused()");
                Together(host, "frames(20)", client, "frames(20)");
                Assert.Equal(Int(host, Ticks), Int(client, Ticks));
                string[] Probes(GameProcess g) => g.Lines.Where(l => l.StartsWith("[Message] probe ")).ToArray();
                Assert.True(Probes(host).Length > 10);
                Assert.Equal(Probes(host), Probes(client));
                // Splitting "[Message] probe T R ID" on spaces puts the random number at index 3;
                // more than ten distinct values show that Rand is not stuck on one value.
                Assert.True(Probes(host).Select(l => l.Split(' ')[3]).Distinct().Count() > 10);
                // The client reports giving back the five ids it took outside the simulation.
                client.WaitFor("Code outside the simulation took 5 nextThingID value(s)");
                Assert.Equal(host.Run(ids).Last(), client.Run(ids).Last());
                // Integer division leaves only the millions part of the thing counter, which must
                // be 2.
                Assert.Equal(2, Int(host, "Find.UniqueIDsManager.nextThingID / 1000000"));
                string autosaved = "System.IO.File.Exists(GenFilePaths.FilePathForSavedGame(\"Autosave\"))";
                // Only the host writes the autosave file.
                Assert.Equal("True", host.Run(autosaved).Last());
                Assert.Equal("False", client.Run(autosaved).Last());

                // Probe is removed before the resync so the reload does not start with it, and the
                // host waits for epoch 3.
                host.Run("Current.Game.components.RemoveAll(c => c is Probe); Session.RequestResync(); wait(\"World loaded for epoch 3\", 20);");
                int loaded = Int(host, Ticks);
                // After the reload, setting Normal speed and running 30 frames must leave the tick
                // unchanged while the session waits for players to be ready.
                Assert.Equal($"{loaded} True", host.Run($"Find.TickManager.CurTimeSpeed = TimeSpeed.Normal; frames(30); {Ticks} + \" \" + Session.WaitingForReady").Last());
            }
        }

        // L4-L7: orders typed on the client as the game's UI calls them run on both at the same
        // ticks with the same results; new bills arrive whole; an unknown command is dropped with one
        // error; a bool method answers true at once; a value that cannot be sent runs locally.
        [Fact]
        public void PlayerOrdersRunEverywhere()
        {
            var (host, client) = GameProcess.StartSession(32612);
            using (host)
            using (client)
            {
                // Setup runs as a command so both machines create the spawns, zone, area, ideo and
                // two of each policy in the same order. The objects the client orders about then
                // exist under the same ids on the host.
                string setup = "ProgressionMP.Sync.CommandHandlers.Register(\"t.setup\", (c, r) => { var m = Find.CurrentMap; int x = 10; "
                    + "foreach (var d in new[] { \"Bed\", \"Throne\", \"CraftingSpot\" }) GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(d)), new IntVec3(x++, 0, 10), m); "
                    + "m.zoneManager.RegisterZone(new Zone_Stockpile()); m.areaManager.Add(new Area_Allowed()); var i = new Ideo { id = 1 }; "
                    + "i.AddPrecept(new Precept_Role { ID = 2, name = \"leader\" }); i.AddPrecept(new Precept_ThingStyle { ID = 3, name = \"style\" }); Find.IdeoManager.Add(i); var g = Current.Game; "
                    + "for (int k = 0; k < 2; k++) { g.outfitDatabase.MakeNewOutfit(); g.foodRestrictionDatabase.MakeNewFoodRestriction(); "
                    + "g.drugPolicyDatabase.MakeNewDrugPolicy(); g.readingPolicyDatabase.MakeNewReadingPolicy(); } Log.Message(\"setup done\"); });";
                // Script locals shared by the later lines on each machine; th finds a spawned
                // thing by defName and throws if there is none.
                string names = "var m = Find.CurrentMap; var ps = m.mapPawns.FreeColonists; var g = Current.Game; "
                    + "Func<string, ThingWithComps> th = n => (ThingWithComps)m.listerThings.AllThings.First(t => t.def.defName == n); "
                    + "var stack = ((IBillGiver)th(\"CraftingSpot\")).BillStack; var role = (Precept_Role)Find.IdeoManager.IdeosListForReading[0].PreceptsListForReading[0];";
                host.Run(setup);
                client.Run(setup);
                host.Run("Session.SendCommand(\"t.setup\")");
                GameProcess.WaitAll("setup done", 30, host, client);
                host.Run(names);
                client.Run(names);

                client.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Normal;");
                // These client lines call the game's own setters as its interface would; the
                // asserts below expect every one to show up on the host too.
                client.Run("ps[0].drafter.Drafted = true; ps[0].drafter.FireAtWill = false;");
                // The ordered job call must return True on the client at once, before any round
                // trip.
                Assert.Equal("True", client.Run("var job = Verse.AI.JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed(\"Wait\"), new IntVec3(5, 0, 5)); job.expiryInterval = 100000; "
                    + "ps[1].jobs.TryTakeOrderedJob(job)").Last());
                client.Run("th(\"Steel\").GetComp<CompForbiddable>().Forbidden = true; ps[1].workSettings.SetPriority(DefDatabase<WorkTypeDef>.GetNamed(\"Hauling\"), 1); "
                    + "ps[1].timetable.SetAssignment(3, DefDatabase<TimeAssignmentDef>.GetNamed(\"Joy\"));");
                client.Run("ps[1].outfits.CurrentApparelPolicy = g.outfitDatabase.AllOutfits[1]; ps[1].foodRestriction.CurrentFoodPolicy = g.foodRestrictionDatabase.AllFoodRestrictions[1]; "
                    + "ps[1].drugs.CurrentPolicy = g.drugPolicyDatabase.AllPolicies[1]; ps[1].reading.CurrentPolicy = g.readingPolicyDatabase.AllReadingPolicies[1];");
                client.Run("ps[1].playerSettings.AreaRestrictionInPawnCurrentMap = m.areaManager.AllAreas[0]; ps[1].playerSettings.Master = ps[2]; "
                    + "((Zone_Stockpile)m.zoneManager.AllZones[0]).settings.Priority = StoragePriority.Important;");
                client.Run("th(\"Bed\").GetComp<CompAssignableToPawn_Bed>().TryAssignPawn(ps[2]); th(\"Throne\").GetComp<CompAssignableToPawn_Throne>().TryAssignPawn(ps[1]); role.Assign(ps[2], true);");
                // Adds three bills, a plain meal, a stool repeated forever and a meal made with
                // the ideo's style precept, so a bill arriving whole must keep its repeat mode and
                // precept.
                client.Run("stack.AddBill(DefDatabase<RecipeDef>.GetNamed(\"CookMealSimple\").MakeNewBill()); var stool = (Bill_Production)DefDatabase<RecipeDef>.GetNamed(\"Make_Stool\").MakeNewBill(); "
                    + "stool.repeatMode = DefDatabase<BillRepeatModeDef>.GetNamed(\"Forever\"); stack.AddBill(stool); stack.AddBill(DefDatabase<RecipeDef>.GetNamed(\"CookMealSimple\").MakeNewBill((Precept_ThingStyle)role.ideo.precepts[1]));");
                Together(host, "frames(20)", client, "frames(20)");
                // Trace of the bill order: [meal, stool, styled meal], then Reorder moves the
                // styled meal up one to [meal, styled meal, stool], then Delete removes index 0 to
                // leave [styled meal, stool]. The unknown command is sent twice.
                client.Run("stack.Reorder(stack.Bills[2], -1); stack.Delete(stack.Bills[0]); Session.SendCommand(\"t.nobody\"); Session.SendCommand(\"t.nobody\");");
                // A StorageSettings with no owner cannot be sent, so the setter runs only locally
                // and still returns Low.
                Assert.Equal("Low", client.Run("var loose = new StorageSettings(); loose.Priority = StoragePriority.Low; loose.Priority").Last());
                client.WaitFor("Could not sync StorageSettings.set_Priority (Unsupported storage owner: ). It ran locally only, which may desync.");
                Together(host, "frames(20)", client, "frames(20)");
                // Pausing is the last order, so the state compared below starts with Paused.
                host.Run("Find.TickManager.Pause()");
                Together(host, "frames(20)", client, "frames(20)");

                string state = "string.Join(\" | \", new object[] { Find.TickManager.CurTimeSpeed, ps[0].drafter.Drafted, ps[0].drafter.FireAtWill, ps[1].CurJob, th(\"Steel\").GetComp<CompForbiddable>().Forbidden, "
                    + "ps[1].workSettings.GetPriority(DefDatabase<WorkTypeDef>.GetNamed(\"Hauling\")), ps[1].timetable.GetAssignment(3), ps[1].outfits.CurrentApparelPolicy, "
                    + "ps[1].foodRestriction.CurrentFoodPolicy, ps[1].drugs.CurrentPolicy, ps[1].reading.CurrentPolicy, ps[1].playerSettings.AreaRestrictionInPawnCurrentMap.ID, ps[1].playerSettings.Master, "
                    + "((Zone_Stockpile)m.zoneManager.AllZones[0]).settings.Priority, th(\"Bed\").GetComp<CompAssignableToPawn_Bed>().assignedPawns.Single(), "
                    + "th(\"Throne\").GetComp<CompAssignableToPawn_Throne>().assignedPawns.Single(), role.chosenPawns.Single(), "
                    + "string.Join(\",\", stack.Bills.Select(b => b.loadID % 10000 + b.recipe.defName + ((Bill_Production)b).repeatMode?.defName + b.precept?.name)) })";
                string hostState = host.Run(state).Last();
                // The backreference \1 makes the master, the bed's assignee and the role holder
                // the same pawn. The bills end as the styled meal, then the stool with Forever.
                Assert.Matches(@"^Paused \| True \| False \| Wait \(Job_\d+\) \| True \| 1 \| Joy \| Outfit 2 \(2\) \| FoodPolicy 2 \(2\) \| DrugPolicy 2 \(2\) \| ReadingPolicy 2 \(2\) \| 0 \| "
                    + @"(Human\d+) \| Important \| \1 \| Human\d+ \| \1 \| 2CookMealSimplestyle,1Make_StoolForever$", hostState);
                Assert.Equal(hostState, client.Run(state).Last());
                // commandLog is a private static field, read through Harmony's AccessTools; both
                // machines must hold the same command log.
                string log = "string.Join(\" / \", (System.Collections.Generic.List<string>)HarmonyLib.AccessTools.Field(typeof(ProgressionMP.Sync.Determinism), \"commandLog\").GetValue(null))";
                string hostLog = host.Run(log).Last();
                Assert.Contains("bill.add", hostLog);
                Assert.Equal(hostLog, client.Run(log).Last());
                // The same unknown command arrived twice, yet each machine logs its error line
                // exactly once.
                foreach (var g in new[] { host, client })
                    Assert.Single(g.Lines, l => l.Contains("No handler for command 't.nobody'. Do all players have the same version?"));
            }
        }
        // L8: game objects of every kind the codec names go out as ids and come back as the same
        // objects, in lists and arrays too (a building's def and a floor's of one name each as
        // itself); a job comes back with its fields.
        [Fact]
        public void GameValuesRoundTripById()
        {
            // A single process with UiActionsMod loaded is enough, since values are only written
            // and read back here.
            using (var game = new GameProcess("tests/data/UiActionsMod"))
            {
                game.Run("newColony()");
                // RT writes a value into bytes and reads it back, with an optional declared type.
                game.Run("object RT(object v, Type t = null) { var w = new ProgressionMP.Net.ByteWriter(); ProgressionMP.Sync.SyncSerializer.Write(w, v, t); "
                    + "return ProgressionMP.Sync.SyncSerializer.Read(new ProgressionMP.Net.ByteReader(w.ToArray()), t); }");
                // A concrete Verb subclass so a verb can be built and added to the pawn's verb
                // list.
                game.Run("class TestVerb : Verb { }");
                game.Run("var m = Find.CurrentMap; var p = m.mapPawns.FreeColonists[0]; var g = Current.Game; var steel = (ThingWithComps)m.listerThings.AllThings.First(t => t.def.defName == \"Steel\"); "
                    + "var table = (Building_WorkTable)GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(\"CraftingSpot\")), new IntVec3(5, 0, 5), m); "
                    + "var bill = DefDatabase<RecipeDef>.GetNamed(\"CookMealSimple\").MakeNewBill(); table.BillStack.AddBill(bill); var zone = new Zone_Stockpile(); m.zoneManager.RegisterZone(zone); "
                    + "var area = new Area_Allowed(); m.areaManager.Add(area); var ideo = new Ideo { id = 7 }; var role = new Precept_Role { ID = 9 }; ideo.AddPrecept(role); Find.IdeoManager.Add(ideo); "
                    + "var verb = new TestVerb { caster = p, loadID = \"v1\" }; p.verbTracker.verbTracker.verbs.Add(verb);");
                // Game objects of many kinds, plus every public field of the pawn holding a value
                // the codec counts as a pawn component.
                string values = "new object[] { DefDatabase<ThingDef>.GetNamed(\"Steel\"), DefDatabase<ThingDef>.GetNamed(\"TestShelf\"), DefDatabase<TerrainDef>.GetNamed(\"TestShelf\"), DefDatabase<RecipeDef>.GetNamed(\"CookMealSimple\"), steel, p, m, Find.WorldObjects.AllWorldObjects[0], "
                    + "Find.WorldObjects.AllWorldObjects[0].Tile, zone, area, bill, Faction.OfPlayer, verb, steel.GetComp<CompForbiddable>(), table.BillStack, Find.TickManager, ideo, role, "
                    + "g.outfitDatabase.DefaultOutfit(), g.foodRestrictionDatabase.DefaultFoodRestriction(), g.drugPolicyDatabase.DefaultDrugPolicy(), g.readingPolicyDatabase.DefaultReadingPolicy(), "
                    + "zone.settings, DefDatabase<WorkGiverDef>.GetNamed(\"DoBillsCraftingSpot\").Worker, g.components[0], new LocalTargetInfo(steel), new TargetInfo(new IntVec3(4, 0, 4), m) }"
                    + ".Concat(typeof(Pawn).GetFields().Select(f => f.GetValue(p)).Where(v => v != null && ProgressionMP.Sync.SyncSerializer.IsPawnComponent(v.GetType())))";
                // The count must have two digits and no type may be listed as changed, so every
                // value equals its own round trip.
                Assert.Matches(@"^\d\d changed: $", game.Run($"var vs = {values}.ToList(); vs.Count + \" changed: \" + string.Join(\", \", vs.Where(v => !Equals(RT(v), v)).Select(v => v.GetType().Name))").Last());
                // A list and an array of things come back in the same order, and a set of defs
                // comes back holding the same def.
                Assert.Equal("True True True", game.Run("var things = new System.Collections.Generic.List<Thing> { steel, p }; "
                    + "((System.Collections.Generic.List<Thing>)RT(things, things.GetType())).SequenceEqual(things) + \" \" + ((Thing[])RT(things.ToArray(), typeof(Thing[]))).SequenceEqual(things) + \" \" "
                    + "+ ((System.Collections.Generic.HashSet<ThingDef>)RT(new System.Collections.Generic.HashSet<ThingDef> { steel.def }, typeof(System.Collections.Generic.HashSet<ThingDef>))).Single().Equals(steel.def)").Last());
                // The job keeps its def, its target cell and its count.
                Assert.Equal("Goto (5, 0, 4) 2", game.Run("var sent = Verse.AI.JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed(\"Goto\"), new IntVec3(5, 0, 4)); sent.count = 2; var job = (Verse.AI.Job)RT(sent); "
                    + "job.def.defName + \" \" + job.targetA + \" \" + job.count").Last());
            }
        }

        /// <summary>
        /// The same write-and-read as RT, but run in the test process without a game.
        /// </summary>
        static object RoundTrip(object value, Type declared)
        {
            var w = new ByteWriter();
            SyncSerializer.Write(w, value, declared);
            return SyncSerializer.Read(new ByteReader(w.ToArray()), declared);
        }

        // L8: plain values keep their type and value, in lists and arrays too; a value the codec
        // cannot write is refused with its exception, which L5's local fallback catches.
        [Fact]
        public void PlainValuesRoundTripAndOthersAreRefused()
        {
            // Plain values of many primitive, enum and struct types.
            object[] values = { true, 5, 6L, 1.5f, 2.5, "s", "", (byte)3, 4u, 5UL, (short)6, 'c', TimeSpeed.Fast, new IntVec3(1, 0, 2), Rot4.East,
                new Vector3(1, 2, 3), new Vector2(1, 2), new Color(0.1f, 0.2f, 0.3f, 1f), new IntRange(1, 3), new FloatRange(0.5f, 1f),
                new QualityRange(QualityCategory.Poor, QualityCategory.Good), new LocalTargetInfo(new IntVec3(4, 0, 4)) };
            foreach (object v in values)
            {
                object back = RoundTrip(v, v.GetType());
                // The type must survive the round trip too, since Equal on boxed values of
                // different types would fail.
                Assert.Equal(v.GetType(), back.GetType());
                Assert.Equal(v, back);
            }
            // Null comes back as null.
            Assert.Null(RoundTrip(null, typeof(string)));
            Assert.Equal(new List<int> { 1, 2 }, RoundTrip(new List<int> { 1, 2 }, typeof(List<int>)));
            // A null element inside an array survives.
            Assert.Equal(new[] { "a", null }, RoundTrip(new[] { "a", null }, typeof(string[])));
            Assert.Equal(new HashSet<TimeSpeed> { TimeSpeed.Fast }, RoundTrip(new HashSet<TimeSpeed> { TimeSpeed.Fast }, typeof(HashSet<TimeSpeed>)));
            // A value of a type the codec cannot write throws SyncSerializerException when
            // written.
            Assert.Throws<SyncSerializerException>(() => SyncSerializer.Write(new ByteWriter(), new System.Text.StringBuilder()));
        }
    }
}
