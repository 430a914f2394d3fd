/*
 * Drives two game processes, a host and a client joined in a session on a port unique to each
 * test, through script snippets passed to Run. The client performs the actions, and Settle is
 * called before anything relies on them. The same state expression is then evaluated on both, with
 * the last output line taken as its value. Variables and local functions defined in one Run call
 * are used by later calls, so setup strings run on both processes bind the same names on each.
 * Only the host changes the time speed; the client just runs frames and is still expected to reach
 * the same state.
 */
using System.Linq;
using Xunit;
using static ProgressionMP.Tests.GameProcess;

namespace ProgressionMP.Tests
{
    // W1-W22: the world map and player choices, two processes. The client acts, the host follows.
    public class WorldTests
    {
        // W1-W5, W20: a caravan formed (Send and DEV send instantly), ordered, split, re-geared and
        // abandoned from on the client is the same on the host; the client's windows close, the
        // confirmation box shows only on the client, and only the client's camera follows the
        // caravan it ordered onto the home map.
        [Fact]
        public void CaravanOrdersAndWindowsGiveTheSameCaravansOnBoth()
        {
            var (host, client) = GameProcess.StartSession(33010);
            using (host)
            using (client)
            {
                // Lists each caravan as tile>destination:thing IDs, with caravans joined by ';'
                // and things by '/', so "2>2:Human0" is a caravan on tile 2 bound for tile 2
                // holding Human0.
                const string caravans = @"string.Join("";"", Find.WorldObjects.Caravans.Select(c => c.Tile + "">"" + c.pather.Destination + "":"" + string.Join(""/"", c.AllThings.Select(t => t.ThingID))))";
                // Dev mode makes the "DEV: Send instantly" button available, and home and Form
                // stay defined for the later client calls.
                client.Run("Prefs.DevMode = true; var home = Find.CurrentMap; Dialog_FormCaravan Form() { var d = new Dialog_FormCaravan(home); Find.WindowStack.Add(d); return d; }");
                // Transferables are chosen by their position in the form's list: one each of
                // entries 0 and 1, and six of entry 3.
                client.Run("var fd = Form(); fd.transferables[0].AdjustTo(1); fd.transferables[1].AdjustTo(1); fd.transferables[3].AdjustTo(6); click(\"Send\");");
                Settle(host, client);
                client.Run("Form().transferables[0].AdjustTo(1); click(\"DEV: Send instantly\");");
                Settle(host, client);
                // One caravan from Send and one from the dev button make two.
                Assert.Equal("2", host.Run("Find.WorldObjects.Caravans.Count").Last());
                // cv[0] is sent to tile 2 with no arrival action, and cv[1] to tile 1 with an
                // action that enters the home map on arrival.
                client.Run("var cv = Find.WorldObjects.Caravans; cv[0].pather.StartPath(2, null); cv[1].pather.StartPath(1, new CaravanArrivalAction_Enter((MapParent)home.Parent));");
                client.Run("var sd = new Dialog_SplitCaravan(cv[0]); Find.WindowStack.Add(sd); sd.transferables[1].AdjustTo(1); click(\"Split\");");
                Settle(host, client);
                // The gear tab is built with its dragged item already set, so TryEquipDraggedItem
                // does what dropping that item on the pawn would.
                client.Run("Find.WorldSelector.Select(cv[0]); new WITab_Caravan_Gear { draggedItem = cv[0].items[0] }.TryEquipDraggedItem(cv[0].pawns[0]);");
                Settle(host, client);
                Assert.Equal("1", host.Run("Find.WorldObjects.Caravans[0].pawns[0].inventory.innerContainer.Count").Last());
                client.Run("new WITab_Caravan_Gear { draggedItem = cv[0].pawns[0].inventory.innerContainer[0] }.MoveDraggedItemToInventory();");
                Settle(host, client);
                client.Run("CaravanAbandonOrBanishUtility.TryAbandonViaInterface(cv[0].items[0], cv[0]);");
                Settle(host, client);
                Assert.Equal("Dialog_MessageBox", client.Run(OpenWindows).Last());
                Assert.Equal("", host.Run(OpenWindows).Last());
                client.Run("click(\"Confirm\")");
                Settle(host, client);
                // The host runs 20 frames at normal speed so the ordered caravans can move, then
                // pauses again.
                host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Normal; frames(20); Find.TickManager.CurTimeSpeed = TimeSpeed.Paused;");
                client.Run("frames(30)");
                Settle(host, client);

                // OpenWindows is appended last, so with no windows open the value ends in a
                // trailing space, as the expected strings do.
                string state = caravans + @" + "" "" + Find.CurrentMap.mapPawns.AllPawns.Count + "" "" + Find.CameraDriver.rootPos + "" "" + " + OpenWindows;
                Assert.Equal("2>2:Human0;1>-1:Human1 1 (0.0, 0.0, 0.0) ", host.Run(state).Last());
                // The host's camera stays at (0, 0, 0) while the client's moves to (25.5, 0,
                // 25.5); the caravans, pawn count and open windows match.
                Assert.Equal("2>2:Human0;1>-1:Human1 1 (25.5, 0.0, 25.5) ", client.Run(state).Last());
            }
        }

