// Stand-in of the Vehicle Framework mod for this mod: the Mod, which applies its patches, and its settings with the
// multithreading switch.
using HarmonyLib;
using Verse;

namespace Vehicles
{
    public class VehicleMod : Mod
    {
        public static VehiclesModSettings settings;

        public VehicleMod(ModContentPack content) : base(content)
        {
            settings = GetSettings<VehiclesModSettings>();
            new Harmony("SmashPhil.VehicleFramework").PatchAll(typeof(VehicleMod).Assembly);
        }
    }

    public class VehiclesModSettings : ModSettings
    {
        public DebugSettings debug = new DebugSettings();
    }

    public class DebugSettings
    {
        // Path requests are answered on a worker thread.
        public bool debugUseMultithreading = true;
    }
}
