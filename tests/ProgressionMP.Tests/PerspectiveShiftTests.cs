/*
 * Whole Perspective Shift sessions are driven through two game processes. The host builds a colony
 * with three named colonists and hosts it, the client joins, and each player takes a colonist as
 * an avatar. Input is simulated through HeadlessUI key, mouse-cell and button fields, or through
 * clicks on labelled controls. Until waits for a script condition to hold while frames run, and
 * Both runs one script on both processes. Most checks read one string on each machine and compare
 * the two, so any state that ran differently shows up as a mismatch.
 */
using System.Linq;
using Xunit;
using static ProgressionMP.Tests.GameProcess;

namespace ProgressionMP.Tests
{
    // C1: Perspective Shift in a session, host and client with its stand-in: each player steers their
    // own avatar, and what one player does with it happens the same way on both machines.
    public class PerspectiveShiftTests
    {
        /// <summary>
        /// Both processes load the same mod list, so the two games start from matching content.
        /// </summary>
        static readonly string[] Mods = { "stubs/Mods/PerspectiveShift" };

        // Script helpers each process defines once: the colonists by index (they are named before
        // hosting), their controller, and a player's avatar as the compat module holds it.
        const string Helpers = "Pawn Pn(int i) => Find.CurrentMap.mapPawns.FreeColonists[i];"
            + " string Ctl(int i) => ProgressionMP.Compat.PerspectiveShiftCompat.Instance.ControllerName(Pn(i)) ?? \"-\";"
            + " PerspectiveShift.Avatar Av(int player) => (PerspectiveShift.Avatar)((System.Collections.Generic.SortedDictionary<int, ProgressionMP.Compat.PerspectiveShiftCompat.Slot>)"
            + "typeof(ProgressionMP.Compat.PerspectiveShiftCompat).GetField(\"slots\", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)"
            + ".GetValue(ProgressionMP.Compat.PerspectiveShiftCompat.Instance))[player].avatar;";

        /// <summary>
        /// The names are set on the host before hosting, so Ann, Ben and Cid reach the client with
        /// the world. Assertions rely on Pn(1), Ben, being the colonist the client's player Bob
        /// takes.
        /// </summary>
        const string Names = "Pn(0).Name = new NameSingle(\"Ann\"); Pn(1).Name = new NameSingle(\"Ben\"); Pn(2).Name = new NameSingle(\"Cid\");";

        /// <summary>
        /// Each test that uses this spawns exactly one shelf, so the first match is that shelf.
        /// </summary>
        const string Shelf = "((Building_Storage)Find.CurrentMap.listerThings.AllThings.First(t => t.def.defName == \"Shelf\"))";

        // The host starts a colony, runs the setup lines in it, hosts it; the client joins.
        static (GameProcess host, GameProcess client) StartSession(int port, params string[] setup)
        {
            // Each process gets its own instance running the same mods.
            var host = new GameProcess(Mods);
            var client = new GameProcess(Mods);
            host.Run("newColony()");
            // The helpers are defined on each process before joining, so later scripts can call
            // Pn, Ctl and Av on either machine.
            host.Run(Helpers);
            client.Run(Helpers);
            host.Run(Names);
            // The setup lines run on the host before hosting, so what they create is part of the
            // world the client receives.
            foreach (string line in setup) host.Run(line);
            GameProcess.HostAndJoin(host, client, port);
            return (host, client);
        }

        /// <summary>
        /// The host takes first and the client waits until it sees Pn(0) controlled; only then does
        /// the client take, and it must end up with Pn(1) under the name Bob. Taking in this order
        /// keeps the assignment of colonists fixed.
        /// </summary>
        static void Take(GameProcess host, GameProcess client)
        {
            host.Run("click(\"Take control\")");
            Assert.True(Until("Ctl(0) != \"-\"", client, host));
            client.Run("click(\"Take control\")");
            Assert.True(Until("Ctl(1) == \"Bob\"", host, client));
        }

