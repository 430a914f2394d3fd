using System.IO;
using System.Linq;
using Xunit;

namespace ProgressionMP.Tests
{
    // U1-U14: player actions in the UI, a host and a client with the UI actions test mod (its gizmos,
    // letter, designator, pawn column and designator patch).
    public class UiActionTests
    {
        static readonly string[] Mods = { "tests/data/UiActionsMod" };
        const string Pawn = "Find.CurrentMap.mapPawns.FreeColonists[0]";

        // Frames on the host, then on the client: a command either sent has run on both.
        static void Settle(GameProcess host, GameProcess client)
        {
            host.Run("frames(20)");
            client.Run("frames(20)");
        }

        // As GameProcess.StartSession, with a setup line run on the host's new colony before it hosts.
        static (GameProcess host, GameProcess client) StartSession(int port, string setup)
        {
            var host = new GameProcess(Mods);
            var client = new GameProcess(Mods);
            host.Run("newColony()");
            host.Run(setup);
            GameProcess.HostAndJoin(host, client, port);
            return (host, client);
        }

        static string Value(GameProcess g, string expression) => g.Run(expression).Last();

        static int Count(GameProcess g, string text) => g.Lines.Count(l => l.Contains(text));

        // U1, U4: designations made on the client appear on both; a def the host lacks warns there and
        // places nothing; the test mod's patch marks the next cell too: held back on the client, made
        // by the replay everywhere, its label change undone with a warning.
        [Fact]
        public void DesignationsAppearOnBothMachines()
        {
            var (host, client) = GameProcess.StartSession(32810, hostMods: Mods, clientMods: Mods);
            using (host)
            using (client)
            {
                const string designations = "string.Join(\";\", Find.CurrentMap.designationManager.AllDesignations.Select(d => d.target.ToString()))";
                Assert.Equal("0 Mine", Value(client, "var des = new Designator_Mine(); des.DesignateSingleCell(new IntVec3(10, 0, 10)); "
                    + "Find.CurrentMap.designationManager.AllDesignations.Count + \" \" + des.defaultLabel"));
                client.WaitFor("A designation made by another mod's patch on a synced action was held back");
                client.WaitFor("Another mod's patch changed Designator_Mine (defaultLabel)");
                client.Run("des.DesignateMultiCell(new[] { new IntVec3(20, 0, 20), new IntVec3(20, 0, 21) });");
                client.Run("new UiActionsMod.Designator_Tag().DesignateThing(Find.CurrentMap.listerThings.AllThings.First(t => t.def.defName == \"Steel\"));");
                client.Run("var wall = new ThingDef { defName = \"ClientWall\" }; GenDefDatabase.AddToDatabases(wall); new Designator_Build(wall).DesignateSingleCell(new IntVec3(5, 0, 5));");
                Settle(host, client);
                host.WaitFor("Bob placed ClientWall, which this game does not have");
                string all = Value(host, designations);
                Assert.Equal("(10, 0, 10);(11, 0, 10);(20, 0, 20);(21, 0, 20);(20, 0, 21);(21, 0, 21);Steel3", all);
                Assert.Equal(all, Value(client, designations));
            }
        }

