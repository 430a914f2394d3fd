/*
 * Host and client game processes run with one mod loaded, and the tests check that the mod's
 * settings object on the client holds the host's values for as long as the session lasts. They
 * also check that the client's own values come back when it disconnects. Each step is a script
 * string passed to GameProcess.Run, and the result is the last output line. CacheTicks lets sixty
 * frames pass before reading, so a sync from the other machine has time to land.
 */
using System.Linq;
using Xunit;

namespace ProgressionMP.Tests
{
    // G2 and D8: the host's mod settings on every client (ModSettingsMirror, SimGuards), with the
    // Pause Other Settlements stand-in, two processes.
    public class ModSettingsTests
    {
        static readonly string[] Mods = { "stubs/Mods/PauseOtherSettlements" };
        const string Settings = "PauseOtherSettlementsSimulation.PauseOtherSettlementsSimulation.Settings";
        /// <summary>
        /// The window is left in the script variable d, so later Run calls on the same process can
        /// type into it and close it.
        /// </summary>
        const string OpenSettings = "var d = new Dialog_ModSettings(LoadedModManager.GetMod<PauseOtherSettlementsSimulation.PauseOtherSettlementsSimulation>()); Find.WindowStack.Add(d)";

        static string CacheTicks(GameProcess g) => g.Run("frames(60); " + Settings + ".cacheTicks").Last();

        [Fact]
        public void ClientPlaysWithHostSettingsUntilTheSessionEnds()
        {
            var (host, client) = GameProcess.StartSession(32111, hostMods: Mods, clientMods: Mods);
            using (host)
            using (client)
            {
                host.Run(Settings + ".cacheTicks = 120");
                host.Run("click(\"Resync everyone\")");
                // The resync reloads the world on both machines, so the client's value is read
                // only after both have logged the load line.
                GameProcess.WaitAll("World loaded for epoch 3", 60, host, client);
                Assert.Equal("120", CacheTicks(client));

                client.Run("click(\"Multiplayer\")");
                client.Run("click(\"Disconnect\")");
                Assert.Equal("60", CacheTicks(client));
            }
        }

        [Fact]
        public void HostSettingsWindowEditsReachClientsAndClientEditsAreUndone()
        {
            var (host, client) = GameProcess.StartSession(32112, hostMods: Mods, clientMods: Mods);
            using (host)
            using (client)
            {
                host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Normal; frames(30)");
                host.Run(OpenSettings);
                // The open settings window must pause the host, and closing it must let time run
                // again; the edit is checked on the client only after that.
                Assert.Equal("True", host.Run("frames(30); Find.TickManager.Paused").Last());
                host.Run("type(\"Cache ticks\", \"250\")");
                host.Run("d.Close()");
                Assert.Equal("False", host.Run("frames(30); Find.TickManager.Paused").Last());
                Assert.Equal("250", CacheTicks(client));

                int mark = client.Mark;
                client.Run(OpenSettings);
                // The mark is taken before the window opens, so WaitFor matches only a notice
                // printed after it.
                client.WaitFor("every player uses the host's mod settings", mark);
                client.Run("type(\"Cache ticks\", \"7\")");
                client.Run("d.Close()");
                Assert.Equal("250", CacheTicks(client));

                // The window wrote the values it held; the client's own are written back at the end.
                client.Run("click(\"Multiplayer\")");
                client.Run("click(\"Disconnect\")");
                // This reads the saved settings file rather than the live object, so it proves the
                // client's own 60 went back to disk once the session ended.
                Assert.Equal("60", client.Run("frames(5); LoadedModManager.ReadModSettings<PauseOtherSettlementsSimulation.PauseOtherSettlementsSettings>(\"PauseOtherSettlements\", \"PauseOtherSettlementsSettings\").cacheTicks").Last());
            }
        }
    }
}