        // W6, W7, W13, W14: the client's look at a settlement's stock has it generated once for
        // both; a trade there and a quest from the trader give both the same goods, silver and
        // quest, which the host accepts and the client dismisses.
        [Fact]
        public void TradeStockAndQuestsAreTheSameOnBoth()
        {
            var (host, client) = GameProcess.StartSession(33020);
            using (host)
            using (client)
            {
                // Run on both so that each process has its own settlement on tile 2 bound to tv.
                const string setup = "var tv = new Settlement { Tile = 2 }; Find.WorldObjects.Add(tv);";
                host.Run(setup);
                client.Run(setup);
                client.Run("var fd = new Dialog_FormCaravan(Find.CurrentMap); Find.WindowStack.Add(fd); fd.transferables[0].AdjustTo(1); fd.transferables[3].AdjustTo(6); click(\"Send\");");
                // Just after Send the settlement has no stock yet; the trade window opened below
                // is what generates it.
                Assert.Equal("0", client.Run("tv.trader.StockListForReading.Count").Last());
                Settle(host, client);
                client.Run("var cv = Find.WorldObjects.Caravans[0]; Find.WindowStack.Add(new Dialog_Trade(cv.pawns[0], tv));");
                // -5 on Steel sells five: the caravan's six Steel fall to one and it gains five
                // Silver, while the stock gains a Steel stack of five, as the final pattern shows.
                client.Run("TradeSession.deal.AllTradeables.First(t => t.AnyThing.def.defName == \"Steel\").AdjustTo(-5); click(\"AcceptButton\");");
                client.Run("TradeUtility.ReceiveQuestFromTrader(cv.pawns[0], tv.Faction);");
                Settle(host, client);
                // The host accepts with its first free colonist; the client then dismisses the
                // same quest, which the state reads back as Ongoing:True.
                host.Run("Find.QuestManager.QuestsListForReading[0].Accept(Find.CurrentMap.mapPawns.FreeColonists[0]);");
                Settle(host, client);
                // frames(1) draws the window once so that its buttons exist for click.
                client.Run("Find.WindowStack.Add(new MainTabWindow_Quests()); frames(1); click(\"Trader's request\"); click(\"DismissQuest\");");
                Settle(host, client);

                // Trader stock comes first, then the caravan's items, each as IDxcount, followed
                // by each quest as name:state:dismissed.
                const string state = @"string.Join("","", tv.trader.stock.Concat(Find.WorldObjects.Caravans[0].items).Select(t => t.ThingID + ""x"" + t.stackCount)) + "" "" + string.Join("","", Find.QuestManager.QuestsListForReading.Select(q => q.name + "":"" + q.State + "":"" + q.dismissed))";
                string hostState = host.Run(state).Last();
                Assert.Equal(hostState, client.Run(state).Last());
                Assert.Matches(@"^Silver\d+x\d+,Steel\d+x\d+,Steel\d+x5,Steel\d+x1,Silver\d+x5 Trader's request:Ongoing:True$", hostState);
            }
        }

