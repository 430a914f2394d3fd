using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using ProgressionMP.Net;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace ProgressionMP.Sync;

/* The UI watcher. RimWorld's dialogs edit object fields directly while they draw, so a field that changed across a draw is the intent. Changed fields are sent to the host at most once every quarter second per object, paired with a local overlay that shows the pending value until the host's echo returns.

   A method patch's prefix and finalizer share a snapshot through state. */
public static class WatchSync
{
    const string Handler = "w";

    public sealed class Snapshot
    {
        public object target;
        public List<FieldInfo> fields;
        public object[] values;
        public List<FieldInfo> filterFields;
        public FilterState[] filters;
    }

    public sealed class FilterState
    {
        public HashSet<ThingDef> allowed;
        public List<SpecialThingFilterDef> disallowedSpecial;
        public FloatRange hp;
        public QualityRange quality;

        /// <summary>
        /// The collections are copied so the snapshot does not follow later edits to the live
        /// filter.
        /// </summary>
        public static FilterState Of(ThingFilter f) => new()
        {
            allowed = [.. f.allowedDefs],
            disallowedSpecial = [.. f.disallowedSpecialFilters],
            hp = f.allowedHitPointsPercents,
            quality = f.allowedQualities,
        };

        /*  @bool: Whether the filter already holds exactly this state. */
        public bool SameAs(ThingFilter f) =>
            allowed.SetEquals(f.allowedDefs)
            && disallowedSpecial.Count == f.disallowedSpecialFilters.Count
            && disallowedSpecial.All(f.disallowedSpecialFilters.Contains)
            && hp == f.allowedHitPointsPercents
            && quality == f.allowedQualities;

        public void ApplyTo(ThingFilter f) => ApplyTo(f, true);
        public void ApplyTo(ThingFilter f, bool notify)
        {
            /* The state is copied into the filter's own collections, so the instance keeps its own callback. */
            f.allowedDefs.Clear();
            foreach (var d in allowed) f.allowedDefs.Add(d);
            f.disallowedSpecialFilters.Clear();
            f.disallowedSpecialFilters.AddRange(disallowedSpecial);
            f.allowedHitPointsPercents = hp;
            f.allowedQualities = quality;
            // Applying the host's copy notifies the owner by default. Overlays opt out.
            if (notify) f.settingsChangedCallback?.Invoke();
        }

        public void Write(ByteWriter w)
        {
            // The set is sorted by def name before writing so the same allowed set always produces
            // the same bytes, whatever order the HashSet happens to enumerate in.
            var ordered = allowed.OrderBy(d => d.defName, StringComparer.Ordinal).ToList();
            SyncSerializer.Write(w, ordered, null);
            SyncSerializer.Write(w, disallowedSpecial, null);
            SyncSerializer.Write(w, hp, null);
            SyncSerializer.Write(w, quality, null);
        }

        public static FilterState Read(ByteReader r) => new()
        {
            allowed = [.. ((IEnumerable)SyncSerializer.Read(r, null)).OfType<ThingDef>()],
            disallowedSpecial = [.. ((IEnumerable)SyncSerializer.Read(r, null)).OfType<SpecialThingFilterDef>()],
            hp = (FloatRange)SyncSerializer.Read(r, null),
            quality = (QualityRange)SyncSerializer.Read(r, null),
        };
    }

    static readonly Dictionary<Type, (List<FieldInfo> scalars, List<FieldInfo> filters)> fieldCache = [];

    /* How often each field changed within the current five-second window, by type and field name. A field that changes more than twenty times in one window is redrawing itself and is no longer synced. */
    static readonly Dictionary<string, int> changeCounts = [];
    static readonly HashSet<string> blacklisted = [];
    const int MaxChangesPerWindow = 20;

    /* Names that look like state to reflection but are not: caches, scratch values, tick counters, buffers. */
    static readonly string[] SkippedNameParts = ["cache", "Cache", "tmp", "Tmp", "last", "Last", "tick", "Tick", "Buffer"];
    static readonly HashSet<string> SkippedNames = ["loadID", "billStack", "recipe", "parent", "pawn", "owner", "props", "displayOrder", "id", "ID"];

