using System.Linq;
using Xunit;
using static ProgressionMP.Tests.GameProcess;

namespace ProgressionMP.Tests
{
    // W11, W19, W20 with Perspective Shift avatars and a second map, two processes.
    public class WorldViewTests
    {
        static readonly string[] Mods = { "stubs/Mods/PerspectiveShift" };

        // W11: the client begins a ritual that includes the host's avatar: only the host is asked,
        // the client is told it waits; Stay out leaves the avatar out, Join takes it in, the same
        // on both; the client closing its window while the host is asked closes the box on both.
        [Fact]
        public void RitualAsksOtherPlayersAvatarsAndStartsTheSameWayOnBoth()
        {
            var (host, client) = StartSession(35310);
            using (host)
            using (client)
            {
                const string setup = "var home = Find.CurrentMap; var col = home.mapPawns.FreeColonists;"
                    + " var ideo = new Ideo { id = 1 }; Find.IdeoManager.Add(ideo); var feast = new Precept_Ritual { ID = 1, name = \"feast\" }; ideo.AddPrecept(feast);"
                    + " string Lords() => string.Join(\";\", home.lordManager.lords.Select(l => string.Join(\",\", l.ownedPawns.Select(p => p.LabelShort))));";
                host.Run(setup);
                client.Run(setup);
                const string begin = "var rd = (Dialog_BeginRitual)feast.GetRitualBeginWindow(new TargetInfo(new IntVec3(20, 0, 20), home)); Find.WindowStack.Add(rd);"
                    + " rd.assignments.spectators.Add(col[0]); rd.assignments.spectators.Add(col[2]); click(\"Begin\");";
                const string state = "Lords() + \" \" + " + OpenWindows;

                int mark = client.Mark;
                client.Run(begin);
                Settle(host, client);
                client.WaitFor("Message: Waiting for Player", mark, 10);
                Assert.Contains(host.Run("frames(1); screen();"), l => l.Contains("Join? Your character will follow the ritual until it ends."));
                Assert.Equal(" Dialog_BeginRitual", client.Run(state).Last());
                host.Run("click(\"Stay out\")");
                Settle(host, client);
                Assert.Equal("Cid ", host.Run(state).Last());
                Assert.Equal("Cid ", client.Run(state).Last());

                client.Run(begin);
                Settle(host, client);
                host.Run("click(\"Join\")");
                Settle(host, client);
                Assert.Equal("Cid;Ann,Cid ", host.Run(state).Last());
                Assert.Equal("Cid;Ann,Cid ", client.Run(state).Last());

                mark = client.Mark;
                client.Run(begin);
                Settle(host, client);
                Assert.Equal("Cid;Ann,Cid Dialog_MessageBox", host.Run(state).Last());
                client.Run("click(\"CancelButton\")");
                Settle(host, client);
                client.WaitFor("Message: Ritual cancelled.", mark, 10);
                Assert.Equal("Cid;Ann,Cid ", host.Run(state).Last());
                Assert.Equal("Cid;Ann,Cid ", client.Run(state).Last());
            }
        }

        // W19, W20: the client's view of the second map is known on both; a caravan of Cid (no
        // one's avatar) that the client sends into the second map switches the view and moves
        // the camera only on the client, and both then list the client on that map.
        [Fact]
        public void ViewsAndCaravanArrivalAtASecondMapFollowOnlyTheClient()
        {
            var (host, client) = StartSession(35320);
            using (host)
            using (client)
            {
                const string views = "ProgressionMP.Sync.MapViews.Describe()";
                client.Run("Current.Game.CurrentMap = Find.Maps[1];");
                Assert.True(Until(views + ".EndsWith(\"Bob=1\")", host, client));
                Assert.True(Until(views + ".EndsWith(\"Bob=1\")", client, host));
                string hostViews = host.Run(views).Last();
                Assert.Matches(@"^Player\d+=0, Bob=1$", hostViews);
                Assert.Equal(hostViews, client.Run(views).Last());
                client.Run("Current.Game.CurrentMap = Find.Maps[0];");
                Assert.True(Until(views + ".EndsWith(\"Bob=0\")", host, client));
                client.Run("var fd = new Dialog_FormCaravan(Find.Maps[0]); Find.WindowStack.Add(fd); fd.transferables.First(t => t.AnyThing == Pn(2)).AdjustTo(1); click(\"Send\");");
                Settle(host, client);
                client.Run("Find.WorldObjects.Caravans[0].pather.StartPath(3, new CaravanArrivalAction_Enter((MapParent)Find.Maps[1].Parent));");
                Settle(host, client);
                host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Normal; frames(20); Find.TickManager.CurTimeSpeed = TimeSpeed.Paused;");
                client.Run("frames(30)");
                Assert.True(Until(views + ".EndsWith(\"Bob=1\")", host, client));
                Assert.True(Until(views + ".EndsWith(\"Bob=1\")", client, host));

                const string state = "Find.WorldObjects.Caravans.Count + \" \" + Find.Maps[1].mapPawns.AllPawns.Count + \" \" + Find.CurrentMap.uniqueID + \" \" + Find.CameraDriver.rootPos + \" \" + " + views + " + \" \" + " + OpenWindows;
                Assert.Matches(@"^0 1 0 \(24\.5, 0\.0, 24\.5\) Player\d+=0, Bob=1 $", host.Run(state).Last());
                Assert.Matches(@"^0 1 1 \(10\.5, 0\.0, 10\.5\) Player\d+=0, Bob=1 $", client.Run(state).Last());
            }
        }

        // Starts a session with Perspective Shift on both, the colonists named Ann, Ben and Cid and
        // a second map on tile 3; the host takes Ann, the client Ben.
        private static (GameProcess host, GameProcess client) StartSession(int port)
        {
            var host = new GameProcess(Mods);
            var client = new GameProcess(Mods);
            const string helpers = "Pawn Pn(int i) => Find.Maps[0].mapPawns.FreeColonists[i];"
                + " string Ctl(int i) => ProgressionMP.Compat.PerspectiveShiftCompat.Instance.ControllerName(Pn(i)) ?? \"-\";";
            host.Run("newColony()");
            host.Run(helpers);
            client.Run(helpers);
            host.Run("Pn(0).Name = new NameSingle(\"Ann\"); Pn(1).Name = new NameSingle(\"Ben\"); Pn(2).Name = new NameSingle(\"Cid\");");
            host.Run("var site = new MapParent { ID = 8 }; site.Tile = 3; Find.WorldObjects.Add(site); MapGenerator.GenerateMap(new IntVec3(20, 1, 20), site, null); Current.Game.CurrentMap = Find.Maps[0];");
            GameProcess.HostAndJoin(host, client, port);
            Settle(host, client);
            host.Run("click(\"Take control\")");
            Assert.True(Until("Ctl(0) != \"-\"", client, host));
            client.Run("click(\"Take control\")");
            Assert.True(Until("Ctl(1) == \"Bob\"", host, client));
            return (host, client);
        }
    }
}
