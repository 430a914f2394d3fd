using System.Linq;
using Xunit;
using static ProgressionMP.Tests.GameProcess;

namespace ProgressionMP.Tests
{
    // W6: trade windows the simulation opens; W2: the Vehicle Framework form-up Send; W22: a mod's
    // camera-reading tick rate. Two processes: the client acts, the host follows.
    public class WorldTradeTests
    {
        // W6: the client's caravan reaches a settlement to trade; the trade window opens on the
        // client only, and the trade it makes gives both the same goods and silver.
        [Fact]
        public void TradeWindowOfAnArrivingCaravanShowsOnTheClientAndTradesOnBoth()
        {
            var (host, client) = GameProcess.StartSession(35210);
            using (host)
            using (client)
            {
                const string setup = "var tv = new Settlement { Tile = 2 }; Find.WorldObjects.Add(tv);";
                host.Run(setup);
                client.Run(setup);
                client.Run("var fd = new Dialog_FormCaravan(Find.CurrentMap); Find.WindowStack.Add(fd); fd.transferables[0].AdjustTo(1); fd.transferables[3].AdjustTo(6); click(\"Send\");");
                Settle(host, client);
                client.Run("Find.WorldObjects.Caravans[0].pather.StartPath(2, new CaravanArrivalAction_Trade(tv));");
                Settle(host, client);
                host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Normal; frames(20); Find.TickManager.CurTimeSpeed = TimeSpeed.Paused;");
                client.Run("frames(30)");
                Assert.Equal("Dialog_Trade True", client.Run(OpenWindows + @" + "" "" + TradeSession.Active").Last());
                Assert.Equal(" False", host.Run(OpenWindows + @" + "" "" + TradeSession.Active").Last());

                client.Run("TradeSession.deal.AllTradeables.First(t => t.AnyThing.def.defName == \"Steel\").AdjustTo(-5); click(\"AcceptButton\");");
                Settle(host, client);
                const string state = @"string.Join("","", Find.WorldObjects.Caravans[0].items.Concat(tv.trader.stock).Select(t => t.ThingID + ""x"" + t.stackCount)) + "" "" + " + OpenWindows;
                string hostState = host.Run(state).Last();
                Assert.Matches(@"^Steel\d+x1,Silver\d+x5,Silver\d+x\d+,Steel\d+x\d+,Steel\d+x5 $", hostState);
                Assert.Equal(hostState, client.Run(state).Last());
            }
        }

        // W2 with Vehicle Framework: the client sends a colonist seated in a cart; both get the same
        // vehicle caravan and the client's form-up window closes.
        [Fact]
        public void VehicleCaravanSendClosesTheIssuersWindow()
        {
            string[] mods = { "stubs/Mods/VehicleFramework" };
            var (host, client) = GameProcess.StartSession(35220, hostMods: mods, clientMods: mods);
            using (host)
            using (client)
            {
                const string setup = "var cart = new Vehicles.VehiclePawn { def = DefDatabase<ThingDef>.GetNamed(\"Human\"), thingIDNumber = 9100 };"
                    + " cart.handlers.Add(new Vehicles.VehicleRoleHandler { uniqueID = 7, vehicle = cart }); GenSpawn.Spawn(cart, new IntVec3(30, 0, 30), Find.CurrentMap);";
                host.Run(setup);
                client.Run(setup);
                client.Run("var d = new Dialog_FormCaravan(Find.CurrentMap); Find.WindowStack.Add(d); d.transferables[0].AdjustTo(1);"
                    + " Vehicles.CaravanHelper.assignedSeats.SetAssignment(new Vehicles.AssignedSeat((Pawn)d.transferables[0].AnyThing, cart.handlers[0])); click(\"Send\");");
                Settle(host, client);

                const string state = @"string.Join("";"", Find.WorldObjects.Caravans.Select(c => c.GetType().Name + "":"" + string.Join(""/"", c.pawns))) + "" "" + string.Join(""/"", cart.handlers[0].occupants) + "" "" + " + OpenWindows;
                Assert.Equal("VehicleCaravan:Human9100/Human0 Human0 ", host.Run(state).Last());
                Assert.Equal("VehicleCaravan:Human9100/Human0 Human0 ", client.Run(state).Last());
            }
        }

        // W22: the test mod's beacon ticks at a rate its getter reads from the camera. Only the
        // host's camera sees it; in the session both count the same interval ticks.
        [Fact]
        public void ModsCameraReadingTickRateIsTheSameOnBoth()
        {
            string[] mods = { "tests/data/CameraRateMod" };
            var (host, client) = GameProcess.StartSession(35230, hostMods: mods, clientMods: mods);
            using (host)
            using (client)
            {
                Assert.Contains(host.Lines, l => l.Contains("Interval tick rate of CameraRateMod.Beacon (CameraRateMod) made camera-independent in sessions."));
                const string setup = "var b = (CameraRateMod.Beacon)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(\"TestBeacon\")); b.thingIDNumber = 9200; GenSpawn.Spawn(b, new IntVec3(30, 0, 30), Find.CurrentMap);";
                host.Run(setup);
                client.Run(setup);
                host.Run("Find.CameraDriver.rootPos = new Vector3(30, 0, 30); Find.TickManager.CurTimeSpeed = TimeSpeed.Normal; frames(60); Find.TickManager.CurTimeSpeed = TimeSpeed.Paused;");
                client.Run("frames(60)");
                Settle(host, client);

                const string state = @"Find.CameraDriver.CurrentViewRect.Contains(b.Position) + "" "" + b.intervals + "" "" + Find.TickManager.TicksGame";
                string hostState = host.Run(state).Last();
                Assert.StartsWith("True ", hostState);
                Assert.Equal("False" + hostState.Substring(4), client.Run(state).Last());
            }
        }
    }
}