    /*  @bool: Registers a component or thing field to be watched whenever the UI draws; false when the field cannot be watched. */
    public static bool WatchField(FieldInfo f)
    {
        // Static fields are not per-target state, and readonly fields cannot be reassigned from
        // the host's copy.
        if (f == null || f.IsStatic || f.IsInitOnly) return false;
        var type = f.DeclaringType;
        /* Only fields of map, game and world components, thing comps and things are watched. */
        if (!typeof(MapComponent).IsAssignableFrom(type) && !typeof(GameComponent).IsAssignableFrom(type)
            && !typeof(WorldComponent).IsAssignableFrom(type) && !typeof(ThingComp).IsAssignableFrom(type)
            && !typeof(Thing).IsAssignableFrom(type)) return false;
        var fieldType = f.FieldType;
        if (!SyncSerializer.CanHandle(fieldType) || fieldType == typeof(object)) return false;
        // Strings are IEnumerable but are kept. Other collections are rejected.
        if (fieldType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(fieldType)) return false;
        if (!extraFields.TryGetValue(type, out var list)) extraFields[type] = list = [];
        // Registering the same field twice has no further effect.
        if (!list.Contains(f)) list.Add(f);
        return true;
    }

    /* Fields registered through WatchField, by declaring type, snapshotted on the current map's, the game's and the world's components and on every selected thing and its comps. */
    static readonly Dictionary<Type, List<FieldInfo>> extraFields = [];
    static List<Snapshot> ExtraSnapshots()
    {
        // Null means nothing was registered, and the caller checks for it.
        if (extraFields.Count == 0) return null;
        var s = new List<Snapshot>();
        var map = Find.CurrentMap;
        if (map != null) foreach (var o in map.components) AddExtraSnapshots(s, o);
        if (Current.Game != null) foreach (var o in Current.Game.components) AddExtraSnapshots(s, o);
        if (Find.World != null) foreach (var o in Find.World.components) AddExtraSnapshots(s, o);
        foreach (var o in Find.Selector.SelectedObjectsListForReading)
        {
            if (o is not Thing t) continue;
            AddExtraSnapshots(s, t);
            if (t is ThingWithComps twc && twc.AllComps != null) foreach (var c in twc.AllComps) AddExtraSnapshots(s, c);
        }
        return s;
    }
    static void AddExtraSnapshots(List<Snapshot> into, object o)
    {
        if (o == null) return;
        foreach (var kv in extraFields)
        {
            // An object that matches several registered types gets one snapshot per type.
            if (!kv.Key.IsInstanceOfType(o)) continue;
            into.Add(new()
            {
                target = o,
                fields = kv.Value,
                values = kv.Value.Select(f => f.GetValue(o)).ToArray(),
                filterFields = [],
                filters = [],
            });
        }
    }

    public static void Init()
    {
        CommandHandlers.Register(Handler, Execute);

        /* Bill configuration dialogs and the bill's own interface. */
        WatchMethod(AccessTools.Method(typeof(Dialog_BillConfig), "DoWindowContents"), "PrefixBillConfig");
        WatchMethod(AccessTools.Method(typeof(Bill), "DoInterface"), "PrefixSelf");

        WatchMethod(AccessTools.Method(typeof(ITab_Storage), "FillTab"), "PrefixStorageTab");

        foreach (var t in GenTypes.AllSubclasses(typeof(PawnColumnWorker)).Concat(new[] { typeof(PawnColumnWorker) }))
        {
            var m = AccessTools.DeclaredMethod(t, "DoCell");
            // DeclaredMethod patches each override once on the type that defines it. Abstract or
            // bodyless methods are skipped.
            if (m != null && !m.IsAbstract && m.GetMethodBody() != null) WatchMethod(m, "PrefixPawnCell");
        }
    }

    /*  @void: Patches a method with our snapshot prefix and a finalizer that always runs. */
    static void WatchMethod(MethodBase m, string prefix)
    {
        if (m == null) return;
        try
        {
            // Priority 800 places this prefix ahead of lower-priority prefixes. The finalizer at
            // priority 0 runs after higher-priority finalizers.
            PMPMod.Harmony.Patch(m,
                prefix: new HarmonyMethod(typeof(WatchSync), prefix) { priority = 800 },
                finalizer: new HarmonyMethod(typeof(WatchSync), nameof(Finalizer)) { priority = 0 });
        }
        catch (Exception e)
        {
            PMPLog.Warning($"Watch patch failed for {m.DeclaringType?.Name}.{m.Name}: {e.Message}");
        }
    }

    static void PrefixBillConfig(Dialog_BillConfig __instance, out List<Snapshot> __state) => __state = Begin(__instance.bill);
    static void PrefixSelf(object __instance, out List<Snapshot> __state) => __state = Begin(__instance);
    /// <summary>
    /// A tab with no storage parent passes null, which produces no snapshot.
    /// </summary>
    static void PrefixStorageTab(ITab_Storage __instance, out List<Snapshot> __state) => __state = Begin(__instance.SelStoreSettingsParent?.GetStoreSettings());

