/*
 * Checks session setup by scripting whole games, plus one in-process call: settings and name
 * persistence, host and join errors, handshake rejects, damaged worlds, leaving, dropping and
 * per-player saved state. Most tests drive a GameProcess through Run and assert on the returned
 * screen dumps or on its Lines; script variables persist between Run calls, as the per-player
 * test's reuse of c shows. Play instead starts the example game on a chosen data folder and feeds
 * it all lines at once, so only that folder carries state between runs. Two tests speak the wire
 * protocol themselves: Hello opens its own Connection, and the damaged-world test's Server plays
 * the host with hand-built Welcome and Reload packets. Each test uses its own port from 32410 to
 * 32420.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ProgressionMP.Net;
using Xunit;

namespace ProgressionMP.Tests
{
    // S1-S6, S17-S19, S21: settings, player name, host and join errors, handshake rejects, world
    // reloads, leaving, per-player world state, game data changes and the log prefix.
    public class SessionSetupTests
    {
        /// <summary>
        /// Script line that pushes the mod settings dialog; both Play runs of the settings test
        /// begin with it, so the second run reads back what the first saved.
        /// </summary>
        const string OpenSettings = "Find.WindowStack.Add(new Dialog_ModSettings(PMPMod.Instance))";

        [Fact]
        public void SettingsPageIsSavedAndReadBackAfterARestart()
        {
            // A fresh data folder per test; the finally deletes it even when an assertion fails.
            string data = NewDataDir();
            try
            {
                // Labels embed the current value, so type() names the field by its label as shown
                // before the change, for example "Default port: 30564". The run ends by closing
                // the dialog through TryRemove.
                Play(data, OpenSettings, "type(\"Player name\", \"Alice\")", "click(\"Show other players' cursors\")",
                    "type(\"Default port: 30564\", \"32410\")", "type(\"Max client lag before the host waits: 240 ticks\", \"600\")",
                    "click(\"Write detailed desync reports\")", "Find.WindowStack.TryRemove(typeof(Dialog_ModSettings))");
                // The second run on the same folder reopens the page. Its labels now carry the new
                // values, for example "Default port: 32410 = 32410", and both toggled checkboxes
                // read "[ ]".
                string[] page = Play(data, OpenSettings, "frames(1)", "screen()");
                Assert.Contains("TextField: Player name = Alice", page);
                Assert.Contains("Checkbox: Show other players' cursors [ ]", page);
                Assert.Contains("TextField: Default port: 32410 = 32410", page);
                Assert.Contains("Slider: Max client lag before the host waits: 600 ticks = 600", page);
                Assert.Contains("Checkbox: Write detailed desync reports [ ]", page);
            }
            finally { Directory.Delete(data, true); }
        }

        // S2 and S21: logging picks no name; the first read picks "PlayerNNN", which is kept and
        // prefixes every line after a restart.
        [Fact]
        public void PlayerNameFallsBackToANumberedNameThatIsKept()
        {
            string data = NewDataDir();
            try
            {
                // Nothing listens on 32411. screen() comes before Connect, so the dump holds the
                // name field's initial value.
                string[] first = Play(data, "click(\"Join Multiplayer...\")", "type(\"Port\", \"32411\")", "screen()", "click(\"Connect\")");
                Assert.Contains("[Message] [ProgressionMP] Ready. Version 0.0.1, protocol 35.", string.Join("\n", first));
                // The pattern takes "Player" plus three digits whose first is 1 to 9, so 100 to
                // 999, and needs the newline so a longer value fails. "TextField: Your name =
                // Player427\n" yields Player427.
                string name = Regex.Match(string.Join("\n", first), @"TextField: Your name = (Player[1-9]\d\d)\n").Groups[1].Value;
                Assert.NotEmpty(name);
                // The second run on the same folder must show the same name, and every line
                // carrying the log prefix must read "[ProgressionMP:name] ".
                string[] second = Play(data, "click(\"Join Multiplayer...\")", "frames(1)", "screen()");
                Assert.Contains("TextField: Your name = " + name, second);
                Assert.Contains(second, l => l.Contains("] Ready."));
                Assert.All(second.Where(l => l.Contains("[ProgressionMP")), l => Assert.Contains($"[ProgressionMP:{name}] ", l));
            }
            finally { Directory.Delete(data, true); }
        }

        [Fact]
        public void HostingOnATakenPortShowsWhy()
        {
            // Holding 32412 on all interfaces makes the game's own attempt to host there fail; the
            // finally always stops the listener.
            var taken = new TcpListener(IPAddress.Any, 32412);
            taken.Start();
            try
            {
                using var game = new GameProcess();
                game.Run("newColony()");
                game.Run("click(\"Multiplayer\")");
                game.Run("type(\"Port\", \"32412\")");
                game.Run("click(\"Host this colony\")");
                // The last output line is the value of Session.InSession, which must stay False
                // after the failed open.
                string[] screen = game.Run("frames(1); screen(); Session.InSession");
                Assert.Contains("Label: Could not open port 32412:", screen);
                Assert.Equal("False", screen.Last());
            }
            finally { taken.Stop(); }
        }

        // The Multiplayer tab exists only in a colony, so no player reaches this; the rule is
        // tested here.
        [Fact]
        public void HostingOutsideAColonyIsRefused()
        {
            // This runs in the test process, where no colony is loaded. StartHost reports through
            // Console, so stdout is swapped for a StringWriter and restored in the finally, even
            // if StartHost throws.
            var output = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { Session.StartHost(32413); }
            finally { Console.SetOut(output); }
            Assert.Contains("Message: Load a colony before hosting.", log.ToString());
            Assert.False(Session.InSession);
        }

        [Fact]
        public void JoiningAnUnreadablePortDoesNothingAndNobodyListeningSaysSo()
        {
            using var game = new GameProcess();
            game.Run("click(\"Join Multiplayer...\")");
            // "32x" does not parse as a port, so Connect leaves Dialog_Join open and starts no
            // session.
            game.Run("type(\"Port\", \"32x\")");
            game.Run("click(\"Connect\")");
            string[] screen = game.Run("frames(1); screen(); Session.InSession");
            Assert.Contains("Window: Dialog_Join", screen);
            Assert.Equal("False", screen.Last());
            game.Run("type(\"Port\", \"32414\")");
            // With nothing listening on 32414 the dialog shows the label and then the reason line;
            // SkipWhile finds the label and Take(2) takes it with the line after.
            game.Run("click(\"Connect\")");
            screen = game.Run("frames(1); screen(); Session.InSession");
            Assert.Equal(new[] { "Label: Could not connect:", "Connection refused" }, screen.SkipWhile(l => !l.StartsWith("Label: Could not")).Take(2));
            Assert.Equal("False", screen.Last());
        }

        // S5 with S19: the host's core gained a def after startup (allowed, the client matches the
        // host's startup); the test mod's defs differ (rejected, compared in a file on the host).
        [Fact]
        public void TakenNameAndDifferentGameDataAreRejected()
        {
            // Each game reads its own game-data folder, so the client's test mod content differs
            // from the host's.
            using var host = new GameProcess("tests/data/GameData/Host");
            using var client = new GameProcess("tests/data/GameData/Client");
            // LateDef enters the core def database after startup; hosting must then log the
            // one-def change summary for ludeon.rimworld.
            host.Run("DefDatabase<ThingDef>.Add(new ThingDef { defName = \"LateDef\", modContentPack = LoadedModManager.RunningModsListForReading[0] })");
            host.Run("newColony()");
            Host(host, 32415);
            Assert.Contains(host.Lines, l => l.Contains("Game data changed since this game started"));
            Assert.Contains("  ludeon.rimworld: 1 added (ThingDef:LateDef), 0 removed", host.Lines);
            // The host's own name in upper case. The reject text echoes it, so a name differing
            // only in case still counts as taken.
            string taken = host.Run("Session.LocalName").Last().ToUpperInvariant();

            Join(client, taken, 32415);
            Both(host, "Rejected " + taken, client, "The host rejected the connection");
            Assert.Contains(host.Lines, l => l.EndsWith($"Rejected {taken}: The name '{taken}' is already taken."));
            // Dismisses the rejection box so the join dialog can be used again.
            client.Run("click(\"OK\")");

            Join(client, "Bob", 32415);
            Both(host, "Rejected Bob", client, "The host rejected the connection");
            // The Core difference is allowed because it matches the host's startup state; the Game
            // Data Test differences still reject Bob, and the host writes a gamedata_*_Bob.txt
            // report.
            Assert.Contains(host.Lines, l => l.Contains("Bob's game data differs in Core, but matches what the host had when its game started"));
            string[] box = client.Run("frames(1); screen()");
            Assert.Contains("Your game data does not match the host's, although the mod list does. These mods provide different content: Game Data Test.", box);
            Assert.Contains(box, l => l.StartsWith("Game Data Test: 2 only on the host") && l.Contains("ThingDef:TestSilver") && l.Contains("ThingDef:TestJade"));
            string report = File.ReadAllText(Directory.GetFiles(Path.Combine(host.DataDir, "ProgressionMP_Desyncs"), "gamedata_*_Bob.txt").Single());
            Assert.Contains("-- only on Bob's game (2):", report);
            Assert.Contains("   ThingDef:TestJade", report);
        }

        // S5: hellos that no player of this version sends, from a connection the test opens.
        [Fact]
        public void HelloWithAnotherProtocolEmptyNameOrOtherModListIsRejected()
        {
            using var host = new GameProcess();
            host.Run("newColony()");
            Host(host, 32416);
            // Mods are sent in the order given; this order is the one the host expects.
            string[] mods = { "ludeon.rimworld", "lantatec.progressionmultiplayer" };
            // Protocol 34 against the host's 35 yields the version message.
            Assert.StartsWith("Version mismatch: the host runs Progression Multiplayer v0.0.1 (protocol 35), yours uses protocol 34.", Hello(host, 34, "Bob", mods));
            // A name of one space counts as empty.
            Assert.Equal("Empty player name.", Hello(host, 35, " ", mods));
            // Reversing the list makes the first entry differ, reported as "#1", so positions are
            // counted from 1.
            Assert.Equal("Mod load order differs (first difference at #1: host 'ludeon.rimworld', yours 'lantatec.progressionmultiplayer').", Hello(host, 35, "Bob", mods.Reverse().ToArray()));
            // Sending only the first mod is not an order difference; the missing one is listed.
            Assert.Equal("Your mod list does not match the host's.\nMissing: lantatec.progressionmultiplayer", Hello(host, 35, "Bob", mods.Take(1).ToArray()));
        }

        // S6: the test plays a host that sends a world not matching its fingerprint, then one that
        // matches but is no save.
        [Fact]
        public void DamagedOrUnloadableWorldEndsTheJoin()
        {
            // The test's Server takes the host's part: Accept takes the client's connection, reads
            // its Hello and answers Welcome.
            var server = new Server(32417);
            try
            {
                using var client = new GameProcess();
                byte[] world = Encoding.UTF8.GetBytes("not a save");
                Join(client, "Bob", 32417);
                var host = Accept(server);
                // The fingerprint is not the world's hash, so the client must report the world as
                // damaged.
                host.Send(Packet.Reload, Reload(world, "0000000000000000"));
                Assert.StartsWith("waited", client.Run("wait(\"The world received from the host is damaged\", 10)").Last());
                client.Run("click(\"OK\")");

                Join(client, "Bob", 32417);
                host = Accept(server);
                // Now the fingerprint is the first 8 bytes of the world's SHA-256 as 16 hex
                // characters, so the check passes. "not a save" then fails to load, and the client
                // leaves the session.
                host.Send(Packet.Reload, Reload(world, Convert.ToHexString(SHA256.HashData(world), 0, 8)));
                Assert.StartsWith("waited", client.Run("wait(\"Leaving session: World failed to load\", 30)").Last());
                Assert.Equal("False", client.Run("Session.InSession").Last());
            }
            finally { server.Stop(); }
        }

        // S17 (with the tab's join of S4): the client leaves from the tab and joins again from it;
        // the host quits to the main menu and stops the session with its button.
        [Fact]
        public void LeavingAndStoppingEndTheSessionForEveryone()
        {
            var (host, client) = GameProcess.StartSession(32418);
            using (host)
            using (client)
            {
                client.Run("click(\"Multiplayer\")");
                // After Disconnect the client is out at once. After 30 frames the host holds one
                // player, and the chat log's last line records the leave as "(Left)".
                client.Run("click(\"Disconnect\")");
                Assert.Equal("False", client.Run("Session.InSession").Last());
                Assert.Equal("1 Bob left (Left).", host.Run("frames(30); Session.Players.Count + \" \" + Session.ChatLog.Last()").Last());

                // Joining again goes through the tab's button and waits until both games load
                // epoch 3.
                client.Run("click(\"Join (replaces this game)\")");
                GameProcess.WaitAll("World loaded for epoch 3", 30, host, client);
                host.Run("GenScene.GoToMainMenu()");
                host.Run("wait(\"Multiplayer: In game\", 10)");
                // On the main menu the host's "Multiplayer: In game" button stops the session; the
                // client sees it closed with "Cancelled".
                host.Run("click(\"Multiplayer: In game\")");
                Assert.StartsWith("waited", client.Run("wait(\"Host closed the session: Cancelled\", 10)").Last());
                Assert.Equal("False False", host.Run("Session.InSession").Last() + " " + client.Run("Session.InSession").Last());
            }
        }

        [Fact]
        public void AClientThatDropsIsRemovedOnTheHost()
        {
            var (host, client) = GameProcess.StartSession(32419);
            using (host)
            {
                // The client is disposed early, without Disconnect, so the host learns of it only
                // from the connection. After 60 frames the reason starts with "Connection lost: ".
                client.Dispose();
                Assert.StartsWith("1 Bob left (Connection lost: ",
                    host.Run("frames(60); Session.Players.Count + \" \" + Session.ChatLog.Last()").Last());
            }
        }

        // S18: hosting saves the world and loads it back, per-player state included; a held thing
        // that is spawned is pruned, and a BeforeSave handler's change is saved.
        [Fact]
        public void PerPlayerStateIsSavedWithTheWorldAndLoadedBack()
        {
            using var game = new GameProcess();
            game.Run("newColony()");
            // Per-player entries set before hosting. They must survive the save and reload that
            // Host triggers.
            game.Run("var c = PMPGameComponent.Get(); c.psAvatars[\"Bob\"] = 7; c.psNeedPrefs[\"Bob\"] = \"eat\"; c.psOrderedJobs.Add(42);");
            game.Run("var loose = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(\"Steel\")); loose.stackCount = 5; c.psHeld[\"Bob\"] = loose;");
            // The host's checks expect Ann's entry, a thing already spawned on the map, to be
            // pruned, while Bob's unspawned Steel stack of 5 is kept.
            game.Run("c.psHeld[\"Ann\"] = Find.CurrentMap.listerThings.AllThings.First(t => t.def.defName == \"WoodLog\");");
            // The handler runs before the save, so "saved" must appear in the reloaded psSettings.
            game.Run("PMPGameComponent.BeforeSave += g => g.psSettings[\"Bob\"] = \"saved\";");
            Host(game, 32420);
            // d != c being True shows the component was rebuilt by the reload, not left in place.
            string state = game.Run("var d = PMPGameComponent.Get(); $\"{d != c} {string.Join(\",\", d.psAvatars)} {string.Join(\",\", d.psSettings)} "
                + "{string.Join(\",\", d.psNeedPrefs)} {string.Join(\",\", d.psOrderedJobs)} {string.Join(\",\", d.psHeld.Select(kv => kv.Key + kv.Value.def.defName + kv.Value.stackCount))}\"").Last();
            Assert.Equal("True [Bob, 7] [Bob, saved] [Bob, eat] 42 BobSteel5", state);
        }

        static void Host(GameProcess game, int port)
        {
            game.Run("click(\"Multiplayer\")");
            game.Run($"type(\"Port\", \"{port}\")");
            game.Run("click(\"Host this colony\")");
            // Hosting counts as done only when "Everyone is in sync" appears within 30 seconds.
            GameProcess.WaitAll("Everyone is in sync", 30, game);
        }

        static void Join(GameProcess client, string name, int port)
        {
            client.Run("click(\"Join Multiplayer...\")");
            client.Run($"type(\"Your name\", \"{name}\")");
            client.Run($"type(\"Port\", \"{port}\")");
            client.Run("click(\"Connect\")");
        }

        // Both games run frames until each has shown its text.
        static void Both(GameProcess a, string aText, GameProcess b, string bText)
        {
            // Marks are taken before sending, so each WaitFor only sees output after them. Both
            // waits are sent before either reply is read, so the two games run frames at the same
            // time.
            int aMark = a.Mark, bMark = b.Mark;
            a.Send($"wait(\"{aText}\", 30)");
            b.Send($"wait(\"{bText}\", 30)");
            Assert.StartsWith("waited", a.WaitFor(": " + aText, aMark));
            Assert.StartsWith("waited", b.WaitFor(": " + bText, bMark));
        }

        // Sends a hello to the host on the test's own connection; returns the reject text.
        static string Hello(GameProcess host, int protocol, string name, string[] mods)
        {
            // The port is fixed to the one the hello test hosts on.
            var conn = Connection.Connect("127.0.0.1", 32416);
            var w = new ByteWriter();
            w.WriteInt(protocol);
            w.WriteString(name);
            w.WriteInt(mods.Length);
            foreach (string mod in mods) w.WriteString(mod);
            // The hello ends with one more int, written as 0.
            w.WriteInt(0);
            conn.Send(Packet.Hello, w);
            // Waits for the host to log the reject before reading the Reject frame from the test's
            // connection.
            host.Run("wait(\"Rejected\", 10)");
            return new ByteReader(Next(conn, Packet.Reject).data).ReadString();
        }

        static Connection Accept(Server server)
        {
            // Polls the server's accepted queue every 20 ms for up to 10 seconds.
            var until = DateTime.UtcNow.AddSeconds(10);
            Connection conn;
            while (!server.Accepted.TryDequeue(out conn) && DateTime.UtcNow < until) Thread.Sleep(20);
            Next(conn, Packet.Hello);
            var w = new ByteWriter();
            // The Welcome carries a single int, 1; the client then waits for the Reload the test
            // sends.
            w.WriteInt(1);
            conn.Send(Packet.Welcome, w);
            return conn;
        }

        static NetFrame Next(Connection conn, Packet type)
        {
            var until = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < until)
            {
                // Frames of other types are dequeued and dropped while searching, so a later Next
                // cannot see them.
                if (conn.Incoming.TryDequeue(out var frame) && frame.type == type) return frame;
                Thread.Sleep(20);
            }
            // No matching frame within 10 seconds fails the test with the packet type named.
            throw new TimeoutException("no " + type);
        }

        // A Reload packet for epoch 1 as the host writes it, with the given world and fingerprint.
        static byte[] Reload(byte[] world, string fingerprint)
        {
            // The fields must follow the host's order exactly. Between the two calls only the
            // fingerprint and the compressed world change.
            var w = new ByteWriter();
            w.WriteInt(1);
            w.WriteInt(7);
            new SessionConfig().Write(w);
            w.WriteInt(1);
            w.WriteInt(1);
            w.WriteString("Bob");
            w.WriteString(fingerprint);
            w.WriteBytes(GZip.Compress(new byte[4]));
            w.WriteBytes(GZip.Compress(world));
            return w.ToArray();
        }

        /// <summary>
        /// A unique temp folder; the "N" format gives 32 hex digits without dashes.
        /// </summary>
        static string NewDataDir() => Path.Combine(Path.GetTempPath(), "pmp-test-" + Guid.NewGuid().ToString("N"));

        // Runs one game on this data folder through the lines, to the end of its input.
        static string[] Play(string dataDir, params string[] lines)
        {
            // Picks Release when the test binary sits under a Release folder, otherwise Debug, so
            // the matching net10.0 Example.dll is run.
            string configuration = AppContext.BaseDirectory.Contains(Path.DirectorySeparatorChar + "Release" + Path.DirectorySeparatorChar) ? "Release" : "Debug";
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (string a in new[] { Path.Combine(GameProcess.Root, "example", "bin", configuration, "net10.0", "Example.dll"), "--data", dataDir })
                info.ArgumentList.Add(a);
            using var game = Process.Start(info);
            foreach (string line in lines) game.StandardInput.WriteLine(line);
            // Closing stdin gives the game an end of input, so it stops after the last line.
            game.StandardInput.Close();
            // Output is read to the end before WaitForExit, so a full output pipe cannot stall the
            // game while the test waits.
            string output = game.StandardOutput.ReadToEnd();
            game.WaitForExit();
            // Carriage returns are dropped so lines compare the same on every platform.
            return output.Replace("\r", "").Split('\n');
        }
    }
}