        // The chooser on the first session frame, taking different colonists, who controls whom,
        // jumping to one's own and releasing it; the tab's "as" and the query API; the inspect tab
        // key leaving the time speed alone; a click picks up, a right click stashes, the HUD's draft
        // gizmo, aim and firing, movement with sprint and sneak on the avatar's map while the host
        // views another, pinned
        // needs, no work taken on their own: each the same on both machines.
        [Fact]
        public void PlayersTakeAvatarsAndSteerThemTheSameWayOnBothMachines()
        {
            // The setup spawns steel at (25, 0, 25) and a second map, so the host can view another
            // map later. It then sets the current map back to the first one, so both players start
            // there.
            var (host, client) = StartSession(34110, "GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(\"Steel\")), new IntVec3(25, 0, 25), Find.CurrentMap);",
                "var site = new MapParent { ID = 8 }; site.Tile = 3; Find.WorldObjects.Add(site); MapGenerator.GenerateMap(new IntVec3(20, 1, 20), site, null); Current.Game.CurrentMap = Find.Maps[0];");
            using (host)
            using (client)
            {
                // Two frames let the chooser, opened on the first session frame, appear on both
                // machines.
                Both("frames(2)", host, client);
                Assert.Contains("Window: Dialog_ChooseCharacter", host.Run("screen()"));
                Assert.Contains("Window: Dialog_ChooseCharacter", client.Run("screen()"));
                Take(host, client);
                client.Run("click(\"Multiplayer\")");
                client.Run("click(\"Choose character...\")");
                // One frame lets the reopened chooser draw before its labels are read.
                string[] chooser = client.Run("frames(1); screen();");
                Assert.Contains("Label: Controlled by you", chooser);
                Assert.Contains(chooser, l => l.StartsWith("Label: Controlled by Player"));
                Assert.Contains(chooser, l => l.StartsWith("Label: Free"));
                // The host's Multiplayer tab must list player #1 Bob as controlling Ben.
                Assert.Contains("Label: #1 Bob  as Ben", host.Run("screen()"));
                string query = "ProgressionMP.Compat.PerspectiveShiftCompat.Instance.PawnOfPlayer(1)?.LabelShort + \" \" + ProgressionMP.Compat.PerspectiveShiftCompat.Instance.ControllerId(Pn(1))"
                    + " + \" \" + ProgressionMP.Compat.PerspectiveShiftCompat.Instance.LocalPawn?.LabelShort";
                // PawnOfPlayer and ControllerId must agree on both machines, while LocalPawn
                // differs: Ann on the host and Ben on the client.
                Assert.Equal("Ben 1 Ann", host.Run(query).Last());
                Assert.Equal("Ben 1 Ben", client.Run(query).Last());
                client.Run("click(\"Jump to\")");
                // Jump to centres the camera on Ben's cell; (25.5, 0.0, 24.5) is the centre of
                // cell (25, 0, 24).
                Assert.Equal("(25.5, 0.0, 24.5)", client.Run("Find.CameraDriver.rootPos").Last());

                // For each colonist the state holds position, rotation, carried thing, inventory
                // ids and drafted flag, so both machines can be compared in one string.
                string state = "string.Join(\" \", Enumerable.Range(0, 3).Select(i => Pn(i).LabelShort + \"@\" + Pn(i).Position + \" \" + Pn(i).Rotation"
                    + " + \" carry=\" + Pn(i).carryTracker.CarriedThing?.ThingID + \" inv=\" + string.Join(\"+\", Pn(i).inventory.innerContainer.InnerListForReading.Select(t => t.ThingID))"
                    + " + \" \" + Pn(i).Drafted))";
                host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Normal;");
                Assert.True(Until("Find.TickManager.CurTimeSpeed == TimeSpeed.Normal", client, host));
                // The inspect tab key is pressed on the client, and the time speed must still be
                // Normal on both machines afterwards.
                client.Run("HeadlessUI.KeysDownThisFrame.Add(KeyCode.I); frames(1);");
                Both("frames(10)", host, client);
                Assert.Equal("Normal", host.Run("Find.TickManager.CurTimeSpeed").Last());
                Assert.Equal("Normal", client.Run("Find.TickManager.CurTimeSpeed").Last());
                // A left click on the steel's cell must make Ben pick it up.
                client.Run("HeadlessUI.MouseCell = new IntVec3(25, 0, 25); HeadlessUI.MouseButtonDown = 0; frames(1);");
                Assert.True(Until("Pn(1).carryTracker.CarriedThing != null", host, client));
                // A right click must stash the carried steel into Ben's inventory.
                client.Run("HeadlessUI.MouseButtonDown = 1; frames(1);");
                Assert.True(Until("Pn(1).inventory.innerContainer.Any", host, client));
                client.Run("click(\"Draft\")");
                Assert.True(Until("Pn(1).Drafted", host, client));
                // Moving the mouse east of the drafted avatar must turn it to face east.
                client.Run("HeadlessUI.MouseCell = new IntVec3(35, 0, 24);");
                Assert.True(Until("Pn(1).Rotation == Rot4.East", host, client));
                // A left click while drafted must start aiming: the busy stance's focus target is
                // the clicked cell.
                client.Run("HeadlessUI.MouseButtonDown = 0; frames(1);");
                Assert.True(Until("(Pn(1).stances.curStance as Stance_Busy)?.focusTarg.Cell == new IntVec3(35, 0, 24)", host, client));

                // The host views the second map while Ben moves, so the avatar's movement must not
                // depend on which map the host is looking at.
                host.Run("Current.Game.CurrentMap = Find.Maps[1];");
                // W with shift must move Ben north (z above 25) while sprinting.
                client.Run("HeadlessUI.KeysHeld.Add(KeyCode.W); HeadlessUI.KeysHeld.Add(KeyCode.LeftShift);");
                Assert.True(Until("Av(1).isSprinting && Pn(1).Position.z > 25", client, host));
                // Swapping shift for control must switch the avatar from sprinting to walking.
                client.Run("HeadlessUI.KeysHeld.Remove(KeyCode.LeftShift); HeadlessUI.KeysHeld.Add(KeyCode.LeftControl);");
                Assert.True(Until("Av(1).isWalking && !Av(1).isSprinting", client, host));
                // With no keys held, the avatar's move input must fall back to zero.
                client.Run("HeadlessUI.KeysHeld.Clear();");
                Assert.True(Until("Av(1).moveInput == Vector3.zero", client, host));
                host.Run("Current.Game.CurrentMap = Find.Maps[0];");
                host.Run("frames(2)");
                // On its own map the host must see its pinned needs line for Ann and none for Ben,
                // because pins belong to the local avatar.
                string[] hostScreen = host.Run("screen()");
                Assert.Contains("Label: Pinned Ann Food: auto below 0.3", hostScreen);
                Assert.DoesNotContain(hostScreen, l => l.StartsWith("Label: Pinned Ben"));
                // Pausing and running twenty frames settles both games at one tick before the
                // float positions are compared.
                host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Paused;");
                Both("frames(20)", host, client);
                // The "R" format prints the physics position at full precision, so any float drift
                // between the machines breaks the equality.
                state += " + \" \" + Av(1).physicsPosition.x.ToString(\"R\") + \",\" + Av(1).physicsPosition.z.ToString(\"R\")";
                string moved = host.Run(state).Last();
                Assert.Equal(moved, client.Run(state).Last());
                // Ben must have moved north to z 26 to 29, face east, carry nothing, hold the
                // steel in his inventory and be drafted.
                Assert.Matches(@"Ben@\(25, 0, 2[6-9]\) East carry= inv=Steel\d+ True", moved);

                // A work giver that hands out a wait job is defined on both machines, so taking
                // work can be watched through CurJob.
                Both("class TestWork : WorkGiver { public override Verse.AI.Job NonScanJob(Pawn pawn) => new Verse.AI.Job(new JobDef { defName = \"TestWork\", driverClass = typeof(Verse.AI.JobDriver_Wait) }); }"
                    + " DefDatabase<WorkGiverDef>.Add(new WorkGiverDef { defName = \"TestWork\", giverClass = typeof(TestWork), workType = DefDatabase<WorkTypeDef>.GetNamed(\"Hauling\") });", host, client);
                host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Normal;");
                // All three colonists get Hauling at priority 1, yet only Cid may take TestWork;
                // Ann and Ben, as avatars, must stay without a job.
                client.Run("foreach (int i in new[] { 0, 1, 2 }) Pn(i).workSettings.SetPriority(DefDatabase<WorkTypeDef>.GetNamed(\"Hauling\"), 1);");
                string jobs = "string.Join(\" \", Enumerable.Range(0, 3).Select(i => Pn(i).CurJob?.def.defName ?? \"-\"))";
                Assert.True(Until(jobs + " == \"- - TestWork\"", host, client));
                // After thirty more frames, the client must still show only Cid working.
                Both("frames(30)", host, client);
                Assert.Equal("- - TestWork", client.Run(jobs).Last());

                // Once Bob returns to director view, Ben is free, has no avatar on the client, and
                // must pick up TestWork like Cid.
                client.Run("click(\"Return to director view\")");
                Assert.True(Until("Ctl(1) == \"-\"", host, client));
                Assert.Equal("", client.Run("PerspectiveShift.State.Avatar?.pawn?.LabelShort ?? \"\"").Last());
                Assert.True(Until(jobs + " == \"- TestWork TestWork\"", host, client));
            }
        }

