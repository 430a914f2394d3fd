// Stand-in of the mod Pause Other Settlements Simulation for this mod: the Mod class and its settings.
using UnityEngine;
using Verse;

namespace PauseOtherSettlementsSimulation
{
    public enum PauseMode
    {
        Settlements,
        SettlementsAndAnomalyMaps
    }

    public class PauseOtherSettlementsSettings : ModSettings
    {
        public bool pauseOtherSettlements = true;
        public bool pauseCaravans = true;
        public int cacheTicks = 60;
        public float pausedTickRate = 0f;
        public PauseMode pauseMode = PauseMode.Settlements;

        public override void ExposeData()
        {
            Scribe_Values.Look(ref pauseOtherSettlements, "pauseOtherSettlements", true);
            Scribe_Values.Look(ref pauseCaravans, "pauseCaravans", true);
            Scribe_Values.Look(ref cacheTicks, "cacheTicks", 60);
            Scribe_Values.Look(ref pausedTickRate, "pausedTickRate", 0f);
            Scribe_Values.Look(ref pauseMode, "pauseMode", PauseMode.Settlements);
        }

        // The settings page and the quick settings window draw the same controls.
        public void DoWindow(Rect rect)
        {
            var listing = new Listing_Standard();
            listing.Begin(rect);
            listing.CheckboxLabeled("Pause other settlements", ref pauseOtherSettlements);
            listing.CheckboxLabeled("Pause caravans", ref pauseCaravans);
            listing.Label("Cache ticks");
            string buffer = cacheTicks.ToString();
            listing.IntEntry(ref cacheTicks, ref buffer);
            listing.Label("Tick rate of paused maps");
            pausedTickRate = listing.Slider(pausedTickRate, 0f, 1f);
            if (listing.ButtonText("Mode: " + pauseMode))
                pauseMode = pauseMode == PauseMode.Settlements ? PauseMode.SettlementsAndAnomalyMaps : PauseMode.Settlements;
            listing.End();
        }
    }

    public class PauseOtherSettlementsSimulation : Mod
    {
        public static PauseOtherSettlementsSettings Settings { get; private set; }

        public PauseOtherSettlementsSimulation(ModContentPack content) : base(content)
        {
            Settings = GetSettings<PauseOtherSettlementsSettings>();
        }

        public override string SettingsCategory() => "Pause Other Settlements Simulation";

        public override void DoSettingsWindowContents(Rect inRect) => Settings.DoWindow(inRect);
    }
}
