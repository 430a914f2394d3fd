/*
 * Shares the mod's gameplay settings and keeps Fulfill needs options per player. Settings travel
 * as invariant strings: ReadSettings formats the shared fields and ApplySettings parses them back,
 * so a set fits in a command and in the game component. On load the player's own values are backed
 * up before the saved set is applied. CheckSettings reverts any local edit to settingsApplied and,
 * on the host, queues it for FlushHostSettings, which sends "ps.settings" at most every 0.25 s;
 * ExecSettings applies it on every machine. Per-player need options are swapped into the mod's
 * statics by SwapNeedPrefs and saved through Encode and Decode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ProgressionMP.Net;
using ProgressionMP.Sync;
using RimWorld;
using UnityEngine;
using Verse;

namespace ProgressionMP.Compat;

public sealed partial class PerspectiveShiftCompat
{
    // ---------------- shared settings ----------------
    // The host's gameplay settings apply to every player for the session and are kept in the
    // save; a client's own values come back when the session ends.

    private static readonly string[] SharedSettingNames =
    {
        "grabRange", "enableSprinting", "enableSneaking",
        "sprintSpeedMultiplier", "sneakSpeedMultiplier", "moveSpeedMultiplier", "playerMoveSpeedCap",
        "workSpeedMultiplier", "shootAccuracyMultiplier", "disableAimingDelay",
        "requireHeldClickForJobs", "instantEquip", "disableDoubleClickEquip", "disableDoubleClickEat",
        "disableDoubleClickDrug", "disableDoubleClickRead",
        "sprintFoodDrain", "sprintSleepDrain",
        "noPlayerRestNeed", "noPlayerFoodNeed", "noPlayerHygieneNeed", "noPlayerBladderNeed",
        "noPlayerRecreationNeed", "noPlayerMentalBreaks",
        "totalFreedom", "allowNonHuman", "requirePawnInFaction",
        "sleepingPreventsVision", "disableCustomGizmos", "enableFulfillNeedsGizmo", "fishingMinigame"
    };

    /// <summary>
    /// Filled in InitInteractions from SharedSettingNames.
    /// </summary>
    private readonly List<FieldInfo> sharedSettingFields = new();

    /// <summary>
    /// Floats and doubles use round-trip "R" formatting with the invariant culture, so 1.5f becomes
    /// "1.5" on every machine and parses back to the same value; null becomes an empty string.
    /// </summary>
    private static string FormatSetting(object v) => v switch
    {
        float f => f.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        double d => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        IFormattable fo => fo.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        null => "",
        _ => v.ToString()
    };

    /// <summary>
    /// Any parse failure, or a type it does not handle, yields false with a null value. bool.Parse
    /// accepts the "True" and "False" that ToString writes.
    /// </summary>
    private static bool TryParseSetting(Type t, string s, out object value)
    {
        value = null;
        try
        {
            if (t == typeof(bool)) value = bool.Parse(s);
            else if (t == typeof(int)) value = int.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
            else if (t == typeof(float)) value = float.Parse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            else if (t == typeof(double)) value = double.Parse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            else if (t.IsEnum) value = Enum.Parse(t, s);
        }
        catch { value = null; }
        return value != null;
    }

    /// <summary>
    /// An empty dictionary when the settings object is not available.
    /// </summary>
    private Dictionary<string, string> ReadSettings()
    {
        var d = new Dictionary<string, string>();
        object ps = PsSettingsObj;
        if (ps == null) return d;
        foreach (FieldInfo f in sharedSettingFields)
            d[f.Name] = FormatSetting(f.GetValue(ps));
        return d;
    }

    /// <summary>
    /// A field absent from the values, or whose string fails to parse, keeps its current value.
    /// </summary>
    private void ApplySettings(Dictionary<string, string> values)
    {
        object ps = PsSettingsObj;
        if (ps == null || values == null) return;
        foreach (FieldInfo f in sharedSettingFields)
            if (values.TryGetValue(f.Name, out string s) && TryParseSetting(f.FieldType, s, out object v))
                f.SetValue(ps, v);
        // psSettings now points at the object written, so input sampling reads the applied values.
        psSettings = ps;
    }

    /// <summary>
    /// settingsApplied is the set in force for the session, settingsBackup the player's own values
    /// from before it, and pendingHostSettings a host edit waiting to be sent.
    /// </summary>
    private Dictionary<string, string> settingsApplied, settingsBackup, pendingHostSettings;
    private bool settingsBackupIsClient;
    private float lastSettingsSend, lastSettingsWarning;
    private int settingsCheckFrame;

    /// <summary>
    /// Only keys present in both are compared. A key in a but not in b is not a difference, so
    /// {"grabRange":"2"} equals {} but not {"grabRange":"3"}.
    /// </summary>
    private static bool SameSettings(Dictionary<string, string> a, Dictionary<string, string> b)
    {
        if (a == null || b == null) return ReferenceEquals(a, b);
        foreach (var kv in a) if (b.TryGetValue(kv.Key, out string v) && v != kv.Value) return false;
        return true;
    }

    private void SaveSharedSettings()
    {
        var comp = PMPGameComponent.Get();
        if (comp == null || sharedSettingFields.Count == 0) return;
        // Saves the set in force, or the current values when none is.
        comp.psSettings = settingsApplied != null ? new Dictionary<string, string>(settingsApplied) : ReadSettings();
    }

    private void LoadSharedSettings()
    {
        settingsApplied = null;
        pendingHostSettings = null;
        var comp = PMPGameComponent.Get();
        if (comp == null || sharedSettingFields.Count == 0) return;
        // With nothing saved, the host's current values become the session's set. A client keeps
        // settingsApplied null, so CheckSettings ignores it until ExecSettings arrives.
        if (comp.psSettings == null || comp.psSettings.Count == 0)
        {
            if (Session.IsHost) settingsApplied = ReadSettings();
            return;
        }
        // The backup is taken once per session, so a second load does not overwrite the player's
        // first values.
        if (settingsBackup == null)
        {
            settingsBackup = ReadSettings();
            // Only a client's backup is put back at session end; the host keeps its values.
            settingsBackupIsClient = !Session.IsHost;
        }
        ApplySettings(comp.psSettings);
        settingsApplied = new Dictionary<string, string>(comp.psSettings);
    }

    private void RestoreLocalSettings()
    {
        if (settingsBackup != null && settingsBackupIsClient)
        {
            ApplySettings(settingsBackup);
            // Write saves the restored values to the mod's settings file; failures are ignored.
            try { (PsSettingsObj as ModSettings)?.Write(); } catch { }
        }
        settingsBackup = null;
        settingsApplied = null;
        pendingHostSettings = null;
    }

    // Changes made in the mod's settings window are reverted at once; the host's go out as a command.
    private static Exception Finalizer_SettingsWindow(Exception __exception)
    {
        // Runs after each draw of the mod's settings window, so an edit is reverted the same
        // frame.
        try { Instance?.CheckSettings(); } catch { }
        return __exception;
    }

    private void CheckSettings()
    {
        // Nothing is enforced before a set is in force, or during a load.
        if (settingsApplied == null || !Lockstep.Active || Session.Loading) return;
        Dictionary<string, string> current = ReadSettings();
        if (SameSettings(current, settingsApplied)) return;
        // The local edit is undone at once. On the host it is kept as pending and comes back to
        // every machine, the host included, through ExecSettings.
        ApplySettings(settingsApplied);
        if (Session.IsHost) { pendingHostSettings = current; return; }
        // A client sees the warning at most once every 10 s.
        if (Time.realtimeSinceStartup - lastSettingsWarning > 10f)
        {
            lastSettingsWarning = Time.realtimeSinceStartup;
            Messages.Message("Multiplayer: Perspective Shift's gameplay settings (speeds, needs, grab range...) are set by the host for the session.", MessageTypeDefOf.RejectInput, false);
        }
    }

    private void FlushHostSettings()
    {
        // Only the host sends, at most every 0.25 s; the latest pending set wins.
        if (pendingHostSettings == null || !Session.IsHost || Time.realtimeSinceStartup - lastSettingsSend < 0.25f) return;
        ByteWriter w = new ByteWriter();
        // Payload: count, then key and value strings in pairs.
        w.WriteInt(pendingHostSettings.Count);
        foreach (var kv in pendingHostSettings) { w.WriteString(kv.Key); w.WriteString(kv.Value); }
        pendingHostSettings = null;
        lastSettingsSend = Time.realtimeSinceStartup;
        Session.SendCommand("ps.settings", w.ToArray());
    }

    private void ExecSettings(SyncCommand cmd, ByteReader r)
    {
        int n = r.ReadInt();
        Dictionary<string, string> values = new Dictionary<string, string>();
        for (int i = 0; i < n; i++) { string k = r.ReadString(); values[k] = r.ReadString(); }
        // The payload is read in full before the check; only commands from player id 0 are
        // applied.
        if (cmd.playerId != 0) return;
        // A game loaded without saved settings took no backup; the player's values are kept now.
        if (settingsBackup == null)
        {
            settingsBackup = ReadSettings();
            settingsBackupIsClient = !Session.IsHost;
        }
        ApplySettings(values);
        settingsApplied = values;
        var comp = PMPGameComponent.Get();
        // Stored in the game component, so the set goes into the save.
        if (comp != null) comp.psSettings = new Dictionary<string, string>(values);
        JobAudit.Note("ps.settings: host changed Perspective Shift settings");
        if (!Session.IsHost) RunLocal(() => Messages.Message("Multiplayer: the host changed Perspective Shift's gameplay settings.", MessageTypeDefOf.NeutralEvent, false));
    }

    // ---------------- Fulfill needs, per player ----------------
    // "Fulfill needs", "Return after fulfillment", the disabled needs and the thresholds are
    // statics of the mod, so with one shared copy each player's edits reached every avatar.
    // Each slot keeps its own set; the active set is copied in while its avatar is in scope,
    // and the sets are saved by player name.

    private bool NeedPrefsReady =>
        f_fulfillNeeds != null && f_returnAfter != null && f_disabledNeeds != null && f_needThresholds != null;

    /// <summary>
    /// The four static fields must all exist; otherwise the options stay shared and nothing is
    /// patched.
    /// </summary>
    private void InitNeedPrefs(Type stateType)
    {
        f_fulfillNeeds = AccessTools.Field(stateType, "fulfillNeeds");
        f_returnAfter = AccessTools.Field(stateType, "returnAfterFulfillment");
        f_disabledNeeds = AccessTools.Field(stateType, "disabledAutoNeeds");
        f_needThresholds = AccessTools.Field(stateType, "autoNeedThresholds");
        if (!NeedPrefsReady)
        {
            PMPLog.Warning("Perspective Shift: the Fulfill needs options were not found; they stay shared by every player.");
            return;
        }
        // Before each save, every slot's set is written to the component by player name.
        PMPGameComponent.BeforeSave += WriteNeedPrefs;
        needDialogType = AccessTools.TypeByName("PerspectiveShift.Dialog_FulfillNeeds");
        MethodInfo contents = needDialogType == null ? null : AccessTools.Method(needDialogType, "DoWindowContents");
        if (contents != null)
        {
            PMPMod.Harmony.Patch(contents,
                prefix: new HarmonyMethod(typeof(PerspectiveShiftCompat), nameof(Prefix_NeedsWindow)),
                finalizer: new HarmonyMethod(typeof(PerspectiveShiftCompat), nameof(Finalizer_NeedsWindow)));
            return;
        }
        PMPLog.Warning("Perspective Shift: the Fulfill needs window was not found; its 'return after' option is not synced.");
    }

    /// <summary>
    /// Called from the CurrentAvatar setter on every scope change. A null or slotless avatar, or
    /// the slot already active, changes nothing, so the statics keep the last slot's set.
    /// </summary>
    private void SwapNeedPrefs(object avatar)
    {
        if (!NeedPrefsReady || avatar == null || slots.Count == 0) return;
        if (!slotByAvatar.TryGetValue(avatar, out Slot slot) || slot.needs == null || ReferenceEquals(slot, prefsSlot)) return;
        // The outgoing slot's current values are stored before the next set goes in.
        StoreNeedPrefs();
        NeedPrefs prefs = slot.needs;
        f_fulfillNeeds.SetValue(null, prefs.fulfill);
        f_returnAfter.SetValue(null, prefs.returnAfter);
        // The slot's own collection objects are put in place, so the mod's edits to them land
        // directly in that slot's set.
        if (prefs.disabled != null) f_disabledNeeds.SetValue(null, prefs.disabled);
        if (prefs.thresholds != null) f_needThresholds.SetValue(null, prefs.thresholds);
        prefsSlot = slot;
    }

    private void StoreNeedPrefs()
    {
        NeedPrefs prefs = prefsSlot?.needs;
        if (prefs == null || !NeedPrefsReady) return;
        // The booleans are copies and must be read back; the collections are read back as
        // references.
        prefs.fulfill = (bool)f_fulfillNeeds.GetValue(null);
        prefs.returnAfter = (bool)f_returnAfter.GetValue(null);
        prefs.disabled = f_disabledNeeds.GetValue(null);
        prefs.thresholds = f_needThresholds.GetValue(null);
    }

    private void CaptureGlobalNeedPrefs()
    {
        // Called on world load before the slots are built, so NeedPrefsFor has this set to fall
        // back on.
        prefsSlot = null;
        if (!NeedPrefsReady)
        {
            savedGlobal = null;
            return;
        }
        savedGlobal = new NeedPrefs
        {
            fulfill = (bool)f_fulfillNeeds.GetValue(null),
            returnAfter = (bool)f_returnAfter.GetValue(null),
            disabled = f_disabledNeeds.GetValue(null),
            thresholds = f_needThresholds.GetValue(null)
        };
    }

    // A player's saved set, or a copy of the options the game was loaded with.
    private NeedPrefs NeedPrefsFor(int playerId)
    {
        if (!NeedPrefsReady) return null;
        var comp = PMPGameComponent.Get();
        string name = Session.PlayerName(playerId);
        // Saved text is keyed by player name; text that fails to decode falls through to the
        // global set.
        if (name != null && comp != null && comp.psNeedPrefs.TryGetValue(name, out string text))
        {
            NeedPrefs decoded = Decode(text);
            if (decoded != null) return decoded;
        }
        NeedPrefs global = savedGlobal;
        // New collections built from sorted copies, so slots never share the global collections;
        // with no global set, fulfill is off and return-after on.
        return new NeedPrefs
        {
            fulfill = global?.fulfill ?? false,
            returnAfter = global?.returnAfter ?? true,
            disabled = MakeDisabled(ReadDisabled(global?.disabled)),
            thresholds = MakeThresholds(ReadThresholds(global?.thresholds))
        };
    }

    private void WriteNeedPrefs(PMPGameComponent comp)
    {
        if (!NeedPrefsReady || slots.Count == 0 || comp == null) return;
        // The active set is stored first so its in-use values are saved.
        StoreNeedPrefs();
        foreach (Slot s in slots.Values)
        {
            string name = Session.PlayerName(s.playerId);
            if (name != null && s.needs != null) comp.psNeedPrefs[name] = Encode(s.needs);
        }
    }

    /// <summary>
    /// Produces text like "f=1;r=0;d=2,5;t=0:0.3,3:0.5". Entries are sorted, so the same set always
    /// gives the same text.
    /// </summary>
    private static string Encode(NeedPrefs n) =>
        $"f={(n.fulfill ? 1 : 0)};r={(n.returnAfter ? 1 : 0)};d={string.Join(",", ReadDisabled(n.disabled))};t="
        + string.Join(",", ReadThresholds(n.thresholds).Select(kv =>
            kv.Key.ToString() + ":" + kv.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// Parts without '=' and unknown keys are skipped; a missing part keeps its default (fulfill
    /// off, return-after on). Any malformed number throws and the method returns null.
    /// </summary>
    private NeedPrefs Decode(string text)
    {
        try
        {
            var prefs = new NeedPrefs();
            var disabled = new List<int>();
            var thresholds = new Dictionary<int, float>();
            foreach (string part in text.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq < 0) continue;
                string key = part.Substring(0, eq);
                string value = part.Substring(eq + 1);
                if (key == "f") prefs.fulfill = value == "1";
                else if (key == "r") prefs.returnAfter = value == "1";
                else if (key == "d")
                {
                    foreach (string id in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        disabled.Add(int.Parse(id, System.Globalization.CultureInfo.InvariantCulture));
                }
                else if (key == "t")
                {
                    foreach (string pair in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] kv = pair.Split(':');
                        thresholds[int.Parse(kv[0], System.Globalization.CultureInfo.InvariantCulture)] =
                            float.Parse(kv[1], System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
            prefs.disabled = MakeDisabled(disabled);
            prefs.thresholds = MakeThresholds(thresholds);
            // Null when the need enum type is unknown, so the caller falls back.
            return prefs.disabled != null && prefs.thresholds != null ? prefs : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Any enumerable of enum values becomes a sorted int list; null becomes an empty list.
    /// </summary>
    private static List<int> ReadDisabled(object set)
    {
        var list = new List<int>();
        if (set is System.Collections.IEnumerable items)
            foreach (object item in items) list.Add(Convert.ToInt32(item));
        list.Sort();
        return list;
    }

    private static List<KeyValuePair<int, float>> ReadThresholds(object dict)
    {
        var list = new List<KeyValuePair<int, float>>();
        if (dict is System.Collections.IDictionary d)
            foreach (System.Collections.DictionaryEntry e in d)
                list.Add(new KeyValuePair<int, float>(Convert.ToInt32(e.Key), Convert.ToSingle(e.Value)));
        list.Sort((a, b) => a.Key.CompareTo(b.Key));
        return list;
    }

    /// <summary>
    /// A new instance of the field's own collection type, filled through its public Add method.
    /// </summary>
    private object MakeDisabled(IEnumerable<int> values)
    {
        if (autoNeedType == null) return null;
        object set = Activator.CreateInstance(f_disabledNeeds.FieldType);
        MethodInfo add = f_disabledNeeds.FieldType.GetMethod("Add");
        foreach (int v in values) add.Invoke(set, new object[] { Enum.ToObject(autoNeedType, v) });
        return set;
    }

    private object MakeThresholds(IEnumerable<KeyValuePair<int, float>> values)
    {
        if (autoNeedType == null) return null;
        var dict = (System.Collections.IDictionary)Activator.CreateInstance(f_needThresholds.FieldType);
        foreach (var kv in values) dict[Enum.ToObject(autoNeedType, kv.Key)] = kv.Value;
        return dict;
    }

    /// <summary>
    /// Keys are sorted before the general overload fills the dictionary.
    /// </summary>
    private object MakeThresholds(Dictionary<int, float> values) =>
        MakeThresholds(values.OrderBy(kv => kv.Key).AsEnumerable());

    // A "Return after fulfillment" change in the Fulfill needs window is sent as a command.
    private static void Prefix_NeedsWindow(out bool __state)
    {
        // The value before the window draws, for the finalizer to compare.
        __state = f_returnAfter != null && (bool)f_returnAfter.GetValue(null);
    }

    private static Exception Finalizer_NeedsWindow(Exception __exception, bool __state)
    {
        // When the window changed the flag, the local change is undone and sent with a placeholder
        // need id of 0; ExecNeeds sets it on every machine.
        if (f_returnAfter == null || !Lockstep.ShouldIntercept) return __exception;
        bool now = (bool)f_returnAfter.GetValue(null);
        if (now == __state) return __exception;
        f_returnAfter.SetValue(null, __state);
        ByteWriter w = new ByteWriter();
        w.WriteByte(NeedReturn);
        w.WriteInt(0);
        w.WriteBool(now);
        Session.SendCommand("ps.needs", w.ToArray());
        return __exception;
    }
}
