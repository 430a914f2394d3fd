/*
 * Records changes to the world in two modes, chosen by Lockstep state on each patched call.
 * Outside the deterministic stream, while playing, the hooks call Record, which stores one line
 * per distinct change and caller and counts repeats. Inside that stream, spawns, removals and
 * filth changes go to a rolling spawn log through LogSpawn, and those made while RandIsolation is
 * isolating also go to RecordCosmetic. Init installs the Harmony hooks once, Reset clears the
 * collected lines between sessions, and the three Append methods copy them into a report. All of
 * this state is static, shared by every hook, and kept without locks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace ProgressionMP.Sync;

/// <summary>
/// Records changes to the world that were made from outside the simulation: spawning,
/// removing, moving, designating, forbidding, drafting, making a reservation, thickening
/// or thinning filth.
/// <para>
/// Inside the deterministic simulation it keeps a rolling log of spawns and removals
/// instead, and notes separately what happened while the random stream was isolated.
/// </para>
/// <para>
/// Read-only: none of these patches changes what anything does. They are installed once
/// and checked against <c>Session.Loading</c>, so nothing is recorded outside a session.
/// </para>
/// </summary>
public static class SimWatch
{
    // 400 distinct lines over a session is already far more than a report can carry.
    const int MaxLines = 400;
    static readonly List<string> lines = new();
    /// <summary>
    /// Maps a change's full key (kind, text and caller chain) to its position in lines, so a repeat
    /// only raises the matching lineCounts entry.
    /// </summary>
    static readonly Dictionary<string, int> lineIndex = new();  // signature -> its one line
    static readonly List<int> lineCounts = new();               // parallel to lines
    static int total;
    /// <summary>
    /// Keys whose console warning was already written; Record and RecordCosmetic share it, with a
    /// "cosmetic " prefix keeping their keys apart. Reset leaves it as it is, so a kind and caller
    /// already warned about stays silent in later sessions.
    /// </summary>
    static readonly HashSet<string> logged = new();

    // Every spawn and removal inside the simulation in the last stretch of the session, in order.
    const int SpawnLogSize = 1500;
    /// <summary>
    /// Trimmed back to SpawnLogSize only after it passes 1700 entries, so the RemoveRange cost is
    /// paid once per 200 additions.
    /// </summary>
    static readonly List<string> spawnLog = new();

    public static void Reset()
    {
        lines.Clear(); lineIndex.Clear(); lineCounts.Clear(); total = 0; spawnLog.Clear();
        cosmetic.Clear(); cosmeticCounts.Clear();
    }

    // What happened while the random stream was isolated, kept per kind and caller in its
    // own list.
    static readonly List<string> cosmetic = new();
    static readonly Dictionary<string, int> cosmeticCounts = new();
    public static void RecordCosmetic(string kind, string what)
    {
        try
        {
            // Cosmetic keys use the caller chain without plumbing, so the same change reached
            // through different spawn wrappers counts as one kind and caller.
            var where = Where(8, true);
            string key = kind + " <- " + where;
            // A repeat is only counted; it adds no second line and writes no second warning.
            if (cosmeticCounts.TryGetValue(key, out int n)) { cosmeticCounts[key] = n + 1; return; }
            cosmeticCounts[key] = 1;
            // Only the first 200 distinct keys keep a line, but keys past that are still counted
            // and still warned about once.
            if (cosmetic.Count < 200)
                cosmetic.Add(key + "|" + $"tick {Find.TickManager?.TicksGame ?? -1} {kind}: {what}" + "   <- " + where);
            if (logged.Add("cosmetic " + key))
                PMPLog.Warning($"[desync watch] {kind} by effect/sound code inside the simulation: " +
                    $"{what}. Code: {where}. (Logged once per kind and caller.)");
        }
        catch { }   // it is a debugging aid, and what it watches is fragile by nature
    }

    /// <summary>The changes made while the random stream was isolated, first of each kind
    /// and caller, with how often it happened.</summary>
    public static void AppendCosmetic(StringBuilder sb)
    {
        if (cosmetic.Count == 0) { sb.AppendLine("(none: good)"); return; }
        foreach (var kv in cosmetic)
        {
            int i = kv.IndexOf('|');
            var key = kv.Substring(0, i);
            // The fallback of 1 covers a line whose key has no count, and prints it without a
            // prefix.
            int n = cosmeticCounts.TryGetValue(key, out int c) ? c : 1;
            sb.Append(n > 1 ? n + "x (first) " : "").AppendLine(kv.Substring(i + 1));
        }
    }

    static void LogSpawn(string text)
    {
        var ctx = JobAudit.ContextLabel();
        // The stack walk is only paid for when detailed reports are asked for.
        string where = PMPMod.Settings.detailedDesyncReports ? "   <- " + Where(8, true) : "";
        // The tick is -1 when there is no TickManager.
        spawnLog.Add($"tick {Find.TickManager?.TicksGame ?? -1} [{ctx}] {text}{where}");
        // With SpawnLogSize at 1500, the 1701st entry brings the list back to the newest 1500.
        if (spawnLog.Count > SpawnLogSize + 200)
            spawnLog.RemoveRange(0, spawnLog.Count - SpawnLogSize);
    }

    public static void AppendSpawnLog(StringBuilder sb)
    {
        if (spawnLog.Count == 0) { sb.AppendLine("(none)"); return; }
        foreach (var l in spawnLog) sb.AppendLine(l);
    }

    /// <summary>Inside the deterministic simulation stream: a change is supposed to be deterministic here.</summary>
    static bool InSimWatch => Lockstep.Active && Lockstep.InDeterministic && !Session.Loading;

    /// <summary>
    /// Changes count as made from outside the simulation only in a running lockstep session,
    /// outside the deterministic stream, not during loading, and only in the Playing state.
    /// </summary>
    static bool Watching =>
        Lockstep.Active && !Lockstep.InDeterministic && !Session.Loading &&
        Current.ProgramState == ProgramState.Playing;

    public static void Init()
    {
        // Captured by the local Hook function, which raises it only for each patch that succeeded,
        // so the message reports the hooks that were actually installed.
        int n = 0;
        Hook(AccessTools.Method(typeof(Thing), "SpawnSetup"), postfix: "Post_Spawn");
        Hook(AccessTools.Method(typeof(Thing), "DeSpawn"), prefix: "Pre_DeSpawn");
        Hook(AccessTools.PropertySetter(typeof(Thing), "Position"), prefix: "Pre_Position");
        Hook(AccessTools.Method(typeof(ReservationManager), "Reserve"), postfix: "Post_Reserve");
        Hook(AccessTools.Method(typeof(ReservationManager), "Release"), prefix: "Pre_Release");
        Hook(AccessTools.Method(typeof(Filth), "ThickenFilth"), prefix: "Pre_Thicken");
        Hook(AccessTools.Method(typeof(Filth), "ThinFilth"), prefix: "Pre_Thin");
        Hook(AccessTools.Method(typeof(DesignationManager), "AddDesignation"), prefix: "Pre_AddDesignation");
        Hook(AccessTools.Method(typeof(DesignationManager), "RemoveDesignation"), prefix: "Pre_RemoveDesignation");
        Hook(AccessTools.PropertySetter(typeof(CompForbiddable), "Forbidden"), prefix: "Pre_Forbidden");
        Hook(AccessTools.PropertySetter(typeof(Pawn_DraftController), "Drafted"), prefix: "Pre_Drafted");

        PMPLog.Message($"World changes made outside the simulation are recorded for desync reports ({n} hooks).");

        void Hook(MethodBase m, string prefix = null, string postfix = null)
        {
            if (m == null) return;
            // Priority.Last puts these prefixes after the others, so __runOriginal already shows
            // whether an earlier prefix has skipped the original method.
            try { PMPMod.Harmony.Patch(m, prefix == null ? null : new HarmonyMethod(typeof(SimWatch), prefix) { priority = Priority.Last },
                                  postfix == null ? null : new HarmonyMethod(typeof(SimWatch), postfix) { priority = Priority.Last }); n++; }
            catch (Exception e) { PMPLog.Warning($"Could not watch {m.DeclaringType?.Name}.{m.Name}: {e.Message}"); }
        }
    }

    /// <summary>Cosmetic effects: allowed, and never worth a report line.</summary>
    static bool Cosmetic(Thing t)
    {
        // Null is treated as cosmetic so that the hooks never record or dereference a missing
        // thing.
        if (t == null || t is Mote) return true;
        return t.def?.category == ThingCategory.Mote;
    }

    public static void Record(string kind, string what)
    {
        try
        {
            total++;
            // Once 400 distinct lines are held and more than 20,000 changes have been seen, every
            // call returns at this point, so even the counts of lines already listed stop growing.
            if (lines.Count >= MaxLines && total > 20_000) return;
            var where = Where(6, false);
            var key = kind + " " + what + " <- " + where;
            int tick = Find.TickManager?.TicksGame ?? -1;
            if (lineIndex.TryGetValue(key, out int idx))
            {
                lineCounts[idx]++;                       // repeats are counted, not re-listed
                return;
            }
            else if (lines.Count < MaxLines)
            {
                lineIndex[key] = lines.Count;
                lines.Add($"tick {tick} {kind}: {what}" + "   <- " + where);
                lineCounts.Add(1);
            }
            // The warning key leaves out the change text, so the console gets one warning per kind
            // and caller while the report keeps each distinct change.
            var logKey = kind + " <- " + where;
            if (logged.Add(logKey))
                PMPLog.Warning($"[desync watch] {kind} outside the simulation (this machine only): " +
                    $"{what}. Code: {where}. (Logged once per kind and caller; the desync report lists them all.)");
        }
        catch { }
    }

    /// <summary>
    /// The callers, nearest first, skipping this file and Harmony's own wrappers. With
    /// <paramref name="skipPlumbing"/>, consecutive repeats and the spawning plumbing are left out.
    /// </summary>
    static string Where(int maxKept = 6, bool skipPlumbing = false)
    {
        try
        {
            // The skip count is fixed, so the frames left out depend on how deep Where sits below
            // the hook; any frames of this class that remain are dropped by the type check below.
            var frames = new StackTrace(3, false).GetFrames();   // skip Where and the patch wrapper
            if (frames == null) return "?";
            var sb = new StringBuilder(200);
            int kept = 0;
            string lastShown = null;
            for (int i = 0; i < frames.Length && kept < maxKept; i++)
            {
                var m = frames[i].GetMethod();
                if (m == null) continue;
                var t = m.DeclaringType;
                if (t == typeof(SimWatch) || t == typeof(JobAudit) || t == typeof(RandIsolation)) continue;
                string name = m.Name;
                // Frames with no declaring type have their name cut at "_Patch", so
                // "SpawnSetup_Patch1" becomes "SpawnSetup"; a name that starts with "_Patch" is
                // left whole, because k must be above zero.
                if (t == null) { int k = name.IndexOf("_Patch", StringComparison.Ordinal); if (k > 0) name = name.Substring(0, k); }
                string shown = t != null ? t.Name + "." + name : name;
                if (skipPlumbing)
                {
                    // Consecutive repeats of a shown name are cut.
                    if (shown == lastShown) continue;
                    // lastShown is updated before the plumbing test, so a run of the same plumbing
                    // frame is also dropped as a whole.
                    lastShown = shown;
                    if (name == "SpawnSetup" || name == "PostSpawnSetup" || name == "DeSpawn" ||
                        shown == "GenSpawn.Spawn" || shown == "Thing.Destroy" || shown == "ThingWithComps.Destroy" ||
                        shown == "Filth.ThickenFilth") continue;
                }
                if (kept > 0) sb.Append(" < ");
                sb.Append(shown);
                kept++;
            }
            return sb.ToString();
        }
        catch { return "?"; }
    }

    static void Post_Spawn(Thing __instance)
    {
        // Projectiles are left out of the spawn log, but not out of Record below, so a projectile
        // spawned outside the simulation is still listed.
        if (InSimWatch && !Cosmetic(__instance) && __instance is not Projectile)
        {
            try { LogSpawn($"spawned {__instance.ThingID} @{__instance.Position}{(__instance is Filth f ? " t" + f.thickness : "")}"); }
            catch { }
            if (RandIsolation.Isolating) RecordCosmetic("spawned", $"{__instance.ThingID} @{__instance.Position}");
        }
        // This runs after the branch above and not instead of it; the two flags differ on
        // InDeterministic, so at most one of the two branches records a given call.
        if (!Watching || Cosmetic(__instance)) return;
        Record("spawned", $"{__instance.ThingID} @{__instance.Position}");
    }

    static void Pre_DeSpawn(Thing __instance)
    {
        if (InSimWatch && !Cosmetic(__instance) && __instance is not Projectile)
        {
            try { LogSpawn($"removed {__instance.ThingID} @{__instance.Position}"); }
            catch { }
            if (RandIsolation.Isolating) RecordCosmetic("removed", $"{__instance.ThingID} @{__instance.Position}");
        }
        if (!Watching || Cosmetic(__instance)) return;
        Record("despawned", $"{__instance.ThingID} @{__instance.Position}");
    }

    static void Pre_Position(Thing __instance, IntVec3 value)
    {
        if (!Lockstep.Active || Lockstep.InDeterministic) return;
        // A setter call that leaves Position unchanged, or one on an unspawned thing, is not a
        // move and is not recorded.
        if (!Watching || !__instance.Spawned || Cosmetic(__instance) || __instance.Position == value) return;
        Record("moved", $"{__instance.ThingID} {__instance.Position} -> {value}");
    }

    /// <summary>
    /// Only pawns, targets and jobs among the arguments are named; any other argument adds nothing
    /// to the line.
    /// </summary>
    static string DescribeArgs(object[] args)
    {
        var parts = new List<string>();
        foreach (var a in args)
        {
            if (a is Pawn p) parts.Add(p.ThingID);
            else if (a is LocalTargetInfo ti) parts.Add(ti.HasThing ? ti.Thing.ThingID : ti.Cell.ToString());
            else if (a is Job j) parts.Add(JobAudit.Describe(j));
        }
        return string.Join(" ", parts);
    }

    static void Post_Reserve(object[] __args, bool __result)
    {
        // A Reserve call that returned false changed nothing, so it is not recorded.
        if (!__result || !Watching) return;
        Record("reserved", DescribeArgs(__args));
    }

    static void Pre_Release(object[] __args)
    {
        if (!Watching) return;
        Record("released reservation", DescribeArgs(__args));
    }

    static void Pre_Thicken(Filth __instance)
    {
        if (InSimWatch)
        {
            try { LogSpawn($"filth thickened {__instance.ThingID} @{__instance.Position} t{__instance.thickness}"); }
            catch { }
            if (RandIsolation.Isolating) RecordCosmetic("filth thickened", $"{__instance.ThingID} @{__instance.Position}");
        }
        if (!Watching) return;
        Record("filth thickened", $"{__instance.ThingID} @{__instance.Position} t{__instance.thickness}");
    }

    static void Pre_Thin(Filth __instance)
    {
        // Thinning goes to the spawn log only; unlike thickening, it is not also passed to
        // RecordCosmetic while isolating.
        if (InSimWatch)
            try { LogSpawn($"filth thinned {__instance.ThingID} @{__instance.Position} t{__instance.thickness}"); }
            catch { }
        if (!Watching) return;
        Record("filth thinned", $"{__instance.ThingID} @{__instance.Position} t{__instance.thickness}");
    }

    static void Pre_AddDesignation(Designation newDes)
    {
        if (!Watching || newDes == null) return;
        Record("designation added", newDes.def?.defName + " on " + (newDes.target.HasThing ? newDes.target.Thing.ThingID : newDes.target.Cell.ToString()));
    }

    static void Pre_RemoveDesignation(Designation des)
    {
        if (!Watching || des == null) return;
        Record("designation removed", des.def?.defName + " on " + (des.target.HasThing ? des.target.Thing.ThingID : des.target.Cell.ToString()));
    }

    static void Pre_Forbidden(CompForbiddable __instance, bool value, bool __runOriginal)
    {
        // When an earlier prefix skipped the setter, or the value is already the current one,
        // nothing changes, so nothing is recorded.
        if (!__runOriginal || !Watching || __instance.Forbidden == value) return;
        Record("forbid changed", $"{__instance.parent?.ThingID} -> {value}");
    }

    static void Pre_Drafted(Pawn_DraftController __instance, bool value, bool __runOriginal)
    {
        if (!__runOriginal || !Watching || __instance.Drafted == value) return;
        Record("draft changed", $"{__instance.pawn?.ThingID} -> {value}");
    }

    public static void Append(StringBuilder sb)
    {
        if (lines.Count == 0) { sb.AppendLine("(none: good)"); return; }
        sb.AppendLine($"{total} change(s) in all, {lines.Count} distinct (first time each was seen; 'Nx' is how often):");
        // Lines and lineCounts share their indexes, so the count printed in front of a line is the
        // one for its own key.
        for (int i = 0; i < lines.Count; i++)
            sb.Append(lineCounts[i] > 1 ? lineCounts[i] + "x " : "").AppendLine(lines[i]);
        // Because the list is full, some distinct changes are missing from it, even though total
        // still counts them up to the 20,000 limit.
        if (lines.Count >= MaxLines) sb.AppendLine("(list cut short)");
    }
}