    /* DoCell is an inherited virtual method and PawnColumnWorker overrides appear and disappear with mods, so the set of worker types is enumerated when the mod loads rather than hard-coded. */
    static void PrefixPawnCell(object[] __args, out List<Snapshot> __state) => __state = (__args.Length > 1 && __args[1] is Pawn p) ? Begin(p.playerSettings, p.guest) : null;

    static Exception Finalizer(Exception __exception, List<Snapshot> __state)
    {
        if (__state != null) End(__state);
        // Returning the exception rethrows it unchanged after the snapshot is ended.
        return __exception;
    }

    [HarmonyPatch(typeof(UIRoot_Play), "UIRootOnGUI")]
    static class Patch_UIRootOnGUI
    {
        static void Prefix(out List<Snapshot> __state)
        {
            __state = null;
            if (!Lockstep.ShouldIntercept) return;
            var targets = new List<object>();
            foreach (var o in Find.Selector.SelectedObjectsListForReading)
            {
                if (o is Pawn p)
                {
                    targets.Add(p.playerSettings);
                    targets.Add(p.guest);
                }
                if (o is ThingWithComps twc && twc.AllComps != null) foreach (var c in twc.AllComps) targets.Add(c);
            }
            __state = Begin(targets.ToArray());
            var extra = ExtraSnapshots();
            if (extra != null && extra.Count > 0) __state?.AddRange(extra);
        }

        static Exception Finalizer(Exception __exception, List<Snapshot> __state)
        {
            if (__state != null) End(__state);
            return __exception;
        }
    }

    public static void ResetForLoad()
    {
        // Stale targets from the previous game must not be overlaid or restored after a load. The
        // blacklist and caches are kept.
        pending.Clear();
        overlaid.Clear();
        depth = 0;
    }

    /* === pending overlays ==================================================

       A field changed locally is recorded as pending and sent to the host at most once every quarter second per object. While the UI draws, each pending value is laid over its field so the screen shows the user's latest choice; after drawing, the field is put back to the value it had, until the host's echo confirms the change or five seconds pass. */
    sealed class Pending
    {
        public object target;
        public FieldInfo field;
        public bool isFilter;
        public object value;
        public bool unsent;
        public int sentAt;
    }
    struct PendingKey : IEquatable<PendingKey>
    {
        public object target;
        public FieldInfo field;
        public bool Equals(PendingKey o) => target == o.target && field == o.field;
        public override bool Equals(object o) => o is PendingKey p && Equals(p);
        /// <summary>
        /// The target's identity hash is used so that two targets that compare equal under their
        /// own Equals still get separate entries, matching the reference comparison in Equals. The
        /// multiplication may overflow, which only wraps the hash.
        /// </summary>
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(target) * 31 + field.GetHashCode();
    }

    const int SendIntervalMs = 250;
    const int PendingTimeoutMs = 5000;
    static readonly Dictionary<PendingKey, Pending> pending = [];
    static readonly Dictionary<PendingKey, object> overlaid = [];
    static int depth, changeWindowStart;

    /// <summary>
    /// For a filter this returns a detached copy of its state, or null when the field holds no
    /// filter.
    /// </summary>
    static object ValueNow(Pending p) => p.isFilter ? (p.field.GetValue(p.target) is ThingFilter f ? FilterState.Of(f) : null) : p.field.GetValue(p.target);
    /// <summary>
    /// Filter states are compared by content. The order of the special filters does not matter.
    /// </summary>
    static bool SameValue(Pending p, object a, object b) => !p.isFilter ? Equals(a, b) : a is FilterState x && b is FilterState y ? x.allowed.SetEquals(y.allowed) && x.disallowedSpecial.Count == y.disallowedSpecial.Count && x.disallowedSpecial.All(y.disallowedSpecial.Contains) && x.hp == y.hp && x.quality == y.quality : a == b;
    static void Put(Pending p, object value)
    {
        // Overlay writes pass notify as false, so drawing does not fire the filter's
        // settings-changed callback.
        if (p.isFilter) { if (value is FilterState s && p.field.GetValue(p.target) is ThingFilter f) s.ApplyTo(f, false); }
        else p.field.SetValue(p.target, value);
    }

