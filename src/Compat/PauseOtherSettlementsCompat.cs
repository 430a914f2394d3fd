/*
 * Makes the Pause Other Settlements Simulation mod agree across lockstep clients. Its "should this
 * map be simulated" check and world tick stop reading the local current map, and any map a player
 * is viewing is forced to simulate. Its pause and rename calls are registered as synced methods.
 * Its settings are read as plain fields, and any edit in its settings windows is undone locally
 * and re-sent by the host as a command. ExecSettings then applies the edit on every client.
 * BeforeLoad empties the mod's static simulation caches so state from a previous game is not
 * reused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ProgressionMP.Net;
using ProgressionMP.Sync;
using RimWorld;
using Verse;

namespace ProgressionMP.Compat
{
    /// <summary>
    /// Pause Other Settlements Simulation keys its pausing off "the current map" and off its
    /// own settings, so maps a player is viewing are always simulated, and its pause calls and
    /// settings go through lockstep.
    /// </summary>
    public sealed class PauseOtherSettlementsCompat : CompatModule
    {
        public override string Name => "Pause Other Settlements Simulation";
        public override string PackageId => "esvn.pauseothersettlementssimulation";

        private static Type worldCompType;
        private static FieldInfo lastCurrentMap;

        public override void Init()
        {
            var h = PMPMod.Harmony;
            Type simManager = AccessTools.TypeByName("PauseOtherSettlementsSimulation.SimulationManager");
            worldCompType = AccessTools.TypeByName("PauseOtherSettlementsSimulation.CustomNameWorldComponent");
            // Both types are required; the other lookups below are optional and skipped when
            // missing.
            if (simManager == null || worldCompType == null)
                throw new Exception("SimulationManager or CustomNameWorldComponent not found");

            // Simulate any map a player is viewing; the mod otherwise reads the local client's
            // selected map, which differs between clients.
            var shouldSim = AccessTools.Method(simManager, "ShouldSimulateMap");
            // The prefix decides the viewed-map case first; the transpiler makes the remaining
            // current-map reads see null while the map context is active.
            h.Patch(shouldSim,
                prefix: new HarmonyMethod(typeof(PauseOtherSettlementsCompat), nameof(ShouldSimulatePrefix)) { priority = Priority.First },
                transpiler: new HarmonyMethod(typeof(MapContext), nameof(MapContext.NullWhenActiveTranspiler)));
            // Its world-component tick reads the current map as well.
            MapContext.Patch(
                AccessTools.Method(worldCompType, "WorldComponentTick"),
                nameof(MapContext.NullWhenActiveTranspiler), "Pause Other Settlements tick");
            // The mod's remembered map is reset by ReapplyPauseStates whenever the set of viewed
            // maps changes or settings arrive.
            lastCurrentMap = AccessTools.Field(worldCompType, "lastCurrentMap");
            MapViews.Changed += ReapplyPauseStates;

            // Route the public pause and naming calls through lockstep.
            SyncMethods.Register(simManager, "SetSettlementPaused");
            SyncMethods.Register(simManager, "SetAnomalyMapPaused");
            Type caravans = AccessTools.TypeByName("PauseOtherSettlementsSimulation.CaravanSimulationSystem");
            if (caravans != null) SyncMethods.Register(caravans, "SetCaravanPaused");
            SyncMethods.Register(worldCompType, "SetCustomName");

            // Only fields that exist are kept; BeforeLoad clears each by calling its parameterless
            // Clear through reflection.
            foreach (string f in new[] { "mapsCurrentlyPaused", "mapSimulationCache" })
            {
                var fi = AccessTools.Field(simManager, f);
                if (fi != null) staticCaches.Add(fi);
            }
            cacheTick = AccessTools.Field(simManager, "simulationCacheTick");

            // Synchronize the settings as plain values.
            var coreType = AccessTools.TypeByName("PauseOtherSettlementsSimulation.PauseOtherSettlementsSimulation");
            settingsGetter = coreType == null ? null : AccessTools.Property(coreType, "Settings");
            Type settingsType = settingsGetter?.PropertyType;
            if (settingsType != null)
            {
                // Only public instance fields of type bool, int, float or enum are synced. Ordinal
                // name order keeps the list stable within a run, so the snapshot array lines up
                // index for index.
                simSettings = settingsType.GetFields(BindingFlags.Public | BindingFlags.Instance)
                    .Where(f => f.FieldType == typeof(bool) || f.FieldType == typeof(int) || f.FieldType == typeof(float) || f.FieldType.IsEnum)
                    .OrderBy(f => f.Name, StringComparer.Ordinal)
                    .ToList();

                // The handler name ties the sent command to ExecSettings on every client.
                CommandHandlers.Register(SettingsHandler, ExecSettings);

                // Changes made in either settings window are sent as a command.
                foreach (string n in new[]
                {
                    "PauseOtherSettlementsSimulation.Window_QuickSettings",
                    "PauseOtherSettlementsSimulation.MainTabWindow_PauseSim",
                })
                {
                    Type t = AccessTools.TypeByName(n);
                    var dw = t == null ? null : AccessTools.DeclaredMethod(t, "DoWindowContents");
                    // The prefix snapshots the settings before the window draws, and the postfix
                    // compares against that snapshot after drawing.
                    if (dw != null)
                        h.Patch(dw, prefix: new HarmonyMethod(typeof(PauseOtherSettlementsCompat), nameof(SettingsPrefix)), postfix: new HarmonyMethod(typeof(PauseOtherSettlementsCompat), nameof(SettingsPostfix)));
                }
            }
        }

        public override void BeforeLoad()
        {
            // Errors are swallowed per field, so one cache that cannot be cleared does not stop
            // the others.
            foreach (var f in staticCaches) { try { f.GetValue(null)?.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(f.GetValue(null), null); } catch { } }
            // Only written when the field really is an int, so SetValue cannot throw on a type
            // mismatch.
            try { if (cacheTick != null && cacheTick.FieldType == typeof(int)) cacheTick.SetValue(null, -1); } catch { }
        }

        // ---------------- simulation gating ----------------

        private static readonly List<FieldInfo> staticCaches = new();
        private static FieldInfo cacheTick;

        private static bool ShouldSimulatePrefix(Map __0, ref bool __result)
        {
            // Returning true lets the mod's own logic run; it is overridden only in lockstep for a
            // map some player is viewing.
            if (!Lockstep.Active || !MapViews.AnyPlayerViewing(__0)) return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// Points the mod's remembered current map back at the first map.
        /// </summary>
        private static void ReapplyPauseStates()
        {
            // Nothing to do before a world and at least one map exist.
            if (lastCurrentMap == null || Find.World == null || Find.Maps.Count == 0) return;
            // The component is found by exact type, so subclasses are not matched.
            var comp = Find.World.components.FirstOrDefault(c => c.GetType() == worldCompType);
            if (comp != null) lastCurrentMap.SetValue(comp, Find.Maps[0]);
        }

        private static PropertyInfo settingsGetter;
        private static List<FieldInfo> simSettings;

        private static object Settings => settingsGetter?.GetValue(null);

        private static object[] snapshot;
        private static void SettingsPrefix()
        {
            // Cleared first so a postfix never compares against a snapshot from an earlier frame.
            snapshot = null;
            object settings = Settings;
            if (!Lockstep.Active || settings == null) return;
            // Values are boxed copies, so later edits to the settings object do not change them.
            snapshot = simSettings.Select(f => f.GetValue(settings)).ToArray();
        }

        private static void SettingsPostfix()
        {
            object settings = Settings;
            object[] before = snapshot;
            snapshot = null;
            // Without a snapshot, such as outside lockstep, edits made in the window stay local.
            if (before == null || settings == null || !Lockstep.Active) return;

            var values = new ByteWriter();
            int count = 0;
            for (int i = 0; i < simSettings.Count; i++)
            {
                object now = simSettings[i].GetValue(settings);
                // Equals compares the boxed values by value. For example, a bool flipped from
                // false to true differs and is sent as its name plus "True".
                if (Equals(now, before[i])) continue;
                // Undo the change locally; it is applied through the command so every player gets it.
                simSettings[i].SetValue(settings, before[i]);
                count++;
                values.WriteString(simSettings[i].Name);
                // Invariant culture keeps floats such as 1.5 as "1.5" whatever the local locale,
                // matching the parse in ExecSettings.
                values.WriteString(Convert.ToString(now, CultureInfo.InvariantCulture));
            }
            if (count == 0) return;
            // The change has already been reverted above, so a non-host's edit is dropped with a
            // message.
            if (!Session.IsHost) { Messages.Message("Progression Multiplayer: every player uses the host's Pause Other Settlements settings. Ask the host to change them.", MessageTypeDefOf.RejectInput, false); return; }
            var w = new ByteWriter();
            // Payload is the changed-field count followed by one nested blob of name/value string
            // pairs.
            w.WriteInt(count);
            w.WriteBytes(values.ToArray());
            Session.SendCommand(SettingsHandler, w.ToArray());
        }

        private static void ExecSettings(SyncCommand cmd, ByteReader r)
        {
            int count = r.ReadInt();
            var values = new ByteReader(r.ReadBytes());
            object settings = Settings;
            for (int n = 0; n < count; n++)
            {
                string name = values.ReadString();
                string text = values.ReadString();
                // Names are matched by field name, not by index, so a field this client lacks is
                // skipped.
                FieldInfo f = simSettings?.FirstOrDefault(x => x.Name == name);
                if (f == null || settings == null) continue;
                try
                {
                    // Enums are parsed from their name text; other types use Convert.ChangeType,
                    // so "True" becomes true and "1.5" becomes 1.5f. A parse failure only logs and
                    // moves on.
                    object value = f.FieldType.IsEnum ? Enum.Parse(f.FieldType, text) : Convert.ChangeType(text, f.FieldType, CultureInfo.InvariantCulture);
                    f.SetValue(settings, value);
                }
                catch (Exception e) { PMPLog.Warning("Pause Other Settlements setting " + name + ": " + e.Message); }
            }
            // Re-points the mod at the first map after the new settings are applied.
            ReapplyPauseStates();
        }

        private const string SettingsHandler = "pmp.pos.settings";
    }
}