        // U2, U3, U12, U13, U6, U5: the client's clicks on its colonist's gizmos act on both; a DEV
        // gizmo stays local, one whose label only starts with "Dev" does not; modifiers and click
        // count reach the replayed gizmo and message box callback; a message box the click opens shows on the client only and its choice runs once
        // on each machine; a gizmo disabled
        // by the time it runs is skipped with the reason shown to the client only; the job events
        // reach the desync report's job timeline.
        [Fact]
        public void GizmoClicksActOnBothMachines()
        {
            var (host, client) = GameProcess.StartSession(32820, hostMods: Mods, clientMods: Mods);
            using (host)
            using (client)
            {
                string drafted = Pawn + ".Drafted";
                client.Run($"Find.Selector.Select({Pawn}); {Pawn}.jobs.TryTakeOrderedJob(Verse.AI.JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed(\"TestWait\")));");
                client.Run("click(\"Draft\")");
                Settle(host, client);
                Assert.Equal("True", Value(host, drafted));
                Assert.Equal("True", Value(client, drafted));
                client.Run("HeadlessUI.MouseButtonDown = 1; click(\"Stance\")");
                client.Run("click(\"Undraft now\")");
                client.Run("click(\"DEV: Note\")");
                client.Run("click(\"Devote\")");
                client.Run("HeadlessUI.KeysHeld.Add(KeyCode.LeftShift); HeadlessUI.MouseButtonDown = 0; HeadlessUI.ClickCount = 2; click(\"Modifiers\"); HeadlessUI.KeysHeld.Clear();");
                Settle(host, client);
                Assert.Equal("False", Value(host, drafted));
                Assert.Equal("False", Value(client, drafted));
                client.WaitFor("Test: DEV gizmo ran");
                Assert.Equal(0, Count(host, "Test: DEV gizmo ran"));
                host.WaitFor("Test: devote ran");
                host.WaitFor("Test: shift=True clicks=2");
                client.Run("click(\"Ask\")");
                Settle(host, client);
                Assert.Contains("Label: Draft colonist?", client.Run("screen()"));
                Assert.DoesNotContain("Label: Draft colonist?", host.Run("screen()"));
                Assert.Equal(1, Count(client, "Message: Test: asked"));
                Assert.Equal(0, Count(host, "Message: Test: asked"));
                client.Run("HeadlessUI.KeysHeld.Add(KeyCode.LeftShift); HeadlessUI.ClickCount = 2; click(\"Yes\"); HeadlessUI.KeysHeld.Clear(); HeadlessUI.ClickCount = 1;");
                Settle(host, client);
                host.WaitFor("Test: Yes chosen shift=True clicks=2");
                Assert.Equal("True", Value(host, drafted));
                Assert.Equal("True", Value(client, drafted));
                Assert.Equal(1, Count(host, "Test: Yes chosen"));
                Assert.Equal(1, Count(client, "Test: Yes chosen"));

                client.Run($"{Pawn}.drafter.Drafted = false;");
                Settle(host, client);
                client.Run($"{Pawn}.drafter.Drafted = true; click(\"Ask\");");
                Settle(host, client);
                client.WaitFor("Message: colonist is drafted.");
                Assert.Equal(0, Count(host, "Message: colonist is drafted."));
                Assert.DoesNotContain("Label: Draft colonist?", client.Run("screen()"));

                client.Run("Find.CurrentMap.mapPawns.FreeColonists[1].Position = new IntVec3(10, 0, 10); Find.TickManager.CurTimeSpeed = TimeSpeed.Normal;");
                GameProcess.WaitAll("Bob_client.txt", 20, host, client);
                string report = File.ReadAllText(Directory.GetFiles(Path.Combine(host.DataDir, "ProgressionMP_Desyncs"), "desync_*_host.txt").Single());
                Assert.Matches(@"tick 8 \[cmd \S+ by p1\] Human0 start TestWait#-?\d+ forced \(was none\)", report);
                Assert.Matches(@"tick 8 \[cmd g by p1\] Human0 end TestWait#-?\d+ forced InterruptForced", report);
            }
        }

        // U6: a slider and a float menu opened by the client's gizmo clicks: the chosen value and option
        // run once on each machine.
        [Fact]
        public void SliderAndFloatMenuChoicesRunOnBothMachines()
        {
            var (host, client) = GameProcess.StartSession(34000, hostMods: Mods, clientMods: Mods);
            using (host)
            using (client)
            {
                string care = Pawn + ".playerSettings.medCare";
                client.Run($"Find.Selector.Select({Pawn}); click(\"Care level\")");
                Settle(host, client);
                client.Run("type(\"Care level\", \"2\")");
                client.Run("click(\"OK\")");
                Settle(host, client);
                Assert.Equal("HerbalOrWorse", Value(host, care));
                Assert.Equal("HerbalOrWorse", Value(client, care));
                Assert.Equal(1, Count(host, "Test: care level 2"));
                Assert.Equal(1, Count(client, "Test: care level 2"));
                client.Run("click(\"Pick care\")");
                Settle(host, client);
                client.Run("click(\"No care\")");
                Settle(host, client);
                Assert.Equal("NoCare", Value(host, care));
                Assert.Equal("NoCare", Value(client, care));
                Assert.Equal(1, Count(host, "Test: no care picked"));
                Assert.Equal(1, Count(client, "Test: no care picked"));
            }
        }