    /* Shows every pending value on its target and remembers the value it replaced. A sent value the host has confirmed, or one that has waited longer than the timeout, is no longer pending. */
    static void ApplyOverlays()
    {
        overlaid.Clear();
        if (pending.Count == 0) return;
        int now = Environment.TickCount;
        List<PendingKey> stale = null;
        foreach (var kv in pending)
        {
            var p = kv.Value;
            object current;
            // A target whose field can no longer be read is dropped rather than overlaid.
            try { current = ValueNow(p); } catch { (stale ?? (stale = [])).Add(kv.Key); continue; }
            // Unsent values always stay pending. A sent value is dropped once the field already
            // holds it, which means the echo was applied, or once it has waited more than five
            // seconds.
            if (!p.unsent && (SameValue(p, current, p.value) || now - p.sentAt > PendingTimeoutMs)) { (stale ?? (stale = [])).Add(kv.Key); continue; }
            overlaid[kv.Key] = current;
            Put(p, p.value);
        }
        // Entries are removed after the loop because a dictionary cannot change while it is being
        // enumerated.
        if (stale != null) foreach (var k in stale) pending.Remove(k);
    }

    /* Sends what is due, then puts back the value each still pending field had before it was overlaid. */
    static void RemoveOverlays()
    {
        // The flush comes first, so a change recorded during this draw can go out before its field
        // is put back.
        FlushDue(false);
        foreach (var kv in overlaid)
            if (pending.TryGetValue(kv.Key, out var p)) Put(p, kv.Value);
        overlaid.Clear();
    }

    /* At most one send per quarter second per object. Pending values are grouped by object so one packet carries every field that changed on it. */
    static void FlushDue(bool force)
    {
        if (pending.Count == 0) return;
        int now = Environment.TickCount;
        // The groups are materialised before sending because Abandon removes entries from pending
        // inside the loop.
        foreach (var g in pending.Values.Where(p => p.unsent && (force || now - p.sentAt >= SendIntervalMs)).GroupBy(p => p.target).ToList())
        {
            var changes = g.ToList();
            if (Send(g.Key, changes)) { foreach (var c in changes) { c.unsent = false; c.sentAt = now; } }
            else foreach (var c in changes) Abandon(c);
        }
    }

    /* A change that could not be sent is no longer pending. */
    static void Abandon(Pending p)
    {
        var k = new PendingKey { target = p.target, field = p.field };
        pending.Remove(k);
        if (overlaid.ContainsKey(k)) overlaid.Remove(k);
        else Put(p, p.value);
    }

    static void Record(object target, FieldInfo field, bool isFilter, object value, object shown)
    {
        var key = new PendingKey { target = target, field = field };
        if (!pending.TryGetValue(key, out var p))
        {
            // Starting sentAt one interval in the past makes a first change due at once. For
            // example, with now at 1000, sentAt is 750, and 1000 - 750 = 250 meets SendIntervalMs.
            p = new() { target = target, field = field, isFilter = isFilter, sentAt = Environment.TickCount - SendIntervalMs };
            pending[key] = p;
        }
        // Only the first change of a draw stores the shown value, so restoring puts back the value
        // from before the overlay, not an intermediate one.
        if (!overlaid.ContainsKey(key)) overlaid[key] = shown;
        p.value = value;
        p.unsent = true;
    }


    /* === targets =========================================================== */

    /*  @result: The fields to watch on each target, captured before the method body runs. Null when lockstep is not intercepting. */
    public static List<Snapshot> Begin(params object[] targets)
    {
        if (!Lockstep.ShouldIntercept) return null;
        // Watched methods nest inside the UI root's draw, so only the outermost Begin lays the
        // overlays. A null return leaves depth untouched, and the finalizer then skips End.
        if (depth++ == 0) ApplyOverlays();
        var snaps = new List<Snapshot>();
        foreach (var t in targets) AddSnapshot(snaps, t, false);
        return snaps;
    }

    public static List<Snapshot> BeginMixed(List<object> settings, List<object> modFieldsOnly)
    {
        if (!Lockstep.ShouldIntercept) return null;
        if (depth++ == 0) ApplyOverlays();
        var snaps = new List<Snapshot>();
        foreach (var t in settings) AddSnapshot(snaps, t, false);
        foreach (var t in modFieldsOnly) AddSnapshot(snaps, t, true);
        return snaps;
    }

