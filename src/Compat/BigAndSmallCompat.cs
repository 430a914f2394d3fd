/*
 * Aligns the mod's own tick counters with the game tick once a world is loaded, and moves every
 * tick value the mod has already stored by the same amount. Init finds the counter fields, the two
 * static schedule dictionaries and the creationTick field of the cache entries by reflection.
 * AfterWorldLoaded then reads the old counter, computes the shift and rewrites the counters, the
 * schedule keys and the cache stamps. Only the main counter is required; every other member found
 * missing is skipped.
 */
using HarmonyLib;
using Verse;
using System.Reflection;
using System.Linq;
using System;

namespace ProgressionMP.Compat    {
    // Big and Small keeps its own tick counters, started at a different moment on every PC,
    // and stamps its schedules and caches with them. They are aligned with the game tick
    // when the world is loaded.
    public sealed class BigAndSmallCompat : CompatModule
    {
        public override string Name => "Big and Small";
        public override string PackageId => "RedMattis.BetterPrerequisites";

        /// <summary>
        /// f_tick10 and f_tick100 may stay null and are then set with ?. and skipped.
        /// </summary>
        FieldInfo f_tick, f_tick10, f_tick100, f_creationTick;
        MemberInfo cacheMember;
        /// <summary>
        /// Starts empty so the schedule loop does nothing when the cache type is not found.
        /// </summary>
        FieldInfo[] scheduleFields = new FieldInfo[0];

        public override void Init()
        {
            // BS.internalTick, internalTick10 and internalTick100 are the mod's own counters.
            var bs = AccessTools.TypeByName("BigAndSmall.BS") ?? throw new Exception("BigAndSmall.BS not found");
            f_tick = AccessTools.Field(bs, "internalTick") ?? throw new Exception("BS.internalTick not found");
            f_tick10 = AccessTools.Field(bs, "internalTick10");
            f_tick100 = AccessTools.Field(bs, "internalTick100");

            // schedulePostUpdate / scheduleFullUpdate: static schedules whose tick keys are
            // shifted along with the counter.
            var cacheType = AccessTools.TypeByName("BigAndSmall.BigAndSmallCache");
            if (cacheType != null)
            {
                // Only static fields are kept, because AfterWorldLoaded reads them with a null
                // owner.
                scheduleFields =
                    new[] { "schedulePostUpdate", "scheduleFullUpdate" }
                    .Select(n => AccessTools.Field(cacheType, n))
                    .Where(f => f != null && f.IsStatic)
                    .ToArray();
            }

            // BSCache.creationTick stamps in the scaler's cache are shifted as well.
            f_creationTick = AccessTools.Field(AccessTools.TypeByName("BigAndSmall.BSCache"), "creationTick");
            var scalerType = AccessTools.TypeByName("BigAndSmall.HumanoidPawnScaler");
            // Cache is looked up as a property first, then as a field.
            if (scalerType != null)
                cacheMember = AccessTools.Property(scalerType, "Cache") ?? (MemberInfo)AccessTools.Field(scalerType, "Cache");
        }

        public override void AfterWorldLoaded()
        {
            int oldTick = (int)f_tick.GetValue(null);
            int newTick = Find.TickManager.TicksGame;
            // Example: the counter holds 500 and the game is at tick 120000, so shift is 119500,
            // internalTick10 becomes 12000 and internalTick100 becomes 1200.
            int shift = newTick - oldTick;
            f_tick.SetValue(null, newTick);          // MUST happen before anything calls IsOurTick()
            f_tick10?.SetValue(null, newTick / 10);
            f_tick100?.SetValue(null, newTick / 100);
            // With no shift the stored ticks already match, so nothing is moved and nothing is
            // logged.
            if (shift == 0) return;
            int count = 0;
            foreach (var f in scheduleFields)
            {
                if (!(f.GetValue(null) is System.Collections.IDictionary dict) || dict.Count == 0) continue;
                // The entries are copied out before Clear because a dictionary cannot be changed
                // while it is enumerated; refilling the same instance keeps any reference the mod
                // holds to it valid.
                var pairs = new System.Collections.Generic.List<System.Collections.DictionaryEntry>();
                foreach (System.Collections.DictionaryEntry e in dict) pairs.Add(e);
                dict.Clear();
                foreach (var e in pairs)
                {
                    // Adding one constant to every int key keeps distinct keys distinct, so no
                    // entry overwrites another; with shift 119500 a key of 510 becomes 120010.
                    // Keys that are not int go back unchanged.
                    if (e.Key is int t) { dict[t + shift] = e.Value; count++; }
                    else dict[e.Key] = e.Value;
                }
            }
            int cacheCount = 0;
            if (f_creationTick != null && cacheMember != null)
            {
                // The null owner reads Cache as a static member.
                object owner = null;
                var dictObj = cacheMember switch
                {
                    PropertyInfo p => p.GetValue(owner),
                    FieldInfo fi => fi.GetValue(owner),
                    _ => null
                };
                if (dictObj is System.Collections.IDictionary cache)
                    foreach (var entry in cache.Values)
                    {
                        if (entry == null) continue;
                        var ct = f_creationTick.GetValue(entry);
                        // Stamps that are not int are left as they are and not counted.
                        if (ct is int t) { f_creationTick.SetValue(entry, t + shift); cacheCount++; }
                    }
            }
            PMPLog.Message($"Big and Small: tick counter aligned to the game tick (shift {shift}; {count} scheduled update(s), {cacheCount} cache stamp(s) moved).");
        }

        public override string StatusLine => "Big and Small: cache timer follows the game tick";
    }
}
