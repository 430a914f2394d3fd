using HarmonyLib;
using System.Reflection;
using Verse;

namespace ProgressionMP.Compat
{
    // Vehicle Framework hands path requests to a worker thread, so the answers arrive at
    // different times on each PC and vehicle behaviour diverges. Turning the multithreading
    // switch off for the session answers the request on the caller's thread.
    public sealed class VehicleFrameworkCompat : CompatModule
    {
        public override string Name => "Vehicle Framework";
        public override string PackageId => "SmashPhil.VehicleFramework";

        /// <summary>
        /// Resolved by reflection, so any of these may be null.
        /// </summary>
        FieldInfo settingsField, debugField, multithreadField;
        bool? original;

        public override void Init()
        {
            var vehicles = AccessTools.TypeByName("Vehicles.VehicleMod");
            settingsField = vehicles == null ? null : AccessTools.Field(vehicles, "settings");
            // Falls back to the type by name when the settings field is missing. Debug then still
            // yields null.
            var settingsType = settingsField?.FieldType ?? AccessTools.TypeByName("Vehicles.VehiclesModSettings");
            debugField = settingsType == null ? null : AccessTools.Field(settingsType, "debug");
            multithreadField = debugField == null ? null : AccessTools.Field(debugField.FieldType, "debugUseMultithreading");
            if (multithreadField == null)
                PMPLog.Warning("Vehicle Framework: multithreading switch not found. Vehicle pathing may desync.");
        }

        /// <summary>
        /// The settings field is read as static. This is null if any link in the chain is missing.
        /// </summary>
        object Debug => settingsField?.GetValue(null) is object settings ? debugField?.GetValue(settings) : null;

        public override void BeforeSessionSave()
        {
            // The settings or their debug block may not exist yet.
            var debug = Debug;
            if (debug == null || multithreadField == null) return;
            // ??= keeps the first captured value, so a later save in the same session does not
            // record our own false as the original.
            original ??= (bool)multithreadField.GetValue(debug);
            multithreadField.SetValue(debug, false);
        }

        public override void OnSessionEnded()
        {
            var debug = Debug;
            // Restores only a value that was captured. Resetting lets the next session capture
            // again.
            if (debug != null && original.HasValue) multithreadField.SetValue(debug, original.Value);
            original = null;
        }

        public override string StatusLine => "Vehicle Framework: pathing thread off";
    }
}
