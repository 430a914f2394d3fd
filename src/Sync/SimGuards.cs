/*
 * Installs Harmony patches that stop code running outside the lockstep simulation, such as UI and
 * input code, from changing state the peers must agree on, and relays host-side settings changes
 * as session commands. Wealth recounts are skipped and StatWorker's temporary cache is emptied and
 * then restored around reads while OutsideSim holds. Need starting levels are drawn under a random
 * state pushed in a prefix and popped in a finalizer. Play settings changed during a UI pass are
 * reverted in the postfix and sent as a command, which ExecPlaySettings applies. Mod settings
 * follow the settings dialog: the host pauses while it is open and sends them on close, and a
 * client's edits are replaced on close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using Verse;
using ProgressionMP.Compat;
using ProgressionMP.Net;

namespace ProgressionMP.Sync;

/// <summary>Guards that keep code running outside the simulation from disturbing the shared
/// random state and caches. They also relay play settings and mod settings from the host to
/// every peer.</summary>
public static class SimGuards
{
    /// <summary>
    /// These ids both register the handlers and name the outgoing commands, so sending and
    /// receiving use the same string.
    /// </summary>
    private const string PlaySettingsHandler = "pmp.play";
    private const string ModSettingsHandler = "pmp.modsettings";

    /// <summary>Installs the patches and registers the command handlers.</summary>
    public static void Init()
    {
        var harmony = PMPMod.Harmony;
        // The method is looked up by name and patched only when it exists.
        var tempOffset = AccessTools.Method(typeof(CompTempControl), "RoundedToCurrentTempModeOffset");
        if (tempOffset != null)
            harmony.Patch(tempOffset, transpiler: new HarmonyMethod(typeof(InputVirtualizer), "TemperatureModeTranspiler"));
        // The incident type is resolved by name; if it or CanFireNowSub is missing, the transpiler
        // is not applied.
        var flooding = AccessTools.Method(AccessTools.TypeByName("RimWorld.IncidentWorker_SeasonalFlooding"), "CanFireNowSub");
        if (flooding != null)
            harmony.Patch(flooding, transpiler: new HarmonyMethod(typeof(SimGuards), nameof(FloodTranspiler)));

        // The prefix and postfix bracket each UIRootOnGUI call, so any play-settings change made
        // during that UI pass is seen by comparing the values before and after.
        harmony.Patch(
            AccessTools.Method(typeof(UIRoot_Play), nameof(UIRoot_Play.UIRootOnGUI)),
            prefix: new HarmonyMethod(typeof(SimGuards), nameof(PlaySettingsBefore)),
            postfix: new HarmonyMethod(typeof(SimGuards), nameof(PlaySettingsAfter)));
        CommandHandlers.Register(PlaySettingsHandler, ExecPlaySettings);

        // Mod settings changed in the settings dialog are sent to every peer when the dialog closes.
        harmony.Patch(AccessTools.DeclaredMethod(typeof(Dialog_ModSettings), "PostOpen") ?? AccessTools.Method(typeof(Window), "PostOpen"),
            postfix: new HarmonyMethod(typeof(SimGuards), nameof(ModSettingsOpened)));
        // When Dialog_ModSettings declares no override, the base Window method is patched, which
        // fires for every window; the postfixes therefore check the window type themselves.
        harmony.Patch(AccessTools.DeclaredMethod(typeof(Dialog_ModSettings), "PostClose") ?? AccessTools.Method(typeof(Window), "PostClose"),
            postfix: new HarmonyMethod(typeof(SimGuards), nameof(ModSettingsClosed)));
        CommandHandlers.Register(ModSettingsHandler, ExecModSettings);

        // Wealth recounts requested outside the simulation are skipped, so the UI cannot change
        // what the simulation sees.
        var skip = new HarmonyMethod(typeof(SimGuards), nameof(Prefix_WealthRecount)) { priority = Priority.First };
        // Priority.First makes this prefix run ahead of other prefixes on the same method.
        foreach (var name in new[] { "RecountIfNeeded", "ForceRecount" })
        {
            // A missing method is only logged; startup continues without that guard.
            if (AccessTools.Method(typeof(WealthWatcher), name) is MethodInfo recount)
                harmony.Patch(recount, prefix: skip);
            else
                PMPLog.Warning($"WealthWatcher.{name} not found: colony wealth read by the UI can desync the game.");
        }
        // StatWorker keeps recent values in its temporaryStatCache field. Empty it around any read
        // outside the simulation and put back what was there afterwards.
        f_tempStatCache = AccessTools.Field(typeof(StatWorker), "temporaryStatCache");
        // Only the (Thing, bool, int) overload is patched.
        var getValue = AccessTools.Method(typeof(StatWorker), nameof(StatWorker.GetValue), [typeof(Thing), typeof(bool), typeof(int)]);
        // Both lookups must succeed, because the prefix and finalizer read and write
        // f_tempStatCache directly.
        if (f_tempStatCache != null && getValue != null)
            harmony.Patch(getValue,
                prefix: new HarmonyMethod(typeof(SimGuards), nameof(Prefix_StatGetValue)) { priority = Priority.First },
                finalizer: new HarmonyMethod(typeof(SimGuards), nameof(Finalizer_StatGetValue)));
        else
            PMPLog.Warning("StatWorker's temporary stat cache not found: stat values read by the UI can desync the game.");
        // A need's starting level is drawn at random. Outside the simulation, give each draw a
        // random state seeded from the pawn and the need, so every peer draws the same value.
        var seeds = GenTypes.AllSubclassesNonAbstract(typeof(Need)).Concat(new[] { typeof(Need) });
        var seedLevel = new HarmonyMethod(typeof(SimGuards), nameof(Prefix_NeedInitialLevel)) { priority = Priority.First };
        var seedEnd = new HarmonyMethod(typeof(SimGuards), nameof(Finalizer_NeedInitialLevel));
        // Counts only patches that succeeded, for the log message below.
        int seeded = 0;
        foreach (var t in seeds)
        {
            // DeclaredMethod finds only a method declared on this exact type, so inherited methods
            // are not patched again under a subclass.
            var m = AccessTools.DeclaredMethod(t, "SetInitialLevel", Type.EmptyTypes);
            // Abstract or bodyless methods cannot be patched and are skipped.
            if (m == null || m.IsAbstract || m.GetMethodBody() == null)
                continue;
            // A failed patch is ignored and not counted.
            try { harmony.Patch(m, prefix: seedLevel, finalizer: seedEnd); ++seeded; }
            catch { }
        }
        PMPLog.Message($"Need starting levels are seeded per pawn outside the simulation ({seeded} need types).");
    }

    /// <summary>
    /// Reads the private pawn field of a Need.
    /// </summary>
    private static readonly AccessTools.FieldRef<Need, Pawn> needPawn = AccessTools.FieldRefAccess<Need, Pawn>("pawn");
    /// <summary>
    /// May be null, which the dialog postfixes handle with ?. and then return early.
    /// </summary>
    private static readonly FieldInfo dialogMod = AccessTools.Field(typeof(Dialog_ModSettings), "mod");

    /// <summary>
    /// Set in Init; the stat prefix and finalizer are installed only when it was found.
    /// </summary>
    private static FieldInfo f_tempStatCache;

    /// <summary>
    /// __state tells the finalizer whether a random state was pushed.
    /// </summary>
    private static void Prefix_NeedInitialLevel(Need __instance, out bool __state)
    {
        __state = false;
        // Inside deterministic simulation code without isolation, the simulation's own random
        // state is left in use; outside a session nothing is done.
        if (!Session.InSession || (Lockstep.Active && Lockstep.InDeterministic && !RandIsolation.Isolating)) return;
        Pawn pawn = null;
        // If the field read throws, pawn stays null and 0 is used for its id.
        try { pawn = needPawn(__instance); } catch { }
        // The seed combines the pawn's id and the need def's short hash, then XORs a constant. The
        // same pawn and need therefore give the same seed on each peer, and a missing pawn or def
        // contributes 0.
        Rand.PushState(Gen.HashCombineInt(pawn?.thingIDNumber ?? 0, __instance.def?.shortHash ?? 0) ^ 5127893);
        __state = true;
    }

    /// <summary>
    /// A finalizer runs even when the original throws. It pops only what the prefix pushed, keeping
    /// the Rand state stack balanced, and returns the exception unchanged so it is rethrown.
    /// </summary>
    private static Exception Finalizer_NeedInitialLevel(Exception __exception, bool __state)
    {
        if (__state) Rand.PopState();
        return __exception;
    }

    /// <summary>
    /// True while lockstep is active, the game is in play, and the code is either outside
    /// deterministic execution or under random isolation.
    /// </summary>
    private static bool OutsideSim =>
        Lockstep.Active && (!Lockstep.InDeterministic || RandIsolation.Isolating) && Current.ProgramState == ProgramState.Playing;

    /// <summary>
    /// Returning false skips the original recount.
    /// </summary>
    private static bool Prefix_WealthRecount()
    {
        return !OutsideSim;
    }

    /// <summary>
    /// The original starts with an empty cache, so it neither reads nor keeps values from
    /// simulation reads.
    /// </summary>
    private static void Prefix_StatGetValue(StatWorker __instance, out object __state)
    {
        __state = null;
        if (!OutsideSim) return;
        var cached = f_tempStatCache.GetValue(__instance);
        f_tempStatCache.SetValue(__instance, null);
        __state = cached;
    }

    /// <summary>
    /// __state is null both when nothing was saved and when the saved cache was null, so OutsideSim
    /// is checked again to decide whether to restore.
    /// </summary>
    private static Exception Finalizer_StatGetValue(Exception __exception, StatWorker __instance, object __state)
    {
        if (OutsideSim)
            f_tempStatCache.SetValue(__instance, __state);
        return __exception;
    }

    // The flooding check reads the tile selected on the world map; hand it the tile of the map
    // being evaluated instead.
    public static PlanetTile TileOfTarget(IncidentParms parms) => (parms?.target as Map)?.Tile ?? PlanetTile.Invalid;
    /// <summary>
    /// Each Find.WorldSelector getter call immediately followed by a SelectedTile getter call is
    /// rewritten into loading the incident parameters and calling TileOfTarget.
    /// </summary>
    public static IEnumerable<CodeInstruction> FloodTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var selectorGetter = AccessTools.PropertyGetter(typeof(Find), nameof(Find.WorldSelector));
        var tileGetter = AccessTools.PropertyGetter(typeof(WorldSelector), nameof(WorldSelector.SelectedTile));
        var accessor = AccessTools.Method(typeof(SimGuards), nameof(TileOfTarget));
        // If the return types differ, the loop never runs and the instructions are returned
        // unchanged.
        bool typesMatch = tileGetter != null && tileGetter.ReturnType == accessor.ReturnType;
        var code = instructions.ToList();
        // The bound stops one short because each check reads code[i + 1].
        for (int i = 0; typesMatch && i < code.Count - 1; i++)
            if (code[i].Calls(selectorGetter) && code[i + 1].Calls(tileGetter))
            {
                // Argument 0 of the instance method is the instance, so Ldarg_1 loads its first
                // parameter.
                code[i].opcode = OpCodes.Ldarg_1;
                code[i].operand = null;
                // The stack effect is unchanged: one value is pushed, then consumed by a call that
                // pushes the tile.
                code[i + 1].opcode = OpCodes.Call;
                code[i + 1].operand = accessor;
            }
        return code;
    }

    /// <summary>The play settings that affect the simulation.</summary>
    private static FieldInfo[] SimFields
    {
        get
        {
            // Computed on first use and then kept.
            if (simFields != null) return simFields;
            // Ordinal ordering gives a fixed index for each field, which lines up with the before
            // array.
            return simFields = typeof(PlaySettings).GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Where(f => f.Name is "autoHomeArea" or "autoRebuild" or "useWorkPriorities" || f.Name.StartsWith("defaultCareFor"))
                .Where(f => f.FieldType == typeof(bool) || f.FieldType.IsEnum)
                .OrderBy(f => f.Name, StringComparer.Ordinal).ToArray();
        }
    }
    private static FieldInfo[] simFields;
    /// <summary>
    /// Holds the value of each SimFields entry at the same index, taken from beforeOf.
    /// </summary>
    private static object[] before;
    private static PlaySettings beforeOf;

    /// <summary>Records the play settings before a frame so changes made by it can be detected.</summary>
    private static void PlaySettingsBefore()
    {
        // Cleared first so an earlier snapshot is never compared against a later frame.
        beforeOf = null;
        if (!Lockstep.Active || Current.Game?.playSettings == null) return;
        beforeOf = Current.Game.playSettings;
        // Allocated once with the length of SimFields and reused every frame.
        before ??= new object[SimFields.Length];
        for (int i = 0; i < SimFields.Length; i++)
            before[i] = SimFields[i].GetValue(beforeOf);
    }

    private static void PlaySettingsAfter()
    {
        PlaySettings ps = beforeOf;
        beforeOf = null;
        // If the game's PlaySettings object was replaced during the frame, the snapshot no longer
        // applies and nothing is sent.
        if (ps == null || !Lockstep.Active || Current.Game?.playSettings != ps) return;
        for (int i = 0; i < SimFields.Length; i++)
        {
            object now = SimFields[i].GetValue(ps);
            // Equals compares the boxed values, not the references.
            if (Equals(now, before[i])) continue;
            // The local change is undone; the new value takes effect only when the command runs.
            SimFields[i].SetValue(ps, before[i]);
            if (SimFields[i].Name == "useWorkPriorities") NotifyWorkPriorities();
            var w = new ByteWriter();
            w.WriteString(SimFields[i].Name);
            // A bool becomes 1 or 0 and an enum becomes its numeric value; an enum value of 2 is
            // sent as 2.
            w.WriteInt(Convert.ToInt32(now));
            // Each changed field is sent as its own command.
            Session.SendCommand(PlaySettingsHandler, w.ToArray());
        }
    }

    private static void ExecPlaySettings(SyncCommand cmd, ByteReader r)
    {
        string name = r.ReadString();
        int raw = r.ReadInt();
        // An unknown field name, or the lack of a game, makes the command do nothing.
        FieldInfo f = SimFields.FirstOrDefault(x => x.Name == name);
        PlaySettings ps = Current.Game?.playSettings;
        if (f == null || ps == null) return;
        // A nonzero value reads as true for a bool; for an enum, Enum.ToObject turns 2 back into
        // the member whose value is 2.
        f.SetValue(ps, f.FieldType == typeof(bool) ? raw != 0 : Enum.ToObject(f.FieldType, raw));
        if (name == "useWorkPriorities") NotifyWorkPriorities();
    }

    /// <summary>Tells the player's pawns that the work priorities flag changed.</summary>
    private static void NotifyWorkPriorities()
    {
        // Only living player-faction pawns that have work settings are notified.
        foreach (Pawn p in PawnsFinder.AllMapsWorldAndTemporary_Alive)
            if (p.Faction == Faction.OfPlayer && p.workSettings != null)
                p.workSettings.Notify_UseWorkPrioritiesChanged();
    }

    // ---- Mod settings -----------------------------------------------------------------------------
    // During a session every peer uses the host's mod settings. The host pauses while its settings
    // dialog is open and sends the settings when it closes; a client's changes are undone on close.

    private static void ModSettingsOpened(Window __instance)
    {
        // Windows other than the settings dialog, and this mod's own settings, are ignored.
        if (__instance is not Dialog_ModSettings || !Lockstep.Active || dialogMod?.GetValue(__instance) is not Mod mod || mod is PMPMod) return;
        if (!Session.IsHost)
        {
            Messages.Message("Progression Multiplayer: every player uses the host's mod settings during a session. Changes made here are undone when this window closes.", MessageTypeDefOf.CautionInput, false);
            return;
        }
        // The flag records that this code paused the game, so closing the dialog unpauses only in
        // that case.
        if (!Find.TickManager.Paused) { Find.TickManager.TogglePaused(); pausedForSettings = true; }
    }

    private static bool pausedForSettings;

    private static void ModSettingsClosed(Window __instance)
    {
        if (__instance is not Dialog_ModSettings || !Lockstep.Active || dialogMod?.GetValue(__instance) is not Mod mod || mod is PMPMod) return;
        if (!Session.IsHost)
        {
            // A client's edits are replaced by the host's values.
            ModSettingsMirror.ReapplyHost(mod);
            return;
        }
        // When CaptureOne returns null, nothing is sent.
        byte[] data = ModSettingsMirror.CaptureOne(mod);
        if (data != null) Session.SendCommand(ModSettingsHandler, data);
        // The game is unpaused only if it is still paused.
        if (pausedForSettings) { pausedForSettings = false; if (Find.TickManager.Paused) Find.TickManager.TogglePaused(); }
    }

    /// <summary>
    /// The payload is the byte array CaptureOne produced on the host, read back here as two strings
    /// in order.
    /// </summary>
    private static void ExecModSettings(SyncCommand cmd, ByteReader r) =>
        ModSettingsMirror.ApplyOne(r.ReadString(), r.ReadString());
}
