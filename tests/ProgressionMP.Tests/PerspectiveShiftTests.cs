using System;
using System.Linq;
using Xunit;

namespace ProgressionMP.Tests
{
    // C1: Perspective Shift in a session, host and client with its stand-in: each player steers their
    // own avatar, and what one player does with it happens the same way on both machines.
    public class PerspectiveShiftTests
    {
        static readonly string[] Mods = { "stubs/Mods/PerspectiveShift" };

        // Script helpers each process defines once: the colonists by index (they are named before
        // hosting), their controller, and a player's avatar as the compat module holds it.
        const string Helpers = "Pawn Pn(int i) => Find.CurrentMap.mapPawns.FreeColonists[i];"
            + " string Ctl(int i) => ProgressionMP.Compat.PerspectiveShiftCompat.Instance.ControllerName(Pn(i)) ?? \"-\";"
            + " PerspectiveShift.Avatar Av(int player) => (PerspectiveShift.Avatar)((System.Collections.Generic.SortedDictionary<int, ProgressionMP.Compat.PerspectiveShiftCompat.Slot>)"
            + "typeof(ProgressionMP.Compat.PerspectiveShiftCompat).GetField(\"slots\", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)"
            + ".GetValue(ProgressionMP.Compat.PerspectiveShiftCompat.Instance))[player].avatar;";

        const string Names = "Pn(0).Name = new NameSingle(\"Ann\"); Pn(1).Name = new NameSingle(\"Ben\"); Pn(2).Name = new NameSingle(\"Cid\");";

        const string Shelf = "((Building_Storage)Find.CurrentMap.listerThings.AllThings.First(t => t.def.defName == \"Shelf\"))";

        // The host starts a colony, runs the setup lines in it, hosts it; the client joins.
        static (GameProcess host, GameProcess client) StartSession(int port, params string[] setup)
        {
            var host = new GameProcess(Mods);
            var client = new GameProcess(Mods);
            host.Run("newColony()");
            host.Run(Helpers);
            client.Run(Helpers);
            host.Run(Names);
            foreach (string line in setup) host.Run(line);
            host.Run("click(\"Multiplayer\")");
            host.Run($"type(\"Port\", \"{port}\")");
            host.Run("click(\"Host this colony\")");
            GameProcess.WaitAll("Everyone is in sync", 30, host);
            client.Run("click(\"Join Multiplayer...\")");
            client.Run("type(\"Your name\", \"Bob\")");
            client.Run($"type(\"Port\", \"{port}\")");
            client.Run("click(\"Connect\")");
            GameProcess.WaitAll("World loaded for epoch 2", 60, host, client);
            return (host, client);
        }

        // Runs a line in every game at once, so their frames run side by side.
        static void Both(string line, params GameProcess[] games)
        {
            var tokens = games.Select(g => (g, mark: g.Mark, token: "done-" + Guid.NewGuid().ToString("N"))).ToList();
            foreach (var (g, _, token) in tokens) { g.Send(line); g.Send($"\"{token}\""); }
            foreach (var (g, mark, token) in tokens) g.WaitFor(token, mark, 120);
        }

        // Runs frames in both games until the expression is true in the first; false if it never is.
        static bool Until(string expr, GameProcess game, GameProcess other)
        {
            for (int i = 0; i < 60; i++)
            {
                if (game.Run(expr).Last() == "True") return true;
                Both("frames(5)", game, other);
            }
            return false;
        }

        static void Take(GameProcess host, GameProcess client)
        {
            host.Run("click(\"Take control\")");
            Assert.True(Until("Ctl(0) != \"-\"", client, host));
            client.Run("click(\"Take control\")");
            Assert.True(Until("Ctl(1) == \"Bob\"", host, client));
        }

