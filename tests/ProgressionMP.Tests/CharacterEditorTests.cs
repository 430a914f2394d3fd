/*
 * Drives a rename through the Character Editor window on the client only, then checks that after
 * both processes log the world load for epoch 3, host and client each read the new name on the
 * same colonist.
 */
using System.Linq;
using Xunit;

namespace ProgressionMP.Tests
{
    // G3: the Character Editor in a session. A client's edit reaches everyone through a reload.
    public class CharacterEditorTests
    {
        [Fact]
        public void ClientRenameInEditorReachesHost()
        {
            var mods = new[] { "stubs/Mods/CharacterEditor" };
            var (host, client) = GameProcess.StartSession(32201, hostMods: mods, clientMods: mods);
            using (host)
            using (client)
            {
                // Kept as an expression string rather than a pawn reference, so each process
                // resolves it against its own game, and again after the reload.
                const string pawn = "Find.CurrentMap.mapPawns.FreeColonists[0]";
                client.Run($"Find.Selector.Select({pawn})");
                client.Run("Find.WindowStack.Add(new CharacterEditor.EditorWindow())");
                client.Run("type(\"Name\", \"Renamed\")");
                client.Run("click(\"Apply\")");
                client.Run("click(\"Close\")");
                // The names are read only once both processes have logged this, since the rename
                // reaches the host through the reload.
                GameProcess.WaitAll("World loaded for epoch 3", 60, host, client);
                Assert.Equal("Renamed", host.Run(pawn + ".LabelShort").Last());
                Assert.Equal("Renamed", client.Run(pawn + ".LabelShort").Last());
            }
        }
    }
}
