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
        // gizmo stays local; modifiers and click count reach the replay; a message box the click
        // opens shows on the client only and its choice runs once on each machine; a gizmo disabled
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
                client.Run("HeadlessUI.KeysHeld.Add(KeyCode.LeftShift); HeadlessUI.MouseButtonDown = 0; HeadlessUI.ClickCount = 2; click(\"Modifiers\"); HeadlessUI.KeysHeld.Clear();");
                Settle(host, client);
                Assert.Equal("False", Value(host, drafted));
                Assert.Equal("False", Value(client, drafted));
                client.WaitFor("Test: DEV gizmo ran");
                Assert.Equal(0, Count(host, "Test: DEV gizmo ran"));
                host.WaitFor("Test: shift=True clicks=2");
                client.Run("click(\"Ask\")");
                Settle(host, client);
                Assert.Contains("Label: Draft colonist?", client.Run("screen()"));
                Assert.DoesNotContain("Label: Draft colonist?", host.Run("screen()"));
                client.Run("click(\"Yes\")");
                Settle(host, client);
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
            }
        }
    }
}
