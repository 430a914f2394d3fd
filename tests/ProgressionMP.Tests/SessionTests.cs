/*
 * Starts a host and client on one port, then checks that both loaded the same world state for
 * epoch 2 and report the same player list.
 */
using System.Linq;
using Xunit;

namespace ProgressionMP.Tests
{
    // S3, S4: hosting from the Multiplayer tab and joining from the main menu, two processes.
    public class SessionTests
    {
        /// <summary>
        /// Takes the last log line for that epoch's world load and returns the text between "state
        /// hash " and the next comma; it throws if no such line exists.
        /// </summary>
        static string Hash(GameProcess g, int epoch) =>
            g.Lines.Last(l => l.Contains($"World loaded for epoch {epoch} ")).Split("state hash ")[1].Split(',')[0];

        [Fact]
        public void HostAndJoinPlayTheSameWorld()
        {
            var (host, client) = GameProcess.StartSession(31011);
            using (host)
            using (client)
            {
                Assert.Equal(Hash(host, 2), Hash(client, 2));
                Assert.Contains("[Bob] Reload epoch 2: loading", string.Join("\n", client.Lines).Replace("ProgressionMP:", ""));
                // Each process evaluates this expression, and the last output line is compared, so
                // the host and client must list players in the same order.
                string players = "Session.Players.Count + \" \" + string.Join(\",\", Session.Players.Select(p => p.id + p.name))";
                string hostPlayers = host.Run(players).Last();
                Assert.Equal(hostPlayers, client.Run(players).Last());
                // Each player prints as id then name, so player 1 must be Bob.
                Assert.EndsWith(",1Bob", hostPlayers);
            }
        }
    }
}