        // The storage menu (take, put, close with an item held, an action button), the stockpile
        // settings, a social interaction, a romance attempt answered by the recipient's player,
        // Fulfill needs options per player, the fishing minigame for its controller only at an
        // unchanged time speed, and the host's Perspective Shift settings for everyone.
        [Fact]
        public void AvatarActionsInWindowsRunForEveryoneAndOptionsStayPerPlayer()
        {
            // The shelf at (22, 0, 26) holds a stack of 5 steel and a simple meal, which the
            // storage slots below refer to.
            var (host, client) = StartSession(33120,
                "var shelf = GenSpawn.Spawn(DefDatabase<ThingDef>.GetNamed(\"Shelf\"), new IntVec3(22, 0, 26), Find.CurrentMap); var steel = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(\"Steel\")); steel.stackCount = 5;"
                + " GenSpawn.Spawn(steel, shelf.Position, Find.CurrentMap); GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(\"MealSimple\")), shelf.Position, Find.CurrentMap);");
            using (host)
            using (client)
            {
                Take(host, client);
                host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Normal;");
                // psHeld maps a player's name to the item held in the storage menu, so the check
                // covers ground items, held items and Ben's inventory together.
                string items = "string.Join(\" \", Find.CurrentMap.listerThings.AllThings.Where(t => t.def.category == ThingCategory.Item).Select(t => t.def.defName + \"@\" + t.Position))"
                    + " + \" held=\" + string.Join(\",\", ProgressionMP.PMPGameComponent.Get().psHeld.Select(kv => kv.Key + \":\" + kv.Value.def.defName))"
                    + " + \" inv=\" + string.Join(\",\", Pn(1).inventory.innerContainer.InnerListForReading.Select(t => t.def.defName))";
                client.Run($"Find.WindowStack.Add(new PerspectiveShift.Dialog_StorageMenu({Shelf}))");
                // Clicking slot 0 must hold the steel under Bob, and clicking empty slot 3 must
                // put it down again, leaving nothing held.
                client.Run("frames(1); click(\"Slot 0: Steel x5\");");
                Assert.True(Until("ProgressionMP.PMPGameComponent.Get().psHeld.ContainsKey(\"Bob\")", host, client));
                client.Run("click(\"Slot 3: empty\")");
                Assert.True(Until("!ProgressionMP.PMPGameComponent.Get().psHeld.Any()", host, client));
                client.Run("click(\"Slot 1: Simple meal\")");
                Assert.True(Until("ProgressionMP.PMPGameComponent.Get().psHeld.Any()", host, client));
                // Closing the menu while still holding the meal must drop it at Ben's cell.
                client.Run("click(\"Close\")");
                Assert.True(Until("Find.CurrentMap.listerThings.AllThings.Any(t => t.def.defName == \"MealSimple\" && t.Position == Pn(1).Position)", host, client));
                client.Run($"Find.WindowStack.Add(new PerspectiveShift.Dialog_StorageMenu({Shelf}))");
                // Take all must move the shelf's contents into Ben's inventory.
                client.Run("frames(1); click(\"Take all\");");
                Assert.True(Until("Pn(1).inventory.innerContainer.Any", host, client));
                Both("frames(10)", host, client);
                string stored = host.Run(items).Last();
                Assert.Equal(stored, client.Run(items).Last());
                // The meal lies at (25, 0, 24), Ben's cell, nothing is held, and the inventory
                // holds steel.
                Assert.EndsWith("MealSimple@(25, 0, 24) held= inv=Steel", stored);
                client.Run("click(\"Close\")");

                client.Run($"Find.WindowStack.Add(new PerspectiveShift.Dialog_StorageSettings({Shelf}))");
                // The settings toggle must add steel to the shelf's allowed filter on both
                // machines.
                client.Run("frames(1); click(\"Allow steel\");");
                Assert.True(Until($"{Shelf}.settings.filter.allowedDefs.Any(d => d.defName == \"Steel\")", host, client));
                client.Run("click(\"Close\")");

                string talk = "Pn(1).interactions.lastInteractionDef?.defName + \" \" + Pn(1).interactions.lastInteractionTick + \" \""
                    + " + string.Join(\",\", PerspectiveShift.FloatMenuOptionProvider_AvatarInteraction.lastInteractionByTarget.Select(kv => kv.Key + \":\" + kv.Value))";
                client.Run("PerspectiveShift.FloatMenuOptionProvider_AvatarInteraction.PerformInteraction(Pn(2), DefDatabase<InteractionDef>.GetNamed(\"Chitchat\"))");
                Assert.True(Until("Pn(1).interactions.lastInteractionDef?.defName == \"Chitchat\"", host, client));
                // Ann is the host's avatar, so the romance attempt must wait for the host's player
                // to answer. The choice window opens only on the host, and Ben's last interaction
                // stays Chitchat until the host clicks Accept.
                client.Run("PerspectiveShift.FloatMenuOptionProvider_AvatarInteraction.PerformInteraction(Pn(0), InteractionDefOf.RomanceAttempt)");
                Assert.True(Until("Find.WindowStack.Windows.Any(w => w is PerspectiveShift.Dialog_InteractionChoice)", host, client));
                Assert.Equal("Chitchat", host.Run("Pn(1).interactions.lastInteractionDef.defName").Last());
                Assert.Equal("False", client.Run("Find.WindowStack.Windows.Any(w => w is PerspectiveShift.Dialog_InteractionChoice)").Last());
                host.Run("click(\"Accept\")");
                Assert.True(Until("Pn(1).interactions.lastInteractionDef?.defName == \"RomanceAttempt\"", client, host));
                Both("frames(5)", host, client);
                // The whole interaction record, including the per-target times, must match once
                // both machines have run five frames.
                Assert.Equal(host.Run(talk).Last(), client.Run(talk).Last());

                // Each player sets a different option in their own window.
                host.Run("Find.WindowStack.Add(new PerspectiveShift.Dialog_FulfillNeeds()); frames(1); click(\"Auto Food\"); click(\"Close\");");
                client.Run("Find.WindowStack.Add(new PerspectiveShift.Dialog_FulfillNeeds()); frames(1); click(\"Return after fulfillment\"); click(\"Close\");");
                string needs = "string.Join(\",\", PerspectiveShift.State.disabledAutoNeeds) + \" \" + PerspectiveShift.State.returnAfterFulfillment";
                // The options stay per player. The host shows Food disabled with
                // return-after-fulfillment True, and the client, which toggled return, shows no
                // disabled need and False.
                Assert.True(Until(needs + " == \"Food True\"", host, client));
                Assert.True(Until(needs + " == \" False\"", client, host));

                // The speed is set to Fast before the minigame, so the check below can prove the
                // minigame leaves the speed alone.
                host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Fast;");
                client.Run("Pn(1).jobs.TryTakeOrderedJob(new Verse.AI.Job(DefDatabase<JobDef>.GetNamed(\"PS_FishMinigame\"), new IntVec3(20, 0, 20)))");
                Assert.True(Until("Find.WindowStack.Windows.Any(w => w is PerspectiveShift.Dialog_FishingMinigame)", client, host));
                Both("frames(60)", host, client);
                // The fishing job runs on both machines, but its window appears only for the
                // controlling client, and the speed is still Fast on each.
                Assert.Equal("PS_FishMinigame False Fast", host.Run("Pn(1).CurJob?.def.defName + \" \" + Find.WindowStack.Windows.Any(w => w is PerspectiveShift.Dialog_FishingMinigame) + \" \" + Find.TickManager.CurTimeSpeed").Last());
                Assert.Equal("PS_FishMinigame Fast", client.Run("Pn(1).CurJob?.def.defName + \" \" + Find.TickManager.CurTimeSpeed").Last());
                // Reeling in must end the job and leave a fish at the target cell (20, 0, 20) on
                // both machines.
                client.Run("click(\"Reel in\")");
                Assert.True(Until("Pn(1).CurJob == null && Find.CurrentMap.listerThings.AllThings.Any(t => t.def.defName == \"Fish\" && t.Position == new IntVec3(20, 0, 20))", host, client));
                Assert.True(Until("Pn(1).CurJob == null && Find.CurrentMap.listerThings.AllThings.Any(t => t.def.defName == \"Fish\")", client, host));

                const string modSettings = "Find.WindowStack.Add(new Dialog_ModSettings(LoadedModManager.GetMod<PerspectiveShift.PerspectiveShiftMod>())); frames(1);";
                // The host's grab range of 3 must reach the client.
                host.Run(modSettings + " type(\"Grab range\", \"3\"); click(\"Close\");");
                Assert.True(Until("PerspectiveShift.PerspectiveShiftMod.settings.grabRange == 3f", client, host));
                // The client's edit to 5 must bring up the notice that the host sets these values,
                // and must leave the value at 3.
                client.Run(modSettings + " type(\"Grab range\", \"5\"); frames(40);");
                Assert.Contains(client.Lines, l => l.Contains("Perspective Shift's gameplay settings (speeds, needs, grab range...) are set by the host"));
                Assert.Equal("3", client.Run("PerspectiveShift.PerspectiveShiftMod.settings.grabRange").Last());
            }
        }