        // U7: an event letter's choice is the host's; the client sees why its options are greyed;
        // the host's choice runs on both machines.
        [Fact]
        public void OnlyTheHostChoosesEventOptions()
        {
            var (host, client) = GameProcess.StartSession(32830, hostMods: Mods, clientMods: Mods);
            using (host)
            using (client)
            {
                client.Run($"Find.Selector.Select({Pawn}); click(\"Send event\")");
                Settle(host, client);
                client.Run("click(\"Test event\")");
                Assert.Contains("Button: Draft them (disabled: Only the host can choose event options.)", client.Run("frames(1); screen()"));
                host.Run("click(\"Test event\")");
                host.Run("click(\"Draft them\")");
                Settle(host, client);
                Assert.Equal(1, Count(host, "Test: event choice ran"));
                Assert.Equal(1, Count(client, "Test: event choice ran"));
                Assert.Equal("True", Value(host, Pawn + ".Drafted"));
                Assert.Equal("True", Value(client, Pawn + ".Drafted"));

                // A dialog that a tick opens on both machines: the client only closes its copy, and
                // the host's choice then runs the choice and the close action once on each machine.
                GameProcess.Both("class Asker : MapComponent { public static bool open; public static int letIn, closed; public Asker(Map m) : base(m) { } public override void MapComponentTick() { if (!open) return; open = false; "
                    + "var node = new DiaNode(\"Trader at the gate\"); node.options.Add(new DiaOption(\"Let in\") { resolveTree = true, action = () => letIn++ }); node.options.Add(new DiaOption(\"Not now\") { resolveTree = true }); "
                    + "Find.WindowStack.Add(new Dialog_NodeTree(node) { closeAction = () => closed++ }); } } "
                    + "Find.CurrentMap.components.Add(new Asker(Find.CurrentMap)); ProgressionMP.Sync.CommandHandlers.Register(\"t.ask\", (c, r) => Asker.open = true);", host, client);
                host.Run("Session.SendCommand(\"t.ask\"); Find.TickManager.TogglePaused();");
                GameProcess.WaitAll("Trader at the gate", 30, host, client);
                client.Run("click(\"Not now\")");
                host.Run("click(\"Let in\")");
                Assert.True(GameProcess.Until("Asker.letIn == 1", client, host));
                foreach (var g in new[] { host, client })
                    Assert.Equal("1 1", Value(g, "Asker.letIn + \" \" + Asker.closed"));
            }
        }

