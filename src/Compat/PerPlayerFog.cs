/*
 * Per-player fog display for Combat AI. Init finds the fog grid's Get(int) and Get(IntVec3)
 * methods and builds direct delegates to them. It rewrites the SetCell local function inside
 * ISection.Update so those reads go to GetInt and GetCell instead, and it hooks the fog
 * component's update. Each frame the update builds a visibility mask from the local pawn's line of
 * sight and publishes it in current. The redirected reads return mask values for the published
 * grid and fall through to the real grid for any other grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RimWorld;
using Verse;

namespace ProgressionMP.Compat
{
    /// <summary>
    /// Per-player fog of war for Combat AI. One player's exploration must not reveal another player's
    /// map, so when a session setting is on, CAI's fog display is fed from the *local player's* sight
    /// while it refreshes.
    /// </summary>
    public static class PerPlayerFog
    {
        /// <summary>
        /// Pairs the grid instance with its mask, so a reader that copies current sees a matching
        /// grid and array together.
        /// </summary>
        private sealed class Mask { public object grid; public float[] vis; }
        private static volatile Mask current;
        private static Func<object, int, float> origGetInt;
        private static Func<object, IntVec3, float> origGetCell;
        private static MethodInfo getInt, getCell;
        private static FieldInfo f_sight, f_gridFog, f_compMap;
        /// <summary>
        /// Two mask arrays used in turn; each rebuild writes into the one not currently published.
        /// </summary>
        private static readonly float[][] buffers = { null, null };
        /// <summary>
        /// For each buffer, the cell indices set on its last use, so only those are zeroed before
        /// reuse.
        /// </summary>
        private static readonly List<int>[] written = { new List<int>(), new List<int>() };
        private static int back;
        /// <summary>
        /// The last rebuild's pawn position, map id and deadline; a rebuild is skipped while all
        /// three still match.
        /// </summary>
        private static IntVec3 lastPos = IntVec3.Invalid;
        private static int lastMapId = -1;
        private static float nextUpdate;
        /// <summary>
        /// Set by the transpiler while Init's patch is applied, so Init already knows how many
        /// reads were rewritten.
        /// </summary>
        private static int redirected;

        public static bool Installed { get; private set; }
        public static string Status = "not running";

        public static void Init(Harmony h, Type compType)
        {
            Type gridType = AccessTools.TypeByName("CombatAI.ITFloatGrid")
                ?? throw new Exception("ITFloatGrid not found");
            getInt = AccessTools.Method(gridType, "Get", new[] { typeof(int) });
            getCell = AccessTools.Method(gridType, "Get", new[] { typeof(IntVec3) });
            if (getInt == null || getInt.ReturnType != typeof(float))
                throw new Exception("ITFloatGrid.Get(int) not found");
            // Calls to the real getter go through these delegates, because the patched code no
            // longer calls it.
            origGetInt = Open<int>(gridType, getInt);
            if (getCell != null && getCell.ReturnType == typeof(float)) origGetCell = Open<IntVec3>(gridType, getCell);
            else getCell = null;

            f_sight = AccessTools.Field(compType, "sight") ?? throw new Exception("MapComponent_FogGrid.sight not found");
            f_gridFog = AccessTools.Field(f_sight.FieldType, "gridFog") ?? throw new Exception("SightGrid.gridFog not found");
            f_compMap = AccessTools.Field(typeof(MapComponent), "map");

            MethodInfo setCell = AccessTools.GetTypesFromAssembly(compType.Assembly)
                .Where(t => t != null && t.DeclaringType?.Name == "ISection" && t.Name.StartsWith("<>c__DisplayClass"))
                .SelectMany(AccessTools.GetDeclaredMethods)
                .FirstOrDefault(m => m.Name.Contains("<Update>g__SetCell"));
            if (setCell == null) throw new Exception("ISection.Update SetCell not found");
            h.Patch(setCell, transpiler: new HarmonyMethod(typeof(PerPlayerFog), nameof(Transpiler)));

            MethodInfo update = AccessTools.DeclaredMethod(compType, "MapComponentUpdate");
            if (update != null)
                h.Patch(update, prefix: new HarmonyMethod(typeof(PerPlayerFog), nameof(Prefix_FogUpdate)));
            Installed = true;
            // Don't overwrite the reason fog is shared.
            if (redirected > 0) Status = "ready";
            PMPLog.Message($"CAI: per-player fog installed ({redirected} sight read(s) redirected).");
        }

        /// <summary>
        /// Builds a delegate with signature (object, T) that casts the object to the grid type and
        /// makes a virtual call to the getter. The final DynamicMethod argument skips visibility
        /// checks, so non-public grid types still work.
        /// </summary>
        private static Func<object, T, float> Open<T>(Type gridType, MethodInfo m)
        {
            var dm = new DynamicMethod("PMP_FogGet_" + typeof(T).Name, typeof(float), new[] { typeof(object), typeof(T) },
                typeof(PerPlayerFog).Module, true);
            var il = dm.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Castclass, gridType);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Callvirt, m);
            il.Emit(OpCodes.Ret);
            return (Func<object, T, float>)dm.CreateDelegate(typeof(Func<object, T, float>));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int n = 0;
            foreach (var ins in instructions)
            {
                if (ins.operand is MethodInfo m && (ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call))
                {
                    // The static replacement takes the grid as its first parameter, so the
                    // instance and argument already on the stack fit it unchanged.
                    if (m == getInt) { ins.opcode = OpCodes.Call; ins.operand = AccessTools.Method(typeof(PerPlayerFog), nameof(GetInt)); n++; }
                    else if (getCell != null && m == getCell)
                    { ins.opcode = OpCodes.Call; ins.operand = AccessTools.Method(typeof(PerPlayerFog), nameof(GetCell)); n++; }
                }
                yield return ins;
            }
            redirected = n;
            if (n == 0) { Status = "shared (no sight reads found to redirect)"; PMPLog.Warning("CAI: per-player fog found no sight reads to redirect."); }
        }

        /// <summary>The value the local player sees instead of the stored grid.</summary>
        public static float GetInt(object grid, int index)
        {
            var m = current;
            if (m != null && m.grid == grid)
                return (uint)index < (uint)m.vis.Length ? m.vis[index] : 0f;
            return origGetInt(grid, index);
        }

        public static float GetCell(object grid, IntVec3 cell)
        {
            var m = current;
            if (m != null && m.grid == grid)
            {
                var map = Find.CurrentMap;
                // Cells are indexed with the current map, which matches the mask because
                // FrameUpdate builds it only for that map.
                int i = map == null ? -1 : map.cellIndices.CellToIndex(cell);
                return (uint)i < (uint)m.vis.Length ? m.vis[i] : 0f;
            }
            return origGetCell(grid, cell);
        }

        /// <summary>
        /// Clearing the last position and map id forces a full rebuild on the next update.
        /// </summary>
        public static void Clear()
        {
            current = null;
            lastMapId = -1;
            lastPos = IntVec3.Invalid;
        }

        private static void Prefix_FogUpdate(MapComponent __instance)
        {
            try { FrameUpdate(__instance); }
            catch (Exception e)
            {
                // A failed update drops the mask, so reads fall back to the real grid; the warning
                // is logged only once under its id.
                current = null;
                PMPLog.WarningOnce("CAI: per-player fog update failed: " + e.Message, 0x50464F47);
            }
        }

        private static void FrameUpdate(MapComponent comp)
        {
            var map = f_compMap?.GetValue(comp) as Map ?? comp.map;
            // Only the map on screen gets a mask.
            if (map == null || map != Find.CurrentMap) return;
            // A pawn is used only in a session, with the setting on and the perspective-shift
            // compat present.
            var pawn = Session.InSession && PMPMod.Settings.perPlayerFog && PerspectiveShiftCompat.Available ? PerspectiveShiftCompat.Instance.LocalPawn : null;
            if (pawn == null || pawn.Dead || !pawn.Spawned || pawn.Map != map)
            {
                // CAI draws the shared fog in this case, so say so rather than leaving an old state
                // on an options screen.
                if (redirected > 0) Status = !PMPMod.Settings.perPlayerFog ? "shared (setting off)" : "shared (no character)";
                if (current != null) Clear();
                return;
            }
            if (redirected > 0) Status = "around " + pawn.LabelShort;

            object grid = f_gridFog.GetValue(f_sight.GetValue(comp));
            if (grid == null) { Clear(); return; }
            float now = UnityEngine.Time.realtimeSinceStartup;
            // Moving, changing map or a new grid rebuilds at once; otherwise the mask is rebuilt
            // at most every 0.5 s of real time.
            if (current != null && current.grid == grid && pawn.Position == lastPos && map.uniqueID == lastMapId && now < nextUpdate)
                return;
            // The snapshot is a radius of LOS rays, so rebuild at a bounded rate.
            nextUpdate = now + 0.5f;
            lastPos = pawn.Position;
            lastMapId = map.uniqueID;

            // Double-buffer and track written cells, so each refresh is O(cells seen), not O(map).
            int size = map.cellIndices.NumGridCells;
            // Flipping buffers keeps the published array untouched until the new Mask replaces it.
            back ^= 1;
            var vis = buffers[back];
            var dirty = written[back];
            // On a size change a fresh zeroed array is made and the old dirty list no longer
            // applies.
            if (vis == null || vis.Length != size) { vis = buffers[back] = new float[size]; dirty.Clear(); }
            else { for (int i = 0; i < dirty.Count; i++) vis[dirty[i]] = 0f; dirty.Clear(); }

            // A missing health or capacities object counts as full sight.
            float sight = pawn.health?.capacities?.GetLevel(PawnCapacityDefOf.Sight) ?? 1f;
            // Sight 1 gives 26 cells. Sight 0.1 gives 2.6, which is clamped up to 6, and sight 2
            // gives 52, which is clamped down to 40.
            float radius = UnityEngine.Mathf.Clamp(26f * sight, 6f, 40f);
            var src = pawn.Position;
            foreach (var c in GenRadial.RadialCellsAround(src, radius, true))
            {
                if (!c.InBounds(map)) continue;
                // The source cell is always visible; every other cell needs line of sight.
                if (c != src && !GenSight.LineOfSight(src, c, map)) continue;
                float d = src.DistanceTo(c);
                // Full brightness out to a few cells short of the radius, then fade with distance.
                float v = d <= radius - 3f ? 1f : UnityEngine.Mathf.Clamp01((radius - d) / 3f + 0.25f);
                int i = map.cellIndices.CellToIndex(c);
                vis[i] = v;
                dirty.Add(i);
            }
            // A new Mask object is published in one reference write, after the array is complete.
            current = new Mask { grid = grid, vis = vis };
        }
    }
}