        // Pauses the session, runs the same change in both games at that tick, and goes on.
        static void WhilePaused(string change, GameProcess host, GameProcess client)
        {
            // The host pauses first, and the client must be paused too before the change runs.
            // Otherwise the two games could apply it at different ticks and desync.
            host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Paused;");
            Assert.True(Until("Find.TickManager.Paused", client, host));
            Both(change, host, client);
            host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Normal;");
        }

        // Avatars come back after a reload; a leaving player's held storage item is dropped and
        // their needs options kept under their name, and they get avatar and options back on
        // rejoining; a downed
        // avatar is lost (only a dead one in the death-or-kidnap mode); the host keeps its avatar
        // when the session ends.
        [Fact]
        public void AvatarsSurviveReloadLeavingAndSessionEndAndAreLostOnDowningOrDeath()
        {
            // The shelf holds one steel, which the client later takes into its held slot before
            // leaving.
            var (host, client) = StartSession(33130,
                "var shelf = GenSpawn.Spawn(DefDatabase<ThingDef>.GetNamed(\"Shelf\"), new IntVec3(22, 0, 26), Find.CurrentMap); GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(\"Steel\")), shelf.Position, Find.CurrentMap);");
            // The client is disposed and replaced partway through, so both processes are disposed
            // in finally rather than by using.
            try
            {
                Take(host, client);
                // The host's player name is read from the session, since the test never sets it.
                string hostName = host.Run("Session.LocalName").Last();
                client.Run("Find.WindowStack.Add(new PerspectiveShift.Dialog_FulfillNeeds()); frames(1); click(\"Auto Rest\"); click(\"Close\");");
                Assert.True(Until("PerspectiveShift.State.disabledAutoNeeds.Contains(PerspectiveShift.AutoNeed.Rest)", client, host));
                // The resync reloads the world. The host must show its own avatar Ann with no
                // disabled needs, and the client must get Ben back with Rest still disabled.
                host.Run("click(\"Resync everyone\")");
                GameProcess.WaitAll("World loaded for epoch 3", 60, host, client);
                string avatars = "Ctl(0) + \" \" + Ctl(1) + \" \" + PerspectiveShift.State.Avatar?.pawn?.LabelShort + \" \" + string.Join(\",\", PerspectiveShift.State.disabledAutoNeeds)";
                Assert.True(Until(avatars + $" == \"{hostName} Bob Ann \"", host, client));
                Assert.True(Until(avatars + $" == \"{hostName} Bob Ben Rest\"", client, host));

                host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Normal;");
                client.Run("Find.WindowStack.Add(new PerspectiveShift.Dialog_FulfillNeeds()); frames(1); click(\"Auto Joy\"); click(\"Close\");");
                // The client adds Joy and picks up steel, then quits, so the leave must handle
                // both the held item and the new option.
                client.Run($"Find.WindowStack.Add(new PerspectiveShift.Dialog_StorageMenu({Shelf})); frames(1); click(\"Slot 0: Steel\");");
                Assert.True(Until("ProgressionMP.PMPGameComponent.Get().psHeld.ContainsKey(\"Bob\")", host, client));
                client.Dispose();
                GameProcess.WaitAll("Bob left", 20, host);
                host.Run("frames(10)");
                // The held steel must be dropped at Ben's cell, and Bob's needs options must stay
                // under his name in psNeedPrefs.
                Assert.Equal("True f=0;r=1;d=1,2;t=", host.Run("Find.CurrentMap.listerThings.AllThings.Any(t => t.def.defName == \"Steel\" && t.Position == Pn(1).Position)"
                    + " + \" \" + ProgressionMP.PMPGameComponent.Get().psNeedPrefs[\"Bob\"]").Last());

                // A new process joins under the same name Bob, so the session can match it to the
                // stored avatar and options.
                client = new GameProcess(Mods);
                client.Run(Helpers);
                client.Run("click(\"Join Multiplayer...\")");
                client.Run("type(\"Your name\", \"Bob\")");
                client.Run("type(\"Port\", \"33130\")");
                client.Run("click(\"Connect\")");
                GameProcess.WaitAll("World loaded for epoch 4", 60, host, client);
                // After rejoining, Ben is Bob's avatar again and both stored options, Rest and
                // Joy, are back.
                Assert.True(Until(avatars + $" == \"{hostName} Bob Ben Rest,Joy\"", client, host));

                // The mark is taken before the downing, so the lost-control message is matched
                // only after it.
                int mark = client.Mark;
                // In the default mode a downed avatar is lost: Ben becomes free, the client's
                // avatar is cleared and the chooser reopens, from which it takes Cid.
                WhilePaused("Pn(1).SetDowned(true);", host, client);
                Assert.True(Until("Ctl(1) == \"-\"", host, client));
                Both("frames(5)", host, client);
                client.WaitFor("Message: PS_LostControl", mark, 10);
                Assert.Equal("True True", client.Run("(PerspectiveShift.State.Avatar == null) + \" \" + Find.WindowStack.Windows.Any(w => w is ProgressionMP.UI.Dialog_ChooseCharacter)").Last());
                client.Run("click(\"Take control\")");
                Assert.True(Until("Ctl(2) == \"Bob\"", host, client));

                // In the death-or-kidnap mode, downing Ann must leave the host in control of her.
                WhilePaused("PerspectiveShift.State.CurrentMode = PerspectiveShift.ControlMode.DeathOrKidnapOnly; Pn(0).SetDowned(true);", host, client);
                Both("frames(30)", host, client);
                Assert.Equal(hostName + " Ann", host.Run("Ctl(0) + \" \" + PerspectiveShift.State.Avatar?.pawn?.LabelShort").Last());
                // In that mode killing Cid must still release him, and clear the client's avatar.
                WhilePaused("Pn(2).Kill();", host, client);
                Assert.True(Until("Ctl(2) == \"-\"", host, client));
                Assert.True(Until("Ctl(2) == \"-\" && PerspectiveShift.State.Avatar == null", client, host));

                // When hosting stops, the session ends and the host keeps Ann as its avatar.
                host.Run("click(\"Stop hosting\")");
                Assert.Equal("False Ann", host.Run("Session.InSession + \" \" + PerspectiveShift.State.Avatar?.pawn?.LabelShort").Last());
            }
            finally
            {
                // client here is the rejoined process, because the first one was already disposed
                // when it left.
                host.Dispose();
                client.Dispose();
            }
        }
    }
}
