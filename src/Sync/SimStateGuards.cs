using System;
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using Verse;

namespace ProgressionMP.Sync;

/// <summary>
/// Keeps the engine's id counters from drifting when code outside the simulation (a float menu, a cursor
/// preview) creates things between ticks. The counters are captured once per tick and any values taken
/// outside the simulation are put back.
/// </summary>
public static class IdGuard
{
    /// <summary>
    /// Parallel to IdAlignment.Fields by index.
    /// </summary>
    static int[] saved;

    public static void Clear() => saved = null;

    /// <summary>Called once per tick, after the previous tick and its queued actions have finished.</summary>
    public static void Capture()
    {
        var ids = Find.UniqueIDsManager;
        if (ids == null) { saved = null; return; }
        var f = IdAlignment.Fields;
        // Reallocated only when the field count differs.
        if (saved == null || saved.Length != f.Length) saved = new int[f.Length];
        for (int i = 0; i < f.Length; i++) saved[i] = (int)f[i].GetValue(ids);
    }

    public static void Restore()
    {
        var ids = Find.UniqueIDsManager;
        if (saved == null || ids == null) return;
        var f = IdAlignment.Fields;
        for (int i = 0; i < f.Length; i++)
        {
            int now = (int)f[i].GetValue(ids);
            // Any difference is put back, whether up or down. Restore must run before the tick's
            // own simulation, or the simulation's ids would be rolled back too.
            if (now == saved[i]) continue;
            f[i].SetValue(ids, saved[i]); // always, so this side cannot outrun the other
            // reported is never cleared, not even by Clear, so each counter is logged once per
            // process.
            if (reported.Add(f[i].Name))
                PMPLog.Message($"Code outside the simulation took {now - saved[i]} {f[i].Name} value(s) (for example a float menu or a cursor preview). They were given back so every player keeps the same counter. (Logged once per counter.)");
        }
    }
    static readonly HashSet<string> reported = new HashSet<string>();
}

/// <summary>
/// Map state that is normally updated per frame (power nets, regions and rooms, glow grid, sky glow) is
/// refreshed right before each tick, so whether a frame update has run yet does not change what the tick
/// sees. The refresh runs under a fixed random seed so it does not advance the shared random stream.
/// </summary>
public static class FrameState
{
    /// <summary>
    /// A lookup that fails leaves its accessor null, and BeforeTick then skips that step.
    /// </summary>
    static AccessTools.FieldRef<SkyManager, float> fr_skyGlow;
    static AccessTools.FieldRef<SkyManager, SkyTarget> fr_curSky;
    static Func<SkyManager, SkyTarget> skyTarget;
    static bool warned;

    public static void Init()
    {
        try { fr_skyGlow = AccessTools.FieldRefAccess<SkyManager, float>("curSkyGlowInt"); }
        catch { }
        try { fr_curSky = AccessTools.FieldRefAccess<SkyManager, SkyTarget>("curSky"); }
        catch { }
        var m = AccessTools.Method(typeof(SkyManager), "CurrentSkyTarget");
        if (m != null) skyTarget = AccessTools.MethodDelegate<Func<SkyManager, SkyTarget>>(m);
        PMPLog.Message("Frame-updated map state is refreshed every tick (sky glow " + (fr_skyGlow != null && skyTarget != null ? "on" : "MISSING") + ", lights, power nets, regions).");
    }

    /// <summary>Runs before each tick, under a fixed random seed.</summary>
    public static void BeforeTick()
    {
        var maps = Find.Maps;
        if (maps == null) return;
        // PopState in the finally block restores the shared stream even if a refresh throws.
        Rand.PushState(0x51C0FFEE);
        try
        {
            for (int i = 0; i < maps.Count; i++)
            {
                var m = maps[i];
                if (m == null || m.Disposed) continue;
                // A failure on one map does not stop the others. Only the first failure is logged.
                try
                {
                    m.powerNetManager?.UpdatePowerNetsAndConnections_First();
                    m.regionGrid?.UpdateClean();
                    m.regionAndRoomUpdater?.TryRebuildDirtyRegionsAndRooms();
                    m.glowGrid?.GlowGridUpdate_First();
                    // Sky glow is refreshed only when both the target method and the glow field
                    // were found. curSky is set only when its field was found.
                    if (m.skyManager != null && skyTarget != null && fr_skyGlow != null)
                    {
                        // Glow is set straight to the current target's glow.
                        var sky = skyTarget(m.skyManager); if (fr_curSky != null) fr_curSky(m.skyManager) = sky; fr_skyGlow(m.skyManager) = sky.glow;
                    }
                }
                catch (Exception e) { if (!warned) { warned = true; PMPLog.Warning("Could not refresh frame-updated map state before a tick: " + e); } }
            }
        }
        finally { Rand.PopState(); }
    }
}

/// <summary>
/// FloatMenuMakerMap.makingFor is a static set by the player's interface, not part of the simulation.
/// It is cleared for the duration of the simulation and restored afterwards.
/// </summary>
public static class SimStatics
{
    static Pawn savedMakingFor;
    /// <summary>
    /// Not reentrant: a second Enter before Exit saves null. Exit without Enter leaves makingFor
    /// null.
    /// </summary>
    public static void Enter() { savedMakingFor = FloatMenuMakerMap.makingFor; FloatMenuMakerMap.makingFor = null; }
    public static void Exit() { FloatMenuMakerMap.makingFor = savedMakingFor; savedMakingFor = null; }
}
