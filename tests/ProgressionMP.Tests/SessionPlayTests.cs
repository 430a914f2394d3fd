using System.IO;
using System.Linq;
using Xunit;

namespace ProgressionMP.Tests
{
    // S7-S16: playing a session together, two processes: commands, lag, ping, desync and resync,
    // chat, cursors, selections, map pings, colours, the overlay and the Multiplayer tab.
    public class SessionPlayTests
    {
        const string CommandLog = "string.Join(\"|\", (System.Collections.Generic.List<string>)typeof(ProgressionMP.Sync.Determinism)"
            + ".GetField(\"commandLog\", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null))";

        // S7, S11: a client's orders run on both machines at one tick; the host stops maxLagTicks
        // (240) past a client that does not keep up; ping and ticks behind reach every player.
        [Fact]
        public void CommandsRunEverywhereAndTheHostWaitsForALaggingClient()
        {
            var (host, client) = GameProcess.StartSession(32510);
            using (host)
            using (client)
            {
                client.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Superfast;");
                host.Run("frames(5)");
                client.Run("frames(5)");
                client.Run("Find.CurrentMap.mapPawns.FreeColonists[0].drafter.Drafted = true;");
                host.Run("frames(120)");
                Assert.Equal("240", host.Run("Find.TickManager.TicksGame - Session.Players[1].lastAckTick").Last());
                client.Run("frames(1)");
                Assert.Equal("240", client.Run("Session.Players[1].ticksBehind").Last());
                GameProcess.WaitAll(" ms", 10, host, client);

                host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Paused;");
                host.Run("frames(5)");
                client.Run("frames(30)");
                string state = "Find.TickManager.TicksGame + \" \" + Find.CurrentMap.mapPawns.FreeColonists[0].drafter.Drafted + \" \" + " + CommandLog;
                string hostState = host.Run(state).Last();
                Assert.Equal(hostState, client.Run(state).Last());
                Assert.Contains(" True ", hostState);
                // The client's draft was sent, not made here: no outside-the-simulation change (D11).
                Assert.DoesNotContain(client.Lines, l => l.Contains("draft changed outside"));
            }
        }

        // S8, S9, S15, S16: a pawn moved on the client alone is found by the checksum; both write
        // reports, the host also gets the client's; overlay, tab and alert show it; the alert asks
        // for a resync, a second request within 10 s is refused, and everyone reloads in sync.
        [Fact]
        public void DesyncIsReportedAndResyncReloadsEveryone()
        {
            var (host, client) = GameProcess.StartSession(32520);
            using (host)
            using (client)
            {
                string hostReports = Path.Combine(host.DataDir, "ProgressionMP_Desyncs");
                host.Run("click(\"Open desync reports folder\")");
                Assert.True(Directory.Exists(hostReports));
                string[] tab = host.Run("screen()");
                Assert.Contains(tab, l => l.StartsWith("Label: #0 Player") && l.EndsWith(" (you)"));
                Assert.Contains("Label: #1 Bob", tab);
                Assert.Contains("Label: In sync", tab);

                client.Run("Find.CurrentMap.mapPawns.FreeColonists[1].Position = new IntVec3(10, 0, 10);");
                client.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Normal;");
                GameProcess.WaitAll("Bob_client.txt", 20, host, client);
                Assert.Equal(2, Directory.GetFiles(hostReports, "desync_e2_*").Length);
                Assert.Single(Directory.GetFiles(Path.Combine(client.DataDir, "ProgressionMP_Desyncs"), "desync_e2_*_Bob_client.txt"));
                host.Run("frames(2)");
                string[] hostScreen = host.Run("screen()");
                Assert.Contains("Label: DESYNCED", hostScreen);
                Assert.Contains("Label: #1 Bob  DESYNC", hostScreen);
                Assert.Contains("Alert: Multiplayer desync", client.Run("screen()"));

                client.Run("click(\"Multiplayer desync\")");
                client.Run("click(\"Multiplayer\")");
                Assert.Contains(client.Run("click(\"Request resync from host\")"), l => l.Contains("resync already requested"));
                GameProcess.WaitAll("World loaded for epoch 3", 20, host, client);
                client.Run("frames(2)");
                string[] clientScreen = client.Run("screen()");
                Assert.Contains("Label: in sync", clientScreen);
                Assert.DoesNotContain("Alert: Multiplayer desync", clientScreen);
            }
        }

        // S10, S12, S13, S14: chat lines reach everyone (others' as messages); the client's cursor,
        // selection, new colour and middle-click ping reach the host; its ping alert jumps the camera.
        [Fact]
        public void ChatCursorsPingsAndColoursReachTheOtherPlayer()
        {
            var (host, client) = GameProcess.StartSession(32530);
            using (host)
            using (client)
            {
                client.Run("click(\"Multiplayer\")");
                client.Run("type(\"PMPChat\", \"hello\")");
                client.Run("click(\"Send\")");
                host.Run("type(\"PMPChat\", \"hi\")");
                host.Run("HeadlessUI.KeysDownThisFrame.Add(KeyCode.Return); frames(1);");

                client.Run("click(\"Your colour...\")");
                client.Run("frames(1)");
                client.Run("click(\"colonist\")");
                client.Run("click(\"Close\")");
                client.Run("HeadlessUI.MouseCell = new IntVec3(30, 0, 35); HeadlessUI.MouseButtonDown = 2; frames(1); HeadlessUI.MouseButtonUp = 2; frames(1);");
                client.Run("HeadlessUI.MouseCell = new IntVec3(10, 0, 12); Find.Selector.Select(Find.CurrentMap.mapPawns.FreeColonists[2]); frames(5);");
                GameProcess.WaitAll("Bob pinged a location", 10, host);
                host.Run("frames(2)");
                string[] screen = host.Run("screen()");
                Assert.Contains("Alert: Ping: Bob", screen);
                Assert.Equal(3, screen.Count(l => l == "Label: Bob")); // scoreboard row, cursor and ping labels
                Assert.Contains(host.Lines, l => l.EndsWith("Message: [Bob] hello"));
                client.Run("frames(2)");
                Assert.Contains(client.Lines, l => l.Contains("Message: [Player") && l.EndsWith("] hi"));
                string chat = "string.Join(\"|\", Session.ChatLog.Where(l => l.EndsWith(\": hello\") || l.EndsWith(\": hi\")))";
                Assert.Equal(host.Run(chat).Last(), client.Run(chat).Last());

                string bob = "var r = ((System.Collections.IDictionary)typeof(ProgressionMP.UI.PlayerPresence).GetField(\"remotes\", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null))[1];"
                    + " object F(string n) => r.GetType().GetField(n).GetValue(r);"
                    + " F(\"target\") + \" \" + string.Join(\",\", ((System.Collections.Generic.List<Thing>)F(\"things\")).Select(t => t.ThingID))"
                    + " + \" \" + ProgressionMP.UI.PlayerPresence.ColorOf(1).IndistinguishableFrom(Find.CurrentMap.mapPawns.FreeColonists[0].story.favoriteColor.color)";
                Assert.Equal("(10.5, 0.0, 12.5) Human2 True", host.Run(bob).Last());
                Assert.Contains("<playerColor>", File.ReadAllText(Directory.GetFiles(Path.Combine(client.DataDir, "Config"), "*PMPSettings.xml").Single()));

                host.Run("click(\"Ping: Bob\")");
                Assert.Equal("(30.5, 0.0, 35.5)", host.Run("Find.CameraDriver.rootPos").Last());
            }
        }
    }
}