        // The chooser on the first session frame, taking different colonists, who controls whom,
        // jumping to one's own and releasing it; the tab's "as"; a click picks up, a right click
        // stashes, the HUD's draft gizmo, aim and firing, movement with sprint and sneak, pinned
        // needs: each the same on both machines.
        [Fact]
        public void PlayersTakeAvatarsAndSteerThemTheSameWayOnBothMachines()
        {
            var (host, client) = StartSession(33110, "GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(\"Steel\")), new IntVec3(25, 0, 25), Find.CurrentMap);");
            using (host)
            using (client)
            {
                Both("frames(2)", host, client);
                Assert.Contains("Window: Dialog_ChooseCharacter", host.Run("screen()"));
                Assert.Contains("Window: Dialog_ChooseCharacter", client.Run("screen()"));
                Take(host, client);
                client.Run("click(\"Multiplayer\")");
                client.Run("click(\"Choose character...\")");
                string[] chooser = client.Run("frames(1); screen();");
                Assert.Contains("Label: Controlled by you", chooser);
                Assert.Contains(chooser, l => l.StartsWith("Label: Controlled by Player"));
                Assert.Contains(chooser, l => l.StartsWith("Label: Free"));
                Assert.Contains("Label: #1 Bob  as Ben", host.Run("screen()"));
                client.Run("click(\"Jump to\")");
                Assert.Equal("(25.5, 0.0, 24.5)", client.Run("Find.CameraDriver.rootPos").Last());

                string state = "string.Join(\" \", Enumerable.Range(0, 3).Select(i => Pn(i).LabelShort + \"@\" + Pn(i).Position + \" \" + Pn(i).Rotation"
                    + " + \" carry=\" + Pn(i).carryTracker.CarriedThing?.ThingID + \" inv=\" + string.Join(\"+\", Pn(i).inventory.innerContainer.InnerListForReading.Select(t => t.ThingID))"
                    + " + \" \" + Pn(i).Drafted))";
                host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Normal;");
                client.Run("HeadlessUI.MouseCell = new IntVec3(25, 0, 25); HeadlessUI.MouseButtonDown = 0; frames(1);");
                Assert.True(Until("Pn(1).carryTracker.CarriedThing != null", host, client));
                client.Run("HeadlessUI.MouseButtonDown = 1; frames(1);");
                Assert.True(Until("Pn(1).inventory.innerContainer.Any", host, client));
                client.Run("click(\"Draft\")");
                Assert.True(Until("Pn(1).Drafted", host, client));
                client.Run("HeadlessUI.MouseCell = new IntVec3(35, 0, 24);");
                Assert.True(Until("Pn(1).Rotation == Rot4.East", host, client));
                client.Run("HeadlessUI.MouseButtonDown = 0; frames(1);");
                Assert.True(Until("(Pn(1).stances.curStance as Stance_Busy)?.focusTarg.Cell == new IntVec3(35, 0, 24)", host, client));

                client.Run("HeadlessUI.KeysHeld.Add(KeyCode.W); HeadlessUI.KeysHeld.Add(KeyCode.LeftShift);");
                Assert.True(Until("Av(1).isSprinting && Pn(1).Position.z > 25", host, client));
                client.Run("HeadlessUI.KeysHeld.Remove(KeyCode.LeftShift); HeadlessUI.KeysHeld.Add(KeyCode.LeftControl);");
                Assert.True(Until("Av(1).isWalking && !Av(1).isSprinting", host, client));
                client.Run("HeadlessUI.KeysHeld.Clear();");
                Assert.True(Until("Av(1).moveInput == Vector3.zero", host, client));
                host.Run("frames(2)");
                string[] hostScreen = host.Run("screen()");
                Assert.Contains("Label: Pinned Ann Food: auto below 0.3", hostScreen);
                Assert.DoesNotContain(hostScreen, l => l.StartsWith("Label: Pinned Ben"));
                host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Paused;");
                Both("frames(20)", host, client);
                state += " + \" \" + Av(1).physicsPosition.x.ToString(\"R\") + \",\" + Av(1).physicsPosition.z.ToString(\"R\")";
                string moved = host.Run(state).Last();
                Assert.Equal(moved, client.Run(state).Last());
                Assert.Matches(@"Ben@\(25, 0, 2[6-9]\) East carry= inv=Steel\d+ True", moved);

                client.Run("click(\"Return to director view\")");
                Assert.True(Until("Ctl(1) == \"-\"", host, client));
                Assert.Equal("", client.Run("PerspectiveShift.State.Avatar?.pawn?.LabelShort ?? \"\"").Last());
            }
        }
    }
}
