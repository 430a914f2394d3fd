using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ProgressionMP.Tests
{
    // J0: the game constructs the mod, patches apply, LatePatch runs every step, and the
    // mod's entry points show in the main menu and in the game.
    public class StartTests
    {
        [Fact]
        public void ModStartsAndItsMenuButtonAndTabShow()
        {
            using var game = new GameProcess();
            string ready = game.WaitFor("Ready. Version 0.0.1, protocol 35.");
            int synced = int.Parse(Regex.Match(ready, @"(\d+) synced methods registered").Groups[1].Value);
            Assert.True(synced > 0);
            Assert.DoesNotContain(game.Lines, l => l.Contains("Core patching failed") || l.Contains("Failed to initialise"));

            Assert.Contains("Button: Join Multiplayer...", game.Run("screen()"));
            game.Run("newColony()");
            game.Run("click(\"Multiplayer\")");
            string[] tab = game.Run("screen()");
            Assert.Contains("Window: MainTabWindow_Multiplayer", tab);
            Assert.Contains("Button: Host this colony", tab);
        }
    }
}