        // W8-W12, W15-W19: the client's naming, loading, portal and ritual windows, research, growth
        // choice, pawn name and drop button give the host the same result; the client's windows
        // close; both know which map each player views, and the host drops a player who leaves.
        [Fact]
        public void PlayerChoicesAndLoadingWindowsAreTheSameOnBoth()
        {
            var (host, client) = GameProcess.StartSession(33030);
            using (host)
            using (client)
            {
                // What the game's world and incidents would have made alike on both machines.
                const string setup = "var home = Find.CurrentMap; var col = home.mapPawns.FreeColonists;"
                    + " Thing Make(string def, int id) { var t = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(def)); t.thingIDNumber = id; return t; }"
                    + " var pod = (ThingWithComps)GenSpawn.Spawn(Make(\"TransportPod\", 9001), new IntVec3(30, 0, 30), home);"
                    + " var gate = (MapPortal)GenSpawn.Spawn(Make(\"PitGate\", 9002), new IntVec3(32, 0, 30), home);"
                    + " var ideo = new Ideo { id = 1 }; Find.IdeoManager.Add(ideo); var feast = new Precept_Ritual { ID = 1, name = \"feast\" }; ideo.AddPrecept(feast);"
                    + " var letter = new ChoiceLetter_GrowthMoment { ID = 900, pawn = col[1] }; Find.LetterStack.ReceiveLetter(letter);"
                    + " col[1].babyNamingDeadline = 5000; col[2].inventory.innerContainer.TryAdd(Make(\"MedicineHerbal\", 9003));";
                // Fixed thing and ID numbers give the spawned pod, gate, ideo, ritual and letter
                // the same numbers on both processes.
                host.Run(setup);
                client.Run(setup);
                // frames(1) draws the dialog so its named text fields can be typed into before OK.
                client.Run("Find.WindowStack.Add(new Dialog_NamePlayerFactionAndSettlement((Settlement)home.Parent)); frames(1); type(\"NameFaction\", \"Bob Folk\"); type(\"NameSettlement\", \"Bobton\"); click(\"OK\");");
                // One colonist from entry 0 goes into the pod; the pattern expects Human0 in its
                // container.
                client.Run("var ld = new Dialog_LoadTransporters(home, new System.Collections.Generic.List<CompTransporter> { pod.GetComp<CompTransporter>() }); Find.WindowStack.Add(ld); ld.transferables[0].AdjustTo(1); click(\"AcceptButton\");");
                Settle(host, client);
                // Entry 1 of the portal dialog is left to load through the gate, which reads back
                // as Human1.
                client.Run("var pd = new Dialog_EnterPortal(gate); Find.WindowStack.Add(pd); pd.transferables[1].AdjustTo(1); click(\"AcceptButton\");");
                // Human0 and Human2 are added as spectators, so the ritual's lord owns
                // Human0,Human2.
                client.Run("var rd = (Dialog_BeginRitual)feast.GetRitualBeginWindow(new TargetInfo(new IntVec3(20, 0, 20), home)); Find.WindowStack.Add(rd); rd.assignments.spectators.Add(col[0]); rd.assignments.spectators.Add(col[2]); click(\"Begin\");");
                client.Run("Find.ResearchManager.SetCurrentProject(DefDatabase<ResearchProjectDef>.GetNamed(\"Electricity\"));");
                client.Run("letter.MakeChoices(new System.Collections.Generic.List<SkillDef> { DefDatabase<SkillDef>.GetNamed(\"Cooking\") }, null);");
                // Naming the baby sets its name to Junior and its naming deadline from 5000 to -1,
                // read back together as "Junior-1".
                client.Run("Find.WindowStack.Add(new Dialog_NamePawn(col[1])); frames(1); type(\"Name\", \"Junior\"); click(\"OK\");");
                client.Run("Find.Selector.Select(col[2]); click(\"Drop herbal medicine\"); new ITab_Pawn_FormingCaravan().FillTab();");
                Settle(host, client);

                // The space-separated fields are: faction, settlement, pod contents, gate queue,
                // lord pawns, current project, growth choice, name with deadline, herbal medicine
                // count at col[2]'s cell, map views and open windows.
                const string state = @"Faction.OfPlayer.Name + "" "" + ((Settlement)home.Parent).Name + "" "" + string.Join("","", pod.GetComp<CompTransporter>().innerContainer) + "" "" + string.Join("","", gate.leftToLoad)"
                    + @" + "" "" + string.Join("","", home.lordManager.lords.SelectMany(l => l.ownedPawns)) + "" "" + Find.ResearchManager.currentProj + "" "" + letter.choiceMade"
                    + @" + "" "" + col[1].Name + col[1].babyNamingDeadline + "" "" + home.thingGrid.ThingsListAt(col[2].Position).Count(t => t.def.defName == ""MedicineHerbal"") + "" "" + ProgressionMP.Sync.MapViews.Describe() + "" "" + " + OpenWindows;
                string hostState = host.Run(state).Last();
                // "Player\d+=0, Bob=0" has both players viewing map 0, and the trailing space
                // means no window is left open.
                Assert.Matches(@"^Bob Folk Bobton Human0 Human1 Human0,Human2 Electricity True Junior-1 1 Player\d+=0, Bob=0 $", hostState);
                Assert.Equal(hostState, client.Run(state).Last());

                // Stopping the project first lets the last check expect null rather than
                // Electricity.
                host.Run("Find.ResearchManager.StopProject(DefDatabase<ResearchProjectDef>.GetNamed(\"Electricity\"));");
                client.Run("click(\"Multiplayer\"); click(\"Disconnect\");");
                // Blocks until the host's output shows "Bob left", with a limit of 10.
                GameProcess.WaitAll("Bob left", 10, host);
                // After the client leaves, only the host's entry remains in the map views.
                Assert.Matches(@"^Player\d+=0 null$", host.Run(@"ProgressionMP.Sync.MapViews.Describe() + "" "" + (Find.ResearchManager.currentProj?.defName ?? ""null"")").Last());
            }
        }

