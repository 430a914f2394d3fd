using System.Linq;
using Xunit;

namespace ProgressionMP.Tests
{
    // G5: a button's action and a field edited in another mod's own window (ModWindowWatch), with
    // the Pause Other Settlements stand-in's main tab, two processes.
    public class ModWindowWatchTests
    {
        [Fact]
        public void ModWindowButtonAndFieldRunOnBothMachines()
        {
            string[] mods = { "stubs/Mods/PauseOtherSettlements" };
            var (host, client) = GameProcess.StartSession(32113, hostMods: mods, clientMods: mods);
            using (host)
            using (client)
            {
                client.Run("click(\"Pause Sim\")");
                client.Run("click(\"Pause all\")");
                client.Run("click(\"Pause new settlements\")");
                string state = "frames(60); var st = Find.World.GetComponent<PauseOtherSettlementsSimulation.CustomNameWorldComponent>(); string.Join(\",\", st.pausedTiles) + \" \" + st.autoPauseNewSettlements";
                Assert.Equal("1 False", host.Run(state).Last());
                Assert.Equal("1 False", client.Run(state).Last());
            }
        }
    }
}
