// Stand-in of the mod Pause Other Settlements Simulation for this mod: its main tab and its quick settings window.
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse;

namespace PauseOtherSettlementsSimulation
{
    // One line per map with its pause button, buttons for all of them, and the world's own choice for new
    // settlements.
    public class MainTabWindow_PauseSim : MainTabWindow
    {
        public CustomNameWorldComponent state;

        public override void PreOpen()
        {
            base.PreOpen();
            state = Find.World.GetComponent<CustomNameWorldComponent>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoWindowContents(Rect inRect)
        {
            var listing = new Listing_Standard();
            listing.Begin(inRect);
            foreach (Map map in Find.Maps)
            {
                int tile = map.Tile;
                bool paused = state.pausedTiles.Contains(tile);
                listing.Label((state.customNames.TryGetValue(tile, out string name) ? name : "Tile " + tile) + (paused ? ": paused" : ": running"));
                if (listing.ButtonText((paused ? "Resume " : "Pause ") + tile)) SimulationManager.SetSettlementPaused(tile, !paused);
            }
            if (listing.ButtonText("Pause all")) SimulationManager.SetAllSettlementsPaused(true);
            if (listing.ButtonText("Resume all")) SimulationManager.SetAllSettlementsPaused(false);
            listing.CheckboxLabeled("Pause new settlements", ref state.autoPauseNewSettlements);
            if (listing.ButtonText("Quick settings")) Find.WindowStack.Add(new Window_QuickSettings());
            listing.End();
        }
    }

    public class Window_QuickSettings : Window
    {
        public Window_QuickSettings()
        {
            doCloseButton = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoWindowContents(Rect inRect) => PauseOtherSettlementsSimulation.Settings.DoWindow(inRect);
    }
}
