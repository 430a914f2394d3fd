using System.Linq;
using Xunit;
using static ProgressionMP.Tests.GameProcess;

namespace ProgressionMP.Tests
{
    // C1: Perspective Shift in a session, host and client with its stand-in: a floor blueprint for an
    // avatar, and the avatar's UI sandbox and diagnostics.
    public class PerspectiveShiftFloorTests
    {
        const string Helpers = "Pawn Pn(int i) => Find.CurrentMap.mapPawns.FreeColonists[i];"
            + " string Ctl(int i) => ProgressionMP.Compat.PerspectiveShiftCompat.Instance.ControllerName(Pn(i)) ?? \"-\";";

        // The host starts a colony, runs the setup line in it, hosts it; the client joins; each takes an
        // avatar (the client's is the second colonist) and the game runs.
        static (GameProcess host, GameProcess client) StartWithAvatars(int port, string setup)
        {
            var host = new GameProcess("stubs/Mods/PerspectiveShift");
            var client = new GameProcess("stubs/Mods/PerspectiveShift");
            host.Run("newColony()");
            host.Run(Helpers);
            client.Run(Helpers);
            host.Run(setup);
            GameProcess.HostAndJoin(host, client, port);
            host.Run("click(\"Take control\")");
            Assert.True(Until("Ctl(0) != \"-\"", client, host));
            client.Run("click(\"Take control\")");
            Assert.True(Until("Ctl(1) == \"Bob\"", host, client));
            host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Normal;");
            return (host, client);
        }

        // The client's avatar clicks a wood floor blueprint the client placed on concrete: the avatar's
        // job takes the concrete up first, on both machines.
        [Fact]
        public void AvatarRemovesTheOldFloorBeforeAFloorBlueprint()
        {
            var (host, client) = StartWithAvatars(35110, "Find.CurrentMap.terrainGrid.SetTerrain(new IntVec3(25, 0, 25), DefDatabase<TerrainDef>.GetNamed(\"Concrete\"));");
            using (host)
            using (client)
            {
                client.Run("Pn(1).workSettings.SetPriority(WorkTypeDefOf.Construction, 1); new Designator_Build(DefDatabase<TerrainDef>.GetNamed(\"WoodPlankFloor\")).DesignateSingleCell(new IntVec3(25, 0, 25));");
                Assert.True(Until("Find.CurrentMap.listerThings.AllThings.Any(t => t is Blueprint)", host, client));
                client.Run("HeadlessUI.MouseCell = new IntVec3(25, 0, 25); HeadlessUI.MouseButtonsHeld.Add(0); HeadlessUI.MouseButtonDown = 0; frames(1);");
                string job = "Pn(1).CurJob?.def.defName + \" \" + Pn(1).CurJob?.targetA.Cell";
                Assert.True(Until(job + " == \"RemoveFloor (25, 0, 25)\"", host, client));
                Assert.True(Until(job + " == \"RemoveFloor (25, 0, 25)\"", client, host));
                string floor = "Find.CurrentMap.terrainGrid.TerrainAt(new IntVec3(25, 0, 25)) == null && Find.CurrentMap.listerThings.AllThings.Any(t => t is Blueprint)";
                Assert.True(Until(floor, host, client));
                Assert.True(Until(floor, client, host));
            }
        }

        // The client's avatar hovers a crafting spot with a bill: its click hint asks the bill work giver,
        // and the bill's search timer stays as it was on both machines. Its click there is noted with the
        // avatar's state in the job timeline of the desync reports.
        [Fact]
        public void AvatarHintLeavesBillTimersAndItsClickIsNotedWithItsState()
        {
            var (host, client) = StartWithAvatars(35120, "GenSpawn.Spawn(DefDatabase<ThingDef>.GetNamed(\"CraftingSpot\"), new IntVec3(25, 0, 25), Find.CurrentMap);");
            using (host)
            using (client)
            {
                const string spot = "((Building_WorkTable)Find.CurrentMap.listerThings.AllThings.First(t => t.def.defName == \"CraftingSpot\"))";
                foreach (var g in new[] { host, client })
                    g.Run("DefDatabase<WorkGiverDef>.Add(new WorkGiverDef { defName = \"TestBills\", giverClass = typeof(WorkGiver_DoBill), workType = DefDatabase<WorkTypeDef>.GetNamed(\"Hauling\") });");
                client.Run($"Pn(1).workSettings.SetPriority(DefDatabase<WorkTypeDef>.GetNamed(\"Hauling\"), 1); {spot}.BillStack.AddBill(DefDatabase<RecipeDef>.GetNamed(\"Make_Stool\").MakeNewBill());");
                Assert.True(Until($"{spot}.BillStack.Bills.Count == 1", host, client));
                Assert.True(Until($"{spot}.BillStack.Bills.Count == 1 && Pn(1).workSettings.GetPriority(DefDatabase<WorkTypeDef>.GetNamed(\"Hauling\")) == 1", client, host));
                int mark = client.Mark;
                client.Run("HeadlessUI.MouseCell = new IntVec3(25, 0, 25); frames(5);");
                client.WaitFor("A UI preview (float menu or cursor) changed 1 bill search timer(s)", mark, 10);
                string timer = $"{spot}.BillStack.Bills[0].nextTickToSearchForIngredients";
                Assert.Equal("0", host.Run(timer).Last());
                Assert.Equal("0", client.Run(timer).Last());

                client.Run("HeadlessUI.MouseButtonDown = 0; frames(1);");
                Assert.True(Until($"{timer} > 0", host, client));
                client.Run("Pn(2).Position = new IntVec3(10, 0, 10);");
                GameProcess.WaitAll("Bob_client.txt", 20, host, client);
                string report = System.IO.File.ReadAllText(System.IO.Directory.GetFiles(System.IO.Path.Combine(host.DataDir, "ProgressionMP_Desyncs"), "desync_*_host.txt").Single());
                Assert.Matches(@"\[cmd ps\.click by p1\] ps\.click from Bob: avatar Human\d+ @\(25, 0, 24\) job=none", report);
            }
        }
    }
}
