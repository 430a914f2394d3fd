using System.Linq;
using System.Reflection;
using RimWorld;
using Verse;

namespace ProgressionMP.Sync;

/// <summary>
/// Keeps every player's unique id counters identical.
///
/// The counters are recorded when a game is loaded in a session. Applying them raises each counter to at
/// least one block above the recorded value (and to the next block boundary if it is already past that),
/// so every machine continues from the same numbers.
/// </summary>
public static class IdAlignment
{
    // Block sizes the counters are raised by: one for thing ids, one for all other counters.
    const int ThingStep = 1_000_000;
    const int OtherStep = 10_000;

    /// <summary>
    /// Null until a load in a session captures the counters. Apply consumes it once.
    /// </summary>
    static System.Collections.Generic.Dictionary<FieldInfo, int> loaded;

    public static void Clear() => loaded = null;

    [HarmonyLib.HarmonyPatch(typeof(UniqueIDsManager), nameof(UniqueIDsManager.ExposeData))]
    static class Patch_Capture
    {
        static void Postfix(UniqueIDsManager __instance)
        {
            // Runs after ExposeData, so the fields already hold the loaded values.
            if (Scribe.mode == LoadSaveMode.LoadingVars && Session.InSession) Capture(__instance);
        }
    }

    /// <summary>Records the current values of all id counters.</summary>
    public static void Capture(UniqueIDsManager ids)
    {
        loaded = Fields.ToDictionary(f => f, f => (int)f.GetValue(ids));
    }

    public static void Apply()
    {
        var ids = Find.UniqueIDsManager;
        if (ids == null || loaded == null)
        {
            PMPLog.Warning("Unique ID counters were not captured during the load; IDs may differ between players.");
            return;
        }

        foreach (var f in Fields)
        {
            int block = f.Name == "nextThingID" ? ThingStep : OtherStep;
            // For example, a loaded thing id of 1,234,567 gives a floor of 2,234,567. If the
            // counter is already at 2,500,000, it becomes 3,000,000.
            long floor = (loaded.TryGetValue(f, out int l) ? l : 0) + block;
            long here = (int)f.GetValue(ids);
            if (here >= floor) floor = (here / block + 1) * block;
            // The value is capped one below int.MaxValue.
            f.SetValue(ids, (int)System.Math.Min(floor, int.MaxValue - 1));
        }
        loaded = null;
    }

    /// <summary>
    /// This matches every int field named "next...", public or not. IdGuard indexes its saved
    /// values by position in this array.
    /// </summary>
    internal static readonly FieldInfo[] Fields = typeof(UniqueIDsManager).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        .Where(f => f.FieldType == typeof(int) && f.Name.StartsWith("next")).ToArray();
}
