// Stand-in of Perspective Shift for this mod: the mod class with its settings, and the game component
// that gives the mod its per-frame update, tick and GUI.
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;

namespace PerspectiveShift
{
    public class PerspectiveShiftMod : Mod
    {
        public static PerspectiveShiftSettings settings;

        public PerspectiveShiftMod(ModContentPack content) : base(content)
        {
            settings = GetSettings<PerspectiveShiftSettings>();
        }

        public override string SettingsCategory() => "Perspective Shift";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoSettingsWindowContents(Rect inRect)
        {
            var list = new Listing_Standard();
            list.Begin(inRect);
            list.CheckboxLabeled("Enable sprinting", ref settings.enableSprinting);
            list.CheckboxLabeled("Enable sneaking", ref settings.enableSneaking);
            list.CheckboxLabeled("Require a held click for jobs", ref settings.requireHeldClickForJobs);
            list.Label("Grab range");
            settings.grabRange = list.Slider(settings.grabRange, 1f, 10f);
            list.Label("Move speed");
            settings.moveSpeedMultiplier = list.Slider(settings.moveSpeedMultiplier, 0.5f, 3f);
            list.Label("Sprint speed");
            settings.sprintSpeedMultiplier = list.Slider(settings.sprintSpeedMultiplier, 1f, 3f);
            list.Label("Sneak speed");
            settings.sneakSpeedMultiplier = list.Slider(settings.sneakSpeedMultiplier, 0.1f, 1f);
            list.End();
        }
    }

    public enum KeyMode
    {
        Hold,
        Toggle
    }

    public class PerspectiveShiftSettings : ModSettings
    {
        public KeyMode sprintMode;
        public KeyMode sneakMode;
        public bool enableSprinting = true;
        public bool enableSneaking = true;
        public bool requireHeldClickForJobs = true;
        public float grabRange = 1.5f;
        public float moveSpeedMultiplier = 1f;
        public float sprintSpeedMultiplier = 1.6f;
        public float sneakSpeedMultiplier = 0.5f;

        public override void ExposeData()
        {
            Scribe_Values.Look(ref sprintMode, "sprintMode");
            Scribe_Values.Look(ref sneakMode, "sneakMode");
            Scribe_Values.Look(ref enableSprinting, "enableSprinting", true);
            Scribe_Values.Look(ref enableSneaking, "enableSneaking", true);
            Scribe_Values.Look(ref requireHeldClickForJobs, "requireHeldClickForJobs", true);
            Scribe_Values.Look(ref grabRange, "grabRange", 1.5f);
            Scribe_Values.Look(ref moveSpeedMultiplier, "moveSpeedMultiplier", 1f);
            Scribe_Values.Look(ref sprintSpeedMultiplier, "sprintSpeedMultiplier", 1.6f);
            Scribe_Values.Look(ref sneakSpeedMultiplier, "sneakSpeedMultiplier", 0.5f);
        }
    }

    public class GameComponent_PerspectiveShift : GameComponent
    {
        public GameComponent_PerspectiveShift(Game game) { }

        public override void GameComponentUpdate() => State.Update();

        public override void GameComponentTick() => State.Tick();

        public override void GameComponentOnGUI() => State.OnGUI();
    }
}