        // U8, U9, U10, U11, U14: the client's edits in the gear tab, the styling station, the apparel
        // policy window, bill config, storage tab, a pawn table cell and a window on the selected
        // colonist reach both machines; the styling preview stays local; a bill preview leaves the
        // bill's search timer as it was; rapid repeats of a watched field are sent together.
        [Fact]
        public void EditsInWindowsAndTabsReachBothMachines()
        {
            const string setup = "var map = Find.CurrentMap; var p = map.mapPawns.FreeColonists[0]; "
                + "Thing Make(string def, int count) { var t = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(def)); t.stackCount = count; return t; } "
                + "p.inventory.innerContainer.TryAdd(Make(\"Steel\", 5)); p.inventory.innerContainer.TryAdd(Make(\"WoodLog\", 4)); p.apparel.Wear((Apparel)Make(\"TestShirt\", 1)); "
                + "GenSpawn.Spawn(Make(\"TestBench\", 1), new IntVec3(30, 0, 30), map); GenSpawn.Spawn(Make(\"TestShelf\", 1), new IntVec3(32, 0, 30), map); "
                + "Current.Game.outfitDatabase.MakeNewOutfit();";
            const string things = "var map = Find.CurrentMap; var p = map.mapPawns.FreeColonists[0]; var p1 = map.mapPawns.FreeColonists[1]; "
                + "var bench = (IBillGiver)map.listerThings.AllThings.First(t => t.def.defName == \"TestBench\"); "
                + "var shelf = map.listerThings.AllThings.First(t => t.def.defName == \"TestShelf\");";
            const string state = "string.Join(\" \", p.inventory.innerContainer.InnerListForReading.Select(t => t.def.defName + t.stackCount)) + \" forced \" + p.outfits.forcedHandler.ForcedApparel.Count "
                + "+ \" hair \" + (p.story.hairDef?.defName ?? \"-\") + \" next \" + p.style.nextHairDef?.defName + \" \" + p.style.lookChangeDesired "
                + "+ \" outfits \" + string.Join(\",\", Current.Game.outfitDatabase.AllOutfits.Select(o => o.id + \":\" + o.label + \":\" + string.Join(\"+\", o.filter.allowedDefs))) "
                + "+ \" suspended \" + bench.BillStack.Bills[0].suspended + \" shelf \" + string.Join(\"+\", ((IStoreSettingsParent)shelf).GetStoreSettings().filter.allowedDefs) "
                + "+ \" care \" + p.playerSettings.medCare + \" \" + p1.playerSettings.medCare";
            var (host, client) = StartSession(32840, setup);
            using (host)
            using (client)
            {
                host.Run(things);
                client.Run(things);
                client.Run("Find.Selector.Select(p); Find.WindowStack.Add(new UiActionsMod.Dialog_Care());");
                client.Run("click(\"No medicine\")");
                client.Run("Find.WindowStack.TryRemove(typeof(UiActionsMod.Dialog_Care)); new ITab_Pawn_Gear().InterfaceDrop(p.inventory.innerContainer.InnerListForReading[0]); "
                    + "p.inventory.innerContainer.TryDrop(p.inventory.innerContainer.InnerListForReading[1], p.Position, map, ThingPlaceMode.Near, 3, out _); "
                    + "p.outfits.forcedHandler.SetForced(p.apparel.WornApparel[0], true);");
                client.Run("Find.WindowStack.Add(new Dialog_StylingStation(p, null));");
                client.Run("click(\"long hair\")");
                Assert.Equal("-", Value(client, "p.story.hairDef?.defName ?? \"-\""));
                client.Run("click(\"Accept\")");
                client.Run("bench.BillStack.AddBill(DefDatabase<RecipeDef>.GetNamed(\"TestRecipe\").MakeNewBill());");
                client.Run("click(\"Care: Best\")");
                client.Run("new UiActionsMod.PawnColumnWorker_Care().DoCell(new Rect(0, 0, 100, 30), p1, null); Find.Selector.ClearSelection(); Find.Selector.Select(shelf);");
                client.Run("click(\"wood\")");
                client.Run("((ITab_Storage)InspectTabManager.GetSharedInstance(typeof(ITab_Storage))).FillTab(); Find.WindowStack.Add(new Dialog_ManageApparelPolicies(null));");
                client.Run("click(\"New\")");
                Settle(host, client);
                client.Run("type(\"Name\", \"Work\")");
                client.Run("click(\"steel\")");
                client.Run("Find.WindowStack.Add(new Dialog_BillConfig((Bill_Production)bench.BillStack.Bills[0], IntVec3.Zero));");
                client.Run("click(\"Suspended\")");
                Assert.Equal("0", Value(client, "new WorkGiver_DoBill().JobOnThing(p, (Thing)bench); bench.BillStack.Bills[0].nextTickToSearchForIngredients"));
                Settle(host, client);
                client.Run("click(\"Duplicate\")");
                Settle(host, client);
                client.Run("click(\"Set default\")");
                client.Run("click(\"Outfit 1\")");
                client.Run("click(\"Delete\")");
                Settle(host, client);
                string hostState = Value(host, state);
                Assert.Equal("WoodLog1 forced 1 hair - next TestHairLong True outfits 3:Work:Steel,2:Work:Steel suspended True shelf WoodLog care NoMeds NoMeds", hostState);
                Assert.Equal(hostState, Value(client, state));

                // Three clicks within a quarter second: the first is sent at once, the last two as one.
                const string watchCommands = "((System.Collections.Generic.List<string>)typeof(ProgressionMP.Sync.Determinism).GetField(\"commandLog\", "
                    + "System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Count(c => c.Contains(\") w [\"))";
                int before = int.Parse(Value(host, watchCommands));
                client.Run("click(\"Suspended\"); click(\"Suspended\"); click(\"Suspended\");");
                Settle(host, client);
                Settle(host, client);
                Assert.Equal(before + 2, int.Parse(Value(host, watchCommands)));
                Assert.Equal("False", Value(host, "bench.BillStack.Bills[0].suspended"));
            }
        }
    }
}
