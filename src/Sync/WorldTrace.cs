/*
 * Records desync diagnostics through Harmony patches that Init installs. Prefix/finalizer pairs on
 * each GenStep.Generate and on MapGenerator.GenerateMap log thing counts and rand state around
 * each step into a capped line buffer. A prefix on Transition.Execute logs lord transitions to
 * JobAudit. Separately, FNV-1a-style hashes over every def database give a whole-game fingerprint
 * and per-mod fingerprints. Startup snapshots of these let later differences, local or from the
 * other side, be split into changes made since startup and mismatches that were there from the
 * start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI.Group;

namespace ProgressionMP.Sync
{
    // Diagnostics for desync reports. It traces map generation step by step (so two divergent
    // maps show where they part, not just that the rand states differ), fingerprints the game
    // data the pack loaded, and logs lord/ritual transitions.
    public static class WorldTrace
    {
        /// <summary>
        /// Target size after trimming. AddGen lets the buffer reach 500 lines before cutting it
        /// back to this.
        /// </summary>
        private const int MaxLines = 400;
        private static readonly List<string> mapGen = new List<string>();
        /// <summary>
        /// Nesting depth of patched Generate calls. Only the outermost call records before and
        /// after values, so the two fields below hold a single pair.
        /// </summary>
        private static int genDepth;
        private static int genThingsBefore;
        private static ulong genRandBefore;

        /// <summary>
        /// Clears only the map generation log. Def snapshots and patches stay in place.
        /// </summary>
        public static void Reset()
        {
            mapGen.Clear();
        }

        /// <summary>
        /// Looked up by name through reflection. Any of them may be null, and the code that reads
        /// them checks for null first.
        /// </summary>
        private static FieldInfo f_genStepDef;
        private static FieldInfo f_ticksPassed;
        private static FieldInfo f_ticksWithProgress;

        /// <summary>
        /// Should run once. A second call would add a second set of the same patches.
        /// </summary>
        public static void Init()
        {
            Harmony harmony = PMPMod.Harmony;
            f_genStepDef = AccessTools.Field(typeof(GenStep), "def");
            f_ticksPassed = AccessTools.Field(typeof(LordJob_Ritual), "ticksPassed");
            f_ticksWithProgress = AccessTools.Field(typeof(LordJob_Ritual), "ticksPassedWithProgress");

            // Priority.First runs this prefix before other prefixes, so the before values are
            // captured ahead of other patches' work.
            var pre = new HarmonyMethod(typeof(WorldTrace), nameof(Pre_GenStep)) { priority = Priority.First };
            var fin = new HarmonyMethod(typeof(WorldTrace), nameof(Fin_GenStep));
            // Several map-gen steps inherit Generate from a base class, so the same method can
            // come up more than once; patch each only once.
            HashSet<MethodBase> done = new HashSet<MethodBase>();
            int patchedSteps = 0;
            foreach (Type t in typeof(GenStep).AllSubclassesNonAbstract())
            {
                MethodInfo gen = null;
                // AccessTools.Method can resolve an inherited Generate. Two subclasses sharing a
                // base implementation then give the same MethodInfo, which the done set catches.
                try { gen = AccessTools.Method(t, "Generate", new[] { typeof(Map), typeof(GenStepParams) }); }
                catch { }
                // Abstract methods and methods without an IL body cannot be patched, so they are
                // skipped.
                if (gen == null || gen.IsAbstract || gen.GetMethodBody() == null) continue;
                if (!done.Add(gen)) continue;
                // A failed patch is skipped and not counted, so patchedSteps reports only
                // successes.
                try { harmony.Patch(gen, prefix: pre, finalizer: fin); patchedSteps++; }
                catch { }
            }

            // What the host actually generated.
            foreach (MethodInfo gm in AccessTools.GetDeclaredMethods(typeof(MapGenerator)).Where(m => m.Name == "GenerateMap"))
            {
                try
                {
                    // Patches every declared overload. The patch methods read the arguments by
                    // type, so they work whichever overload runs.
                    harmony.Patch(gm,
                        prefix: new HarmonyMethod(typeof(WorldTrace), nameof(Pre_GenerateMap)),
                        postfix: new HarmonyMethod(typeof(WorldTrace), nameof(Post_GenerateMap)));
                }
                catch { }
            }

            MethodInfo m = AccessTools.Method(typeof(Transition), "Execute");
            if (m != null)
                harmony.Patch(m, prefix: new HarmonyMethod(typeof(WorldTrace), nameof(Pre_Transition)));

            PMPLog.Message($"Desync reports trace {patchedSteps} map generation steps and lord transitions.");
        }

        /// <summary>
        /// Each line is prefixed with the game tick, or -1 when there is no TickManager.
        /// </summary>
        private static void AddGen(string text)
        {
            mapGen.Add($"tick {Find.TickManager?.TicksGame ?? -1} [{JobAudit.ContextLabel()}] {text}");
            // Trimming runs in batches. At 501 lines, 101 of the oldest are removed and 400
            // remain, so removals do not happen on every add.
            if (mapGen.Count > 500) mapGen.RemoveRange(0, mapGen.Count - MaxLines);
        }

        /// <summary>
        /// Arguments are found by type, not by position. A missing MapParent or def prints "?" or
        /// blank, and a missing size prints the default IntVec3.
        /// </summary>
        private static void Pre_GenerateMap(object[] __args)
        {
            if (!Lockstep.Active) return;
            try
            {
                MapParent parent = __args.OfType<MapParent>().FirstOrDefault();
                MapGeneratorDef def = __args.OfType<MapGeneratorDef>().FirstOrDefault();
                IntVec3 size = __args.OfType<IntVec3>().FirstOrDefault();
                AddGen($"generating a map for {parent?.Label ?? "?"} (tile {parent?.Tile}, {parent?.def?.defName}) with {def?.defName}, size {size}, world seed {Find.World?.info?.Seed}, rand {Rand.StateCompressed:X16}");
            }
            catch { }
        }

        private static void Post_GenerateMap(Map __result)
        {
            if (!Lockstep.Active || __result == null) return;
            try
            {
                AddGen($"map {__result.uniqueID} generated: {__result.listerThings.AllThings.Count} things, {__result.mapPawns.AllPawnsSpawnedCount} pawns, rand {Rand.StateCompressed:X16}");
            }
            catch { }
        }

        /// <summary>
        /// genDepth is incremented before the Active check, so the finalizer's decrement stays
        /// balanced even when lockstep is off.
        /// </summary>
        private static void Pre_GenStep(object[] __args)
        {
            if (genDepth++ > 0) return; // wrappers that call Generate themselves
            if (!Lockstep.Active) return;
            try
            {
                Map map = __args.Length > 0 ? __args[0] as Map : null;
                // -1 stands for "no map or lister", and Fin_GenStep uses the same convention.
                genThingsBefore = map?.listerThings?.AllThings.Count ?? -1;
                genRandBefore = Rand.StateCompressed;
            }
            catch { }
        }

        /// <summary>
        /// As a finalizer this runs even when Generate throws. Returning __exception unchanged
        /// rethrows the original exception, or nothing if there was none.
        /// </summary>
        private static Exception Fin_GenStep(Exception __exception, GenStep __instance, object[] __args)
        {
            if (--genDepth > 0) return __exception; // wrappers that call Generate themselves
            // Clamps the depth back to zero, so the counter cannot stay negative if the finalizer
            // ran more often than the prefix.
            genDepth = 0;
            if (!Lockstep.Active) return __exception;
            try
            {
                Map map = __args.Length > 0 ? __args[0] as Map : null;
                int things = map?.listerThings?.AllThings.Count ?? -1;
                string def = (f_genStepDef?.GetValue(__instance) as Def)?.defName;
                // The +#;-#;0 format signs the delta. 10 things before and 13 after prints "+3",
                // the reverse prints "-3", and no change prints "0".
                AddGen($"  {def ?? "?"} ({__instance.GetType().Name}): things {genThingsBefore} -> {things} ({things - genThingsBefore:+#;-#;0}), rand {genRandBefore:X16} -> {Rand.StateCompressed:X16}"
                    + (__exception != null ? ", threw " + __exception.GetType().Name + ": " + __exception.Message : ""));
            }
            catch { }
            return __exception;
        }

        public static void AppendMapGen(StringBuilder sb)
        {
            if (mapGen.Count == 0) { sb.AppendLine("(no map generated since the load)"); return; }
            foreach (string line in mapGen) sb.AppendLine(line);
        }

        /// <summary>
        /// Logs only inside deterministic sections, so transitions outside them do not enter
        /// JobAudit.
        /// </summary>
        private static void Pre_Transition(Transition __instance, object[] __args)
        {
            if (!Lockstep.Active || !Lockstep.InDeterministic) return;
            try
            {
                Lord lord = __args.Length > 0 ? __args[0] as Lord : null;
                // Lists trigger type names only. Null triggers show up as empty entries.
                string triggers = __instance.triggers == null ? "" : string.Join(", ", __instance.triggers.Select(t => t?.GetType().Name));
                JobAudit.Note($"lord {lord?.loadID} {lord?.LordJob?.GetType().Name}: {lord?.CurLordToil?.GetType().Name} -> {__instance.target?.GetType().Name} (triggers: {triggers}){RitualState(lord?.LordJob)}");
            }
            catch { }
        }

        // Ritual label, stage, progress and timers, when the job is a ritual.
        private static string RitualState(LordJob job)
        {
            // Anything that is not a ritual, including null, adds nothing to the line.
            if (!(job is LordJob_Ritual ritual)) return "";
            string ticks = f_ticksPassed != null ? $" ticks {f_ticksPassed.GetValue(ritual)}" : "";
            string progressTicks = f_ticksWithProgress != null ? $" (with progress {f_ticksWithProgress.GetValue(ritual)})" : "";
            return $"; ritual {ritual.RitualLabel} stage {ritual.StageIndex} progress {ritual.Progress:F5}{ticks}{progressTicks}";
        }

        // Every lord on the map, with its job, toil and pawn count.
        public static void AppendLords(StringBuilder sb, Map map)
        {
            List<Lord> lords = map?.lordManager?.lords;
            if (lords == null) return;
            foreach (Lord lord in lords)
            {
                if (lord == null) continue;
                sb.Append($"  lord {lord.loadID} {lord.LordJob?.GetType().Name} toil={lord.CurLordToil?.GetType().Name} pawns={lord.ownedPawns?.Count ?? 0}");
                // A failure reading ritual state drops only that suffix. The lord line is still
                // finished with AppendLine.
                try { sb.Append(RitualState(lord.LordJob)); } catch { }
                sb.AppendLine();
            }
        }

        // Fingerprint of every def database, with one line per def type.
        public static ulong DefsHash { get { BuildDefs(); return defsHash; } }
        public static void AppendDefs(StringBuilder sb) { BuildDefs(); sb.Append(defsText); }

        private static string defsText;
        private static ulong defsHash;

        /// <summary>
        /// Def types are ordered by full name so the type order is the same on every machine.
        /// Within a type, defs are hashed in database order, so a reorder changes the hash just as
        /// a rename would.
        /// </summary>
        private static void BuildDefs()
        {
            StringBuilder sb = new StringBuilder();
            ulong outer = 1469598103934665603UL;
            try
            {
                foreach (Type type in GenDefDatabase.AllDefTypesWithDatabases().OrderBy(t => t.FullName, StringComparer.Ordinal))
                {
                    ulong th = 1469598103934665603UL;
                    int count = 0;
                    foreach (Def def in GenDefDatabase.GetAllDefsInDatabaseForDef(type))
                    {
                        string name = def?.defName ?? "";
                        // Each UTF-16 char is XORed in whole, not byte by byte. Null defs and null
                        // names hash as an empty name.
                        for (int i = 0; i < name.Length; i++) { th ^= name[i]; th *= 1099511628211UL; }
                        // The separator keeps name boundaries apart, so the names "ab","c" hash
                        // differently from "a","bc".
                        th ^= '|'; th *= 1099511628211UL;
                        count++;
                    }
                    outer = (outer ^ th) * 1099511628211UL;
                    sb.AppendLine($"{th:X16}  {count,6}  {type.Name}");
                }
            }
            catch (Exception ex) { sb.AppendLine("(error: " + ex.GetType().Name + ")"); }
            defsHash = outer;
            defsText = sb.ToString();
        }

        // Which mod a def came from: its content pack's id, lower-cased, or GeneratedKey for
        // defs that belong to no pack.
        public const string GeneratedKey = "(generated)";
        /// <summary>
        /// Lower-casing makes keys match whatever the letter case of the package id.
        /// </summary>
        private static string ModKey(Def def)
        {
            string pack = def.modContentPack?.PackageId;
            return pack != null ? pack.ToLowerInvariant() : GeneratedKey;
        }

        // Per-mod fingerprints: the sum of the per-def hashes each mod's database holds.
        public static SortedDictionary<string, ulong> PerModDefHashes()
        {
            SortedDictionary<string, ulong> map = new SortedDictionary<string, ulong>(StringComparer.Ordinal);
            try
            {
                foreach (Type type in GenDefDatabase.AllDefTypesWithDatabases().OrderBy(t => t.FullName, StringComparer.Ordinal))
                {
                    foreach (Def def in GenDefDatabase.GetAllDefsInDatabaseForDef(type))
                    {
                        if (def == null) continue;
                        string key = ModKey(def);
                        ulong h = 1469598103934665603UL;
                        string name = type.Name;
                        for (int i = 0; i < name.Length; i++) { h ^= name[i]; h *= 1099511628211UL; }
                        // The separator keeps a type name and defName from running together.
                        h ^= ':'; h *= 1099511628211UL;
                        name = def.defName ?? "";
                        for (int i = 0; i < name.Length; i++) { h ^= name[i]; h *= 1099511628211UL; }
                        // Bits are mixed before adding, so that sums of similar FNV values are
                        // less likely to collide.
                        h ^= h >> 29; h *= 0xbf58476d1ce4e5b9UL; // spread bits before summing
                        h ^= h >> 32;
                        // A key not yet in the map gives prev = 0, and the addition wraps on
                        // overflow.
                        map.TryGetValue(key, out ulong prev);
                        map[key] = prev + h;
                    }
                }
            }
            catch (Exception ex) { PMPLog.Warning("Game data fingerprint failed: " + ex.Message); }
            return map;
        }

        // Game data at startup, recorded once, the first time this is called.
        private static SortedDictionary<string, ulong> startupDefs;
        private static Dictionary<string, List<string>> startupNames;

        /// <summary>
        /// Only the first call records anything. Later calls return at once, so the snapshot stays
        /// at the first state seen.
        /// </summary>
        public static void NoteStartupDefs()
        {
            if (startupDefs != null) return;
            startupDefs = PerModDefHashes();
            startupNames = DefNamesOf(startupDefs.Keys.ToList());
            PMPLog.Message($"Game data at startup: {startupDefs.Count} mods provide defs (fingerprint {Combine(startupDefs):X16}).");
        }

        public static bool HaveStartupDefs { get { return startupDefs != null; } }

        // Mods whose defs changed since startup.
        public static List<string> ChangedSinceStartup()
        {
            // Without a snapshot, nothing counts as changed.
            if (startupDefs == null) return new List<string>();
            return Diff(PerModDefHashes(), startupDefs);
        }

        // (mod key, defs added since startup, defs removed since startup), the names sorted.
        public static List<(string Mod, List<string> Added, List<string> Removed)> ChangesSinceStartup()
        {
            List<(string, List<string>, List<string>)> list = new List<(string, List<string>, List<string>)>();
            List<string> changed = ChangedSinceStartup();
            // A mod that changed but had no startup names compares against an empty set, so all
            // its current defs show as added.
            if (changed.Count == 0 || startupNames == null) return list;
            Dictionary<string, List<string>> after = DefNamesOf(changed);
            foreach (string mod in changed)
            {
                List<string> before;
                HashSet<string> was = new HashSet<string>(startupNames.TryGetValue(mod, out before) ? before : new List<string>(), StringComparer.Ordinal);
                List<string> now;
                HashSet<string> current = new HashSet<string>(after.TryGetValue(mod, out now) ? now : new List<string>(), StringComparer.Ordinal);
                List<string> added = current.Where(x => !was.Contains(x)).OrderBy(x => x, StringComparer.Ordinal).ToList();
                List<string> removed = was.Where(x => !current.Contains(x)).OrderBy(x => x, StringComparer.Ordinal).ToList();
                list.Add((mod, added, removed));
            }
            return list;
        }

        // "mod: N added (X, Y), M removed (Z)", one mod per line
        // (+N when a side lists more than the limit).
        public static string DescribeChangesSinceStartup(int perMod)
        {
            // With perMod 2 and five names, this gives "A, B, ... (+3)". A perMod of 0 or less
            // lists every name.
            string Names(List<string> l) => perMod > 0 && l.Count > perMod
                ? string.Join(", ", l.Take(perMod)) + $", ... (+{l.Count - perMod})"
                : string.Join(", ", l);
            StringBuilder sb = new StringBuilder();
            foreach (var (mod, added, removed) in ChangesSinceStartup())
            {
                sb.Append($"  {mod}: {added.Count} added");
                if (added.Count > 0) sb.Append(" (").Append(Names(added)).Append(')');
                sb.Append($", {removed.Count} removed");
                if (removed.Count > 0) sb.Append(" (").Append(Names(removed)).Append(')');
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Iteration order decides the result. Startup snapshots are sorted ordinally, so equal
        /// contents give equal fingerprints.
        /// </summary>
        private static ulong Combine(IDictionary<string, ulong> d)
        {
            ulong outer = 1469598103934665603UL;
            foreach (KeyValuePair<string, ulong> kv in d)
            {
                string key = kv.Key;
                for (int i = 0; i < key.Length; i++) { outer ^= key[i]; outer *= 1099511628211UL; }
                outer ^= kv.Value;
                outer *= 1099511628211UL;
            }
            return outer;
        }

        // Keys whose value differs between the two (present in one side only counts too).
        private static List<string> Diff(IDictionary<string, ulong> mine, IDictionary<string, ulong> theirs)
        {
            List<string> keys = new List<string>();
            foreach (KeyValuePair<string, ulong> kv in mine)
                if (!theirs.TryGetValue(kv.Key, out ulong other) || other != kv.Value)
                    keys.Add(kv.Key);
            foreach (string key in theirs.Keys)
                if (!mine.ContainsKey(key)) keys.Add(key);
            return keys;
        }

        public static List<string> DiffDefs(Dictionary<string, ulong> theirs)
        {
            return Diff(PerModDefHashes(), theirs);
        }

        // The mods that differ from the other side, split by whether the startup fingerprint
        // explains it: a mod whose other-side value matches ours at startup (or is absent on both)
        // goes to explained, the rest are returned.
        public static List<string> DiffDefs(Dictionary<string, ulong> theirs, out List<string> explained)
        {
            List<string> differing = DiffDefs(theirs);
            explained = new List<string>();
            if (startupDefs == null) return differing;
            List<string> unexplained = new List<string>();
            foreach (string mod in differing)
            {
                // A mod absent at startup counts as explained only if the other side lacks it too.
                bool back = startupDefs.TryGetValue(mod, out ulong at) ? theirs.TryGetValue(mod, out ulong now) && now == at : !theirs.ContainsKey(mod);
                (back ? explained : unexplained).Add(mod);
            }
            return unexplained;
        }

        // Which defs each mod (lower-cased key) defines: "DefType:defName", sorted.
        public static Dictionary<string, List<string>> DefNamesOf(ICollection<string> mods)
        {
            // The HashSet removes duplicate mod names before ToDictionary, which would throw on a
            // repeated key.
            Dictionary<string, List<string>> map = new HashSet<string>(mods, StringComparer.Ordinal).ToDictionary(m => m, m => new List<string>(), StringComparer.Ordinal);
            try
            {
                foreach (Type type in GenDefDatabase.AllDefTypesWithDatabases())
                {
                    foreach (Def def in GenDefDatabase.GetAllDefsInDatabaseForDef(type))
                    {
                        if (def == null) continue;
                        // Defs from mods that were not asked for are skipped.
                        if (map.TryGetValue(ModKey(def), out List<string> names))
                            names.Add(type.Name + ":" + def.defName);
                    }
                }
            }
            catch (Exception ex) { PMPLog.Warning("Listing defs failed: " + ex.Message); }
            // Names are sorted even after a partial failure, so each list comes out ordered.
            foreach (List<string> names in map.Values) names.Sort(StringComparer.Ordinal);
            return map;
        }

        /// <summary>
        /// Prints per-mod fingerprints in the SortedDictionary's ordinal key order.
        /// </summary>
        public static void AppendPerMod(StringBuilder sb)
        {
            foreach (var kv in PerModDefHashes())
                sb.AppendLine($"{kv.Value:X16}  {kv.Key}");
        }
    }
}
