using System.Linq;
using Xunit;

namespace ProgressionMP.Tests
{
    // G1, C4, C8: the compat modules of running mods are kept (one whose Init throws is left off)
    // and show their status lines; Achtung!'s multiplayer mode is on in a session and its command
    // feedback shows for the issuing player only.
    public class CompatTests
    {
        [Fact]
        public void ModulesOfRunningModsServeTheSession()
        {
            string[] mods = { "stubs/Mods/Achtung", "stubs/Mods/SmartSpeed", "tests/data/BigAndSmallNoCode" };
            var (host, client) = GameProcess.StartSession(32011, hostMods: mods, clientMods: mods);
            using (host)
            using (client)
            {
                host.WaitFor("Big and Small: compatibility left off");
                Assert.Equal("Achtung!,Smart Speed True False", host.Run("string.Join(\",\", ProgressionMP.Compat.ModCompat.Active.Select(m => m.Name))"
                    + " + \" \" + ProgressionMP.Compat.ModCompat.IsModActive(\"BRRAINZ.achtung\") + \" \" + ProgressionMP.Compat.ModCompat.IsModActive(\"nobody.missing\")").Last());
                host.Run("click(\"Multiplayer\")");
                string[] tab = host.Run("screen()");
                Assert.Contains("Label:   Achtung!: lockstep mode on", tab);
                Assert.Contains("Label:   Smart Speed: host sets the pace", tab);

                foreach (var g in new[] { host, client })
                    g.Run("ProgressionMP.Sync.CommandHandlers.Register(\"t.fb\", (c, r) => Log.Message(\"feedback \" + AchtungMod.MultiplayerSupport.ShouldShowCommandFeedback))");
                client.Run("Session.SendCommand(\"t.fb\")");
                GameProcess.WaitAll("feedback", 10, host, client);
                Assert.Contains(host.Lines, l => l.EndsWith("feedback False"));
                Assert.Contains(client.Lines, l => l.EndsWith("feedback True"));

                Assert.Equal("True", client.Run("AchtungMod.MultiplayerSupport.IsActive").Last());
                client.Run("click(\"Multiplayer\")");
                client.Run("click(\"Disconnect\")");
                Assert.Equal("False", client.Run("AchtungMod.MultiplayerSupport.IsActive").Last());
            }
        }
    }
}
