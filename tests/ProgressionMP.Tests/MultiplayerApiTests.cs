using System.Linq;
using Xunit;

namespace ProgressionMP.Tests
{
    // G4: sync points that a mod declares with the Multiplayer API run through this mod's sync.
    public class MultiplayerApiTests
    {
        // The tick of each line of this game that contains text.
        static string[] Ticks(GameProcess g, string text) =>
            g.Lines.Where(l => l.Contains(text) && l.Contains(" at tick ")).Select(l => l.Split(" at tick ")[1]).ToArray();

        [Fact]
        public void ApiSyncMethodsCalledOnTheClientRunOnceEverywhereAtOneTick()
        {
            string[] mods = { "tests/data/ApiUserMod" };
            var (host, client) = GameProcess.StartSession(32300, hostMods: mods, clientMods: mods);
            using (host)
            using (client)
            {
                Assert.Contains("Multiplayer API: 2 sync methods and 1 sync fields registered.", string.Join("\n", host.Lines));
                // Unpaused, so the ticks go on and both calls must land on one tick on both machines.
                host.Run("Find.TickManager.CurTimeSpeed = TimeSpeed.Normal; frames(60)");
                client.Run("frames(60)");
                client.Run("Find.Selector.Select(Find.CurrentMap.mapPawns.FreeColonists[0]); Current.Game.GetComponent<ApiUser.ApiCounter>().Add(2); ApiUser.ApiCounter.RenameSelected(\"Apix\");");
                GameProcess.WaitAll("ApiUserMod: renamed", 30, host, client);
                foreach (string text in new[] { "ApiUserMod: count 2", "ApiUserMod: renamed" })
                {
                    Assert.Single(Ticks(host, text));
                    Assert.Equal(Ticks(host, text), Ticks(client, text));
                }
            }
        }
    }
}