    static void AddSnapshot(List<Snapshot> into, object target, bool modFieldsOnly)
    {
        if (target == null) return;
        var (scalars, filterFields) = modFieldsOnly ? ModFieldsOf(target.GetType()) : FieldsOf(target.GetType());
        // A type with no watched fields adds no snapshot.
        if (scalars.Count == 0 && filterFields.Count == 0) return;
        into.Add(new()
        {
            target = target,
            fields = scalars,
            values = scalars.Select(f => f.GetValue(target)).ToArray(),
            filterFields = filterFields,
            filters = filterFields.Select(f => f.GetValue(target) is ThingFilter t ? FilterState.Of(t) : null).ToArray(),
        });
    }

    /* Fields of a type that are declared outside the base game's assembly. */
    static readonly Dictionary<Type, (List<FieldInfo> scalars, List<FieldInfo> filters)> modFieldCache = [];

    public static void End(List<Snapshot> snaps)
    {
        try
        {
            if (!Lockstep.ShouldIntercept) return;
            // The left mouse button being held counts as a drag. While it is held, the rewrite
            // counter is not consulted.
            bool dragging = UnityEngine.Input.GetMouseButton(0);
            foreach (var snap in snaps)
            {
                /* A target the serializer cannot reference cannot be sent, so none of its changes are recorded past that point. */
                bool sendable = true;
                for (int i = 0; i < snap.fields.Count; i++)
                {
                    var v = snap.fields[i].GetValue(snap.target);
                    // object.Equals compares boxed values by value and treats two nulls as equal.
                    if (Equals(v, snap.values[i])) continue;
                    string key = snap.target.GetType().FullName + "." + snap.fields[i].Name;
                    if (blacklisted.Contains(key)) continue;
                    /* A field rewritten on every redraw is the screen reading its own state back, not the user changing it. While the mouse button is held the user is dragging, so nothing counts as rewritten. */
                    if (!dragging && IsFlapping(key)) continue;
                    // The reference test runs at most once per target for as long as it passes.
                    // After the first failure no further field of that target is recorded, and the
                    // filter loop below is skipped.
                    if (!(sendable = sendable && CanReference(snap.target))) break;
                    Record(snap.target, snap.fields[i], false, v, snap.values[i]);
                }
                if (!sendable) continue;
                for (int i = 0; i < snap.filterFields.Count; i++)
                {
                    if (snap.filters[i] == null) continue;
                    var cur = snap.filterFields[i].GetValue(snap.target) as ThingFilter;
                    if (cur != null && !snap.filters[i].SameAs(cur))
                    {
                        if (!CanReference(snap.target)) break;
                        Record(snap.target, snap.filterFields[i], true, FilterState.Of(cur), snap.filters[i]);
                    }
                }
            }
        }
        finally
        {
            // Only the outermost End restores the fields. The finally block still runs when
            // intercepting stopped mid-draw or the body threw. The depth > 0 check keeps a reset
            // depth from going negative.
            if (depth > 0 && --depth == 0) RemoveOverlays();
        }
    }

    static bool CanReference(object target)
    {
        // This writes into a throwaway buffer only to learn whether the serializer accepts the
        // target.
        try { SyncSerializer.Write(new(), target, null); return true; }
        catch (SyncSerializerException) { return false; }
    }

    static bool Send(object target, List<Pending> changes)
    {
        try
        {
            var w = new ByteWriter();
            SyncSerializer.Write(w, target, null);
            var scalars = changes.Where(p => !p.isFilter).ToList();
            var filters = changes.Where(p => p.isFilter).ToList();
            w.WriteInt(scalars.Count);
            foreach (var p in scalars)
            {
                w.WriteString(p.field.Name);
                // The value is written against the declared field type, and the receiver converts
                // it back with ConvertForField.
                SyncSerializer.Write(w, p.value, p.field.FieldType);
            }
            w.WriteInt(filters.Count);
            foreach (var p in filters)
            {
                w.WriteString(p.field.Name);
                ((FilterState)p.value).Write(w);
            }
            Session.SendCommand(Handler, w.ToArray());
            // Only serializer failures mark a send as failed. Any other exception propagates.
            return true;
        }
        catch (SyncSerializerException) { return false; }
    }

    static bool IsFlapping(string key)
    {
        int now = Environment.TickCount;
        // The counting window reuses the five-second pending timeout and clears all counts when it
        // rolls over.
        if (now - changeWindowStart > PendingTimeoutMs)
        {
            changeCounts.Clear();
            changeWindowStart = now;
        }
        changeCounts.TryGetValue(key, out int count);
        changeCounts[key] = ++count;
        // The twenty-first change to one field within a window blacklists it.
        if (count <= MaxChangesPerWindow) return false;
        // Nothing in this class ever clears the blacklist, including ResetForLoad.
        blacklisted.Add(key);
        PMPLog.Warning("Watch sync: '" + key + "' changes constantly during UI drawing and is no longer synced.");
        return true;
    }