        // W21, W22: only the host's camera sees the colonists. The colonist the client sends west
        // faces west on both, and its food falls at tick 150 on both (off-camera things would
        // tick every fourth tick, and 150 is not a multiple of four).
        [Fact]
        public void FacingAndTickRatesDoNotFollowTheCamera()
        {
            var (host, client) = GameProcess.StartSession(33040);
            using (host)
            using (client)
            {
                // The food need is set to 0.5 on both, so any later difference can only come from
                // ticking.
                const string setup = "var p0 = Find.CurrentMap.mapPawns.FreeColonists[0]; var food = new Need_Food(p0); p0.needs.AddNeed(food); food.CurLevel = 0.5f;";
                host.Run(setup);
                client.Run(setup);
                host.Run("Find.CameraDriver.rootPos = new Vector3(20, 0, 24);");
                // The Goto job sends the first colonist to (14, 0, 24), which the asserts expect
                // it to reach facing West.
                client.Run("p0.jobs.TryTakeOrderedJob(new Verse.AI.Job(DefDatabase<JobDef>.GetNamed(\"Goto\"), new IntVec3(14, 0, 24)));");
                Settle(host, client);
                // Superfast for 60 frames is expected to land between tick 150 and tick 300, so
                // the state checks that range rather than an exact tick.
                host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Superfast; frames(60); Find.TickManager.CurTimeSpeed = TimeSpeed.Paused;");
                client.Run("frames(60)");
                Settle(host, client);

                const string state = @"food.CurLevel + "" "" + p0.Rotation + "" "" + p0.Position + "" "" + (Find.TickManager.TicksGame is > 150 and < 300)";
                // Starting from 0.5, food must end at 0.4975, with the same facing and cell on
                // both.
                Assert.Equal("0.4975 West (14, 0, 24) True", host.Run(state).Last());
                Assert.Equal("0.4975 West (14, 0, 24) True", client.Run(state).Last());
            }
        }
    }
}