    static void Execute(SyncCommand cmd, ByteReader r)
    {
        // The read order must match Send exactly: target, scalar count, name and value pairs,
        // filter count, then name and filter state pairs.
        var target = SyncSerializer.Read(r, null);
        int scalarCount = r.ReadInt();
        var t = target?.GetType();
        for (int i = 0; i < scalarCount; i++)
        {
            string name = r.ReadString();
            var f = t == null ? null : WatchedField(t, name, false);
            /* Every value inside the payload is consumed whether or not the field still exists, so one changed definition cannot shift every field after it. */
            var v = SyncSerializer.Read(r, f?.FieldType);
            if (f == null || target == null) continue;
            // A value that cannot be converted or set is logged and skipped, and the remaining
            // fields are still applied.
            try { f.SetValue(target, SyncSerializer.ConvertForField(v, f.FieldType)); }
            catch (Exception e) { PMPLog.Warning($"Watch field {t.Name}.{name}: {e.Message}"); }
        }
        int filterCount = r.ReadInt();
        for (int i = 0; i < filterCount; i++)
        {
            string name = r.ReadString();
            // Each filter state is read in full even when the target is gone, so that later
            // entries stay aligned.
            var s = FilterState.Read(r);
            if (target == null) continue;
            var tf = WatchedField(t, name, true)?.GetValue(target) as ThingFilter;
            if (tf != null) s.ApplyTo(tf);
        }
        (target as StorageSettings)?.owner?.Notify_SettingsChanged();
    }

    /*  @result: The watched field of this name on the type, or null when no watched field has that name. */
    static FieldInfo WatchedField(Type t, string name, bool isFilter)
    {
        var (scalars, filters) = FieldsOf(t);
        var f = (isFilter ? filters : scalars).FirstOrDefault(x => x.Name == name);
        // Filter names resolve only against the type's own filter fields. Scalar names fall back
        // to the fields registered through WatchField.
        if (f != null || isFilter) return f;
        foreach (var kv in extraFields)
        {
            // A field registered on a base type matches any target derived from it.
            if (!kv.Key.IsAssignableFrom(t)) continue;
            f = kv.Value.FirstOrDefault(x => x.Name == name);
            if (f != null) return f;
        }
        return null;
    }

    static (List<FieldInfo> scalars, List<FieldInfo> filters) ModFieldsOf(Type t)
    {
        /* Only fields declared outside the base game's assembly. */
        if (modFieldCache.TryGetValue(t, out var cached)) return cached;
        // The assembly that defines Thing is taken as the base game's assembly.
        var vanilla = typeof(Thing).Assembly;
        var (scalars, filters) = FieldsOf(t);
        var result = (scalars.Where(f => f.DeclaringType.Assembly != vanilla).ToList(), filters.Where(f => f.DeclaringType.Assembly != vanilla).ToList());
        modFieldCache[t] = result;
        return result;
    }

    static (List<FieldInfo> scalars, List<FieldInfo> filters) FieldsOf(Type t)
    {
        if (fieldCache.TryGetValue(t, out var cached)) return cached;
        var scalars = new List<FieldInfo>();
        var filters = new List<FieldInfo>();
        // Each base type is walked with DeclaredOnly because GetFields on the derived type alone
        // would not return private fields declared higher up.
        for (var cur = t; cur != null && cur != typeof(object); cur = cur.BaseType)
        {
            foreach (var f in cur.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.IsInitOnly || f.Name.Contains("<") || SkippedNames.Contains(f.Name)
                    || SkippedNameParts.Any(f.Name.Contains)) continue;
                var ft = f.FieldType;
                // ThingFilter fields are compared by content through FilterState. Every other
                // accepted type is compared with Equals.
                if (ft == typeof(ThingFilter)) filters.Add(f);
                else if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string) || typeof(Def).IsAssignableFrom(ft)
                    || ft == typeof(IntRange) || ft == typeof(FloatRange) || ft == typeof(QualityRange) || typeof(Zone).IsAssignableFrom(ft)
                    || typeof(Area).IsAssignableFrom(ft) || typeof(Policy).IsAssignableFrom(ft) || typeof(Pawn).IsAssignableFrom(ft)) scalars.Add(f);
            }
        }
        var result = (scalars, filters);
        fieldCache[t] = result;
        return result;
    }
}
